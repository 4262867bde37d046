/*
 * Drives the FTP, CloudMe and AmazonS3 pickers through their own login forms. Each test first
 * signs in with the last field replaced by "wrong", then waits for the error label and checks the
 * message and the cleared last box. It then signs in with the real fields, opens each folder of
 * path in the browse window, chooses the file, and downloads the picker's result into localFolder.
 * On, Find, Create, Open and Download are shared with the other part of PickerTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CloudStoragePicker;
using Microsoft.Win32;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // The pickers of Cloud_Click whose servers are served stand-ins: FTP (pyftpdlib), CloudMe
    // (webdav-server) and AmazonS3 (s3rver), each with the files of its service's tests.
    public partial class PickerTests : IClassFixture<FtpServer>, IClassFixture<AmazonS3Tests.Server>, IClassFixture<CloudMeTests.Server>
    {
        /// <summary>
        /// Assigned by the constructor in the other part of PickerTests; only its Site is read
        /// here, to fill the FTP host box.
        /// </summary>
        private readonly FtpServer ftp;

        [Theory]
        [InlineData(Picker.Providers.CLOUDME, "my docs", "b c.txt")]
        [InlineData(Picker.Providers.FTP, "sub", "b.txt")]
        [InlineData(Picker.Providers.AMAZONS3, "docs/sub", "b.txt")]
        public void PickerSignsInThroughItsLoginFormAfterAWrongPasswordAndDownloadsAChosenFile(Picker.Providers id, string path, string file)
        {
            // Matches each provider's PickerFactory.Create, so one Create call serves all three.
            Func<RegistryKey, RegistryKey, IPickerCallback, int, string, int, bool, ulong, Picker> factory;
            string loginForm;
            string[] fields; // typed into its boxes, in tab order
            switch (id)
            {
                case Picker.Providers.FTP:
                    factory = CloudStoragePicker.FTP.PickerFactory.Create;
                    loginForm = "FTPLoginForm";
                    fields = new[] { ftp.Site.Substring("ftp://".Length), FtpServer.User, FtpServer.Password };
                    break;
                case Picker.Providers.AMAZONS3:
                    factory = CloudStoragePicker.AmazonS3.PickerFactory.Create;
                    loginForm = "AmazonS3LoginForm";
                    fields = new[] { AmazonS3Tests.Key, AmazonS3Tests.Secret };
                    break;
                // Only CLOUDME reaches this branch from the InlineData rows, though any other id
                // would take it too.
                default:
                    factory = CloudStoragePicker.CloudMe.PickerFactory.Create;
                    loginForm = "CloudMeLoginForm";
                    fields = new[] { CloudMeTests.User, CloudMeTests.Password };
                    break;
            }
            var picker = Create(factory, id, false);
            var open = Open(picker);
            // For FTP, {host, user, password} is typed as {host, user, "wrong"}, so the server
            // refuses the sign-in.
            On(loginForm, form => true, form => SignIn(form, fields.Take(fields.Length - 1).Concat(new[] { "wrong" }).ToArray()));
            // The label turns non-empty only after the refused sign-in is handled, so this step
            // waits for that.
            On(loginForm, form => Find<Label>(form, "labelErrorMessage").Text != "", form =>
            {
                Assert.StartsWith("Invalid ", Find<Label>(form, "labelErrorMessage").Text);
                Assert.Equal("", Boxes(form).Last().Text);
                SignIn(form, fields);
            });
            // A path such as "docs/sub" is split and its parts are double-clicked in order, each
            // once it is listed.
            foreach (var name in path.Split('/'))
                On("PickerBrowseForm", form => Lists(form, name), form => Activate(form, name));
            On("PickerBrowseForm", form => Lists(form, file), form => Choose(form, file));
            // Completes when Choose clicks OK and Open returns its DownloadList.
            var list = Await(open);

            Assert.True(Await(Download(picker, list)));
            // The chosen file holds "in sub" for every provider row.
            Assert.Equal("in sub", File.ReadAllText(Path.Combine(localFolder, file)));
        }

        /// <summary>
        /// Ordering by TabIndex lines box i up with fields[i], so Last() is the password box.
        /// </summary>
        private static TextBox[] Boxes(Form form)
        {
            return form.Controls.OfType<TextBox>().OrderBy(box => box.TabIndex).ToArray();
        }

        private static void SignIn(Form form, string[] fields)
        {
            // Boxes is queried again on every pass, so a field is typed into whichever box holds
            // that tab position at that moment.
            for (var i = 0; i < fields.Length; i++)
                Boxes(form)[i].Text = fields[i];
            // after this returns: a failure's message box would keep On's call waiting
            form.BeginInvoke(new Action(Find<Button>(form, "buttonSignIn").PerformClick));
        }
    }
}

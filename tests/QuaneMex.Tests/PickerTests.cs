/*
 * Builds the pickers with Create, each on its own subkey of a per-test registry key, and runs Open
 * and Download on one background UI thread through OnUiThread. The test thread drives the windows
 * with On: it polls Application.OpenForms for a visible window of a given name, checks a ready
 * condition and acts, both inside one Invoke. Each test awaits the picker's DownloadList and
 * downloads it into a fresh localFolder. It then checks the file texts and, for some providers,
 * the RefreshToken left in the provider's key. The class also serves as every picker's
 * IPickerCallback, and restricted picks the provider it reports as restricted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStoragePicker;
using CloudStorageService;
using Microsoft.Win32;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // The pickers as ClassicQuaneMex's Cloud_Click creates them (PickerFactory, a registry key
    // each), opened and downloaded from as its OpenPicker does, on the UI thread. The tests act
    // on the windows through their controls, on that thread. The user's web browser is the
    // stand-in stubs/WebBrowser/xdg-open, put first on PATH.
    [Collection("CloudServers")]
    public partial class PickerTests : IPickerCallback, IDisposable
    {
        /// <summary>
        /// Read once at type initialization, before any test edits PATH, so Browser can always
        /// rebuild PATH from it.
        /// </summary>
        private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Resolved from the test binaries' folder up five levels, then into stubs/WebBrowser.
        /// </summary>
        private static readonly string BrowserFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/WebBrowser"));

        // Mono's WinForms posts every thread's SynchronizationContext work to the first thread
        // that used it, so all the pickers' windows live on this one thread, as in a program.
        private static readonly Lazy<Control> UiThread = new Lazy<Control>(() =>
        {
            // Hands the control created on the new thread back to the first reader of Value, which
            // blocks on Result.
            var ready = new TaskCompletionSource<Control>();
            var thread = new Thread(() =>
            {
                var control = new Control();
                // Reading Handle creates the window handle on this thread, which binds the
                // control, and its BeginInvoke calls, to this thread.
                ready.SetResult(control.Handle != IntPtr.Zero ? control : null);
                // Runs a message loop with no form, in which every BeginInvoke from OnUiThread and
                // every Invoke from On is executed.
                Application.Run();
            });
            // WinForms windows expect a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive once the tests end.
            thread.IsBackground = true;
            thread.Start();
            // Blocks the first caller until the control exists, so later BeginInvoke calls have a
            // handle to post to.
            return ready.Task.Result;
        });

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID key and no stored
        /// tokens from another test.
        /// </summary>
        private readonly string keyName = @"Software\QuaneMex.Tests\" + Guid.NewGuid().ToString("N");
        private readonly RegistryKey keys;
        /// <summary>
        /// Unique per test; also used by Folder as the name of the folders made on the services.
        /// </summary>
        private readonly string localFolder = Path.Combine(Path.GetTempPath(), "CloudDownload", Guid.NewGuid().ToString("N"));
        private readonly string folder; // a fresh Dropbox folder holding a.txt and sub/b.txt
        private readonly CloudServerFixture fixture;
        /// <summary>
        /// Compared by IsRestrictedProvider; only the combo test sets it.
        /// </summary>
        private int restricted = -1;

        /// <summary>
        /// The fixtures are shared across the tests of the class, while the Dropbox folder below is
        /// made anew for every test.
        /// </summary>
        public PickerTests(CloudServerFixture fixture, FtpServer ftp)
        {
            this.fixture = fixture;
            this.ftp = ftp;
            // Must precede any picker opening the browser, since that browser is looked up on
            // PATH.
            Browser(true);
            CloudStorageService.DesktopExtension.DesktopExtension.Install();
            // Each picker's subkey is made under this key in Create.
            keys = Registry.CurrentUser.CreateSubKey(keyName);
            Directory.CreateDirectory(localFolder);

            var dropbox = CloudStorageService.Dropbox.ServiceFactory.Create(new TestAuthHandler(), "en", "en");
            // Failure's result must be null for the login to count as successful.
            Assert.Null(Failure(dropbox.Login()));
            // The root folder is awaited first, then the new folder, which is cast so files and a
            // subfolder can be written into it.
            var created = (ICloudFolderCreateFileWrite)Await(Await(dropbox.GetKnownFolder(KnownFolderKey.Root)).CreateFolder("p" + Guid.NewGuid().ToString("N"), CancellationToken.None));
            var sub = (ICloudFolderCreateFileWrite)Await(created.CreateFolder("sub", CancellationToken.None));
            Upload(created, "a.txt", "alpha");
            Upload(sub, "b.txt", "beta");
            // The name is kept so the browse window can find the folder by it.
            folder = created.Name;
        }

        public void Dispose()
        {
            // Undoes any Browser(false) a test made, giving the next test PATH with the browser
            // folder first.
            Browser(true);
            // The key is closed before its tree is deleted; with false, DeleteSubKeyTree does not
            // throw if the key is already gone.
            keys.Close();
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            Directory.Delete(localFolder, true);
        }

        #region IPickerCallback (MainWindow's, restricting one provider)

        /// <summary>
        /// The remaining callbacks answer false or do nothing, so no help, abort, progress or log
        /// reaches the test.
        /// </summary>
        bool IPickerCallback.OnHelp() { return false; }
        bool IPickerCallback.IsAbortByUser() { return false; }
        void IPickerCallback.OnProgressValue(int value) { }
        void IPickerCallback.OnProgressText(string text) { }
        /// <summary>
        /// True for one provider only; the combo test uses it to keep Google Drive out of the
        /// provider list.
        /// </summary>
        bool IPickerCallback.IsRestrictedProvider(int provider_id) { return provider_id == restricted; }
        void IPickerCallback.RunLogText(int opcode, int error, string name) { }

        #endregion

        [Fact]
        public void DropboxSignsInInTheBrowserDownloadsAChosenFileAndFolderAndKeepsTheToken()
        {
            var picker = Create(CloudStoragePicker.Dropbox.PickerFactory.Create, Picker.Providers.DROPBOX, false);
            var open = Open(picker);
            On("PickerBrowseForm", form => Lists(form, folder), form => Activate(form, folder));
            // Both a file and a folder are chosen at once, which the ALLOW_MULTISELECT, ALLOW_FILE
            // and ALLOW_FOLDER flags in Open permit.
            On("PickerBrowseForm", form => Lists(form, "a.txt", "sub"), form => Choose(form, "a.txt", "sub"));
            var list = Await(open);
            // Sorted by name, since only the set of chosen entries is checked, not the order the
            // picker returns.
            Assert.Equal(new[] { "a.txt", "sub" }, list.Select(entry => entry.Name).OrderBy(name => name));

            Assert.True(Await(Download(picker, list)));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(localFolder, "a.txt")));
            // The chosen folder sub is downloaded with its contents, into a subfolder of
            // localFolder.
            Assert.Equal("beta", File.ReadAllText(Path.Combine(localFolder, "sub", "b.txt")));

            // The token is kept in the picker's key: a new picker on it needs no browser; Cancel gives null.
            Assert.Contains("oauth_token=", (string)keys.OpenSubKey("DROPBOX").GetValue("RefreshToken"));
            // With the browser folder off PATH, the second picker can only get through by reusing
            // the token kept in the DROPBOX subkey.
            Browser(false);
            // Create opens the existing DROPBOX subkey again, so the new picker sees the stored
            // token.
            var again = Open(Create(CloudStoragePicker.Dropbox.PickerFactory.Create, Picker.Providers.DROPBOX, false));
            On("PickerBrowseForm", form => Lists(form, folder), form => Find<Button>(form, "buttonCancel").PerformClick());
            // Cancel in the browse window makes Open return null.
            Assert.Null(Await(again));
        }

        [Fact]
        public void SkyDriveSignsInInTheBrowserAndDownloadsAChosenFile()
        {
            var picker = Create(CloudStoragePicker.SkyDrive.PickerFactory.Create, Picker.Providers.SKYDRIVE, false);
            var open = Open(picker);
            // Documents and Pictures are the folders the served account lists at its root.
            On("PickerBrowseForm", form => Lists(form, "Documents", "Pictures"), form => Activate(form, "Documents"));
            On("PickerBrowseForm", form => Lists(form, "Welcome.txt"), form => Choose(form, "Welcome.txt"));
            var list = Await(open);

            Assert.True(Await(Download(picker, list)));
            Assert.Equal("Welcome to SkyDrive.\n", File.ReadAllText(Path.Combine(localFolder, "Welcome.txt")));
            Assert.NotNull(keys.OpenSubKey("SKYDRIVE").GetValue("RefreshToken"));
        }

        [Fact]
        public void MediaFireSignsInThroughItsLoginFormAfterARefusedPassword()
        {
            var open = Open(Create(CloudStoragePicker.MediaFire.PickerFactory.Create, Picker.Providers.MEDIAFIRE, false));
            // The first login uses a password the server refuses.
            On("MediaFireLoginForm", form => true, form => LogIn(form, "wrong"));
            On("MediaFireLoginForm", form => Find<Label>(form, "labelErrorMessage").Text != "", form =>
            {
                // OnEndLogin ran: the cleared password box is enabled again.
                Assert.Equal("The e-mail address or password is incorrect.", Find<Label>(form, "labelErrorMessage").Text);
                Assert.Equal("", Find<TextBox>(form, "textBoxPassword").Text);
                Assert.True(Find<TextBox>(form, "textBoxPassword").Enabled);
                // Signs in again with the accepted password, from the same routes the server uses.
                LogIn(form, CloudServers.MediaFireRoutes.Password);
            });
            // The root path with an empty status means the listing has finished; Cancel then makes
            // Open return null.
            On("PickerBrowseForm", form => Find<Label>(form, "labelPath").Text == "MediaFire: /" && Find<Label>(form, "labelStatus").Text == "",
               form => Find<Button>(form, "buttonCancel").PerformClick());
            Assert.Null(Await(open));
            // The stored value starts with the e-mail followed by "|".
            Assert.StartsWith(CloudServers.MediaFireRoutes.Email + "|", (string)keys.OpenSubKey("MEDIAFIRE").GetValue("RefreshToken"));
        }

        [Fact]
        public void ComboPickerSwitchesProviderAndAnotherPickerDownloadsTheChoice()
        {
            // Set before the pickers are created, so Google Drive counts as restricted whenever
            // the combo picker asks.
            restricted = (int)Picker.Providers.GOOGLEDRIVE;
            // All three pickers are created in combo mode, but only the MediaFire one is opened;
            // the others give the combo its provider list.
            Create(CloudStoragePicker.Dropbox.PickerFactory.Create, Picker.Providers.DROPBOX, true);
            Create(CloudStoragePicker.GoogleDrive.PickerFactory.Create, Picker.Providers.GOOGLEDRIVE, true);
            var picker = Create(CloudStoragePicker.MediaFire.PickerFactory.Create, Picker.Providers.MEDIAFIRE, true);
            var open = Open(picker);
            // Cancelling MediaFire's login leaves the browse window reporting "Not signed in."
            // with its provider list.
            On("MediaFireLoginForm", form => true, form => Find<Button>(form, "buttonCancel").PerformClick());
            On("PickerBrowseForm", form => Find<Label>(form, "labelStatus").Text == "Not signed in.", form =>
            {
                var providers = Find<ListView>(form, "listProviders").Items.Cast<ListViewItem>();
                // Google Drive is absent because IsRestrictedProvider answers true for it.
                Assert.Equal(new[] { "Dropbox", "MediaFire" }, providers.Select(item => item.Text));
                // Selecting Dropbox switches the window to that provider, which then lists the
                // per-test folder.
                providers.First().Selected = true;
            });
            // The whole folder is chosen, so its sub/b.txt comes along.
            On("PickerBrowseForm", form => Lists(form, folder), form => Choose(form, folder));
            var list = Await(open);

            // The download goes through the MediaFire picker that was opened, not through the
            // Dropbox one.
            Assert.True(Await(Download(picker, list)));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(localFolder, folder, "sub", "b.txt")));
        }

        [Fact]
        public void SugarSyncSignsInThroughItsLoginFormAndDownloadsAChosenFolder()
        {
            // Signs in directly to the service first, to put a fresh folder with s.txt into the
            // Magic Briefcase.
            var service = CloudStorageService.SugarSync.ServiceFactory.Create(new TestAuthHandler("user@127.0.0.1", "secret"));
            Assert.Null(Failure(service.Login()));
            var chosen = Folder(Await(service.GetKnownFolder(KnownFolderKey.MagicBriefcase)), "s.txt", "sugar");

            var picker = Create(CloudStoragePicker.SugarSync.PickerFactory.Create, Picker.Providers.SUGARSYNC, false);
            var open = Open(picker);
            // The login form gets the same account the service call above used.
            On("SugarSyncLoginForm", form => true, form => Fill(form, "buttonSignIn", "textBoxEmail", "user@127.0.0.1", "textBoxPassword", "secret"));
            // SugarSync's folders have no date: their Modified cell stays empty.
            On("PickerBrowseForm", form => Lists(form, "Magic Briefcase"), form => Assert.Equal("",
                Find<ListView>(form, "listEntries").Items.Cast<ListViewItem>().Single(item => item.Text == "Magic Briefcase").SubItems[3].Text));
            // Opens Magic Briefcase, then chooses the folder made above as a whole.
            ChooseAndDownload(picker, open, "Magic Briefcase", chosen.Name);
            // The chosen folder keeps its name under localFolder, with s.txt inside it.
            Assert.Equal("sugar", File.ReadAllText(Path.Combine(localFolder, chosen.Name, "s.txt")));
        }

        [Fact]
        public void BoxSignsInInTheBrowserAndDownloadsAChosenFile()
        {
            var service = CloudStorageService.Box.ServiceFactory.Create(new TestAuthHandler());
            Assert.Null(Failure(service.Login()));
            var chosen = Folder(Await(service.GetKnownFolder(KnownFolderKey.None)), "b.txt", "box");

            var picker = Create(CloudStoragePicker.Box.PickerFactory.Create, Picker.Providers.BOX, false);
            // No login form step: ChooseAndDownload waits straight for the browse window to list
            // the folder.
            ChooseAndDownload(picker, Open(picker), chosen.Name, "b.txt");
            Assert.Equal("box", File.ReadAllText(Path.Combine(localFolder, "b.txt")));
        }

        [Fact]
        public void ObvoRiaSignsInThroughItsNativeDialogAndDownloadsAChosenFile()
        {
            // The account and password hold non-ASCII text; the password includes a character
            // outside the Basic Multilingual Plane, which takes a surrogate pair in UTF-16.
            var service = CloudStorageService.ObvoRia.ServiceFactory.Create(new TestAuthHandler("zoë@example.com", "pa𝄞ss"));
            Assert.Null(Failure(service.Login()));
            var chosen = Folder(Await(service.GetKnownFolder(KnownFolderKey.MyComputer)), "o.txt", "obvo");

            // What the user types into the dialog (its stand-in reads it as UTF-8, hands it on as UTF-16).
            Environment.SetEnvironmentVariable("OBVORIA_ACCOUNT", "zoë@example.com");
            // Must match the credentials given to the service above, or the picker's login would
            // differ from them.
            Environment.SetEnvironmentVariable("OBVORIA_PASSWORD", "pa𝄞ss");
            try
            {
                var picker = Create(CloudStoragePicker.ObvoRia.PickerFactory.Create, Picker.Providers.OBVORIA, false);
                ChooseAndDownload(picker, Open(picker), chosen.Name, "o.txt");
                Assert.Equal("obvo", File.ReadAllText(Path.Combine(localFolder, "o.txt")));
            }
            finally
            {
                // Setting them to null removes the variables, so later tests run without them.
                Environment.SetEnvironmentVariable("OBVORIA_ACCOUNT", null);
                Environment.SetEnvironmentVariable("OBVORIA_PASSWORD", null);
            }
        }

        [Fact]
        public void SharePointSignsInThroughItsLoginFormAndDownloadsAChosenFile()
        {
            // The site lives under the shared fixture server; the service gets it with a trailing
            // slash, while the login form gets it without one.
            var site = fixture.Server.Url + "sharepoint/site";
            var service = CloudStorageService.SharePoint.ServiceFactory.Create(new TestAuthHandler(site + "/", @"STANDIN\user", "secret"));
            Assert.Null(Failure(service.Login()));
            var chosen = Folder(Await(service.GetKnownFolder(KnownFolderKey.Documents)), "p.txt", "point");

            var picker = Create(CloudStoragePicker.SharePoint.PickerFactory.Create, Picker.Providers.SHAREPOINT, false);
            var open = Open(picker);
            // The site URL, user and password are typed into their boxes, and then Sign in is
            // clicked.
            On("SharePointLoginForm", form => true, form => Fill(form, "buttonSignIn", "textBoxSiteUrl", site, "textBoxUsername", @"STANDIN\user", "textBoxPassword", "secret"));
            ChooseAndDownload(picker, open, chosen.Name, "p.txt");
            Assert.Equal("point", File.ReadAllText(Path.Combine(localFolder, "p.txt")));
        }

        #region Host and user

        /// <summary>
        /// Uses ':' as the PATH separator: on gives "BrowserFolder:" followed by SystemPath, and
        /// off gives SystemPath alone.
        /// </summary>
        private static void Browser(bool on)
        {
            Environment.SetEnvironmentVariable("PATH", (on ? BrowserFolder + ":" : "") + SystemPath);
        }

        /// <summary>
        /// A fresh folder (named as the test's download folder) holding the file name, made in parent.
        /// </summary>
        private ICloudFolder Folder(ICloudFolder parent, string name, string text)
        {
            // Named after localFolder's last part, a GUID, so each test's folder is new on the
            // service.
            var created = Await(parent.CreateFolder(Path.GetFileName(localFolder), CancellationToken.None));
            Upload(created, name, text);
            return created;
        }

        /// <summary>
        /// The provider's own subkey, such as DROPBOX, is made under keys, and keys itself is
        /// passed as the second key.
        /// </summary>
        private Picker Create(Func<RegistryKey, RegistryKey, IPickerCallback, int, string, int, bool, ulong, Picker> factory, Picker.Providers id, bool combo)
        {
            // CreateSubKey opens the subkey if it already exists, which lets a second picker on
            // the same provider find the first one's token.
            return factory(keys.CreateSubKey(id.ToString()), keys, this, (int)id, id.ToString(), int.MaxValue, combo, 0);
        }

        /// <summary>
        /// Runs on the UI thread and completes with the picker's DownloadList, or null when the
        /// window is cancelled.
        /// </summary>
        private static Task<DownloadList> Open(Picker picker)
        {
            return OnUiThread(() =>
            {
                // The size, result and relative path it returns through ref and out are not
                // checked by the tests.
                int maxDownloadSize = 0, result;
                string relativePath = null;
                return picker.Open(IntPtr.Zero, "Cloud", "OK", "Download 2", PickerOpenFlags.ALLOW_MULTISELECT | PickerOpenFlags.ALLOW_FILE | PickerOpenFlags.ALLOW_FOLDER,
                    "All files(*.*)|*.*", ref maxDownloadSize, out result, ref relativePath, "Tests", PickerDisplayLocations.Desktop, 0);
            });
        }

        /// <summary>
        /// Downloads the chosen entries into localFolder; the task's bool is what the tests assert
        /// true.
        /// </summary>
        private Task<bool> Download(Picker picker, DownloadList list)
        {
            return OnUiThread(() => picker.Download(IntPtr.Zero, "Downloading", "Cancel",
                PickerDownloadAndUploadFlags.SHOW_UI_ONLY_IF_NEEDED | PickerDownloadAndUploadFlags.NEARBY_PARENT_MUST_BE_ACCESSIBLE, localFolder, list, null, null));
        }

        private static Task<T> OnUiThread<T>(Func<T> call)
        {
            // Running continuations asynchronously keeps the awaiting test code off the UI thread
            // when SetResult runs there.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiThread.Value.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Any exception from the picker is carried into the task, so the test's wait
                    // surfaces it instead of it being lost on the UI thread.
                    tcs.SetResult(call());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }));
            return tcs.Task;
        }

        /// <summary>
        /// Waits (bounded) for the window named name to satisfy ready, then acts on it, both on its thread.
        /// </summary>
        private static void On(string name, Func<Form, bool> ready, Action<Form> act)
        {
            // Polls every 50 ms for up to 30 seconds; the Sleep sits in the loop's step, so it
            // runs only after a try that did not return.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(50))
            {
                try
                {
                    // On timeout, the failure names every open form with its labels' texts; this
                    // exception is not caught below, so it ends the test.
                    Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + name + "; open: " + string.Join(", ", Application.OpenForms.Cast<Form>()
                        .Select(open => open.Name + " " + string.Join(" ", open.Controls.OfType<Label>().Select(label => "'" + label.Text + "'")))));
                    // LastOrDefault takes the most recently opened visible form of that name.
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(open => open.Name == name && open.Visible);
                    // Both ready and act run inside one Invoke on the form's thread, so the state
                    // ready saw cannot change before act runs; act runs only when ready is true.
                    if (form != null && (bool)form.Invoke(new Func<bool>(() => ready(form) && Act(act, form))))
                        return;
                }
                catch (InvalidOperationException)
                {
                    // the windows changed meanwhile
                }
            }
        }

        /// <summary>
        /// Lets an Action join ready in one &amp;&amp; expression, so it runs only after ready has
        /// answered true.
        /// </summary>
        private static bool Act(Action<Form> act, Form form)
        {
            act(form);
            return true;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too; Single throws InvalidOperationException when none or
            // several match, which On catches and then retries.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void LogIn(Form form, string password)
        {
            Find<TextBox>(form, "textBoxUsername").Text = CloudServers.MediaFireRoutes.Email;
            Find<TextBox>(form, "textBoxPassword").Text = password;
            Find<Button>(form, "buttonLogin").PerformClick();
        }

        /// <summary>
        /// True only when every name is listed, as "a.txt" and "sub" both are in the Dropbox test.
        /// </summary>
        private static bool Lists(Form form, params string[] names)
        {
            return names.All(name => Find<ListView>(form, "listEntries").Items.Cast<ListViewItem>().Any(item => item.Text == name));
        }

        /// <summary>
        /// In the browse window, opens the folders of path one by one, chooses its last entry and
        /// downloads the choice.
        /// </summary>
        private void ChooseAndDownload(Picker picker, Task<DownloadList> open, params string[] path)
        {
            // For {"Magic Briefcase", "x"}, it double-clicks Magic Briefcase once it is listed,
            // then chooses x once x is listed.
            for (var i = 0; i < path.Length; i++)
            {
                var name = path[i];
                var last = i == path.Length - 1;
                On("PickerBrowseForm", form => Lists(form, name), form => { if (last) Choose(form, name); else Activate(form, name); });
            }
            // Waits for Open's list first, then downloads it into localFolder.
            Assert.True(Await(Download(picker, Await(open))));
        }

        /// <summary>
        /// Types texts into the boxes (name, text, name, text...) and clicks button.
        /// </summary>
        private static void Fill(Form form, string button, params string[] boxesAndTexts)
        {
            for (var i = 0; i < boxesAndTexts.Length; i += 2)
                Find<TextBox>(form, boxesAndTexts[i]).Text = boxesAndTexts[i + 1];
            Find<Button>(form, button).PerformClick();
        }

        private static void Choose(Form form, params string[] names)
        {
            // Selects exactly the named entries and clears every other selection, then clicks OK.
            foreach (ListViewItem item in Find<ListView>(form, "listEntries").Items)
                item.Selected = names.Contains(item.Text);
            Find<Button>(form, "buttonOk").PerformClick();
        }

        /// <summary>
        /// A double-click on the entry named name.
        /// </summary>
        private static void Activate(Form form, string name)
        {
            var list = Find<ListView>(form, "listEntries");
            foreach (ListViewItem item in list.Items)
                item.Selected = item.Text == name;
            // Raises ItemActivate through the protected OnItemActivate, as a double-click would,
            // while only the named entry is selected.
            typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
        }

        #endregion
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Threading;
using MelsaZa;
using Microsoft.Win32;
using RxCertificatesDLL;
using Xunit;

namespace QuaneMex.Tests
{
    // The Options dialog (017) through the plain classes OptionsWindow uses: DlgConfig over the
    // registry (Mono's own here), the licence chain behind its policy values (RxCertificates ->
    // SecurityLibrary -> the stand-in, which refuses), and StringLoader over lang\ENU\lang.xml.
    [Collection("Registry")]
    public class OptionsTests : IDisposable
    {
        private const string SubKey = "Software\\Valletra\\Valletra Burn";

        public OptionsTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SubKey, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SubKey, false);
        }

        // OptionsWindow.Apply sets the dialog's values on its DlgConfig and saves; the next dialog's
        // DlgConfig reads them back (and makes the temp folder).
        [Fact]
        public void AppliedSettingsComeBackFromTheRegistry()
        {
            string temp = Path.Combine(Path.GetTempPath(), "options-" + Guid.NewGuid().ToString("N"));
            DlgConfig config = new DlgConfig(false);
            config.tempPath = temp;
            config.IsForceDiscClosed = false;
            config.IsShowToolTips = false;
            config.IsOnlyShowOptical = true;
            config.IsCompressData = false;
            config.IsEnableMasterPassword = true;
            config.IsQuikerDelete = true;
            config.SetDriveBound(3, false);
            config.SetDriveVerifyLevel(3, 2);
            config.SetDriveEnablePassword(4, false);
            config.Save();

            DlgConfig read = new DlgConfig(false);
            try
            {
                Assert.Equal(temp, read.tempPath);
                Assert.True(Directory.Exists(temp));
                Assert.False(read.IsForceDiscClosed);
                Assert.False(read.IsShowToolTips);
                Assert.True(read.IsOnlyShowOptical);
                Assert.False(read.IsCompressData);
                Assert.True(read.IsEnableMasterPassword);
                Assert.True(read.IsQuikerDelete);
                Assert.False(read.IsDriveBound(3));
                Assert.True(read.IsDriveBound(2));
                Assert.Equal(2, read.GetDriveVerifyLevel(3));
                Assert.False(read.IsDriveEnablePassword(4));
                Assert.True(read.IsDriveEnablePassword(3));
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }

        // Nothing stored and no licence: the certificate chain refuses, callers take their defaults,
        // and OptionsWindow's policy checks (IsHydraValueSuitable, pointed at DlgConfig's) answer
        // false instead of throwing.
        [Fact]
        public void RefusedLicenceLeavesTheDefaults()
        {
            Assert.False(RxCertificates.IsFeatureNameValid());
            Assert.Equal("True", RxCertificates.GetCertificateString("CloudPermission", "True"));

            DlgConfig config = new DlgConfig(false);
            Assert.Null(config.GetHydraValue("Encryption"));
            Assert.False(config.IsHydraValueSuitable("Encryption", "FORCED"));
            Assert.False(config.IsEnableMasterPassword);
            Assert.True(config.IsForceDiscClosed);
            Assert.True(config.IsCompressData);
            Assert.False(config.IsQuikerDelete);
            Assert.True(config.IsDriveBound(0));
            Assert.True(config.IsDriveEnablePassword(25));
        }

        // en-US reads lang\ENU\lang.xml; de-DE has no lang\DEU and falls back to it. The formats
        // take as many arguments as OptionsWindow passes.
        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void StringLoaderReadsLangXml(string culture)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                StringLoader str = new StringLoader();
                Assert.Equal("Options", str.OptionTitle);
                Assert.Equal("CD: ", str.DiscTypeCD);
                Assert.Equal("Valletra Burn 4.1 (version 4.1.0)", string.Format(str.OptionVersionFormat, "Valletra Burn", "4.1", "4.1.0"));
                Assert.Equal("Build 7", string.Format(str.OptionBuildInfoFormat, "7"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }
    }
}

/*
 * Runs the cloud-storage picker from a console: one picker per provider is registered under the
 * user's application registry key, the last one is opened for a multi-select of files and folders,
 * the choice is downloaded into a new temporary folder, and each file and folder that arrived is
 * printed. The Program object is itself the callback handed to every picker; it answers the help,
 * abort and restricted-provider queries with false and drops progress and log text.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CloudStoragePicker;

namespace CloudPicker
{
    // What ClassicQuaneMex's Cloud button does (MainWindow.Cloud_Click and OpenPicker): the pickers
    // in the build are created through their PickerFactory, each with its registry key and all in
    // combo mode; the last one is opened, the choice is downloaded into a fresh folder, and what
    // arrived is printed.
    class Program : IPickerCallback
    {
        /// <summary>
        /// Windows Forms dialogs need a single-threaded COM apartment on the UI thread, so Main
        /// must carry this attribute for the picker's window to open.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            new Program().Cloud_Click();
        }

        private void Cloud_Click()
        {
            CloudStorageService.DesktopExtension.DesktopExtension.Install();
            // UserAppDataRegistry is the per-user key for this application under
            // HKEY_CURRENT_USER; each provider gets its own subkey below it (opened, or created on
            // first run), and the parent key is passed along as well.
            var keys = Application.UserAppDataRegistry;
            // All eleven calls pass the same trailing arguments, so the providers differ only in
            // their subkey, numeric id and upper-case name; the return values of the first ten are
            // discarded.
            CloudStoragePicker.Dropbox.PickerFactory.Create(keys.CreateSubKey("Dropbox"), keys, this, (int)Picker.Providers.DROPBOX, "DROPBOX", int.MaxValue, true, 0);
            CloudStoragePicker.GoogleDrive.PickerFactory.Create(keys.CreateSubKey("GoogleDrive"), keys, this, (int)Picker.Providers.GOOGLEDRIVE, "GOOGLEDRIVE", int.MaxValue, true, 0);
            CloudStoragePicker.SkyDrive.PickerFactory.Create(keys.CreateSubKey("SkyDrive"), keys, this, (int)Picker.Providers.SKYDRIVE, "SKYDRIVE", int.MaxValue, true, 0);
            CloudStoragePicker.Box.PickerFactory.Create(keys.CreateSubKey("Box"), keys, this, (int)Picker.Providers.BOX, "BOX", int.MaxValue, true, 0);
            CloudStoragePicker.SugarSync.PickerFactory.Create(keys.CreateSubKey("SugarSync"), keys, this, (int)Picker.Providers.SUGARSYNC, "SUGARSYNC", int.MaxValue, true, 0);
            CloudStoragePicker.SharePoint.PickerFactory.Create(keys.CreateSubKey("SharePoint"), keys, this, (int)Picker.Providers.SHAREPOINT, "SHAREPOINT", int.MaxValue, true, 0);
            CloudStoragePicker.ObvoRia.PickerFactory.Create(keys.CreateSubKey("ObvoRia"), keys, this, (int)Picker.Providers.OBVORIA, "OBVORIA", int.MaxValue, true, 0);
            CloudStoragePicker.CloudMe.PickerFactory.Create(keys.CreateSubKey("CloudMe"), keys, this, (int)Picker.Providers.CLOUDME, "CLOUDME", int.MaxValue, true, 0);
            CloudStoragePicker.FTP.PickerFactory.Create(keys.CreateSubKey("FTP"), keys, this, (int)Picker.Providers.FTP, "FTP", int.MaxValue, true, 0);
            CloudStoragePicker.AmazonS3.PickerFactory.Create(keys.CreateSubKey("AmazonS3"), keys, this, (int)Picker.Providers.AMAZONS3, "AMAZONS3", int.MaxValue, true, 0);
            // Only this last picker is kept, so MediaFire is the one that OpenPicker shows.
            var picker = CloudStoragePicker.MediaFire.PickerFactory.Create(keys.CreateSubKey("MediaFire"), keys, this, (int)Picker.Providers.MEDIAFIRE, "MEDIAFIRE", int.MaxValue, true, 0);
            try
            {
                OpenPicker(picker, "Cloud");
            }
            catch (Exception e)
            {
                // A wrapped failure is reported by its inner message, but only one level down: an
                // exception nested twice shows its middle message.
                Console.WriteLine((e.InnerException ?? e).Message);
            }
        }

        private void OpenPicker(Picker picker, string pickername)
        {
            string relativePath = null;
            // maxDownloadSize goes in as 0 and relativePath as null; both are ref, so Open may
            // change them, and relativePath is later joined to the download folder.
            int maxDownloadSize = 0, pickerResult;
            DownloadList downloads = null;
            try
            {
                // A failing Open is only printed, which leaves downloads null and ends in the same
                // "Nothing chosen." path as a cancelled dialog.
                downloads = picker.Open(IntPtr.Zero, pickername, "OK", "Download 2",
                    PickerOpenFlags.ALLOW_MULTISELECT | PickerOpenFlags.ALLOW_FILE | PickerOpenFlags.ALLOW_FOLDER, "All files(*.*)|*.*",
                    ref maxDownloadSize, out pickerResult, ref relativePath, "CloudPicker", PickerDisplayLocations.Desktop, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            if (downloads == null)
            {
                Console.WriteLine("Nothing chosen.");
                return;
            }

            // TickCount gives each run its own subfolder, for example
            // %TEMP%\CloudDownload\5234871; two runs in the same millisecond would share one, and
            // after about 24.9 days of uptime the number turns negative, giving a name such as
            // "-123".
            var path = Path.Combine(Path.GetTempPath(), "CloudDownload", Environment.TickCount.ToString());
            Directory.CreateDirectory(path);
            if (picker.Download(IntPtr.Zero, "Downloading", "Cancel",
                    PickerDownloadAndUploadFlags.SHOW_UI_ONLY_IF_NEEDED | PickerDownloadAndUploadFlags.NEARBY_PARENT_MUST_BE_ACCESSIBLE, path, downloads, null, null))
            {
                Console.WriteLine("Downloaded into " + path + ":");
                // Substring(path.Length + 1) removes the download folder and its separator, so a
                // file prints as, for example, "docs\a.txt  (12 bytes)" and a folder as "docs/".
                foreach (var entry in Directory.GetFileSystemEntries(Path.Combine(path, relativePath), "*", SearchOption.AllDirectories))
                    Console.WriteLine("  " + entry.Substring(path.Length + 1) + (File.Exists(entry) ? "  (" + new FileInfo(entry).Length + " bytes)" : "/"));
            }
        }

        /// <summary>
        /// Giving false for help, abort and restriction and ignoring progress and log calls means
        /// the picker gets no help page, is never told the user aborted, and treats every provider
        /// as allowed.
        /// </summary>
        public bool OnHelp() { return false; }
        public bool IsAbortByUser() { return false; }
        public void OnProgressValue(int value) { }
        public void OnProgressText(string text) { }
        public bool IsRestrictedProvider(int provider_id) { return false; }
        public void RunLogText(int opcode, int error, string name) { }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker
{
    /// <summary>
    /// The kind of picker each provider's picker is. FOLDERONLY pickers list folders only.
    /// </summary>
    public enum PickerType
    {
        FOLDERONLY,
        OBVORIA,
        Combined,
        Box,
        Dropbox,
        ptGoogleDrive,
        Cloud,
        SharePoint,
    }

    /// <summary>
    /// What Open lets the user choose.
    /// </summary>
    [Flags]
    public enum PickerOpenFlags
    {
        NONE = 0,
        ALLOW_FILE = 1 << 0,
        ALLOW_FOLDER = 1 << 1,
        ALLOW_MULTISELECT = 1 << 2,
    }

    /// <summary>
    /// Where a host shows the picker in the Windows shell; the picker's own window ignores them.
    /// </summary>
    [Flags]
    public enum PickerDisplayLocations
    {
        None = 0,
        Desktop = 1 << 0,
        ExplorerNameSpace = 1 << 1,
        TitleBar = 1 << 2,
        WindowsShell = 1 << 3,
        LeftNavigationPanel = 1 << 4,
        WindowsExplorerToolBar = 1 << 5,
        MapNetworkDriveMenu = 1 << 6,
        InternetExplorerToolBar = 1 << 7,
        SaveAsFileMenu = 1 << 8,
    }

    /// <summary>
    /// SHOW_UI_ONLY_IF_NEEDED: the progress window shows only once a transfer takes a while.
    /// NEARBY_PARENT_MUST_BE_ACCESSIBLE: the local folder must already exist.
    /// </summary>
    [Flags]
    public enum PickerDownloadAndUploadFlags
    {
        NONE = 0,
        SHOW_UI_ONLY_IF_NEEDED = 1 << 0,
        NEARBY_PARENT_MUST_BE_ACCESSIBLE = 1 << 1,
    }

    /// <summary>
    /// The host's side of a picker: help, the user's abort (polled during a download), progress,
    /// the providers it hides from the combined picker, and the log of each item downloaded
    /// (opcode 0: download; error 0: written).
    /// </summary>
    public interface IPickerCallback
    {
        bool OnHelp();
        bool IsAbortByUser();
        void OnProgressValue(int value);
        void OnProgressText(string text);
        bool IsRestrictedProvider(int provider_id);
        void RunLogText(int opcode, int error, string name);
    }

    /// <summary>
    /// What the user chose in Open, handed back to Download. Each entry reaches its own service,
    /// so in combo mode any of the pickers downloads what another provider listed.
    /// </summary>
    public class DownloadList : List<ICloudEntry>
    {
        internal DownloadList(IEnumerable<ICloudEntry> entries)
            : base(entries)
        {
        }
    }

    public static class WzFlatUtils
    {
        /// <summary>
        /// The flat look of the login forms: flat buttons and single-line text boxes.
        /// </summary>
        public static void InitFlatForm(Form form)
        {
            foreach (var button in form.Controls.OfType<ButtonBase>())
                button.FlatStyle = FlatStyle.Flat;
            foreach (var textBox in form.Controls.OfType<TextBoxBase>())
                textBox.BorderStyle = BorderStyle.FixedSingle;
        }
    }
}

namespace CloudStoragePicker.Graphics
{
    internal static class IconImages
    {
        /// <summary>
        /// The providers' icons for a list, in order (a missing icon stays blank).
        /// </summary>
        public static ImageList Create(IEnumerable<Icon> icons)
        {
            var images = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            foreach (var icon in icons)
                images.Images.Add(icon != null ? icon.ToBitmap() : new Bitmap(16, 16));
            return images;
        }
    }
}

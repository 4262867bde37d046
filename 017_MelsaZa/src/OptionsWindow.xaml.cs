/*
 * Backs a WPF options dialog that loads burn settings from a DlgConfig, lets the user edit general
 * and per-drive options, and writes them back. The constructor fills the general controls and
 * builds one DriveEntry per eligible drive. Each entry is restricted by Hydra certificate values,
 * PMF results from the native DLL and a registry key. ShowOptionsDlg then derives the tri-state
 * header checkboxes from the drive list, applies the same policy sources to control visibility and
 * enabled state, and shows the window modally. Most edit handlers call EnableApplyButton, which
 * compares the form and the drive entries against dlgConfig. Apply writes everything back, saves,
 * and broadcasts a registered window message, while the advanced tab reads device speeds and media
 * types once, the first time it is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Welrano.ManagedStorage;
using System.Timers;
using System.Windows.Interop;

namespace MelsaZa
{               
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set from the localized strings in each constructor call. Being static, it is shared by
        /// every instance and holds the value from the most recently constructed window.
        /// </summary>
        public static string MaxString = string.Empty;
        /// <summary>
        /// Backing field for VerifyLevelProperty. DriveVerifyLevelChanged sets it to the level all
        /// drives share, or to 0 when they differ, and VerifyLevelButton_Click copies it into every
        /// drive.
        /// </summary>
        private int _verifyLevel;
        /// <summary>
        /// Set by ShowOptionsDlg before the window is shown. When false, the DefaultPassword button
        /// stays disabled in EncryptionCheckBox_Click and ShowOptionControls, and a PMF default
        /// password no longer forces the encryption checkbox on.
        /// </summary>
        public bool _enableDefaultPassword;
        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process of the
        /// session, so other windows that register this text can recognise Apply's broadcast. The
        /// ID is registered once, when the type is first used.
        /// </summary>
        public static uint OptionsSettingChangedMessageID = RegisterWindowMessage("Valletra Burn Setting Changed.");
        /// <summary>
        /// Matched in WndProc; a window that receives this registered message closes itself.
        /// </summary>
        public static uint PackWindowCloseMessageID = RegisterWindowMessage("Pack Window Close");

        #region Hydra Security Parameter
        /// <summary>
        /// These parameter names are passed to IsHydraValueSuitable or GetHydraValue, and the
        /// HYDRA_VALUE_* strings are the upper-case values they are compared with.
        /// </summary>
        private const string HYDRA_SECURITYLEVEL = "SecurityLevel";
        private const string HYDRA_ENCRYPTION = "Encryption";
        private const string HYDRA_FORCEDISCCLOSEDMODE = "ForceDiscClosedMode";
        private const string HYDRA_QUICKERDELETE = "QuickerDelete";
        private const string HYDRA_SHOWLOCALDRIVES = "ShowLocalDrives";
        private const string HYDRA_VALUE_NONE = "NONE";
        private const string HYDRA_VALUE_SECUREPLUS = "SECUREPLUS";
        private const string HYDRA_VALUE_FORCED = "FORCED";
        private const string HYDRA_VALUE_DEFAULT = "DEFAULT";
        private const string HYDRA_VALUE_OFF = "OFF";
        private const string HYDRA_VALUE_ADMINISTRATOR = "ADMINISTRATOR";
        private const int CLOSED_VALUE_DEFAULT_OPEN = 0x00000000;
        private const int CLOSED_VALUE_FORCE_CLOSED = 0x00000001;
        private const int CLOSED_VALUE_DEFAULT_CLOSED = 0x00000002;
        private const string HYDRA_VALUE_ALL = "ALL";
        private const string HYDRA_VALUE_REMOVABLE = "REMOVABLE";
        private const string HYDRA_VALUE_LOCALDISK = "LOCALDISK";
        private const string HYDRA_VALUE_ENABLE = "ENABLE";
        private const string HYDRA_VALUE_DISABLE = "DISABLE";
        /// <summary>
        /// Unlike the other parameters, LoggingLevel is read with GetHydraValue and compared
        /// case-sensitively against the STRING_LOGGINGLEVEL_* values in ShowOptionControls.
        /// </summary>
        private const string HYDRA_LOGGING = "LoggingLevel";
        private const string STRING_LOGGINGLEVEL_DISABLED = "Disable";
        private const string STRING_LOGGINGLEVEL_OPTIONAL = "Optional";
        private const string STRING_LOGGINGLEVEL_FORCED = "Force";
        private const string HYDRA_DEFAULTENABLEENCRYPTION = "DefaultEnableEncryption";
        private const string HYDRA_DEFAULTENABLEMASTERPASSWORD = "DefaultEnableMasterPassword";
        /// <summary>
        /// Registry value names read through dlgConfig.ReadLocalRegistryKey. ForceDiscClosed only
        /// has to exist to lock the close-disc checkbox, while EnableNoSecureBurn must read as the
        /// int 1 to unlock per-drive encryption.
        /// </summary>
        private const string REG_FORCEDISCCLOSED = "ForceDiscClosed";
        private const string REG_ENABLENOSECUREBURN = "EnableNoSecureBurn";
        /// <summary>
        /// Bindable verify level. PropertyChanged is raised only when the value actually changes,
        /// so setting the same level twice causes no binding update.
        /// </summary>
        public int VerifyLevelProperty
        {
            get
            {
                return _verifyLevel;
            }

            set
            {
                if (_verifyLevel != value)
                {
                    _verifyLevel = value;
                    OnPropertyChanged("VerifyLevelProperty");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name only when at least one handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Working copy of the saved settings. The constructor and ShowOptionControls load the form
        /// from it, IsSettingsChanged compares against it, and Apply writes the form back into it
        /// before calling Save.
        /// </summary>
        private DlgConfig dlgConfig = new DlgConfig(false);
        /// <summary>
        /// Holds one DriveEntry per drive accepted by InitDriveList; both general list views bind
        /// to this same collection.
        /// </summary>
        private Drivers driveList = new Drivers();
        /// <summary>
        /// Holds the same DriveEntry objects as driveList, minus fixed and removable disks. Edits
        /// made in the advanced view therefore show up in driveList and are written by Apply, which
        /// iterates driveList.
        /// </summary>
        private Drivers driveListForAdvance = new Drivers();

        /// <summary>
        /// The leading space is part of the match: GetVersionAndProductName looks for this text
        /// inside the product name and moves it onto the version string.
        /// </summary>
        string enterpriseDisplayName = " Enterprise";
        /// <summary>
        /// Input that GetVersionAndProductName trims to the shown version number. It is also the
        /// fallback when a version string is empty or contains the text null.
        /// </summary>
        const string displayVersion = "4.0.0.0";

        public string _password = string.Empty;
        public string _logFilePath = string.Empty;

        /// <summary>
        /// Password chosen in DefaultPasswordInputWindow but not yet applied. While it is
        /// non-empty, IsSettingsChanged always reports a change, and Apply copies it into Password.
        /// </summary>
        private string defaultPassword = string.Empty;

        public bool _updateKeyPressed = false;

        // flag for the first time to make sure initialize need
        private bool flag = true;

        #region Drive type definition
        /// <summary>
        /// Values stored in DriveEntry.DriveType. They equal the numeric values of
        /// System.IO.DriveType.Removable and Fixed, and entries with either value are kept out of
        /// the advanced list.
        /// </summary>
        private const int DriveTypeRemovable = 2;
        private const int DriveTypeFixed = 3;
        #endregion
        #region GetFileInfo constant
        /// <summary>
        /// Capacity of the StringBuilder handed to GetPMFLogFilePath.
        /// </summary>
        const int MAX_PATH = 256;
        /// <summary>
        /// With SHGFI_DISPLAYNAME the shell fills the szDisplayName field of the passed SHFILEINFO
        /// with the display name for the path.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);
        public const uint SHGFI_DISPLAYNAME = 0x000000200;
        #endregion

        [DllImport("user32.dll")]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Sent to HWND_BROADCAST, SendNotifyMessage reaches every top-level window and does not
        /// wait for windows on other threads to process it, so Apply does not block on them.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendNotifyMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// Filled by InitOpticalDrive, mapping each optical drive path to its upper-cased vendor
        /// name.
        /// </summary>
        private Dictionary<string, string> dicLocalOpticalDriveAndVendorName = null;
        /// <summary>
        /// Maps a vendor name to its hidden flag and is loaded by dlgConfig.ReadVendorRegistryKey.
        /// A vendor present here makes its drives hideable.
        /// </summary>
        private Dictionary<string, bool> dicHideSpecialVendorOpticalDrive = null;

        #region Import DlLConfigMix.dll interface
        /// <summary>
        /// Native policy queries. The bool results are used as flags, and the int results are
        /// compared with 240, which the code handles as a separate branch, and otherwise with 1 for
        /// checked.
        /// </summary>
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool GetPMFSettings();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsPMFDefaultPasswordExist();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsPMFEnablePassword();
        
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsPMFEnableNoSecureBurn();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsDefaultPasswordExist();

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsUSBDrive(int drive);

        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsPMFEnableMasterPassword();
       
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsPMFEnableCloseDisc();
       
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsPMFEnableLogging();
        [DllImport("DDTConfigMix.dll", EntryPoint = "GetLogFilePath", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void GetPMFLogFilePath(StringBuilder filePath);
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsSupportCompress();
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsSupportMasterPassword();
        [DllImport("DDTConfigMix.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern int IsEnableCloseDisc();
        #endregion
   
        /// <summary>
        /// Loads every general control from dlgConfig, builds the drive list and hides options that
        /// the certificate or the native DLL do not support. Policy-based enabling is left to
        /// ShowOptionControls, which ShowOptionsDlg runs before showing the window.
        /// </summary>
        public OptionsWindow()
        {
            InitializeComponent();
            // The LocalizedStrings resource can only be reached after InitializeComponent has
            // loaded the XAML resources.
            StringLoader str = (StringLoader)this.Resources["LocalizedStrings"];
            this.Options.Title = str.OptionTitle;       
            MaxString = str.Max;

            this.temporaryFileLocation.Text = dlgConfig.tempPath;
            this.CloseDVDCheckBox.IsChecked = dlgConfig.IsForceDiscClosed;
            this.ShowToolTipsCheckBox.IsChecked = dlgConfig.IsShowToolTips;
            this.ShowOpticalCheckBox.IsChecked = dlgConfig.IsOnlyShowOptical;
            this.AutoEditFileList.IsChecked = dlgConfig.IsAutoEditFileList;

            //set max height
            Double height = SystemParameters.PrimaryScreenHeight;
            // Keeps the options scroll area within 85 percent of the primary screen height; a
            // screen 1080 high gives 918.
            this.scrollViewerOptionTab.MaxHeight = height * .85;

            //set version info
            string ui_string, version;
            // The version argument is the displayVersion constant, not the product version, so
            // version comes out as 4.0, plus the Enterprise suffix when the product name contains
            // it.
            GetVersionAndProductName(dlgConfig.GetProductName(), displayVersion, out ui_string, out version);

            // Both strings fall back to displayVersion when they are empty or contain the text
            // null.
            if (version.Length == 0 || version.Contains("null"))
            {
                version = displayVersion;
            }
            string versionString = dlgConfig.GetProductVersion();
            if (versionString.Length == 0 || versionString.Contains("null"))
            {
                versionString = displayVersion;
            }


            this.VersionTextBlock.Text = string.Format(str.OptionVersionFormat, ui_string, version, versionString);
            this.BuildInfoTextBlock.Text = string.Format(str.OptionBuildInfoFormat, dlgConfig.GetProductBuildInfo());
            // Replaces the fixed product phrase in the localized caption with the product name
            // from GetVersionAndProductName.
            EnableQuaneMexCheckBox.Content = str.EnableQuaneMex.Replace("Valletra Burn", ui_string);
            /*
             * Hydra parameter "Encryption":
             * when it is "FORCED" the captions for forced encryption are shown.
             */
            if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED))
            {
                DefaultPassword.Content = str.OptionForcedPasswordBtnName;
                EncryptionCheckBoxText.Text = str.OptionForcedSecureSwitch;
            }
            else
            {
                DefaultPassword.Content = str.OptionPasswordBtnName;
                EncryptionCheckBoxText.Text = str.OptionSecureSwitch;
            }

            /*
             * this is the Hydra item for Quicker Delete.
             * when hydra is "ENABLE"  means show this checkBox 
             * otherwise hide it at this version.
             */
            if (IsHydraValueSuitable(HYDRA_QUICKERDELETE, HYDRA_VALUE_ENABLE))
            {
                // The saved value is shown only when the certificate enables the feature.
                this.QuickerDelete.Visibility = Visibility.Visible;
                this.QuickerDelete.IsChecked = dlgConfig.IsQuikerDelete;
            }
            else
            {
                this.QuickerDelete.Visibility = Visibility.Collapsed;
                // The chained assignment also clears the setting in dlgConfig, so
                // IsSettingsChanged sees no difference and Apply saves it as off.
                this.QuickerDelete.IsChecked = dlgConfig.IsQuikerDelete = false ;
            }
            /*
             * check if current resource support compress,enable or disable the compress option
             */
            if (IsSupportCompress())
            {
                this.AllowCompressData.Visibility = Visibility.Visible;
                this.AllowCompressData.IsChecked = dlgConfig.IsCompressData;
            }
            else
            {
                this.AllowCompressData.Visibility = Visibility.Collapsed;
                // As with QuickerDelete, when compression is unsupported the stored value is
                // cleared along with the checkbox.
                this.AllowCompressData.IsChecked = dlgConfig.IsCompressData = false;
            }
            if(IsSupportMasterPassword())
            {
                this.MasterPasswordCheckBox.Visibility = Visibility.Visible;
                this.MasterPasswordDesc.Visibility = Visibility.Visible;
                this.MasterPasswordCheckBox.IsChecked = dlgConfig.IsEnableMasterPassword;
            }
            else
            {
                this.MasterPasswordCheckBox.Visibility = Visibility.Collapsed;
                this.MasterPasswordDesc.Visibility = Visibility.Collapsed;
                // The description text is hidden together with the checkbox, and the stored flag
                // is cleared.
                this.MasterPasswordCheckBox.IsChecked = dlgConfig.IsEnableMasterPassword = false;
            }

            // Builds driveList and driveListForAdvance and binds them to the list views. The
            // header checkboxes derived from them are set later, in ShowOptionsDlg.
            InitDriveList();
        }

        private void GetVersionAndProductName(string product, string version, out string productName, out string versionNum)
        {
            // When either input is null, both outputs start empty and only the non-null input is
            // copied, untrimmed.
            if (product == null || version == null)
            {
                productName = versionNum = "";
                if (product != null) productName = product;
                if (version != null) versionNum = version;
                return;
            }

            productName = product;
            versionNum = version;

            // remove build part
            int dot = versionNum.LastIndexOf('.');
            // Each cut needs a dot after position 0. A version of 4.0 loses one part and becomes
            // 4, and a version of 4 is returned unchanged.
            if (dot > 0)
            {
                versionNum = versionNum.Substring(0, dot);
                dot = versionNum.LastIndexOf('.');
                if (dot > 0) versionNum = versionNum.Substring(0, dot);
            }

            // handle Enterprise
            dot = product.IndexOf(this.enterpriseDisplayName);
            // A match at position 0 is not treated as a suffix, so a product name that starts with
            // the Enterprise text is left whole.
            if (dot > 0)
            {
                productName = product.Substring(0, dot);
                versionNum += this.enterpriseDisplayName;
            }
        }

        /// <summary>
        /// The HwndSource exists only once the window handle has been created, so the message hook
        /// is attached here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Only the pack-close message is acted on. Handled is never set and zero is returned, so
        /// every message still reaches the window's normal processing.
        /// </summary>
        private IntPtr WndProc( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            if( msg == PackWindowCloseMessageID ) // temparary for pack level update hydra interface mix
            {
                // Closing is queued on the dispatcher, so it runs after this hook returns rather
                // than inside message processing.
                Dispatcher.BeginInvoke(new Action(() => 
                {    
                    Close();
                }));
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Rebuilds both vendor dictionaries: the hide flags come from dlgConfig, and the
        /// path-to-vendor map comes from opening each optical device in turn.
        /// </summary>
        private void InitOpticalDrive()
        {
          
            dicLocalOpticalDriveAndVendorName = new Dictionary<string, string>();
            dicHideSpecialVendorOpticalDrive = new Dictionary<string, bool>();
            dlgConfig.ReadVendorRegistryKey(ref dicHideSpecialVendorOpticalDrive);
            Device device = new Device();
            uint optical_count = device.get_DeviceCount(Device.ScanOptical);

            for (uint i = 0; i < optical_count; ++i)
            {
                Device devElem = new Device();
                // Device numbers passed to Open are 1-based, hence i + 1.
                devElem.Open(i + 1, string.Empty);

                // Only optical devices that report both a drive path and a vendor are recorded.
                // Dictionary.Add throws if two devices report the same path.
                if (devElem.DeviceType == Device.IsOptical && string.IsNullOrEmpty(devElem.DeviceDrivePath) == false && string.IsNullOrEmpty(devElem.DeviceVendor) == false)
                {
                    // Upper-casing gives one casing for the lookup in
                    // dicHideSpecialVendorOpticalDrive and for the vendor comparison in
                    // DriveHiddenCheckBox_Click.
                    dicLocalOpticalDriveAndVendorName.Add(devElem.DeviceDrivePath, devElem.DeviceVendor.ToUpper());
                }
                // Each device is closed after it is read, whether or not it was recorded.
                devElem.Close();
            }
        }

        // make all the drive list
        private void InitDriveList()
        {
            //get the information of all available drives
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            // One SHFILEINFO is reused for every drive; each SHGetFileInfo call overwrites the
            // display name before it is read.
            SHFILEINFO fileinfo = new SHFILEINFO();
            InitOpticalDrive();
            foreach (DriveInfo d in allDrives)
            {
                // Gives 0 for A and 2 for C, and this index is the key for every per-drive
                // dlgConfig call.
                int index = this.DriveLetterToIndex(d.Name);
                bool IsUSB = IsUSBDrive(index);

                //add cdrom or by default types into list
                if ((d.DriveType == DriveType.CDRom) || this.IsDriveTypeAllowed(d.DriveType) || IsUSB)
                {
                    SHGetFileInfo(d.Name, 0, ref fileinfo, (uint)Marshal.SizeOf(fileinfo), SHGFI_DISPLAYNAME);

                    // The entry starts from the saved bound, password and verify level for this
                    // index, and the steps below may override them.
                    DriveEntry drv = new DriveEntry(fileinfo.szDisplayName, index, dlgConfig.IsDriveBound(index),
                        dlgConfig.IsDriveEnablePassword(index), dlgConfig.GetDriveVerifyLevel(index));

                    //set the drive launch enable status
                    if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                    {
                        drv.IsOptionLaunchEnable = false;
                        drv.IsBound = false ;
                        // A USB drive that Windows reports as fixed is still tagged as removable.
                        if (d.DriveType == DriveType.Removable || IsUSB)
                        {
                            drv.DriveType = DriveTypeRemovable; //Treat USB sticks as removable so they will get a distinguishing icon
                        }
                        else
                        {
                            drv.DriveType = DriveTypeFixed; //Harddisk or RAID array
                        }
                    }//if
                    else
                        drv.IsOptionLaunchEnable = true;

                    //set the special vendor optical drive
                    if (d.DriveType == DriveType.CDRom && dicLocalOpticalDriveAndVendorName.ContainsKey(d.Name.Substring(0, 1)))
                    {
                        drv.VendorName = dicLocalOpticalDriveAndVendorName[d.Name.Substring(0, 1)];
                        // Only vendors listed in the hide dictionary get a hide option, and their
                        // hidden flag is taken from that dictionary.
                        if (dicHideSpecialVendorOpticalDrive.ContainsKey(drv.VendorName))
                        {
                            drv.CanHidden = true;
                            drv.IsHidden = dicHideSpecialVendorOpticalDrive[drv.VendorName];
                            // Subtracting 65 gives the index of an upper-case letter, so E gives
                            // 4. The hidden flag is written into dlgConfig while the list is
                            // built, before any user edit.
                            dlgConfig.SetDriveHidden(d.Name[0] - 65, drv.IsHidden);

                        }

                    }//if


                    //1. init the checkBox, according to IT staff's setting, if the they have forced clear all password/encryption/masterpassword,
                    //the end user -->will always Enalbe
                    if (GetPMFSettings() && !IsPMFEnableNoSecureBurn())
                    {
                        // EncryptionCheckBox_Click changes only entries whose IsPasswordUnforced
                        // is true, so false keeps this drive at the value set here.
                        drv.IsEnablePassword = true;
                        drv.IsPasswordUnforced = false; // can't change,check is forced
                    }

                    //check Hydra parameter and judge if Hydra set the password forced
                    if (!GetPMFSettings() && IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) && IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_SECUREPLUS))
                    {
                        // Without PMF settings, forced encryption at the SECUREPLUS level locks
                        // the drive's checkbox but leaves its saved value.
                        drv.IsPasswordUnforced = false;
                    }

                    //2. check registry to see if IT staff force no new CD/DVD permit to enable security
                    if (!GetPMFSettings() && dlgConfig.ReadLocalRegistryKey(REG_ENABLENOSECUREBURN) != null && (int)dlgConfig.ReadLocalRegistryKey(REG_ENABLENOSECUREBURN) == 1)
                    {
                        // A registry value of 1 unlocks the drive again, overriding the Hydra lock
                        // above when there are no PMF settings.
                        drv.IsPasswordUnforced = true;                      
                    }
                    //3. local hard drives and removable drives are always secured
                    if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                    {
                        drv.IsEnablePassword = true;
                        drv.IsPasswordUnforced = false; // can't change, harddrive,always secure
                    }

                    //lastly, if encryption is turned off or security level is none, the password is cleared and can't be changed
                    if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_OFF) || IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_NONE))
                    {
                        // Applied last, so it wins over every earlier step, including the
                        // always-secure rule for local disks.
                        drv.IsEnablePassword = false;
                        drv.IsPasswordUnforced = false;
                    }
                    
                    driveList.Add(drv);
                }//if               
            }

            // The advanced entries are the same objects as those in driveList; only entries whose
            // DriveType is neither local constant are added.
            foreach (DriveEntry drv in driveList)
            {
                if (drv.DriveType != DriveTypeFixed && drv.DriveType !=  DriveTypeRemovable)
                {
                    driveListForAdvance.Add(drv);
                }
            }
            // Both general views share driveList, so a change made in either one is seen by the
            // other and by Apply.
            generalSettingsListView.ItemsSource = driveList;
            generalSettingsListViewWithNoPasswordOptions.ItemsSource = driveList;
            advancedSettingsListView.ItemsSource = driveListForAdvance;
        }

        // this function can only work on English drive letter !!!
        private int DriveLetterToIndex(string driveLetter)
        {
            // Example: d:\ gives 3 and C:\ gives 2, while a name whose first character is not an
            // ASCII letter gives -1.
            if (driveLetter[0] >= 'a' && driveLetter[0] <= 'z')
                return driveLetter[0] - 'a';
            if (driveLetter[0] >= 'A' && driveLetter[0] <= 'Z')
                return driveLetter[0] - 'A';
            return -1;
        }

        /// <summary>
        /// The header checkboxes are synced from the drive entries before ShowOptionControls runs.
        /// ShowOptionControls reads EncryptionCheckBox.IsChecked, which is null when drives differ,
        /// to pick defaults and the DefaultPassword state. ShowDialog blocks until the window
        /// closes.
        /// </summary>
        public void ShowOptionsDlg(bool enableDefaultPassword)
        {
            _enableDefaultPassword = enableDefaultPassword;
            DriveBoundChanged();
            DriveVerifyLevelChanged();
           
            DriveEncryptionChanged();
            ShowOptionControls();
            this.ShowDialog();
        }

        private void BrowserButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms folder picker. The path changes only on OK, but the Apply state is
            // recomputed either way.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                temporaryFileLocation.Text = dlg.SelectedPath;
            }
            EnableApplyButton();
        }

        private void ShowOpticalCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        /// <summary>
        /// Only launch-enabled drives follow the header, and an indeterminate (null) header counts
        /// as unchecked and unbinds them.
        /// </summary>
        private void EnableQuaneMexCheckBox_Click(object sender, RoutedEventArgs e)
        {
            foreach (DriveEntry drv in driveList)
            {
                if (drv.IsOptionLaunchEnable)
                {
                    drv.IsBound = EnableQuaneMexCheckBox.IsChecked == true;
                }
                
            }
            EnableApplyButton();
        }

        private void VerifyLevelButton_Click(object sender, RoutedEventArgs e)
        {
            // The verify level is copied to every drive only while the apply-to-all checkbox is
            // ticked; otherwise the click changes nothing.
            if (ApplyVerficationCheckBox.IsChecked == true)
            {
                foreach (DriveEntry drv in driveList)
                {
                    drv.VerifyLevel = VerifyLevelProperty;
                }
                EnableApplyButton();
            }
        }

        private void EncryptionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Drives locked by policy keep their value, and a null header clears the unlocked
            // ones.
            foreach (DriveEntry drv in driveList)
            {
                if (drv.IsPasswordUnforced)
                {
                    drv.IsEnablePassword = EncryptionCheckBox.IsChecked == true;
                }   
            }
         
            // The button is enabled only when no PMF default password exists, ShowOptionsDlg
            // allowed default passwords, and encryption is checked.
            DefaultPassword.IsEnabled = ((IsPMFDefaultPasswordExist() == true) || (this._enableDefaultPassword == false)) ? false : (EncryptionCheckBox.IsChecked == true);
           
            EnableApplyButton();
        }

        private void MasterPassowrdCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        private void CloseDVDCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        /// <summary>
        /// Resets the general controls and each drive's bound, encryption and verify level to
        /// DlgConfig defaults without saving. MasterPasswordCheckBox, EnableLoggingCheckBox, hidden
        /// flags and advanced values are left as they are, and Apply or OK is still needed to store
        /// the result.
        /// </summary>
        private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            DlgConfig defaultDlg = DlgConfig.DefaultSettings();

            this.temporaryFileLocation.Text = defaultDlg.tempPath;
            this.CloseDVDCheckBox.IsChecked = defaultDlg.IsForceDiscClosed;
            this.ShowToolTipsCheckBox.IsChecked = defaultDlg.IsShowToolTips;
            this.ApplyVerficationCheckBox.IsChecked = false;
            this.ShowOpticalCheckBox.IsChecked = defaultDlg.IsOnlyShowOptical;
            this.AutoEditFileList.IsChecked = defaultDlg.IsAutoEditFileList;
            this.AllowCompressData.IsChecked = defaultDlg.IsCompressData;
            this.QuickerDelete.IsChecked = defaultDlg.IsQuikerDelete;

            int index;
            foreach (DriveEntry drv in driveList)
            {
                index = drv.DriveIndex;

                //set drive(optical disc) bound
                if (drv.IsOptionLaunchEnable)
                {
                    // Bound is restored only for launch-enabled drives, which keeps local disks
                    // unbound.
                    drv.IsBound = defaultDlg.IsDriveBound(index);
                }
                //set drive(optical disc)  enable password (encryption)
                drv.IsEnablePassword = defaultDlg.IsDriveEnablePassword(index);

                //set drive(optical disc)  Verifymethod
                drv.VerifyLevel = defaultDlg.GetDriveVerifyLevel(index);
            }


            // The headers are recomputed after the entries change so that they show the reset
            // values.
            DriveBoundChanged();
            DriveVerifyLevelChanged();           
            DriveEncryptionChanged();
            
            EnableApplyButton();
        }

        /// <summary>
        /// Collects a default password and holds it in defaultPassword until Apply. Cancelling
        /// leaves any earlier choice untouched.
        /// </summary>
        private void DefaultPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            DefaultPasswordInputWindow defaultPasswordInput = new DefaultPasswordInputWindow();

            defaultPasswordInput.Topmost = true;

            bool? isSuccess = defaultPasswordInput.ShowDialog();

            if (!(bool)isSuccess) // 取消窗口，不应该有动作
            {
                return;
            }

            // 只有当上一个确定窗口关闭后才会走到下面的代码 
            // 所以当前把默认密码记录下来，apply按钮点击时保存这个值
            this.defaultPassword = defaultPasswordInput.Password();

            // Apply is enabled directly here rather than through IsSettingsChanged; a non-empty
            // defaultPassword also makes IsSettingsChanged report a change.
            if (defaultPasswordInput.DialogResult == true)
            {
                this.ApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resets only the advanced speeds, file system and mode of non-local drives to DlgConfig
        /// defaults, without saving.
        /// </summary>
        private void AdvancedRestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            DlgConfig defaultDlg = DlgConfig.DefaultSettings();

            int index;
            foreach (DriveEntry drv in driveListForAdvance)
            {
                index = drv.DriveIndex;

                drv.SpeedCDIndex = defaultDlg.GetDriveCDSpeedIndex(index);
                drv.SpeedDVDIndex = defaultDlg.GetDriveDVDSpeedIndex(index);
                drv.SpeedBDIndex = defaultDlg.GetDriveBDSpeedIndex(index);

                drv.FileSystemIndex = defaultDlg.GetDriveFileSystemIndex(index);

                drv.ModeIndex = defaultDlg.GetDriveModeIndex(index);
            }

            EnableApplyButton();
        }

        /// <summary>
        /// The view-log button follows the checkbox, matching the link that ShowOptionControls sets
        /// when the window opens.
        /// </summary>
        private void EnableLogging_Click(object sender, RoutedEventArgs e)
        {
            if (this.EnableLoggingCheckBox.IsChecked == true)
            {
                this.ViewLogFileButton.IsEnabled = true;
            }
            else
            {
                this.ViewLogFileButton.IsEnabled =false;
            }
            EnableApplyButton();
        }


        /// <summary>
        /// OK saves only when something differs from dlgConfig, while the Apply button saves
        /// unconditionally.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsSettingsChanged())
            {
                Apply();
            }

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        /// <summary>
        /// Copies every general control and each drive entry into dlgConfig, saves, and notifies
        /// other windows. Checkbox values are stored as IsChecked == true, so an indeterminate
        /// state is saved as false.
        /// </summary>
        private void Apply()
        {
            dlgConfig.tempPath = this.temporaryFileLocation.Text;
            dlgConfig.IsForceDiscClosed = this.CloseDVDCheckBox.IsChecked == true;
            dlgConfig.IsShowToolTips = this.ShowToolTipsCheckBox.IsChecked == true;
            dlgConfig.IsOnlyShowOptical = this.ShowOpticalCheckBox.IsChecked == true;
            dlgConfig.IsAutoEditFileList = this.AutoEditFileList.IsChecked == true;
            dlgConfig.IsCompressData = this.AllowCompressData.IsChecked == true;
            dlgConfig.IsEnableMasterPassword = this.MasterPasswordCheckBox.IsChecked == true;
            dlgConfig.IsEnableLogging = this.EnableLoggingCheckBox.IsChecked == true;
            dlgConfig.IsQuikerDelete = this.QuickerDelete.IsChecked == true;
            // Iterates driveList only. Speed, file system and mode come from the same entries that
            // the advanced view edits.
            foreach (DriveEntry drv in driveList)
            {
                int index = drv.DriveIndex;
                //set drive(optical disc) bound
                dlgConfig.SetDriveBound(index, drv.IsBound);

                //set drive(optical disc)  Verifymethod
                dlgConfig.SetDriveVerifyLevel(index, drv.VerifyLevel);

                //set drive(optical disc)  enable password (encryption)
                dlgConfig.SetDriveEnablePassword(index, drv.IsEnablePassword);

                //set drive(optical disc) writespeed
                dlgConfig.SetDriveCDSpeedIndex(index, drv.SpeedCDIndex);
                dlgConfig.SetDriveDVDSpeedIndex(index, drv.SpeedDVDIndex);
                dlgConfig.SetDriveBDSpeedIndex(index, drv.SpeedBDIndex);

                //set drive(optical disc) FIlesystem
                dlgConfig.SetDriveFileSystemIndex(index, drv.FileSystemIndex);

                //set drive(optical disc) ModeIndex
                dlgConfig.SetDriveModeIndex(index, drv.ModeIndex);

                //set drive(optical disc) Hidden status
                dlgConfig.SetDriveHidden(index, drv.IsHidden);

                //save hidden vendor optical drive status
                dlgConfig.SaveHideSpecialVendorOpticalDrive(drv);

                //save record setting data(reocrd method,only for CD/DVD,BD)
                dlgConfig.SaveRecordSettings(drv);
            }
          
            //Save the settings
            dlgConfig.Save();
            // Save has already run, so a window that reloads settings on the broadcast below sees
            // the new values. The pending default password becomes Password, which GetPassword
            // returns.
            this.Password = this.defaultPassword;
            this.ApplyButton.IsEnabled = false;
            // The wParam and lParam carry nothing, and the message ID alone signals the change.
            SendNotifyMessage((IntPtr)HWND_BROADCAST, OptionsSettingChangedMessageID, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Called by most edit handlers so that the Apply button tracks whether the form differs
        /// from dlgConfig.
        /// </summary>
        private void EnableApplyButton()
        {
            ApplyButton.IsEnabled = IsSettingsChanged();
        }

        /// <summary>
        /// Returns at the first difference it finds: first a pending password, then the temp path,
        /// then each general checkbox, then per-drive general fields in driveList, and finally
        /// advanced fields in driveListForAdvance. Comparing a bool? IsChecked with a bool is true
        /// when the checkbox is null, so an indeterminate checkbox counts as changed.
        /// </summary>
        private bool IsSettingsChanged()
        {
            if (defaultPassword.Length > 0)
            {
                return true;
            }
            // The comparison is exact and case-sensitive, so C:\Temp and c:\temp differ.
            if (!temporaryFileLocation.Text.Equals(dlgConfig.tempPath))
            {
                return true;
            }
            if (this.CloseDVDCheckBox.IsChecked != dlgConfig.IsForceDiscClosed)
            {
                return true;
            }
            if (this.ShowToolTipsCheckBox.IsChecked != dlgConfig.IsShowToolTips)
            {
                return true;
            }
            if (this.ShowOpticalCheckBox.IsChecked != dlgConfig.IsOnlyShowOptical)
            {
                return true;
            }
            if (this.AutoEditFileList.IsChecked != dlgConfig.IsAutoEditFileList)
            {
                return true;
            }
            if (this.AllowCompressData.IsChecked != dlgConfig.IsCompressData)
            {
                return true;
            }
            if (this.MasterPasswordCheckBox.IsChecked != dlgConfig.IsEnableMasterPassword)
            {
                return true;
            }
            if (this.EnableLoggingCheckBox.IsChecked != dlgConfig.IsEnableLogging)
            {
                return true;
            }
            if (this.QuickerDelete.IsChecked != dlgConfig.IsQuikerDelete)
            {
                return true;
            }
            bool changed = false;
            foreach (DriveEntry drv in driveList)
            {
                int index = drv.DriveIndex;
                if (drv.IsBound != dlgConfig.IsDriveBound(index) ||
                    drv.VerifyLevel != dlgConfig.GetDriveVerifyLevel(index) ||
                    drv.IsEnablePassword != dlgConfig.IsDriveEnablePassword(index) ||
                    drv.IsHidden != dlgConfig.IsDriverHidden(index))
                {
                    changed = true;
                    break;
                }
            }
            if (changed)
                return true;

            foreach (DriveEntry drv in driveListForAdvance)
            {
                int index = drv.DriveIndex;
                if (drv.SpeedCDIndex != dlgConfig.GetDriveCDSpeedIndex(index) ||
                    drv.SpeedDVDIndex != dlgConfig.GetDriveDVDSpeedIndex(index) ||
                    drv.SpeedBDIndex != dlgConfig.GetDriveBDSpeedIndex(index) ||
                    drv.FileSystemIndex != dlgConfig.GetDriveFileSystemIndex(index) ||
                    drv.ModeIndex != dlgConfig.GetDriveModeIndex(index))
                {
                    changed = true;
                    break;
                }
            }
            if (changed)
                return true;

            return false;
        }

        private void DriveHiddenCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The row's DriveEntry is taken from the checkbox's DataContext. Its hidden state is
            // copied to every other entry with the same vendor, so the drives of one vendor are
            // hidden or shown together.
            object obj = (sender as CheckBox).DataContext;
            if (obj is DriveEntry)
            {
                DriveEntry selRoxDrive = obj as DriveEntry;
                foreach (DriveEntry roxDrive in driveList)
                {
                    if (roxDrive != selRoxDrive && roxDrive.VendorName == selRoxDrive.VendorName)
                    {
                        roxDrive.IsHidden = selRoxDrive.IsHidden;
                    }
                }
            }
            EnableApplyButton();
        }
        /// <summary>
        /// Recomputes the Apply state and the tri-state header after a change to one drive's bound
        /// flag.
        /// </summary>
        private void DriveListBoundCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
            DriveBoundChanged();
        }

        /// <summary>
        /// Recomputes the Apply state and the shared verify-level controls after one drive's level
        /// changes.
        /// </summary>
        private void DriveListVerifyLevelRadioButton_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
            DriveVerifyLevelChanged();
        }

        /// <summary>
        /// Recomputes the Apply state and the encryption header after one drive's encryption
        /// changes.
        /// </summary>
        private void DriveListEncryptionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
            DriveEncryptionChanged();
        }
       
        /// <summary>
        /// Sets the header to null when launch-enabled drives disagree on IsBound, and otherwise to
        /// their shared value. With no launch-enabled drives it becomes false. Example: bound
        /// values of true and false give null.
        /// </summary>
        private void DriveBoundChanged()
        {
            bool isBound = false;
            bool first = false;
            foreach (DriveEntry drv in driveList)
            {
                if (drv.IsOptionLaunchEnable)
                {
                    if (first)
                    {
                        if (isBound != drv.IsBound)
                        {
                            EnableQuaneMexCheckBox.IsChecked = null;
                            return;
                        }
                    }
                    else
                    {
                        isBound = drv.IsBound;
                        first = true;
                    }
                }
            }
            EnableQuaneMexCheckBox.IsChecked = isBound;
        }

        /// <summary>
        /// Covers every drive and uses false rather than null for a mix, also resetting
        /// VerifyLevelProperty to 0. Example: levels 1, 1, 1 tick the checkbox and set the property
        /// to 1, and an empty list gives true and 0.
        /// </summary>
        private void DriveVerifyLevelChanged()
        {
            int verifyLevel = 0;
            bool first = false;
            foreach (DriveEntry drv in driveList)
            {
                if (first)
                {
                    if (verifyLevel != drv.VerifyLevel)
                    {
                        ApplyVerficationCheckBox.IsChecked = false;
                        VerifyLevelProperty = 0;
                        return;
                    }
                }
                else
                {
                    verifyLevel = drv.VerifyLevel;
                    first = true;
                }
            }
            ApplyVerficationCheckBox.IsChecked = true;
            VerifyLevelProperty = verifyLevel;
        }

        /// <summary>
        /// A mix of drive encryption values gives null and returns before the policy check, while a
        /// uniform value can still be forced to false below.
        /// </summary>
        private void DriveEncryptionChanged()
        {
            bool check = false;
            bool first = false;
            foreach (DriveEntry drv in driveList)
            {
                if (first)
                {
                    if (check != drv.IsEnablePassword)
                    {
                        EncryptionCheckBox.IsChecked = null;
                        return;
                    }
                }
                else
                {
                    check = drv.IsEnablePassword;
                    first = true;
                }
            }
            // Forced off when Hydra Encryption is NONE, or when PMF settings exist, PMF enables
            // neither the password nor no-secure burn, and Hydra does not force encryption.
            if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_NONE) || (GetPMFSettings() && !IsPMFEnablePassword() && !IsPMFEnableNoSecureBurn() && !IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED)))
            {
                check = false;
            }

            EncryptionCheckBox.IsChecked = check;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableApplyButton();
        }

        private void Options_Closing(object sender, EventArgs e)
        {
            // Empties the shared drive collection, which is also the source of both general list
            // views.
            driveList.Clear();
        }

       
        /// <summary>
        /// The first time tab index 1 is selected, this reads supported media and speeds from every
        /// connected optical device and then loads record settings into each entry. The flag makes
        /// it run once per window.
        /// </summary>
        private void TabsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Tabs.SelectedIndex == 1 && flag)
            {
                Device dev = new Device();

                // get supported methods for all the connected devices
                uint numDev = dev.get_DeviceCount(Device.ScanOptical); 
                for (UInt32 devId = 1; devId <= numDev; ++devId)
                {
                    Device chk = new Device();

                    // Opening uses 1-based device numbers, matching the loop bounds of 1 to
                    // numDev.
                    int status = chk.Open(devId, string.Empty);
                    // device type 2 is an optical drive
                    if (status == StorageError.None && 2u == chk.DeviceType)
                    {
                        int index = this.DriveLetterToIndex(chk.DeviceDrivePath);
                        // Pairs the device with its DriveEntry by the drive index taken from the
                        // device's drive path.
                        DriveEntry seldriv = driveList.Where(item => item.DriveIndex == index).Single();
                        if (seldriv != null)
                        {
                            // set media available and supported types
                            UInt64 mediaType = (UInt64)chk.GetDeviceObjectProperty(Device.DevProp_Type.SupportedType, 0, null);
                            seldriv.SetSupportMediaType(mediaType);


                            Device.State state = chk.DeviceState;
                            // Speeds are read only when the state is exactly disc-in-drive plus
                            // ready; any other flag combination leaves the entry's speeds
                            // untouched.
                            if (state == (Device.State.Drive_Disc | Device.State.Ready))
                            {
                                ValueType[] speeds = (ValueType[])chk.GetMediaObjectProperty(Device.MediaProp_Type.SpeedsCD, 0, null);
                                UInt64 speedsDvd = (UInt64)chk.GetMediaObjectProperty(Device.MediaProp_Type.DataType, 0, null);

                                seldriv.SetSpeeds(speedsDvd, speeds);
                            }
                        }
                    }
                    chk.Close();
                }
                //according drive vendor refresh the drive list values(***ProfileSetting...)
                foreach (DriveEntry seldriv in driveList)
                {
                    // A local copy is needed because a foreach variable cannot be passed by ref.
                    DriveEntry driv = seldriv;
                    dlgConfig.LoadRecordSettings(ref driv);
                }

                flag = false;
            }           

        }

        private void DisableToolTipsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        private void AutoEditFileList_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        private void AllowCompressData_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        private void QuickerDelete_Click(object sender, RoutedEventArgs e)
        {
            EnableApplyButton();
        }

        /// <summary>
        /// function to get hydra value with parameter from hydra certification
        /// </summary>
        /// <param Name="HydraParameter"> Hydra parameter </param>
        /// <returns> return the excute result </returns>
        public string GetHydraValue(string HydraParameter)
        {
            // Returns null when the feature name is not valid, and otherwise the certificate
            // string with an empty default.
            if (RxCertificatesDLL.RxCertificates.IsFeatureNameValid())
            {
                return RxCertificatesDLL.RxCertificates.GetCertificateString(HydraParameter, string.Empty);
            }
            else
                return null;
        }

        /// <summary>
        /// Sets the enabled state, visibility and forced values of the policy-governed controls
        /// from Hydra values, PMF results and registry keys. Sections run in order, and a later one
        /// can override an earlier one; for example, Encryption OFF collapses the encryption
        /// controls after the PMF section.
        /// </summary>
        private void ShowOptionControls()
        {

            //mix Hydra "Encryption"
            if (GetPMFSettings() && !IsPMFEnableNoSecureBurn())
            {
                // With PMF settings and no PMF no-secure burn, any of these Hydra or PMF
                // conditions places encryption under policy. The checkbox is disabled, and the
                // per-drive password view is swapped for the no-password view.
                if (IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_NONE) || IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) ||
                    IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_DEFAULT) || IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_NONE) ||
                        (GetPMFSettings() && !IsPMFEnablePassword()))
                {
                    //encryption controlled by IT, the checkbox is disabled
                    EncryptionCheckBox.IsEnabled = false;

                    if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_NONE) || IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_NONE))
                    {
                        EncryptionCheckBox.Visibility = Visibility.Collapsed;
                        DefaultPassword.Visibility = Visibility.Collapsed;
                    }
                    //encryption force checked by IT, force checked and disabled
                    if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) || IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_DEFAULT))
                    {
                        EncryptionCheckBox.IsChecked = true;
                    }
                    PasswordOptions.Visibility = Visibility.Collapsed;
                    NoPasswordOptions.Visibility = Visibility.Visible;
                }
                else
                {
                    // A PMF default password, when default passwords are allowed, forces
                    // encryption on and locks it.
                    if (IsPMFDefaultPasswordExist() == true && _enableDefaultPassword == true)
                    {
                        EncryptionCheckBox.IsChecked = true;
                        EncryptionCheckBox.IsEnabled = false;
                    }
                    else
                    {
                        // Only a mixed (null) header is given a default here. Because the branch
                        // requires the value 0, the inner test for 1 fails, so the header becomes
                        // unchecked.
                        if (EncryptionCheckBox.IsChecked == null && IsHydraValueSuitable(HYDRA_DEFAULTENABLEENCRYPTION, "0"))
                        {
                            EncryptionCheckBox.IsChecked = IsHydraValueSuitable(HYDRA_DEFAULTENABLEENCRYPTION, "1");
                        }
                        // The checkbox is locked only when Hydra forces encryption and PMF does
                        // not enable no-secure burn.
                        EncryptionCheckBox.IsEnabled = (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) && !IsPMFEnableNoSecureBurn()) ? false : true;

                    }
                    PasswordOptions.Visibility = Visibility.Visible;
                    NoPasswordOptions.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Without PMF settings, or when PMF enables no-secure burn, the same
                // default-password and default-encryption rules apply, and the password view is
                // always shown.
                if (IsPMFDefaultPasswordExist() == true && _enableDefaultPassword == true)
                {
                    EncryptionCheckBox.IsChecked = true;
                    EncryptionCheckBox.IsEnabled = false;
                }
                else
                {
                    if (EncryptionCheckBox.IsChecked == null && IsHydraValueSuitable(HYDRA_DEFAULTENABLEENCRYPTION, "0"))
                    {
                        EncryptionCheckBox.IsChecked = IsHydraValueSuitable(HYDRA_DEFAULTENABLEENCRYPTION, "1");
                    }
                    EncryptionCheckBox.IsEnabled = (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) && !IsPMFEnableNoSecureBurn()) ? false : true;
                }

                PasswordOptions.Visibility = Visibility.Visible;
                NoPasswordOptions.Visibility = Visibility.Collapsed;
            }

            // Encryption OFF or security level NONE overrides both branches above and hides every
            // encryption control.
            if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_OFF) || IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_NONE))
            {
                EncryptionCheckBox.Visibility = Visibility.Collapsed;
                DefaultPassword.Visibility = Visibility.Collapsed;
                PasswordOptions.Visibility = Visibility.Collapsed;
                NoPasswordOptions.Visibility = Visibility.Visible;
            }
            /////////////////////////////masterpassword/////////////////////////////////////
            if (IsPMFEnableMasterPassword() == 240) //does not has pmf resource
            {
                MasterPasswordCheckBox.IsEnabled = true;
                if (MasterPasswordCheckBox.IsChecked != null)
                {
                    MasterPasswordCheckBox.IsChecked = dlgConfig.IsEnableMasterPassword;
                }
                else
                {
                    // For a null checkbox, it is ticked only when the Hydra default is not 0 and
                    // the saved setting is on.
                    MasterPasswordCheckBox.IsChecked = !IsHydraValueSuitable(HYDRA_DEFAULTENABLEMASTERPASSWORD, "0") && dlgConfig.IsEnableMasterPassword;
                }
            }
            else //have pmf file
            {
                // Otherwise the checkbox is locked and is ticked only when the DLL returns 1.
                MasterPasswordCheckBox.IsEnabled = false;                              
                MasterPasswordCheckBox.IsChecked = IsPMFEnableMasterPassword() == 1 ? true : false;
            }  
                       
            /////////////////////////////masterpassword finish/////////////////////////////////////

            //mix Hydra "ForceDiscClosedMode"
            if (IsHydraValueSuitable(HYDRA_FORCEDISCCLOSEDMODE, HYDRA_VALUE_ADMINISTRATOR))
            {
                //close disc forced,the enduser's admin only
                CloseDVDCheckBox.IsEnabled = false;
                // In ADMINISTRATOR mode the checkbox is always locked. Its value is the saved one
                // when the DLL returns 240, and otherwise it is ticked only for 1.
                if (IsPMFEnableCloseDisc() == 240)    //NOT pmf resoure file
                {
                    CloseDVDCheckBox.IsChecked = dlgConfig.IsForceDiscClosed;
                }
                else
                {
                    CloseDVDCheckBox.IsChecked = IsPMFEnableCloseDisc() == 1 ? true: false;
                }
            }
            else if (IsHydraValueSuitable(HYDRA_FORCEDISCCLOSEDMODE, HYDRA_VALUE_OFF))
            {
                // OFF hides the option and unticks it, so Apply saves it as off.
                CloseDVDCheckBox.Visibility = Visibility.Collapsed;
                CloseDVDCheckBox.IsChecked = false;
                //IT does not want the end user available
            }
            else  //no Hydra Conflict mix
            {
                CloseDVDCheckBox.Visibility = Visibility.Visible;

                // This enabled state is replaced by the test below, which leaves the checkbox
                // enabled only when there are no PMF settings and the ForceDiscClosed registry
                // value is absent.
                CloseDVDCheckBox.IsEnabled = !GetPMFSettings();

                if (GetPMFSettings() || dlgConfig.ReadLocalRegistryKey(REG_FORCEDISCCLOSED) != null)
                {
                    CloseDVDCheckBox.IsEnabled = false;
                }
                else
                {
                    CloseDVDCheckBox.IsEnabled = true;
                }
                
                // The value comes from IsEnableCloseDisc: 240 keeps the saved setting, 1 ticks the
                // checkbox, and anything else unticks it.
                if(IsEnableCloseDisc() == 240) //it doesn't has pmf resource or "ForceDisClosed" isn't exited 
                {
                    CloseDVDCheckBox.IsChecked = dlgConfig.IsForceDiscClosed;
                }
                else //it has pmf resource file with "ForceDiscClosed"
                {                                      
                    CloseDVDCheckBox.IsChecked = IsEnableCloseDisc() == 1 ? true: false;                            
                }               
            }
            // Because && binds tighter than ||, this reads as: (PMF settings, and no PMF password,
            // and no PMF no-secure burn, and Encryption not FORCED), or Encryption NONE.
            if (GetPMFSettings() && !IsPMFEnablePassword() && !IsPMFEnableNoSecureBurn() && !IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_FORCED) || IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_NONE))
           {
                DefaultPassword.IsEnabled = false;
                if (IsHydraValueSuitable(HYDRA_ENCRYPTION, HYDRA_VALUE_NONE))
                {
                    DefaultPassword.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // A null header counts as unchecked. The button is enabled only with encryption
                // ticked, no PMF default password, and default passwords allowed.
                bool tick = false;
                if (EncryptionCheckBox.IsChecked != null)
                {
                    tick = (bool)EncryptionCheckBox.IsChecked;
                }
                DefaultPassword.IsEnabled = IsPMFDefaultPasswordExist() || !this._enableDefaultPassword ? false : tick;
           }
            //mix hydra "ShowLocalDrive"  set"Show only optical drives" value : visible or not
            if (((IsHydraValueSuitable(HYDRA_SHOWLOCALDRIVES, HYDRA_VALUE_OFF)) || (IsHydraValueSuitable(HYDRA_SHOWLOCALDRIVES, string.Empty))))
            {
                // Hidden when ShowLocalDrives is OFF or an empty value.
                ShowOpticalCheckBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                ShowOpticalCheckBox.Visibility = Visibility.Visible;
            }

            // Read raw and compared with exact case, unlike the IsHydraValueSuitable checks. A
            // null result matches neither value and falls through to the PMF checks.
            string hydraLogging = GetHydraValue(HYDRA_LOGGING);
            // The default folder is set first, and only PMF-enabled logging replaces it with the
            // path from the DLL.
            this.LogFilePath = GetDefaultLogFilePath();
            if (hydraLogging == STRING_LOGGINGLEVEL_DISABLED)
            {
                this.EnableLoggingCheckBox.IsEnabled = false;
            }
            else if (hydraLogging == STRING_LOGGINGLEVEL_FORCED)
            {
                this.EnableLoggingCheckBox.IsEnabled = false;
                this.EnableLoggingCheckBox.IsChecked = true;
            }
            else if (IsPMFEnableLogging() == 240) //mix, it doesn't has pmf resource
            {
                this.EnableLoggingCheckBox.IsEnabled = true;
                this.EnableLoggingCheckBox.IsChecked = dlgConfig.IsEnableLogging;
            }
            else
            {
                this.EnableLoggingCheckBox.IsEnabled = false;
                if (IsPMFEnableLogging() == 1)
                {
                    this.EnableLoggingCheckBox.IsChecked = true;
                    // The DLL writes into a buffer of MAX_PATH characters.
                    StringBuilder sb = new StringBuilder(MAX_PATH);
                    GetPMFLogFilePath(sb);
                    this.LogFilePath = sb.ToString();
                }
                else
                {
                    this.EnableLoggingCheckBox.IsChecked = false;
                }
            }
            // Keeps the view-log button in step with the final checkbox state, as
            // EnableLogging_Click does later.
            this.ViewLogFileButton.IsEnabled = this.EnableLoggingCheckBox.IsChecked == true;

            // These three indicators are shown only at the SECUREPLUS level, and they are always
            // disabled, so they display the driver filter without letting it be edited.
            if (!IsHydraValueSuitable(HYDRA_SECURITYLEVEL, HYDRA_VALUE_SECUREPLUS))
            {
                this.WritePermission.Visibility = Visibility.Collapsed;
                this.AccessEncryptedOnly.Visibility = Visibility.Collapsed;
                this.EnforceEncryption.Visibility = Visibility.Collapsed;
            }

            this.WritePermission.IsEnabled = false;
            this.AccessEncryptedOnly.IsEnabled = false;
            this.EnforceEncryption.IsEnabled = false;
            // Bit 0x2 unticks WritePermission, while bits 0x4 and 0x8 tick AccessEncryptedOnly and
            // EnforceEncryption. Example: a value of 0x6 gives WritePermission off,
            // AccessEncryptedOnly on and EnforceEncryption off.
            int driver_filter = this.dlgConfig.ReadLocalDriverFilter();
            if ((driver_filter & 0x2) != 0)
            {
                this.WritePermission.IsChecked = false;
            }
            else
            {
                this.WritePermission.IsChecked = true;
            }
            if ((driver_filter & 0x4) != 0)
            {
                this.AccessEncryptedOnly.IsChecked = true;
            }
            else
            {
                this.AccessEncryptedOnly.IsChecked = false;
            }
            if ((driver_filter & 0x8) != 0)
            {
                this.EnforceEncryption.IsChecked = true;
            }
            else
            {
                this.EnforceEncryption.IsChecked = false;
            }
        }

        private bool IsHydraValueSuitable(string HydraParam, string HydraValue)
        {
            // Only the stored value is upper-cased, so HydraValue must be passed in upper case.
            // Digits and the empty string are unaffected. For example, a stored "forced" matches
            // "FORCED". DlgConfig's copy also answers false when there is no valid certificate.
            return dlgConfig.IsHydraValueSuitable(HydraParam, HydraValue);
        }

        /// <summary>
        /// Returns the password stored by the last Apply, or an empty string before any password
        /// has been applied.
        /// </summary>
        public string GetPassword()
        {
            return _password.ToString();
        }

        /// <summary>
        /// Reads the current dlgConfig value, which reflects the last Apply in this window.
        /// </summary>
        public bool GetCompress()
        {
            return dlgConfig.IsCompressData;
        }

        /// <summary>
        /// Builds the default log folder by appending a fixed subfolder name to the all-users
        /// application data folder.
        /// </summary>
        public string GetDefaultLogFilePath()
        {
            string program_data_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToString();
            string log_file_path = program_data_path + @"\Valletra Log Files";
            return log_file_path;
        }

        // expose the current selected log file path
        public string LogFilePath
        {
            get
            {
                return _logFilePath.ToString();
            }
            set
            {
                if (_logFilePath != value)
                {
                    _logFilePath = value;
                }
            }

        }
        /// <summary>
        /// Holds the applied default password; the setter ignores a value equal to the current one.
        /// </summary>
        public string  Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                }
            }
        }

        // check whether driveType is selected
        private bool IsDriveTypeAllowed(System.IO.DriveType driveType)
        {
            // Decides from ShowLocalDrives which local disk types InitDriveList lists. ALL allows
            // fixed and removable, LOCALDISK fixed only, and REMOVABLE removable only; any other
            // value or drive type gives false.
            bool isAllowed = false;
            //we check the hydra parameter to see if showlocaldrives is "all"
            if (IsHydraValueSuitable(HYDRA_SHOWLOCALDRIVES, HYDRA_VALUE_ALL) &&
                (driveType == System.IO.DriveType.Removable || driveType == System.IO.DriveType.Fixed))
            {
                isAllowed = true;
            }
            else if (IsHydraValueSuitable(HYDRA_SHOWLOCALDRIVES, HYDRA_VALUE_LOCALDISK) && driveType == System.IO.DriveType.Fixed)
            {
                isAllowed = true;
            }
            else if (IsHydraValueSuitable(HYDRA_SHOWLOCALDRIVES, HYDRA_VALUE_REMOVABLE) && driveType == System.IO.DriveType.Removable)
            {
                isAllowed = true;
            }

            return isAllowed;
        }

        private void ViewLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens Explorer on the log folder only if it exists. The path is quoted so that a
            // folder with spaces is passed as one argument.
            if(Directory.Exists(this.LogFilePath))
            {
                System.Diagnostics.Process prc = Process.Start("explorer.exe", "\"" + this.LogFilePath + "\"");
            }
        }
    }
}

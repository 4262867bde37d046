/*
 * Holds the burner application's settings, reading them from a per-user registry key at
 * construction and writing the global ones back when Save is called. Global switches are booleans
 * stored as DWORD 1 or 0. Per-drive switches and small numbers are 26-character strings with one
 * digit per drive letter A to Z, read and rewritten through index-checked helpers. Each drive's
 * recording choices are stored separately as comma-separated text under a value named after the
 * drive letter, and vendor hide flags live in their own subkey. A few values come from elsewhere:
 * RxCertificates feature strings, a local preference key and a filter-service key under
 * LocalMachine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welrano.ManagedStorage;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using RxCertificatesDLL;

namespace MelsaZa
{
    class DlgConfig
    {
        #region Constants
        public const string REG_KEY_TEMPPATH = "TempPath";
        public const string REG_KEY_FORCEDISCCLOSED = "ForceDiscClosed";
        public const string REG_KEY_BOUNDDRIVERS = "BoundDrivers";
        public const string REG_KEY_DRIVERSSECURITY = "DriversSecurity";
        public const string REG_KEY_DRIVERSVERIFYLEVEL = "DriversVerifyLevel";
        /// <summary>
        /// The constructor never reads this name as it stands: the record methods append the drive
        /// letter, so index 3 uses DriverRecordSettingsD.
        /// </summary>
        public const string REG_KEY_DRIVERRECORDSETTINGS = "DriverRecordSettings";
        public const string REG_KEY_ALLDRIVERSVERIFYLEVEL = "AllDriverVerifyLevel";
        public const string REG_KEY_PRODUCT_VERSION = "DisplayVersion";
        public const string REG_KEY_PRODUCT_BUILDINFO = "DisplayBuildInfo";
        public const string REG_KEY_PRODUCT_NAME = "DisplayName";
        public const string REG_KEY_DISABLETOOLTIPS = "DisableToolTips";
        public const string REG_KEY_DEFAULTPASSWORD = "DefaultPassword";
        public const string REG_KEY_ONLYSHOWOPTICAL = "OnlyShowOptical";
        public const string REG_KEY_COMPRESSDATA = "CompressData";
        public const string REG_KEY_AUTOEDITFILELIST = "AutoEditFileList";
        public const string REG_KEY_ENABLEMASTERPASSWORD = "EnableMasterPassword";
        public const string REG_KEY_ENABLELOGGING = "EnableLogging";
        public const string REG_KEY_PHYSICALDELETE = "PhysicalDelete";
        #endregion Constants
        #region HydraValues
        private const string HYDRA_VALUE_ADMINISTRATOR = "ADMINISTRATOR";
        private const string HYDRA_FORCEDISCCLOSEDMODE = "ForceDiscClosedMode";
        /// <summary>
        /// Consulted through IsHydraValueSuitable only when the registry holds no
        /// EnableMasterPassword value.
        /// </summary>
        private const string HYDRA_DEFAULTENABLEMASTERPASSWORD = "DefaultEnableMasterPassword";
        #endregion HydraValues
        /// <summary>
        /// Every read and write goes under HKEY_CURRENT_USER, except in ReadLocalDriverFilter,
        /// which opens LocalMachine itself.
        /// </summary>
        private RegistryKey baseRegistry = Registry.CurrentUser;
        private string subKey = "Software\\Valletra\\Valletra Burn";
        private string vendorKey = "Software\\Valletra\\Valletra Burn\\HideSpecialVendor";
        /// <summary>
        /// Used only by ReadLocalRegistryKey.
        /// </summary>
        private string localSubKey = "Software\\Valletra\\Basic Burn\\Preference\\";
        /// <summary>
        /// Opened under LocalMachine by ReadLocalDriverFilter, not under baseRegistry.
        /// </summary>
        private string driverSubKey = "SYSTEM\\CurrentControlSet\\services\\RSBFilter";
        /// <summary>
        /// In each per-drive string, character i belongs to drive letter 'A'+i, so indexes 0–25 are
        /// valid only while the string stays 26 characters long. '1' means on, and the numeric
        /// strings hold one digit per drive.
        /// </summary>
        private string boundDrivers = string.Empty;
        private string activeDrivers = string.Empty;
        private string driversSecurity = string.Empty;
        private string driversVerifyLevel = string.Empty;
        private const string defaultVersion = "4.1";
        /// <summary>
        /// These strings start all zero and change only through their setters, for example from
        /// LoadRecordSettings. Save does not write them.
        /// </summary>
        private string driversHidden = "00000000000000000000000000";
        private string driverCDSpeedIndex = "00000000000000000000000000";
        private string driverDVDSpeedIndex = "00000000000000000000000000";
        private string driverBDSpeedIndex = "00000000000000000000000000";
        private string driverFileSystemIndex = "00000000000000000000000000";
        private string driverModeIndex = "00000000000000000000000000";
        /// <summary>
        /// The initializers act as the defaults wherever the constructor does not assign a field,
        /// as in the DefaultSettings path.
        /// </summary>
        private bool forceDiscClosed;
        private bool compressData = true;
        private bool _isPhysicalDelete = true;
        private bool autoEditFileList = true;
        private bool enableLogging = true;
        private bool disableToolTips;
        private bool onlyShowOptical;
        private bool enableMasterPassword;

        public string tempPath = string.Empty;
        
        /// <summary>
        /// When defalut is true, fixed defaults are used and the registry is not touched. Otherwise
        /// each value is read and replaced by its own default when missing.
        /// </summary>
        public DlgConfig(bool defalut=false)
        {
            if (defalut)
            {
                // All drives are bound and password-protected, with no verification. Fields not
                // set here keep their initializers, so forceDiscClosed is false on this path,
                // while a missing registry value gives true.
                boundDrivers = "11111111111111111111111111";
                driversVerifyLevel = "00000000000000000000000000";
                driversSecurity = "11111111111111111111111111";
                driversHidden = "00000000000000000000000000";
                disableToolTips = false;
                autoEditFileList = true;
                tempPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valletra"), "Valletra Burn");
            }
            else
            {
                // Null means the subkey or value is absent or the read failed, since
                // ReadRegistryKey swallows exceptions.
                object result = ReadRegistryKey(REG_KEY_BOUNDDRIVERS);
                if (result != null)
                {
                    boundDrivers = result.ToString();
                }
                else
                {
                    boundDrivers = "11111111111111111111111111";
                }
                result = ReadRegistryKey(REG_KEY_DRIVERSSECURITY);
                if (result != null)
                {
                    driversSecurity = result.ToString();
                }
                else
                {
                    driversSecurity = "11111111111111111111111111";
                }
                result = ReadRegistryKey(REG_KEY_DRIVERSVERIFYLEVEL);
                if (result != null)
                {
                    driversVerifyLevel = result.ToString();
                }
                else
                {
                    driversVerifyLevel = "00000000000000000000000000";
                }
                result = ReadRegistryKey(REG_KEY_FORCEDISCCLOSED);
                if (result != null)
                {
                    // DWORD values come back boxed as int, so Equals(1) is true only for an int 1.
                    // A 0, any other number or a string value reads as false.
                    forceDiscClosed = (result.Equals(1));
                }
                else
                {
                    forceDiscClosed = true;
                }
                result = ReadRegistryKey(REG_KEY_DISABLETOOLTIPS);
                if (result != null)
                {
                    disableToolTips = (result.Equals(1));
                }
                else
                {
                    disableToolTips = false;
                }
                result = ReadRegistryKey(REG_KEY_AUTOEDITFILELIST);
                if (result != null)
                {
                    autoEditFileList = (result.Equals(1));
                }
                else
                {
                    autoEditFileList = true;
                }
                result = ReadRegistryKey(REG_KEY_TEMPPATH);
                if (result != null)
                {
                    // The cast expects a string value; any other kind throws InvalidCastException
                    // out of the constructor.
                    tempPath = (string)result;
                }
                else
                {
                    tempPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Valletra"), "Valletra Burn");
                }

                result = ReadRegistryKey(REG_KEY_ONLYSHOWOPTICAL);
                if (result != null)
                {
                    onlyShowOptical = result.Equals(1);
                }
                else
                {
                    onlyShowOptical = false;
                }

                result = ReadRegistryKey(REG_KEY_COMPRESSDATA);
                if (result != null)
                {
                    compressData = result.Equals(1);
                }
                else
                {
                    compressData = true;
                }

                result = ReadRegistryKey(REG_KEY_PHYSICALDELETE);
                if (result != null)
                {
                    _isPhysicalDelete = result.Equals(1);
                }
                else
                {
                    _isPhysicalDelete = true;
                }

                result = ReadRegistryKey(REG_KEY_ENABLEMASTERPASSWORD);
                if (result != null)
                {
                    enableMasterPassword = result.Equals(1);
                }
                else
                {
                    // With no stored choice, the master password starts on only when the
                    // DefaultEnableMasterPassword feature string equals "1".
                    enableMasterPassword = IsHydraValueSuitable(HYDRA_DEFAULTENABLEMASTERPASSWORD, "1");
                }

                result = ReadRegistryKey(REG_KEY_ENABLELOGGING);
                if (result != null)
                {
                    enableLogging = result.Equals(1);
                }
                else
                {
                    enableLogging = true;
                }
            }
            // Runs in both modes so the temporary folder exists. CreateDirectory does nothing for
            // an existing folder, and any failure, such as an empty or invalid path, is ignored
            // while tempPath keeps its value.
            try
            {
                Directory.CreateDirectory(tempPath);
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Get DlgConfig with defalut settings
        /// </summary>
        public static DlgConfig DefaultSettings()
        {
            // Nothing is read from the registry on this path.
            return new DlgConfig(true);
        }

        /// <summary>
        /// Save all parameters into Registry
        /// </summary>
        public void Save()
        {
            // Booleans are written as int so the constructor's Equals(1) reads them back. Each
            // write swallows its own failure, so one failed value does not stop the rest.
            WriteRegistryKey(REG_KEY_TEMPPATH, tempPath);
            WriteRegistryKey(REG_KEY_BOUNDDRIVERS, boundDrivers);
            WriteRegistryKey(REG_KEY_DRIVERSSECURITY, driversSecurity);
            WriteRegistryKey(REG_KEY_DRIVERSVERIFYLEVEL, driversVerifyLevel);
            WriteRegistryKey(REG_KEY_FORCEDISCCLOSED, forceDiscClosed ? 1 : 0);
            WriteRegistryKey(REG_KEY_DISABLETOOLTIPS, disableToolTips ? 1 : 0);
            WriteRegistryKey(REG_KEY_ONLYSHOWOPTICAL, onlyShowOptical ? 1 : 0);
            WriteRegistryKey(REG_KEY_COMPRESSDATA, compressData ? 1 : 0);
            WriteRegistryKey(REG_KEY_AUTOEDITFILELIST, autoEditFileList ? 1 : 0);
            WriteRegistryKey(REG_KEY_ENABLEMASTERPASSWORD, enableMasterPassword ? 1 : 0);
            WriteRegistryKey(REG_KEY_ENABLELOGGING, enableLogging ? 1 : 0);
            WriteRegistryKey(REG_KEY_PHYSICALDELETE, _isPhysicalDelete ? 1 : 0);
        }
        /// <summary>
        /// Does Force Disc Closed
        /// </summary>
        public bool IsForceDiscClosed
        {
            get { return forceDiscClosed; }
            set { forceDiscClosed = value; }
        }
        public bool IsOnlyShowOptical
        {
            get { return onlyShowOptical; }
            set { onlyShowOptical = value; }
        }
        public bool IsCompressData
        {
            get { return compressData; }
            set { compressData = value; }
        }
        public bool IsQuikerDelete
        {
            // Stored inverted: true here means _isPhysicalDelete is false, which Save writes as
            // PhysicalDelete 0.
            get { return (!_isPhysicalDelete);}
            set { _isPhysicalDelete = !value; }
        }

        /// <summary>
        /// Is Tooltips enabled
        /// </summary>
        public bool IsShowToolTips
        {
            // An inverted view of disableToolTips, which is the value the registry stores.
            get { return (!disableToolTips); }
            set { disableToolTips = !value; }
        }

        /// <summary>
        /// Is automatic file list editing enabled
        /// </summary>
        public bool IsAutoEditFileList
        {
            get { return autoEditFileList; }
            set { autoEditFileList = value; }
        }

        /// <summary>
        /// Test if default password stored in registry
        /// </summary>
        public bool IsLocalDefaultPasswordNotExist()
        {
            // Returns true when the value is missing or its text is empty; any non-empty text
            // counts as a stored password.
            object result = ReadRegistryKey(REG_KEY_DEFAULTPASSWORD);
            if (result != null)
            {
                if (result.ToString().Length > 0)
                {
                    return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Is default Mpwd is enabled
        /// </summary>
        public bool IsEnableMasterPassword
        {
            get { return enableMasterPassword; }
            set { enableMasterPassword = value; }
        }

        /// <summary>
        /// Is logging enabled
        /// </summary>
        public bool IsEnableLogging
        {
            get { return enableLogging; }
            set { enableLogging = value; }
        }

        /// <summary>
        /// An index outside 0–25 gives false instead of throwing. For example, index 2 of "101…" is
        /// '1', so the result is true.
        /// </summary>
        private bool IsDriveSettingEnable(string settings, int index)
        {
            if (index < 0 || index > 25)
            {
                return false;
            }
            return (settings[index] == '1');
        }

        /// <summary>
        /// Returns a new string with one character replaced: turning index 0 off changes "11…" into
        /// "01…". An out-of-range index returns an empty string, which is why callers check the
        /// range before assigning the result.
        /// </summary>
        private string SetDriveSettingEnable(string settings, int index, bool bEnable)
        {
            if (index < 0 || index > 25)
            {
                return string.Empty;
            }
            char[] chars = settings.ToCharArray();
            chars[index] = bEnable ? '1' : '0';
            return new string(chars);
        }

        /// <summary>
        /// Get Product Version
        /// </summary>
        public string GetProductVersion()
        {
            // Falls back to defaultVersion when DisplayVersion is absent.
            object result = ReadRegistryKey(REG_KEY_PRODUCT_VERSION);
            if (result != null)
            {
                return result.ToString();
            }
            return defaultVersion;
        }

        public string GetProductName()
        {
            // Returns an empty string, not null, when the value is absent; GetProductBuildInfo
            // behaves the same way.
            object result = ReadRegistryKey(REG_KEY_PRODUCT_NAME);
            if (result != null)
            {
                return result.ToString();
            }
            return string.Empty;
        }

        public string GetProductBuildInfo()
        {
            object result = ReadRegistryKey(REG_KEY_PRODUCT_BUILDINFO);
            if (result != null)
            {
                return result.ToString();
            }
            return string.Empty;
        }
        /// <summary>
        /// Test if drive is active
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <returns>True if active</returns>
        public bool IsDriveActive(int index)
        {
            return IsDriveSettingEnable(activeDrivers, index);
        }

        /// <summary>
        /// Test if drive is bound with Valletra Burn
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <returns>True if bound</returns>
        public bool IsDriveBound(int index)
        {
            return IsDriveSettingEnable(boundDrivers, index);
        }

        /// <summary>
        /// Bind drive with Valletra Burn
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <param name="bBound">Bind</param>
        public void SetDriveBound(int index, bool bBound)
        {
            // Checking the range here keeps the empty string that SetDriveSettingEnable returns
            // for a bad index from overwriting boundDrivers. The other per-drive setters repeat
            // this check for the same reason.
            if (index < 0 || index > 25)
            {
                return;
            }
            boundDrivers = SetDriveSettingEnable(boundDrivers, index, bBound);
        }

        /// <summary>
        /// If drive has master password protected when do burning
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <returns>True if enable </returns>
        public bool IsDriveEnablePassword(int index)
        {
            return IsDriveSettingEnable(driversSecurity, index);
        }

        /// <summary>
        /// Enable or disable master password protection
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <param name="bEnable">Enable</param>
        public void SetDriveEnablePassword(int index, bool bEnable)
        {
            if (index < 0 || index > 25)
            {
                return;
            }
            driversSecurity = SetDriveSettingEnable(driversSecurity, index, bEnable);
        }

        public bool IsDriverHidden(int index)
        {
            return IsDriveSettingEnable(driversHidden, index);
        }

        public void SetDriveHidden(int index, bool bHidden)
        {
            if (index < 0 || index > 25)
            {
                return;
            }
            driversHidden = SetDriveSettingEnable(driversHidden, index, bHidden);
        }

        /// <summary>
        /// Get drive verify level
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <returns>Verify level</returns>
        public int GetDriveVerifyLevel(int index)
        {
            if (index < 0 || index > 25)
            {
                return 0;
            }
            // Subtracting '0' from the digit character gives the level, so '2' yields 2. The
            // speed, file-system and mode getters decode the same way.
            return driversVerifyLevel[index] - '0';
        }

        /// <summary>
        /// Set verify level for drive
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <param name="iVerifyLevel">Verify level</param>
        public void SetDriveVerifyLevel(int index, int iVerifyLevel)
        {
            if (index < 0 || index > 25)
            {
                return;
            }
            char[] chars = driversVerifyLevel.ToCharArray();
            // Only the first character of the level's decimal text is stored, so levels are
            // expected to be 0–9; for example, 3 becomes '3'.
            chars[index] = iVerifyLevel.ToString()[0];
            driversVerifyLevel = new string(chars);
        }

        public int GetDriveCDSpeedIndex(int index)
        {
            if (index < 0 || index > 25)
                return 0;

            return driverCDSpeedIndex[index] - '0';
        }

        public void SetDriveCDSpeedIndex(int index, int speedIndex)
        {
            if (index < 0 || index > 25)
                return;

            // ToArray on the string yields its characters, the same result as ToCharArray.
            var strArray = driverCDSpeedIndex.ToArray();
            strArray[index] = speedIndex.ToString()[0];

            driverCDSpeedIndex = new string(strArray);
        }
        public int GetDriveDVDSpeedIndex(int index)
        {
            if (index < 0 || index > 25) return 0;
            return driverDVDSpeedIndex[index] - '0';
        }
        /// <summary>
        /// Set speed for drive
        /// </summary>
        /// <param name="index">Drive index</param>
        /// <param name="speedIndex">Speed index</param>
        public void SetDriveDVDSpeedIndex(int index, int speedIndex)
        {
            if (index < 0 || index > 25)
                return;

            var strArray = driverDVDSpeedIndex.ToArray();
            strArray[index] = speedIndex.ToString()[0];
            driverDVDSpeedIndex = new string(strArray); 
        }

        public int GetDriveBDSpeedIndex(int index)
        {
            if (index < 0 || index > 25)
            {
                return 0;
            }
            return driverBDSpeedIndex[index] - '0';
        }

        public void SetDriveBDSpeedIndex(int index, int speedIndex)
        {
            if (index < 0 || index > 25)
                return;
            
            var strArray = driverBDSpeedIndex.ToArray();
            strArray[index] = speedIndex.ToString()[0];
            driverBDSpeedIndex = new string(strArray); 
        }

        public int GetDriveFileSystemIndex(int index)
        {
            if (index < 0 || index > 25)
            {
                return 0;
            }
            return driverFileSystemIndex[index] - '0';
        }

        public void SetDriveFileSystemIndex(int index, int fileSystemIndex)
        {
            // Only file-system indexes 0–2 are accepted; any other value is ignored and the stored
            // digit stays.
            if (index < 0 || index > 25 || fileSystemIndex < 0 || fileSystemIndex > 2)
                return;
            
            var strArray = driverFileSystemIndex.ToArray();
            strArray[index] = fileSystemIndex.ToString()[0];
            driverFileSystemIndex = new string(strArray); 
        }

        public int GetDriveModeIndex(int index)
        {
            if (index < 0 || index > 25)
            {
                return 0;
            }
            return driverModeIndex[index] - '0';
        }

        public void SetDriveModeIndex(int index, int modeIndex)
        {
            // Only modes 0 and 1 are accepted.
            if (index < 0 || index > 25 || modeIndex < 0 || modeIndex > 1)
                return;
            
            var strArray = driverModeIndex.ToArray();
            strArray[index] = modeIndex.ToString()[0];
            driverModeIndex = new string(strArray); 
        }

        /// <summary>
        /// Restores one drive's saved recording choices into the entry and mirrors each into the
        /// per-drive digit strings. The stored text has the form "cd,dvd,bd,fs,mode". The speeds
        /// are the labels themselves, not list positions, so they still match when a drive's list
        /// changes length.
        /// </summary>
        public void LoadRecordSettings(ref DriveEntry entry)
        {
            int index = entry.DriveIndex;
            // Adding the index to 'A' gives the drive letter; index 3 reads DriverRecordSettingsD.
            object obj = ReadRegistryKey(REG_KEY_DRIVERRECORDSETTINGS + ((char)(index + 'A')).ToString());
            if (obj == null)
            {
                return;
            }

            string[] settings = obj.ToString().Split(',');
            // A value that does not split into exactly five fields is ignored, and the entry keeps
            // its current settings.
            if (settings.Count() != 5) return;

            // A speed is restored only if the drive supports that media and the saved label is
            // still in its list. For example, "8x" in the default CD list {Max,4x,8x,…} gives
            // index 2. "-1" stands for the Max entry, which stays unchanged.
            if (entry.IsSupportCD && settings[0] != "-1" && entry.DriveCdSpeeds.Contains(settings[0]))
            {
                entry.SpeedCDIndex = entry.DriveCdSpeeds.IndexOf(settings[0]);
                SetDriveCDSpeedIndex(index, entry.SpeedCDIndex);
            }
            if (entry.IsSupportDVD && settings[1] != "-1" && entry.DriveDvdSpeeds.Contains(settings[1]))
            {
                entry.SpeedDVDIndex = entry.DriveDvdSpeeds.IndexOf(settings[1]);
                SetDriveDVDSpeedIndex(index, entry.SpeedDVDIndex);
            }

            if (entry.IsSupportBD && settings[2] != "-1" && entry.DriveBdSpeeds.Contains(settings[2]))
            {
                entry.SpeedBDIndex = entry.DriveBdSpeeds.IndexOf(settings[2]);
                SetDriveBDSpeedIndex(index, entry.SpeedBDIndex);
            }

            // The field must be a single digit character, converted by subtracting '0'.
            if (settings[3].Length == 1 && (settings[3][0] > 0x30) && (settings[3][0] < '9'))
            {
                entry.FileSystemIndex = settings[3][0] - '0';
                SetDriveFileSystemIndex(index, entry.FileSystemIndex);
            }

            if (settings[4].Length == 1 && (settings[4][0] > '0' && (settings[4][0] < '9')))
            {
                entry.ModeIndex = settings[4][0] - '0';
                SetDriveModeIndex(index, entry.ModeIndex);
            }
        }

        /// <summary>
        /// Writes the format that LoadRecordSettings reads. Index 0 is the Max entry and is written
        /// as "-1". Because the speed getters return 0 for unsupported media, those fields are also
        /// written as "-1". For example, with the default lists, CD index 2, no DVD or BD, file
        /// system 1 and mode 0 gives "8x,-1,-1,1,0".
        /// </summary>
        public void SaveRecordSettings(DriveEntry entry)
        {
            string settings = string.Empty;
            settings += (entry.SpeedCDIndex == 0 ? "-1" : entry.DriveCdSpeeds.ElementAt(entry.SpeedCDIndex)) + ',';
            settings += (entry.SpeedDVDIndex == 0 ? "-1" : entry.DriveDvdSpeeds.ElementAt(entry.SpeedDVDIndex)) + ',';
            settings += (entry.SpeedBDIndex == 0 ? "-1" : entry.DriveBdSpeeds.ElementAt(entry.SpeedBDIndex)) + ',';
            settings += entry.FileSystemIndex.ToString() + ',' + entry.ModeIndex;
            // Appending the drive-letter char directly gives the same value name that
            // LoadRecordSettings reads.
            WriteRegistryKey(REG_KEY_DRIVERRECORDSETTINGS + ((char)(entry.DriveIndex + 'A')), settings);
        }

        public void SaveHideSpecialVendorOpticalDrive(DriveEntry entry)
        {
            // Only drives marked as hideable get a value written.
            if (!entry.CanHidden)
            {
                return;
            }

            try
            {
                RegistryKey key = baseRegistry.CreateSubKey(vendorKey);
                // The vendor name becomes the value name and 1 or 0 its DWORD, which
                // ReadVendorRegistryKey reads back. Failures, including a missing registry key,
                // are ignored.
                key.SetValue(entry.VendorName, entry.IsHidden ? 1 : 0);
            }
            catch (System.Exception ) { }

        }

        /// <summary>
        /// Adds one entry per DWORD value in the vendor subkey, keyed by the upper-cased name and
        /// true when the value is 1; other value kinds are skipped. Add throws if the dictionary
        /// already holds that upper-cased name, so callers must pass a dictionary without those
        /// keys.
        /// </summary>
        public void ReadVendorRegistryKey(ref Dictionary<string,bool> dic)
        {
            RegistryKey rKey = baseRegistry.OpenSubKey(vendorKey);
            if (rKey != null)
            {
                string[] vendors = rKey.GetValueNames();
                foreach (var vendor in vendors)
                {
                    if (rKey.GetValueKind(vendor) == RegistryValueKind.DWord)
                    {
                        dic.Add(vendor.ToUpper(), (rKey.GetValue(vendor).Equals(1)));
                    }
                    
                }
                rKey.Close();
            }
        }

        /// <summary>
        /// Read setting from registry
        /// </summary>
        public object ReadRegistryKey(string KeyName)
        {
           // Opens the subkey read-only on each call. A missing subkey returns null, the same as a
           // missing value.
           RegistryKey rKey = baseRegistry.OpenSubKey(subKey);
            if (rKey == null)
            {
                return null;
            }
            try
            {
                return rKey.GetValue(KeyName);
            }
            catch (System.Exception ) { }
            return null;
        }

        public object ReadLocalRegistryKey(string KeyName)
        {
            // Works like ReadRegistryKey, but reads under the local preference key.
            RegistryKey rKey = baseRegistry.OpenSubKey(localSubKey);
            if (rKey == null)
            {
                return null;
            }

            try
            {
                return rKey.GetValue(KeyName);
            }
            catch (System.Exception ) { }
            return null;
        }


        /// <summary>
        /// Write setting to registry
        /// </summary>
        private void WriteRegistryKey(string KeyName, object Value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it if it is missing. Any
                // failure is dropped without notice.
                RegistryKey rKey = baseRegistry.CreateSubKey(subKey);
                rKey.SetValue(KeyName, Value);
            }
            catch (System.Exception ) { }
        }
        #region HydraAPI
        /// <summary>
        /// check if hydra has certain value and return it
        /// </summary>
        public string GetHydraValue(string HydraParameter)
        {
            // Returns null when IsFeatureNameValid is false; otherwise returns what
            // GetCertificateString gives with an empty default.
            if (RxCertificates.IsFeatureNameValid())
            {
                string ret = RxCertificates.GetCertificateString(HydraParameter, string.Empty);
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Test if hydra param equals certain value
        /// </summary>
        public bool IsHydraValueSuitable(string HydraParam,string HydraValue)
        {
            string value = GetHydraValue(HydraParam);
            // Only the stored value is upper-cased, so HydraValue must already be upper case to
            // match, and a null value never matches.
            return value != null && value.ToUpper().Equals(HydraValue);
        }
        #endregion

        public int ReadLocalDriverFilter()
        {
            // Reads FilterMode from the filter service key under LocalMachine, independent of
            // baseRegistry.
            RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(driverSubKey);
            if (rKey == null)
            {
                return 0; //Mode0
            }
            try
            {
                // A missing value makes ToString throw and non-numeric text makes Parse throw.
                // Both are caught and give 0, the same result as a missing key.
                return int.Parse(rKey.GetValue("FilterMode").ToString());//return value to int
            }
            catch(Exception)
            {
                return 0;//Mode0
            }
        }
    }
}

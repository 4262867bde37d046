/*
 * Models each optical drive for data binding: DriveEntry raises PropertyChanged from every
 * property setter when the value actually changes, so bound views refresh. The constructor fills
 * default CD, DVD and BD speed lists whose first entry is OptionsWindow.MaxString. SetSpeeds
 * replaces one of these lists with speeds reported for a media type, and SetSupportMediaType sets
 * the support flags from a media bit mask. The speed index properties are positions in those
 * lists, with 0 meaning the Max entry, and they report 0 while that media kind is unsupported.
 * DlgConfig saves and restores these indexes and the hide flag.
 */
using System;
using System.Collections.Generic;
using Welrano.ManagedStorage;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace MelsaZa
{
    /// <summary>
    /// Drivers collection
    /// </summary>
    class Drivers : ObservableCollection<DriveEntry>
    {
    }

    /// <summary>
    /// Speed labels for one media kind; in every list built in this file, position 0 is the Max
    /// label.
    /// </summary>
    class DriveSpeeds : ObservableCollection<string>
    {
        public DriveSpeeds(IEnumerable<string> collection)
            : base(collection)
        {
        }
    }

    class DriveEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged; 
        /// <summary>
        /// Raises the event only when there is a subscriber. The name passed in must match the
        /// property name for bindings to pick up the change.
        /// </summary>
        protected void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #region PrivateFields

        private string _name;
        private long _freeSize;
        private long _totalSize;  
        

        private int driveIndex;
        private string _vendorName;
        private bool bound;
        /// <summary>
        /// passwordUnforced and enableOptionLaunch start true; the other fields without
        /// initializers start as false, 0 or null.
        /// </summary>
        private bool passwordUnforced = true;
        private int _verifyLevel;
        private bool enablePassword;
        private bool enableOptionLaunch = true;
        private int driveType;
        private DriveSpeeds _driveCdSpeeds;
        private DriveSpeeds _driveDvdSpeeds;
        private DriveSpeeds _driveBdSpeeds;

        private int speedCDIndex;
        private int speedDVDIndex;
        private int speedBDIndex;

        private int fileSystemIndex;
        private int modeIndex;

        private bool isSupportBD;
        private bool isSupportDVD;
        private bool isSupportCD;
        #endregion

        /// <summary>
        /// Sizes, vendor name, hide flags and media support flags keep their defaults here. The
        /// support flags are filled in later by SetSupportMediaType, and until then every speed
        /// index reads 0.
        /// </summary>
        public DriveEntry(string driveName, int index, bool bBound, bool bEnablePassword, int iVerifyLevel)
        {
            _name = driveName;
            _vendorName = "";

            //Init default speed lists, each starting with the "Max" string
            _driveCdSpeeds = new DriveSpeeds(new string[] { OptionsWindow.MaxString,"4x","8x","12x","16x","24x","32x"});

            _driveDvdSpeeds = new DriveSpeeds(new string[] { OptionsWindow.MaxString,"2x","4x","8x","12x"});

            _driveBdSpeeds = new DriveSpeeds(new string[] { OptionsWindow.MaxString,"2x","4x","6x"});

            driveIndex = index;
            bound = bBound;
            enablePassword = bEnablePassword;
            _verifyLevel = iVerifyLevel;
        }

        /// <summary>
        /// Sets the speeds.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <param name="speeds">The speeds.</param>
        public void SetSpeeds(ulong val, ValueType[] speeds)
        {
            // A null speeds array still produces a one-element list that holds only the Max label.
            int iSpeedCnt = (speeds != null ? speeds.Length : 0);
            var speedStr = new string[iSpeedCnt + 1];
            // Array.Sort reorders the caller's array in place, in ascending order.
            if (speeds != null)
                Array.Sort(speeds);
            
            speedStr[0] = OptionsWindow.MaxString;
            for (var i = 0; i < iSpeedCnt; ++i)
            {
                // Raw values are hundredths of the speed factor, so 1600 becomes "16x" and 240
                // becomes "2.4x". The label goes to slot i+1 because slot 0 holds Max.
                speedStr[i+1] = (System.Convert.ToUInt32(speeds[i]) * 1.0/100).ToString() + 'x';
            }

            // val is compared with single media flags, so only an exact BD or CD flag selects that
            // list; any other value, including combined flags or 0, replaces the DVD list. The
            // lists are replaced through their fields, so no change notification is raised.
            if (val == Device.MediaIsBdr || val == Device.MediaIsBdre || val == Device.MediaIsBdrom)
            {
                _driveBdSpeeds = new DriveSpeeds(speedStr);
            }
            else if (val == Device.MediaIsCdr || val == Device.MediaIsCdRom || val == Device.MediaIsCdrw ||
                    val == Device.MediaIsDdCdr || val == Device.MediaIsDdCdrom || val == Device.MediaIsDdCdrw)
            {
                _driveCdSpeeds = new DriveSpeeds(speedStr);
            }
            else
            {
                _driveDvdSpeeds = new DriveSpeeds(speedStr);
            }
        }

        /// <summary>
        /// Sets the type of the support media.
        /// </summary>
        /// <param name="val">The val.</param>
        public void SetSupportMediaType(ulong val)
        {
            // Matching bits only ever set flags to true, so repeated calls add support and never
            // clear it.
            if ((val & (Device.MediaIsBdr|Device.MediaIsBdre|Device.MediaIsBdrom)) != 0)
            {
                isSupportBD = true;
            }
            if ((val & (Device.MediaIsCdr | Device.MediaIsCdRom | Device.MediaIsCdrw |Device.MediaIsDdCdr|
                        Device.MediaIsDdCdrom|Device.MediaIsDdCdrw)) != 0)
            {
                isSupportCD = true;
            }
            if ((val & (Device.MediaIsDvdpr | Device.MediaIsDvdpr9 | Device.MediaIsDvdprw | Device.MediaIsDvdr |
                        Device.MediaIsDvdr9 | Device.MediaIsDvdRam | Device.MediaIsDvdRom | Device.MediaIsDvdrw |
                        Device.MediaIsHdDvdr | Device.MediaIsHdDvdRom | Device.MediaIsHdDvdrw | Device.MediaIsQFlixPro |
                        Device.MediaIsQFlix | Device.MediaIsDVDDownload)) != 0)
            {
                isSupportDVD = true;
            }
        }

        /// <summary>
        /// Get or Set CD record speed
        /// </summary>
        public int SpeedCDIndex
        {
            // Reports 0, the Max entry, while CD is unsupported, but the stored index is kept and
            // reappears once support is set. SaveRecordSettings therefore writes -1 for this
            // field.
            get { return isSupportCD ? speedCDIndex : 0; }
            set
            {
                if (speedCDIndex != value)
                {
                    speedCDIndex = value;
                    this.Notify("SpeedCDIndex");
                }
            }
        }

        /// <summary>
        /// Get or Set BD record speed
        /// </summary>
        public int SpeedBDIndex
        {
            // Like SpeedCDIndex, reads 0 while BD is unsupported.
            get { return isSupportBD ? speedBDIndex : 0; }
            set
            {
                if (speedBDIndex != value)
                {
                    speedBDIndex = value;
                    this.Notify("SpeedBDIndex");
                }
            }
        }

        /// <summary>
        /// Get or Set DVD record speed
        /// </summary>
        public int SpeedDVDIndex
        {   
            // Like SpeedCDIndex, reads 0 while DVD is unsupported.
            get { return isSupportDVD ? speedDVDIndex : 0; }
            set
            {
                if (speedDVDIndex != value)
                {
                   speedDVDIndex = value;
                   this.Notify("SpeedDVDIndex");
                }
            }
        }

        /// <summary>
        /// If drive support CD media
        /// </summary>
        public bool IsSupportCD
        {
            get { return isSupportCD; }
            set
            {
                if (isSupportCD != value)
                {
                    isSupportCD = value;
                    this.Notify("IsSupportCD");
                }
            }
        }

        /// <summary>
        /// Get or Set write file system for Data CD/DVD/BD
        /// </summary>
        public int FileSystemIndex
        {
            get { return fileSystemIndex; }
            set
            {
                // DlgConfig accepts only 0–2 for this value when it mirrors it, but this setter
                // takes any int.
                if (fileSystemIndex != value)
                {
                    fileSystemIndex = value;
                    this.Notify("FileSystemIndex");
                }
            }
        }

        /// <summary>
        /// Get or Set Write method when burning
        /// </summary>
        public int ModeIndex
        {
            get { return modeIndex; }
            set
            {
                if (modeIndex != value)
                {
                    modeIndex = value;
                    this.Notify("ModeIndex");
                }
            }
        }

        /// <summary>
        /// If drive support DVD media
        /// </summary>
        public bool IsSupportDVD
        {
            get { return isSupportDVD; }
            set
            {
                if (isSupportDVD != value)
                {
                    isSupportDVD = value;
                    this.Notify("IsSupportDVD");
                }
            }
        }

        /// <summary>
        /// If drive support BD media
        /// </summary>
        public bool IsSupportBD
        {
            get { return isSupportBD; }
            set
            {
                if (isSupportBD != value)
                {
                    isSupportBD = value;
                    this.Notify("IsSupportBD");
                }
            }
        }

        /// <summary>
        /// Get or Set drive name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    this.Notify("Name");
                }
            }
        }

        /// <summary>
        /// Get or Set DriveIndex
        /// </summary>
        public int DriveIndex
        {
            get { return driveIndex; }
            set
            {
                if (driveIndex != value)
                {
                    driveIndex = value;
                    this.Notify("DriveIndex");
                }
            }
        }

        /// <summary>
        /// Get disc free space
        /// </summary>
        public long FreeSize
        {
            get { return _freeSize; }
            private set
            {
                if (_freeSize != value)
                {
                    _freeSize = value;
                    this.Notify("FreeSize");
                }
            }
        }

        /// <summary>
        /// Get disc total space
        /// </summary>
        public long TotalSize
        {
            get { return _totalSize; }
            private set
            {
                if (_totalSize != value)
                {
                   _totalSize = value;
                   this.Notify("TotalSize");
                }
            }
        }

        /// <summary>
        /// Get or Set drive bound flag
        /// </summary>
        public bool IsBound
        {
            get { return bound; }
            set
            {
                if (bound != value)
                {
                    bound = value;
                    this.Notify("IsBound");
                }
            }
        }

        /// <summary>
        /// Get or Set drive option launch flag
        /// </summary>
        public bool IsOptionLaunchEnable
        {
            get { return enableOptionLaunch; }
            set
            {
                if (enableOptionLaunch != value)
                {
                    enableOptionLaunch = value;
                    this.Notify("IsOptionLaunchEnable");
                }
            }
        }

        /// <summary>
        /// Get or Set drive type
        /// </summary>
        public int DriveType
        {
            get { return driveType; }
            set
            {
                if (driveType != value)
                {
                    driveType = value;
                    this.Notify("DriveType");
                }
            }
        }

        /// <summary>
        /// Get or Set verify burning level
        /// </summary>
        public int VerifyLevel
        {
            get { return _verifyLevel; }
            set
            {
                if (_verifyLevel != value)
                {
                    _verifyLevel = value;
                    this.Notify("VerifyLevel");
                }
            }
        }

        /// <summary>
        /// Get or Set if master password is enabled
        /// </summary>
        public bool IsEnablePassword
        {
            get { return enablePassword; }
            set
            {
                if (enablePassword != value)
                {
                    enablePassword = value;
                    this.Notify("IsEnablePassword");
                }
            }
        }

        /// <summary>
        /// This is previous setting, Is to add Possword?
        /// </summary>
        public bool IsPasswordUnforced
        {
            get { return passwordUnforced; }
            set
            {
                if (passwordUnforced != value)
                {
                    passwordUnforced = value;
                    this.Notify("IsPasswordUnforced");
                }
            }
        }

        /// <summary>
        /// CD burning speeds
        /// </summary>
        public DriveSpeeds DriveCdSpeeds
        {
            get { return _driveCdSpeeds; }
            set
            {
                // The comparison is by reference, so assigning a new list notifies even when its
                // labels are the same.
                if (_driveCdSpeeds != value)
                {
                    _driveCdSpeeds = value;
                    this.Notify("DriveCdSpeeds");
                }
            }
        }

        /// <summary>
        /// DVD burning speeds
        /// </summary>
        public DriveSpeeds DriveDvdSpeeds
        {
            get { return _driveDvdSpeeds; }
            set
            {
                if (_driveDvdSpeeds != value)
                {
                    _driveDvdSpeeds = value;
                    this.Notify("DriveDvdSpeeds");
                }
            }
        }

        public DriveSpeeds DriveBdSpeeds
        {
            get { return _driveBdSpeeds; }
            set
            {
                if (_driveBdSpeeds != value)
                {
                    _driveBdSpeeds = value;
                    this.Notify("DriveBdSpeeds");
                }
            }
        }

        public string VendorName
        {
            get { return _vendorName; }
            set
            {
                if (_vendorName != value)
                {
                    _vendorName = value;
                    this.Notify("VendorName");
                }
            }
        }

        private bool canHidden;

        private bool isHidden; 
        /// <summary>
        /// If drive can be hidden
        /// </summary>
        public bool CanHidden
        {
            // DlgConfig.SaveHideSpecialVendorOpticalDrive writes nothing unless this is true.
            get { return canHidden; }
            set
            {
                if (canHidden != value)
                {
                    canHidden = value;
                    this.Notify("CanHidden");
                }
            }
        }

        /// <summary>
        /// If drive is hidden
        /// </summary>
        public bool IsHidden
        {
            // The flag that SaveHideSpecialVendorOpticalDrive stores under VendorName as a DWORD 1
            // or 0.
            get { return isHidden; }
            set
            {
                if (isHidden != value)
                {
                    isHidden = value;
                    this.Notify("IsHidden");
                }
            }
        }
    }
}

/*
 * Models a device row whose identity is its driver path. DeviceItem raises change notifications
 * for the path and the check state, and both equality and ToString use the path. DeviceItemList is
 * an observable collection of these items whose equality compares the paths joined in order. Two
 * lists built from the same devices in the same order are therefore equal.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace QuaneMex.Global.Controls
{
    /// <summary>
    /// Defines the contents of an item in a device list.
    /// </summary>
    public class DeviceItem : GmNotifyPropertyChanged
    {
        #region Fields

        private bool isBlank;
        private int _operationMode;
        private bool _isChecked;
        private string _deviceDriverPath;
        private int _driverBurnOrCopyCount;
        #endregion

        #region Constructors

        /// <summary>
        /// default Constructor for DeviceItem.
        /// </summary>
        public DeviceItem(string device)
        {
            DeviceDriverPath = device;
            // The mode starts at 0; the OperationMode setter stores changes without raising a
            // notification.
            OperationMode = 0;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets and sets the display device name
        /// </summary>
        public string DeviceDriverPath
        {
            get { return _deviceDriverPath; }
            set 
            {
                if (_deviceDriverPath != value)
                {
                    _deviceDriverPath = value;
                    OnPropertyChanged("DeviceDriverPath");
                }
            }
        }

        /// <summary>
        /// Read-only second name for the same field; notifications are raised only under the name
        /// "DeviceDriverPath".
        /// </summary>
        public string DeviceDrvierPath
        {
            get { return _deviceDriverPath; }
        }

        public bool IsBlank
        {
            get { return isBlank; }
        }

        public int OperationMode
        {
            get { return _operationMode; }
            set
            {
                if (_operationMode != value)
                {
                    _operationMode = value;
                }
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set 
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }
        
        /// <summary>
        /// Plain storage with no change notification, unlike IsChecked.
        /// </summary>
        public int DriverBurnOrCopyCount
        {
            get { return _driverBurnOrCopyCount; }
            set { _driverBurnOrCopyCount = value; }
        }

              
        #endregion

        #region Overrides

        /// <summary>
        /// Items are equal when their path strings match exactly and case-sensitively; two items
        /// with null paths are also equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DeviceItem))
            {
                return false;
            }

            return this.ToString() == (obj as DeviceItem).ToString();
        }

        public override string ToString()
        {
            return _deviceDriverPath;
        }

        #endregion
    }

    public class DeviceItemList : ObservableCollection<DeviceItem>
    {
        #region Constructors

        /// <summary>
        /// Items keep the order of the source list, which Equals depends on.
        /// </summary>
        public DeviceItemList(List<DeviceItem> deviceItemLilst)
        {
            foreach (DeviceItem item in deviceItemLilst)
            {
                Add(item);
            }
        }

        public DeviceItemList()
        {
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Any object whose ToString gives the same text counts as equal, not only another
        /// DeviceItemList.
        /// </summary>
        public override bool Equals(object deviceInfoItemList)
        {
            if (deviceInfoItemList == null)
            {
                return false;
            }

            return this.ToString() == deviceInfoItemList.ToString();
        }

        /// <summary>
        /// Wraps each path in braces and joins them. Paths A and B give "{A}{B}", and an empty list
        /// gives the empty string.
        /// </summary>
        public override string ToString()
        {
            string sumedUpDeviceDriverList = string.Empty;
            foreach (DeviceItem deviceItem in this)
            {
                sumedUpDeviceDriverList += "{" + deviceItem.ToString() + "}";
            }

            return sumedUpDeviceDriverList;
        }

        #endregion
    }
}

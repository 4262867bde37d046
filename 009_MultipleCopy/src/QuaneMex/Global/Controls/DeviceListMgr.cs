using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneMex.Global.Controls
{
    /// <summary>
    /// The drives the drive windows report, as sources (with the job each offers) and as targets.
    /// The first two targets are shown as check boxes and the rest under "More". Copy counts are
    /// kept per drive letter, A to Z.
    /// </summary>
    public class DeviceListMgr : GmNotifyPropertyChanged
    {
        private const int DEFAULT_DRIVER_COUNT = 26;
        private const int SHOWN_TARGET_COUNT = 2;
        /// <summary>A drive window's source or target digit: nothing to offer.</summary>
        private const int DEVICE_NONE = 0;
        /// <summary>A drive window's source or target digit: busy.</summary>
        private const int DEVICE_BUSY = 1;

        private static DeviceListMgr deviceListMgrInstance;

        private DeviceItem[] _sources = new DeviceItem[DEFAULT_DRIVER_COUNT];
        private DeviceItem[] _targets = new DeviceItem[DEFAULT_DRIVER_COUNT];
        private string _sourceDriver;
        private DeviceItemList _sourceDrivers = new DeviceItemList();
        private DeviceItemList _targetDrivers = new DeviceItemList();
        private DeviceItemList _otherTargetDrivers = new DeviceItemList();
        private int[] _burnOrCopyCountList = new int[DEFAULT_DRIVER_COUNT];

        private DeviceListMgr()
        {
        }

        public static DeviceListMgr GetDeviceListMgrInstance()
        {
            if (deviceListMgrInstance == null)
            {
                deviceListMgrInstance = new DeviceListMgr();
            }
            return deviceListMgrInstance;
        }

        public IntPtr MainHandle { get; set; }

        public int[] BurnOrCopyCountList
        {
            get { return _burnOrCopyCountList; }
        }

        // A list is replaced only when its drives change, so bound views are not rebuilt for
        // nothing.
        public DeviceItemList SourceDrivers
        {
            get { return _sourceDrivers; }
            private set
            {
                if (!_sourceDrivers.Equals(value))
                {
                    _sourceDrivers = value;
                    OnPropertyChanged("SourceDrivers");
                }
            }
        }

        public DeviceItemList TargetDrivers
        {
            get { return _targetDrivers; }
            private set
            {
                if (!_targetDrivers.Equals(value))
                {
                    _targetDrivers = value;
                    OnPropertyChanged("TargetDrivers");
                }
            }
        }

        public DeviceItemList OtherTargetDrivers
        {
            get { return _otherTargetDrivers; }
            private set
            {
                if (!_otherTargetDrivers.Equals(value))
                {
                    _otherTargetDrivers = value;
                    OnPropertyChanged("OtherTargetDrivers");
                }
            }
        }

        public void ResetBurnOrCopyCountList()
        {
            Array.Clear(_burnOrCopyCountList, 0, _burnOrCopyCountList.Length);
        }

        public string WindowName(string drive)
        {
            return "Valletra Burn " + drive + ":";
        }

        /// <summary>
        /// mode is the drive window's target digit: 0 or 1 (busy) take the drive off the targets,
        /// anything else lists it.
        /// </summary>
        public void UpdateTargetDriverList(string path, int mode)
        {
            int index = path[0] - 'A';
            if (mode == DEVICE_NONE || mode == DEVICE_BUSY)
            {
                _targets[index] = null;
            }
            else if (_targets[index] == null)
            {
                _targets[index] = new DeviceItem(path);
            }
            SplitTargetDrivers();
        }

        /// <summary>
        /// mode is the drive window's source digit: 0 or 1 (busy) take the drive off the sources,
        /// anything else lists it with that MultiMode.
        /// </summary>
        public void UpdateSourceDriverList(string path, int mode)
        {
            int index = path[0] - 'A';
            if (mode == DEVICE_NONE || mode == DEVICE_BUSY)
            {
                _sources[index] = null;
            }
            else
            {
                if (_sources[index] == null)
                {
                    _sources[index] = new DeviceItem(path);
                }
                _sources[index].OperationMode = mode;
            }
            SourceDrivers = new DeviceItemList(_sources.Where(item => item != null).ToList());
        }

        /// <summary>
        /// Puts the source's own drive first among the targets, so it is one of the two shown.
        /// </summary>
        public void UpdateTargetDriver(DeviceItem source)
        {
            _sourceDriver = source.DeviceDriverPath;
            SplitTargetDrivers();
        }

        /// <summary>
        /// True when the source offers a job and there is a target to run it on.
        /// </summary>
        public bool canShowInMultiTask(DeviceItem source)
        {
            return source != null && source.OperationMode >= MultiMode.MULTIPLE_BURN
                && source.OperationMode <= MultiMode.MULTIPLE_COPY_LocalDisc_AVFileData
                && _targets.Any(item => item != null);
        }

        private void SplitTargetDrivers()
        {
            List<DeviceItem> targets = _targets.Where(item => item != null)
                .OrderBy(item => item.DeviceDriverPath != _sourceDriver).ToList();
            TargetDrivers = new DeviceItemList(targets.Take(SHOWN_TARGET_COUNT).ToList());
            OtherTargetDrivers = new DeviceItemList(targets.Skip(SHOWN_TARGET_COUNT).ToList());
        }
    }
}

/*
 * A manager lists DVD-type optical drives from listed vendors, using the Welrano.ManagedStorage
 * device API, and shows them through a CollectionView that keeps the selection. A window hook
 * turns device-change messages into rescans. Each rescan runs on a BackgroundWorker, and its
 * completion handler refills the shared list on the UI side, so overlapping requests collapse into
 * one rerun. A second constructor builds a one-item list for a file-system drive instead. The save
 * methods pass items to FileListDataMgr, tagging each call with which kind of instance made it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using Welrano.ManagedStorage;
using ClassicQuaneMex;

namespace QuaneMex.DataSourceFactory
{
    /* Singleton 设计模式*/
    internal class DeviceListMgr : RbNotifyPropertyChanged
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);
        private int MS_WAIT_FOR_DRIVE_BUSY = 100;
        private const Int32 WM_COPYDATA = 0x004A; //74
        private const Int32 IMPORT_COMMAND = 1000;

        /// <summary>
        /// Any of these three device-change codes makes HandleMessages start a rescan.
        /// </summary>
        private const Int32 DBT_DEVNODES_CHANGED = 7;
        private const int WM_DEVICECHANGE = 0x0219; //537
        private const int DBT_DEVICEARRIVAL = 0x8000; //32768
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; //32772

        //Redundancy rate
        private const Double REDUNT_VALUE = 0.98;
        /// <summary>
        /// This is the share of raw capacity kept for Blu-ray media. REDUNT_VALUE is used for other
        /// media and for large DVD-RW.
        /// </summary>
        private const Double REDUNT_VALUE_FORBD = 0.99;

        // device loading status
        private BackgroundWorker backgroundWorker = null;
        /// <summary>
        /// This flag is set when a scan is requested while another is running. The completion
        /// handler then runs one more scan, so any number of overlapping requests lead to a single
        /// rerun.
        /// </summary>
        private bool deviceDirty = false;
        /// <summary>
        /// This is true only for instances built from a drive path, and it is passed to every save
        /// call.
        /// </summary>
        private readonly bool mode2;

        private static DeviceListMgr deviceListMgrInstance;
        private List<string> _physicalDriverVender = null;
        private Device _deviceMgr;
        private DeviceInfoItemList _deviceInfoItems;
        private CollectionView _collectionView;
        //milliseconds
        private DispatcherTimer _IntervalTimer;

        private DeviceListMgr()
        {
            DeviceInfoItems = new DeviceInfoItemList();
            _collectionView = (CollectionView)CollectionViewSource.GetDefaultView(DeviceInfoItems);
            _IntervalTimer = new DispatcherTimer();
            _deviceMgr = new Device();

            _physicalDriverVender = new System.Collections.Generic.List<string>();
            InitVenderList();
            
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.RunWorkerCompleted += onLoadingDeviceListComplete;
            backgroundWorker.DoWork += doLoadingDeviceList;
        }

        /// <summary>
        /// This builds one item for a file-system drive from DriveInfo instead of scanning optical
        /// devices. No worker is created, so only the default instance can load device lists.
        /// DriveInfo throws for a drive name it cannot parse.
        /// </summary>
        private DeviceListMgr(string drive)
        {
            mode2 = true;
            DeviceInfoItems = new DeviceInfoItemList();
            DeviceInfoItem item = new DeviceInfoItem();
            item.DeviceDriverPath = drive;
            DriveInfo di = new DriveInfo(drive);
            item.MediaCapacity = (ulong)di.TotalSize;
            //file system free.
            item.MediaBytesFree = item.MediaBytesOriginalFree = (ulong)di.TotalFreeSpace;
            // Used space is whatever the file system does not report as free; for example, 100 GB
            // total with 30 GB free gives 70 GB used. That figure is also recorded as the volume
            // size.
            item.MediaBytesUsed = item.MediaBytesOriginalUsed = item.DiscVolumeSize = item.MediaCapacity - item.MediaBytesFree;
            item.MediaState = Device.MediaIsAppendable;
            DeviceInfoItems.Add(item);
            _collectionView = (CollectionView)CollectionViewSource.GetDefaultView(DeviceInfoItems);
        }

        /// <summary>
        /// Cancellation is only requested here; the finalizer does not wait for the worker to stop.
        /// </summary>
        ~DeviceListMgr()
        {
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }
        }

        /// <summary>
        /// The list is loaded once and is not reread while it is non-empty. Each line is trimmed,
        /// uppercased and added if new, so " abc" and "ABC" count once. Any read error is
        /// swallowed, which leaves whatever lines were already added.
        /// </summary>
        private void InitVenderList()
        {
            if (_physicalDriverVender.Count == 0)
            {
                string my_fileFullName = System.AppDomain.CurrentDomain.BaseDirectory.ToString() + "DriveVenderConfig.txt";
                try
                {
                    if (File.Exists(my_fileFullName))
                    {
                        using (StreamReader _sReader = new StreamReader(my_fileFullName))
                        {
                            string _line;
                            while ((_line = _sReader.ReadLine()) != null)
                            {
                                _line = _line.Trim().ToUpper();
                                if (!_physicalDriverVender.Contains(_line))
                                    _physicalDriverVender.Add(_line);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The shared instance is created lazily on the first call, and later calls return the same
        /// object.
        /// </summary>
        public static DeviceListMgr GetDeviceListMgrInstance()
        {
            if (deviceListMgrInstance == null)
            {
                deviceListMgrInstance = new DeviceListMgr();
            }
            return deviceListMgrInstance;
        }

        /// <summary>
        /// This is not cached: every call builds a fresh drive-path instance.
        /// </summary>
        public static DeviceListMgr GetDeviceListMgrInstance(string drive)
        {
            return new DeviceListMgr(drive);
        }

        /// <summary>
        /// This needs the window to have a native handle already, since FromVisual must return its
        /// HwndSource. After that, every message to that window goes through HandleMessages.
        /// </summary>
        public void initMessageHandler(Window mainWindow)
        {
            //Add Handler to catch WM_DEVICECHANGE
            HwndSource oHandle = (HwndSource)HwndSource.FromVisual(mainWindow);
            oHandle.AddHook(new HwndSourceHook(HandleMessages));
        }

        public void startLoadingDeviceList()
        {
            if (backgroundWorker.IsBusy)
            {
                // this method will be called again when backgroundWorker is done in current loading, 
                // so ignored current request to avoid request confiliction
                deviceDirty = true;
                return;
            }
            ((MainWindow)Application.Current.MainWindow).onStartLoadingDeviceList();
            // The main window is notified before the worker starts. Requests that arrive while the
            // worker is busy return early and only mark the list as dirty.
            backgroundWorker.RunWorkerAsync();
        }

        private void doLoadingDeviceList(object sender, DoWorkEventArgs e)
        {
            // This runs on a worker thread and only builds a new list; the bound collection is
            // touched later, in the completion handler.
            e.Result = GetDeviceInfoItemList();
        }

        private void onLoadingDeviceListComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the worker was started from the UI thread, this runs there, so the bound
            // collection can be refilled. If the scan threw, reading Result rethrows the error
            // here.
            DeviceInfoItemList newItems = (DeviceInfoItemList)e.Result;
            SetupDriverList(newItems);
            if (deviceDirty)
            {
                // start another round of device loading
                startLoadingDeviceList();
                // IsBusy is already false at this point, so the restart above is not turned away.
                // The flag is cleared after the new run has started.
                deviceDirty = false;
            }
        }

        private IntPtr HandleMessages(
            System.IntPtr hwnd,
            int iMessage, System.IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            // bHandled stays false and IntPtr.Zero is returned, so the message still reaches the
            // window's normal processing.
            if (iMessage == WM_DEVICECHANGE)
            {
                if (wParam.ToInt64() == DBT_DEVICEREMOVECOMPLETE || wParam.ToInt64() == DBT_DEVICEARRIVAL || wParam.ToInt64() == DBT_DEVNODES_CHANGED)
                {
                    startLoadingDeviceList();
                }
            }
            return IntPtr.Zero;
        }

        private void SetupDriverList(DeviceInfoItemList NewDeviceInfoItems)
        {
            //Get current selected device.
            DeviceInfoItem oldDeviceInfo = this.View.CurrentItem as DeviceInfoItem;
            // The existing collection is refilled rather than replaced, so the CollectionView and
            // its bindings stay attached.
            DeviceInfoItems.Clear();
            for (int i = 0; i < NewDeviceInfoItems.Count; i++)
            {
                DeviceInfoItems.Add(NewDeviceInfoItems[i]);
            }
            //Move current selection to preSelected device.
            int positionIndex = 0;
            if (oldDeviceInfo != null)
            {
                // The previous item is matched by path and display name. If it is gone, -1 puts
                // the view before the first item and leaves no current item. With no previous
                // selection, the first item becomes current.
                positionIndex = findIndexOf(oldDeviceInfo, DeviceInfoItems);
            }
            View.MoveCurrentToPosition(positionIndex);
            ((MainWindow)Application.Current.MainWindow).onLoadingDeviceListComplete(positionIndex);
        }

        //Save a whole or part of the file list depending on the name of the specified drive
        public bool SaveFileListForEachDevice()
        {
            // The loop stops at the first device whose save fails and returns false. Devices
            // without a path or volume directory are skipped, and an empty list returns true.
            if (DeviceInfoItems != null)
            {
                 FileListDataMgr mgr = FileListDataMgr.GetFileListDataMgrInstance();
                 foreach (DeviceInfoItem deviceItem in DeviceInfoItems)
                 {
                     if(deviceItem.DeviceDriverPath !=null && deviceItem.VolumeDirectory!=null)
                     if (!mgr.SaveFileListAsXmlDocForDevices(deviceItem.DeviceDriverPath, deviceItem.VolumeDirectory, mode2,"Add"))
                         return false;
                 }
            }
            return true;
        }

        public bool SaveFileRemoveListForDevice(DeviceInfoItem device, DirectoryInfoItem direcrotyItem)
        {
            if (DeviceInfoItems != null)
            {
                FileListDataMgr mgr = FileListDataMgr.GetFileListDataMgrInstance();
                // Only the given directory item is saved, as a removal for that device.
                if (!mgr.SaveFileListAsXmlDocForDevices(device.DeviceDriverPath, direcrotyItem, mode2, "Remove"))
                    return false;
            }
            return true;
        }

        public bool SaveFileListForDevice(DeviceInfoItem device)
        {
            bool returnValue = true;
            if (DeviceInfoItems != null)
            {
                FileListDataMgr mgr = FileListDataMgr.GetFileListDataMgrInstance();
                // Unlike the loop above, this saves without checking the path or directory for
                // null.
                if (!mgr.SaveFileListAsXmlDocForDevices(device.DeviceDriverPath, device.VolumeDirectory, mode2, "Add"))
                    returnValue = false;
            }
            return returnValue;
        }

        private int findIndexOf(DeviceInfoItem deviceInfoItem, DeviceInfoItemList deviceInfoItemList)
        {
            for (int i = 0; i < deviceInfoItemList.Count; i++)
            {
                // A match needs both the drive path and the display name to be equal.
                if (deviceInfoItemList[i].DeviceDriverPath == deviceInfoItem.DeviceDriverPath && deviceInfoItem.DisplayDirverName == deviceInfoItemList[i].DisplayDirverName)
                {
                    return i;
                }
            }
            return -1;
        }

        private bool isExists(DeviceInfoItem deviceInfoItem, DeviceInfoItemList deviceInfoItemList)
        {
            return findIndexOf(deviceInfoItem, deviceInfoItemList) != -1;
        }

        private bool isVirualDrive(Device device)
        {
            // A vendor missing from DriveVenderConfig.txt counts as virtual, so with no file or an
            // empty one every drive is excluded. Only the device side is uppercased here; the
            // config side was trimmed and uppercased on load.
            return !_physicalDriverVender.Contains(device.DeviceVendor.ToUpper());
        }

        private DeviceInfoItemList GetDeviceInfoItemList()
        {
            DeviceInfoItemList list = new DeviceInfoItemList();
            // Devices are opened by a 1-based number while DriveIndex keeps the 0-based loop
            // index; GetSelectedDriver adds the 1 back.
            uint nofDevices = _deviceMgr.get_DeviceCount(Welrano.ManagedStorage.Device.ScanOptical);
            for (uint i = 0; i < nofDevices; i++)
            {
                Device dev = new Device();
                dev.Open(i + 1, String.Empty);
                // Only DVD-type drives from listed vendors become items; every other device is
                // just closed.
                if (dev.DeviceType == (uint)Device.DriveType.OptDvd && !isVirualDrive(dev))
                {
                    DeviceInfoItem item = new DeviceInfoItem();
                    item.DriveIndex = i;
                    item.DeviceVendor = dev.DeviceVendor;
                    item.DeviceDriverPath = dev.DeviceDrivePath;
                    // Drives without a path or vendor are closed and skipped. This also guarantees
                    // that SortDeviceList has a first character to compare.
                    if (item.DeviceDriverPath == string.Empty || item.DeviceVendor == String.Empty)
                    {
                        dev.Close();
                        continue;
                    }
                    item.DriveProduct = dev.DeviceProduct;
                    item.DeviceType = dev.DeviceType;
                    item.DeviceState = dev.DeviceState;
                    // Media details are read only for a ready drive; otherwise every media field
                    // is zeroed.
                    if (item.DeviceState == Device.DevStateReady)
                    {
                        Volume volume = new Volume(dev);
                        Volume.InfoCallback infoCallBack = null;
                        volume.Open(infoCallBack, (IntPtr)0);
                        item.FormatType = volume.VolumeFormatType;
                        volume.Close();
                        item.MediaState = (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.Status, 0);
                        item.MediaType = (ulong)dev.GetMediaObjectProperty(Device.MediaProp_Type.MediaType, 0);
                        item.MediaBytesOriginalUsed = dev.MediaBytesUsed;
                        item.MediaBytesOriginalFree = dev.MediaBytesFree;
                        // Blue-Ray Disc formatted
                        ulong HDDiscFSReserve = 0;
                        Double doneValue = REDUNT_VALUE;
                        ulong minThreshold = (ulong)1024 * 1024 * 50;//50MB
                        ulong capacity = 0;

                        // Blu-ray keeps 99% of capacity. Blank Blu-ray also reserves 768 MB per
                        // layer for the file system.
                        if (item.MediaType == Device.MediaIsBdr || item.MediaType == Device.MediaIsBdre)
                        {
                            doneValue = REDUNT_VALUE_FORBD;
                            if ((item.MediaState & Device.MediaIsBlank) != 0)
                            {
                                HDDiscFSReserve = (ulong)1024 * 1024 * 768;
                                uint layerCount = (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.LayerCount, 0);
                                if (layerCount > 1)
                                {
                                     HDDiscFSReserve *= layerCount;
                                }
                            }
                        }

                        capacity = item.MediaBytesOriginalFree + item.MediaBytesOriginalUsed;
                        // For a blank single-layer Blu-ray with 25,000,000,000 bytes free,
                        // 25,000,000,000 × 0.99 − 805,306,368 gives 23,944,693,632.
                        capacity = (ulong)(capacity * doneValue) - HDDiscFSReserve;

                        ulong doLayerCount = 1466761216;
                        doneValue = 1;
                        // Only DVD-RW is scaled again: by 0.92 below the doLayerCount threshold
                        // and by REDUNT_VALUE at or above it. For example, 1,000,000,000 becomes
                        // 920,000,000. Other media keep a factor of 1.
                        if (item.MediaType == Device.MediaIsDvdrw)
                        {
                            //dualLayer doLayerCount
                            if (capacity < doLayerCount)
                            {
                                doneValue = 0.92;
                            }
                            else
                            {
                                doneValue = REDUNT_VALUE;
                            }
                        }

                        capacity = (ulong)(capacity * doneValue);

                        // Media with nothing used give up another 50 MB when capacity exceeds that
                        // amount. The Blu-ray example above then ends at 23,892,264,832; a
                        // capacity of 50 MB or less is kept as is.
                        if (item.MediaBytesOriginalUsed > 0)
                        {
                            item.MediaCapacity = capacity;
                        }
                        else
                        {
                            item.MediaCapacity = capacity > minThreshold ? (capacity - minThreshold) : capacity;
                        }
                    }
                    else
                    {
                        //ejected 还没进驱动
                        item.MediaBytesOriginalFree = 0;
                        item.MediaBytesOriginalUsed = 0;
                        item.MediaState = 0;
                        item.MediaType = 0;
                        item.MediaCapacity = 0;
                        item.FormatType = 0;
                    }
                    list.Add(item);
                }
                dev.Close();
            }
            SortDeviceList(list);
            return list;
        }

        /// <summary>
        /// This is an exchange sort on the first character of each path. Each item is swapped with
        /// every earlier item that sorts after it, which leaves the list ascending; for example,
        /// E:, D:, F: becomes D:, E:, F:.
        /// </summary>
        public void SortDeviceList(DeviceInfoItemList list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (list[i].DeviceDriverPath[0] < list[j].DeviceDriverPath[0])
                    {
                        DeviceInfoItem item = list[i];
                        list[i] = list[j];
                        list[j] = item;
                    }
                }
            }
        }

        /// <summary>
        /// A new Device is opened for the current item and is not kept by this class, so closing it
        /// falls to the caller. The result is null when nothing is selected.
        /// </summary>
        public Device GetSelectedDriver()
        {
            Device driver = null;
            DeviceInfoItem deviceInfoItem = (this.View.CurrentItem as DeviceInfoItem);
            if (deviceInfoItem != null && deviceInfoItem.DriveIndex >= 0 && _deviceMgr != null)
            {
                driver = new Device();
                driver.Open(deviceInfoItem.DriveIndex + 1, deviceInfoItem.DeviceDriverPath);
            }
            return driver;
        }

        public DeviceInfoItem GetSelectedItem()
        {
            return (this.View.CurrentItem as DeviceInfoItem);
        }

        public CollectionView View
        {
            get { return _collectionView; }
        }

        public DeviceInfoItemList DeviceInfoItems
        {
            get
            {
                return this._deviceInfoItems;
            }
            set
            {
                // PropertyChanged fires only when a different list instance is assigned.
                if (this._deviceInfoItems != value)
                {
                    this._deviceInfoItems = value;
                    OnPropertyChanged("DeviceInfoItems");
                }
            }
        }

        /// <summary>
        /// The path must match exactly; -1 is returned when no item has it.
        /// </summary>
        public int GetDriverIndex(string driverPath)
        {
            for (int i = 0; i < DeviceInfoItems.Count; i++)
            {
                if (DeviceInfoItems[i].DeviceDriverPath == driverPath)
                {
                    return i;
                }

            }
            return -1;
        }
    }
}

/*
 * Holds one drive's description as bindable properties, plus a collection type for listing drives.
 * Most setters store a value only when it differs and then raise a change notification through the
 * base class's OnPropertyChanged. Several setters announce a different, derived name instead: the
 * size setters announce their Text forms and the two percentage setters announce BackGround. Some
 * setters announce nothing. The Text properties format raw sizes through Util.BitToStringFormat,
 * and BackGround builds a new horizontal gradient brush on each read from OriginalPercentage and
 * ExceedPercentage.
 */
using System;
using System.Collections.ObjectModel;
namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// 保存DeviceManager分配的设备信息
    /// </summary>
    class DeviceInfoItem : RbNotifyPropertyChanged
    {
        private String _deviceDriverPath;
        /// <summary>
        /// 设备盘符
        /// </summary>
        public String DeviceDriverPath
        {
            // Like most setters here, it writes and notifies only when the new value differs, so
            // assigning the same drive letter again raises no PropertyChanged event.
            set
            {
                if (_deviceDriverPath != value)
                {
                    _deviceDriverPath = value;
                    OnPropertyChanged("DeviceDriverPath");
                }
            }
            get { return _deviceDriverPath; }
        }


        private String _deviceVendor;
        /// <summary>
        /// 设备所属厂商
        /// </summary>
        public String DeviceVendor
        {
            set
            {
                if (_deviceVendor != value)
                {
                    _deviceVendor = value;
                    OnPropertyChanged("DeviceVendor");
                }
            }
            get { return _deviceVendor; }
        }

        private Welrano.ManagedStorage.Device.State _deviceState;
        /// <summary>
        /// 设备状态
        /// </summary>
        public Welrano.ManagedStorage.Device.State DeviceState
        {
            set
            {
                if (_deviceState != value)
                {
                    _deviceState = value;
                    OnPropertyChanged("DeviceState");
                }
            }
            get { return _deviceState; }
        }


        private UInt32 _deviceType;
        /// <summary>
        /// 设备类型
        /// </summary>
        public UInt32 DeviceType
        {
            set
            {
                if (_deviceType != value)
                {
                    _deviceType = value;
                    OnPropertyChanged("DeviceType");
                }
            }
            get { return _deviceType; }
        }


        /// <summary>
        /// AddedPercentage is stored and announced under its own name, but BackGround does not read
        /// it, so changing it alone leaves the brush as it was.
        /// </summary>
        Double _addedPercentage;
        public Double AddedPercentage
        {
            set
            {
                if (_addedPercentage != value)
                {
                    _addedPercentage = value;
                    OnPropertyChanged("AddedPercentage");
                }
            }
            get { return _addedPercentage; }
        }

        Double _originalPercentage;
        public Double OriginalPercentage
        {
            // This setter raises BackGround instead of its own name, so a view bound to the brush
            // rebuilds it when this boundary moves, while a view bound to OriginalPercentage gets
            // no notice.
            set
            {
                if (_originalPercentage != value)
                {
                    _originalPercentage = value;
                    OnPropertyChanged("BackGround");
                }
            }
            get { return _originalPercentage; }
        }


        Double _exceedPercentage;
        public Double ExceedPercentage
        {
            // Follows the same pattern as OriginalPercentage: this value is the offset where the
            // third color begins in BackGround, and the setter announces only BackGround.
            set
            {
                if (_exceedPercentage != value)
                {
                    _exceedPercentage = value;
                    OnPropertyChanged("BackGround");
                }
            }
            get { return _exceedPercentage; }
        }


        public String DisplayDirverName
        {
            // Built on each read and never announced by name. Example: DeviceDriverPath "E",
            // DeviceVendor "V" and DriveProduct "P" give "E:\V P". A null part adds nothing to the
            // string, since C# concatenation treats null as empty.
            get { return DeviceDriverPath + ":\\" + DeviceVendor + " " + _driveProduct;}
        }


        /// <summary>
        /// 设备剩余空间（以Bit为单位）
        /// </summary>
        private UInt64 _mediaBytesFree;
        /// <summary>
        /// 设备剩余空间（以Bit为单位）
        /// </summary>
        public UInt64 MediaBytesFree
        {
            set
            {
                // Announces MediaBytesFreeText, the formatted form, rather than MediaBytesFree, so
                // only bindings to the text refresh.
                if (_mediaBytesFree != value)
                {
                    _mediaBytesFree = value;
                    OnPropertyChanged("MediaBytesFreeText");
                }
            }
            get { return _mediaBytesFree; }
        }

        /// <summary>
        /// 设备已用空间（以Bit为单位）
        /// </summary>
        private UInt64 _mediaBytesUsed;
        /// <summary>
        /// 设备已用空间（以Bit为单位）
        /// </summary>
        public UInt64 MediaBytesUsed
        {
            set
            {
                // Works the same as MediaBytesFree: the change is announced as MediaBytesUsedText.
                if (_mediaBytesUsed != value)
                {
                    _mediaBytesUsed = value;
                    OnPropertyChanged("MediaBytesUsedText");
                }
            }
            get { return _mediaBytesUsed; }
        }


        /// <summary>
        /// 设备已用空间（以Bit为单位）
        /// </summary>
        private UInt64 _mediaBytesOriginalUsed;
        /// <summary>
        /// 设备已用空间（以Bit为单位）
        /// </summary>
        public UInt64 MediaBytesOriginalUsed
        {
            set
            {
                // This setter, like those of MediaBytesOriginalFree, DiscVolumeSize, MediaState,
                // MediaType and MediaCapacity, stores the value but raises no notification, so
                // bound views keep showing the old value until they read it again.
                if (_mediaBytesOriginalUsed != value)
                {
                    _mediaBytesOriginalUsed = value;
                }
            }
            get { return _mediaBytesOriginalUsed; }
        }

        /// <summary>
        /// 设备剩余空间（以Bit为单位）
        /// </summary>
        private UInt64 _mediaBytesOriginalFree;
        /// <summary>
        /// 设备剩余空间（以Bit为单位）
        /// </summary>
        public UInt64 MediaBytesOriginalFree
        {
            set
            {
                if (_mediaBytesOriginalFree != value)
                {
                    _mediaBytesOriginalFree = value;
                }
            }
            get { return _mediaBytesOriginalFree; }
        }
        /// <summary>
        /// 获得带单位的剩余空间
        /// </summary>
        public String MediaBytesFreeText
        {
            // Formatted on each read from the raw field through Util.BitToStringFormat; it has no
            // field of its own and is announced only by MediaBytesFree's setter.
            get { return Util.BitToStringFormat(_mediaBytesFree); }
        }
        /// <summary>
        /// 获得带单位的已用空间
        /// </summary>
        public String MediaBytesUsedText 
        {
            get { return Util.BitToStringFormat(_mediaBytesUsed); }
        }

        private UInt64 _discVolumeSize;
        /// <summary>
        /// 当前盘卷的容量（以bit为单位）
        /// </summary>
        public UInt64 DiscVolumeSize
        {
            set
            {
                if (_discVolumeSize != value)
                {
                    _discVolumeSize = value;
                }
            }
            get { return _discVolumeSize; }
        }


        /// <summary>
        /// 设备的状态信息，包括是否加载了CD，CRW等
        /// </summary>
        private UInt32 _mediaState;
        /// <summary>
        /// 设备的状态信息，包括是否加载了CD，CRW等
        /// </summary>
        public UInt32 MediaState
        {
            set
            {
                if (_mediaState != value)
                {
                    _mediaState = value;
                }
            }
            get { return _mediaState; }
        }

        private UInt64 _mediaType;
        /// <summary>
        /// 当前放入设备中的设备类型
        /// </summary>
        public UInt64 MediaType
        {
            set
            {
                if (_mediaType != value)
                {
                    _mediaType = value;
                }
            }
            get { return _mediaType; }
        }

        private UInt64 _mediaCapacity;
        /// <summary>
        /// 设备总容量（以Bit为单位）
        /// </summary>
        public UInt64 MediaCapacity
        {
            set
            {
                // No notification is raised here, so a view bound to MediaCapacityText keeps its
                // old text after a capacity change until it rereads the property.
                if (_mediaCapacity != value)
                {
                    _mediaCapacity = value;
                }
            }
            get { return _mediaCapacity; }
        }
        /// <summary>
        /// 获得带单位的总容量
        /// </summary>
        public String MediaCapacityText
        {
            get { return Util.BitToStringFormat(_mediaCapacity); }
        }


        private UInt32 _mediaRecordMode;
        /// <summary>
        /// 介质刻录模式
        /// </summary>
        public UInt32 MediaRecordMode
        {
            set
            {
                // Announced under its own name; nothing derived from it is announced.
                if (_mediaRecordMode != value)
                {
                    _mediaRecordMode = value;
                    OnPropertyChanged("MediaRecordMode");
                }
            }
            get { return _mediaRecordMode; }
        }


        private Welrano.ManagedStorage.Volume.FormatType _formatType;
        /// <summary>
        /// 光盘格式
        /// </summary>
        public Welrano.ManagedStorage.Volume.FormatType FormatType
        {
            set
            {
                // Assigned without an equality check or notification, as are DriveIndex,
                // DriveProduct and ListIndex.
                _formatType = value;
            }
            get { return _formatType; }
        }

        private UInt32 _driveIndex;
        /// <summary>
        /// DriveMapper对应的索引
        /// </summary>
        public UInt32 DriveIndex
        {
            set
            {
                _driveIndex = value;
            }
            get { return _driveIndex; }
        }

        private String _driveProduct;

        /// <summary>
        /// 设备产品名称
        /// </summary>
        public String DriveProduct
        {
            // DisplayDirverName reads this field, but setting it announces neither property.
            set { _driveProduct = value; }
            get { return _driveProduct; }
        }
        /// <summary>
        /// 设备对应的显示颜色
        /// </summary>
        private System.Windows.Media.Brush _background;
        public System.Windows.Media.Brush BackGround
        {
            get
            {
                // The six stops come in pairs that share an offset, so the colors change with hard
                // edges instead of blending. The first color fills 0 to OriginalPercentage, the
                // second fills OriginalPercentage to ExceedPercentage, and the third fills
                // ExceedPercentage to 1. Example: 0.3 and 0.8 give 30% of the width, then 50%,
                // then 20%.
                System.Windows.Media.GradientStop origonColor = new System.Windows.Media.GradientStop();
                System.Windows.Media.Color originColor = System.Windows.Media.Color.FromRgb(155, 187, 89);
                System.Windows.Media.Color addColor = System.Windows.Media.Color.FromRgb(63, 137, 227);
                System.Windows.Media.Color errorColor = System.Windows.Media.Color.FromRgb(178, 95, 88);
                origonColor.Offset = 0;
                origonColor.Color = originColor;

                System.Windows.Media.GradientStop origonColor1 = new System.Windows.Media.GradientStop();
                // The percentages are used directly as gradient offsets, so they are fractions
                // where 0 is the left edge and 1 the right, not values out of 100.
                origonColor1.Offset = OriginalPercentage;
                origonColor1.Color = originColor;

                System.Windows.Media.GradientStop addColorOffset = new System.Windows.Media.GradientStop();
                addColorOffset.Offset = OriginalPercentage;
                addColorOffset.Color = addColor;

                System.Windows.Media.GradientStop addColorOffset1 = new System.Windows.Media.GradientStop();
                addColorOffset1.Offset = ExceedPercentage;
                addColorOffset1.Color = addColor;

                System.Windows.Media.GradientStop errorColorOffset = new System.Windows.Media.GradientStop();
                errorColorOffset.Offset = ExceedPercentage;
                errorColorOffset.Color = errorColor;

                System.Windows.Media.GradientStop errorColorOffset1 = new System.Windows.Media.GradientStop();
                errorColorOffset1.Offset = 1;
                errorColorOffset1.Color = errorColor;

                System.Windows.Media.LinearGradientBrush linearBrush = new System.Windows.Media.LinearGradientBrush();
                // Relative points (0,0) to (1,0) run the gradient left to right across the
                // element's width, with no vertical change.
                linearBrush.StartPoint = new System.Windows.Point(0.0, 0.0);
                linearBrush.EndPoint = new System.Windows.Point(1.0, 0.0);
                linearBrush.GradientStops.Add(origonColor);
                linearBrush.GradientStops.Add(origonColor1);
                linearBrush.GradientStops.Add(addColorOffset);
                linearBrush.GradientStops.Add(addColorOffset1);
                linearBrush.GradientStops.Add(errorColorOffset);
                linearBrush.GradientStops.Add(errorColorOffset1);
                // A new brush is built on every read; the field keeps only the last one and is
                // read nowhere else in this class.
                _background = linearBrush;
                return _background;
            }
        }
        /// <summary>
        /// 设备号
        /// </summary>
        private Int32 _listIndex;

        /// <summary>
        /// 设备号
        /// </summary>
        public Int32 ListIndex
        {
            set { _listIndex = value; }
            get { return _listIndex; }
        }

        /// <summary>
        /// 显示在记录器里面的tree数据节点
        /// </summary>
        private DirectoryInfoItem _volumeDirectory;

        /// <summary>
        /// 显示在记录器里面的tree数据节点
        /// </summary>
        public DirectoryInfoItem VolumeDirectory
        {
            set
            {
                if (_volumeDirectory != value)
                {
                    // Raised under its own name, so views bound to VolumeDirectory see the new
                    // node replace the old one.
                    _volumeDirectory = value;
                    OnPropertyChanged("VolumeDirectory");
                }

            }
            get { return _volumeDirectory; }
        }

        /// <summary>
        /// 显示在记录器里面的Removal tree数据节点
        /// </summary>
        private DirectoryInfoItem _removalDirectory;

        /// <summary>
        /// 显示在记录器里面的Removal tree数据节点
        /// </summary>
        public DirectoryInfoItem RemovalDirectory
        {
            set
            {
                if (_removalDirectory != value)
                {
                    // Follows the same pattern as VolumeDirectory, for the separate removal tree
                    // node.
                    _removalDirectory = value;
                    OnPropertyChanged("RemovalDirectory");
                }
            }
            get { return _removalDirectory; }
        }
    }

    /// <summary>
    /// Adds no members of its own; ObservableCollection already raises collection-change events on
    /// add, remove and clear, which lets list controls bound to it follow devices as items come and
    /// go.
    /// </summary>
    class DeviceInfoItemList : ObservableCollection<DeviceInfoItem>
    {
    }

}

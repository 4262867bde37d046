using System;
using System.Globalization;
using System.IO;

namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of Device that talks to the storage SDK: opening a drive by number, the tray, and the
    /// device and media properties that the dispatchers in Device.cs read and write.
    /// </summary>
    unsafe public partial class Device
    {
        public static TrayCtrl TrayCtrlOpen = TrayCtrl.Open;
        public static TrayCtrl TrayCtrlClose = TrayCtrl.Close;
        public static State DevStateReady = State.Ready;

        /// <summary>
        /// Compared with DeviceType: OptDvd is IsOptical.
        /// </summary>
        public enum DriveType
        {
            OptDvd = 2
        }

        /// <summary>
        /// Kinds with nothing to write on, and kinds that can be erased and written again. They are
        /// getters, since static fields of another part of the class may not be set yet.
        /// </summary>
        private static UInt64 ReadOnlyKinds { get { return MediaIsCdRom | MediaIsDdCdrom | MediaIsDvdRom | MediaIsHdDvdRom | MediaIsBdrom; } }
        private static UInt64 RewritableKinds { get { return MediaIsCdrw | MediaIsDdCdrw | MediaIsDvdrw | MediaIsDvdprw | MediaIsDvdRam | MediaIsBdre | MediaIsHdDvdrw; } }

        public UInt32 get_DeviceCount(UInt32 scanType)
        {
            return Module1.AS_StorageDevice_Count(scanType);
        }

        /// <summary>
        /// deviceNumber counts from 1. A path, when given, names the drive by its letter instead.
        /// </summary>
        public int Open(UInt32 deviceNumber, String path)
        {
            Close();
            device = Module1.AS_StorageDevice_Open(deviceNumber, path);
            if (device == null)
                return StorageError.InvalidIndex;
            deviceHandle = device->number;
            return StorageError.None;
        }

        public int Close()
        {
            Module1.delete(device);
            device = null;
            deviceHandle = 0;
            return StorageError.None;
        }

        public int TrayControl(TrayCtrl ctrl)
        {
            String tray = (ctrl == TrayCtrl.Open || ctrl == TrayCtrl.OpenSync) ? "open" : (ctrl == TrayCtrl.Close || ctrl == TrayCtrl.CloseSync) ? "closed" : null;
            if (tray == null)
                return StorageError.NotSupported;
            return Module1.AS_StorageDevice_SetProp(device, "tray", tray) ? StorageError.None : StorageError.InvalidHandle;
        }

        /// <summary>
        /// The holder is kept with the drive, so another Device on it sees it until Release.
        /// </summary>
        public int ExclusiveAccess(ExclusiveAccessType type, String appName, out String holder)
        {
            holder = Prop("holder");
            if (type == ExclusiveAccessType.Query)
                return StorageError.None;
            if (type != ExclusiveAccessType.Release && !String.IsNullOrEmpty(holder) && holder != appName)
                return StorageError.DeviceInUse;
            currentUser = type == ExclusiveAccessType.Release ? null : appName;
            Module1.AS_StorageDevice_SetProp(device, "holder", currentUser);
            return StorageError.None;
        }

        /// <summary>
        /// Ready while the tray is closed on a disc; with no disc or the tray open, NotReady.
        /// </summary>
        public State DeviceState
        {
            get
            {
                return (DeviceTrayStatus == TrayStatusClosed && MediaKind != 0) ? State.Ready : State.NotReady;
            }
        }

        public object GetMediaObjectProperty(MediaProp_Type prop, uint propertyIndex)
        {
            return GetMediaObjectProperty(prop, propertyIndex, null);
        }

        public String DeviceName { get { return Prop("DeviceName"); } }
        public String DeviceProduct { get { return Prop("product"); } }
        public String DeviceVendor { get { return Prop("vendor"); } }
        public String DeviceVersion { get { return Prop("version"); } }
        public String DeviceDrivePath { get { return Prop("letter"); } }
        public String DeviceSerialNo { get { return Prop("DeviceSerialNo"); } }
        public UInt32 DeviceType { get { return deviceHandle != 0 ? IsOptical : 0; } }
        public UInt64 DeviceMediaCaps { get { return Utils.ToNumber(Prop("mediacaps")); } }
        public BusData DeviceBusInfo { get { return new BusData { busKind = Number("DeviceBusInfo") }; } }
        public UInt32 DeviceMaxTransfer { get { return Number("DeviceMaxTransfer"); } }
        public UInt32 DeviceBufferSize { get { return Number("DeviceBufferSize"); } }
        public RegionInfo_Type DeviceRegionInfo { get { return new RegionInfo_Type { CurrentCode = Number("DeviceRegionInfo") }; } }
        public UInt32 DeviceNumEjectPresses { get { return Number("DeviceNumEjectPresses"); } }
        public UInt32 DeviceKind { get { return Number("DeviceKind"); } set { SetProp("DeviceKind", value); } }
        public UInt32 DeviceMaxCopyReadErrors { get { return Number("DeviceMaxCopyReadErrors"); } set { SetProp("DeviceMaxCopyReadErrors", value); } }
        public UInt32 DeviceCopyProtection { get { return Number("DeviceCopyProtection"); } }
        public UInt32 DeviceAuthTypes { get { return Number("DeviceAuthTypes"); } }

        /// <summary>
        /// A drive that does not name its tray state keeps it closed.
        /// </summary>
        public UInt32 DeviceTrayStatus
        {
            get
            {
                String tray = deviceHandle == 0 ? null : (Prop("tray") ?? "closed");
                return tray == "open" ? TrayStatusOpen : tray == "closed" ? TrayStatusClosed : TrayStatusUnknown;
            }
        }

        /// <summary>
        /// A blank disc is blank and, unless read-only, writable; a written one is readable, and
        /// appendable while it has free space. Erasable kinds add rewritable and erasable.
        /// </summary>
        public UInt32 MediaCurrentState
        {
            get
            {
                if (DeviceState != State.Ready)
                    return 0;
                UInt32 state = Disc == null ? MediaIsBlank : MediaIsReadable;
                if ((MediaKind & ReadOnlyKinds) == 0)
                    state |= MediaIsWritable;
                if (Disc != null && MediaBytesFree > 0)
                    state |= MediaIsAppendable;
                if ((MediaKind & RewritableKinds) != 0)
                    state |= MediaIsRewritable | MediaIsErasable;
                return state;
            }
        }

        /// <summary>
        /// The size of the disc's image, or of all the files in its folder.
        /// </summary>
        public UInt64 MediaBytesUsed
        {
            get
            {
                String disc = Disc;
                if (disc == null)
                    return 0;
                if (File.Exists(disc))
                    return (UInt64)new FileInfo(disc).Length;
                UInt64 used = 0;
                foreach (FileInfo file in new DirectoryInfo(disc).GetFiles("*", SearchOption.AllDirectories))
                    used += (UInt64)file.Length;
                return used;
            }
        }

        public UInt64 MediaBytesFree
        {
            get
            {
                UInt64 capacity = Utils.ToNumber(Prop("capacity")), used = MediaBytesUsed;
                return ((MediaKind & ReadOnlyKinds) != 0 || used > capacity) ? 0 : capacity - used;
            }
        }

        public UInt32 MediaNumSessions { get { return Disc != null ? 1u : 0u; } }
        public UInt32 MediaNumTracks { get { return Disc != null ? 1u : 0u; } }
        public UInt32 MediaNumLayers { get { return Number("layers"); } set { SetProp("layers", value); } }
        public UInt32 MediaLayerType { get { return Number("MediaLayerType"); } }
        public UInt32 MediaLayerPropType { get { return Number("MediaLayerPropType"); } }
        public UInt64 MediaMaxLayerJumpAddress { get { return Utils.ToNumber(Prop("MediaMaxLayerJumpAddress")); } set { SetProp("MediaMaxLayerJumpAddress", value); } }
        public UInt32 MediaFeatures { get { return Number("MediaFeatures"); } }
        public String MediaManufacturerString { get { return Prop("MediaManufacturerString"); } }
        public UInt32 MediaCurReadSpeed { get { return Number("MediaCurReadSpeed"); } set { SetProp("MediaCurReadSpeed", value); } }
        public UInt32 MediaCurWriteSpeed { get { return Number("MediaCurWriteSpeed"); } set { SetProp("MediaCurWriteSpeed", value); } }
        // The speeds in KB/s: 1X is 4496 KB/s on BD, 176 on CD and 1385 on DVD.
        public ValueType[] MediaWriteSpeedList { get { return Utils.ToList(Prop("speeds"), (MediaKind & (MediaIsBdr | MediaIsBdre | MediaIsBdrom)) != 0 ? 4496 : (MediaKind & (MediaIsCdRom | MediaIsCdr | MediaIsCdrw | MediaIsDdCdrom | MediaIsDdCdr | MediaIsDdCdrw)) != 0 ? 176 : 1385); } }
        public UInt64 MediaKind { get { return Utils.ToNumber(Prop("media")); } set { SetProp("media", "0x" + value.ToString("X")); } }
        public UInt32 MediaFileFormat { get { return Number("MediaFileFormat"); } set { SetProp("MediaFileFormat", value); } }
        public UInt32 MediaLayerJumpAddress { get { return Number("MediaLayerJumpAddress"); } set { SetProp("MediaLayerJumpAddress", value); } }
        public UInt32 MediaQuality { get { return Number("MediaQuality"); } }
        public UInt64 MediaMinLayerJumpAddress { get { return Utils.ToNumber(Prop("MediaMinLayerJumpAddress")); } }
        public UInt32 MediaSparingAreaSize { get { return Number("MediaSparingAreaSize"); } }
        public UInt32 MediaSparingAreaUsed { get { return Number("MediaSparingAreaUsed"); } }
        public Boolean MediaTestWrite { get { return Boolean.TrueString.Equals(Prop("MediaTestWrite"), StringComparison.OrdinalIgnoreCase); } set { SetProp("MediaTestWrite", value); } }
        public UInt32 MediaCurReadSpeedHundrethX { get { return Number("MediaCurReadSpeedHundrethX"); } set { SetProp("MediaCurReadSpeedHundrethX", value); } }
        public UInt32 MediaCurWriteSpeedHundrethX { get { return Number("MediaCurWriteSpeedHundrethX"); } set { SetProp("MediaCurWriteSpeedHundrethX", value); } }
        // The drive file gives the speeds in X, e.g. 2.4,4,8.
        public ValueType[] MediaWriteSpeedListHundrethX { get { return Utils.ToList(Prop("speeds"), 100); } }
        public String MediaCDTextMediaCatalogNum { get { return Prop("MediaCDTextMediaCatalogNum"); } set { SetProp("MediaCDTextMediaCatalogNum", value); } }
        public String MediaCDTextTitle { get { return Prop("MediaCDTextTitle"); } set { SetProp("MediaCDTextTitle", value); } }
        public String MediaCDTextPerformer { get { return Prop("MediaCDTextPerformer"); } set { SetProp("MediaCDTextPerformer", value); } }
        public String MediaCDTextSongwriter { get { return Prop("MediaCDTextSongwriter"); } set { SetProp("MediaCDTextSongwriter", value); } }
        public String MediaCDTextComposer { get { return Prop("MediaCDTextComposer"); } set { SetProp("MediaCDTextComposer", value); } }
        public String MediaCDTextArranger { get { return Prop("MediaCDTextArranger"); } set { SetProp("MediaCDTextArranger", value); } }
        public String MediaCDTextMessage { get { return Prop("MediaCDTextMessage"); } set { SetProp("MediaCDTextMessage", value); } }
        public String MediaCDTextGenre { get { return Prop("MediaCDTextGenre"); } set { SetProp("MediaCDTextGenre", value); } }
        public String MediaCDTextGenreCode { get { return Prop("MediaCDTextGenreCode"); } set { SetProp("MediaCDTextGenreCode", value); } }
        public UInt32 MediaCDTextNumLanguages { get { return Number("MediaCDTextNumLanguages"); } set { SetProp("MediaCDTextNumLanguages", value); } }
        public ValueType[] MediaCDTextLanguagesList { get { return Utils.ToList(Prop("MediaCDTextLanguagesList"), 1); } set { SetProp("MediaCDTextLanguagesList", value == null ? null : String.Join<ValueType>(",", value)); } }
        public UInt32 MediaAuthenticationType { get { return Number("MediaAuthenticationType"); } }
        public UInt32 MediaExcludedDVDPlaybackRegions { get { return Number("MediaExcludedDVDPlaybackRegions"); } set { SetProp("MediaExcludedDVDPlaybackRegions", value); } }
        public UInt32 MediaCopyProtection { get { return Number("MediaCopyProtection"); } }

        /// <summary>
        /// The disc's content, or null for a blank disc.
        /// </summary>
        private String Disc { get { return Module1.AS_StorageDevice_Disc(device, false); } }

        private String Prop(String key)
        {
            return Module1.AS_StorageDevice_GetProp(device, key);
        }

        private UInt32 Number(String key)
        {
            return (UInt32)Utils.ToNumber(Prop(key));
        }

        private void SetProp(String key, Object value)
        {
            Module1.AS_StorageDevice_SetProp(device, key, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}

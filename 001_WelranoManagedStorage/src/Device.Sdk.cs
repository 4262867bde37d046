/*
 * Wraps one storage drive opened through the Module1 SDK calls. Open keeps the native device
 * pointer and its number, and every tray, exclusive-access and property call then goes through
 * that pointer. Properties travel as text under their own names: Prop fetches the raw string,
 * Number and Utils.ToNumber parse it, Utils.ToList splits it into a list, and SetProp writes
 * values back as invariant-culture text. Close clears both the pointer and the number, and Open
 * calls it first, so a Device refers to one drive at a time.
 */
using System;
using System.Globalization;

namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of Device that talks to the storage SDK: opening a drive by number, the tray, and the
    /// device and media properties that the dispatchers in Device.cs read and write. Each property is
    /// asked of the SDK under its own name.
    /// </summary>
    unsafe public partial class Device
    {
        /// <summary>
        /// Static, non-readonly fields holding enum values; TrayControl casts whichever TrayCtrl it
        /// is given to int.
        /// </summary>
        public static TrayCtrl TrayCtrlOpen = TrayCtrl.Open;
        public static TrayCtrl TrayCtrlClose = TrayCtrl.Close;
        public static State DevStateReady = State.Ready;

        /// <summary>
        /// Compared with DeviceType: OptDvd is IsOptical.
        /// </summary>
        public enum DriveType
        {
            /// <summary>
            /// DeviceType returns 0 while no drive is open, so a closed Device never matches
            /// OptDvd.
            /// </summary>
            OptDvd = 2
        }

        /// <summary>
        /// Uses no state of this Device, so the count can be read before any Open.
        /// </summary>
        public UInt32 get_DeviceCount(UInt32 scanType)
        {
            return Module1.AS_StorageDevice_Count(scanType);
        }

        /// <summary>
        /// deviceNumber counts from 1. A path, when given, names the drive by its letter instead.
        /// </summary>
        public int Open(UInt32 deviceNumber, String path)
        {
            // Any drive already held is let go first. If the SDK then returns null, the Device is
            // left closed with a zero handle.
            Close();
            device = Module1.AS_StorageDevice_Open(deviceNumber, path);
            if (device == null)
                return StorageError.InvalidIndex;
            // The SDK's device number becomes the handle that DeviceType tests against 0 to tell
            // whether a drive is open.
            deviceHandle = device->number;
            return StorageError.None;
        }

        public int Close()
        {
            Module1.delete(device);
            device = null;
            // Resetting the handle with the pointer makes DeviceType report no drive after Close.
            deviceHandle = 0;
            return StorageError.None;
        }

        public int TrayControl(TrayCtrl ctrl)
        {
            // The enum goes to the SDK as its integer value, and the SDK's status code is returned
            // unchanged.
            return Module1.AS_StorageDevice_TrayControl(device, (int)ctrl);
        }

        /// <summary>
        /// The holder is kept with the drive, so another Device on it sees it until Release.
        /// </summary>
        public int ExclusiveAccess(ExclusiveAccessType type, String appName, out String holder)
        {
            // The holder is read before any change, so Query and refused requests still report who
            // holds the drive.
            holder = Prop("holder");
            if (type == ExclusiveAccessType.Query)
                return StorageError.None;
            // Only a different, non-empty holder blocks a grant. With holder "A", appName "B" gets
            // DeviceInUse, while appName "A" succeeds again and rewrites the same name. Release
            // skips this test.
            if (type != ExclusiveAccessType.Release && !String.IsNullOrEmpty(holder) && holder != appName)
                return StorageError.DeviceInUse;
            // Release writes null as the holder. Any other type writes appName, and currentUser
            // mirrors what was written.
            currentUser = type == ExclusiveAccessType.Release ? null : appName;
            Module1.AS_StorageDevice_SetProp(device, "holder", currentUser);
            return StorageError.None;
        }

        /// <summary>
        /// The state is read as a number and cast to State, so an empty reply gives (State)0.
        /// </summary>
        public State DeviceState { get { return (State)Number("DeviceState"); } }

        public object GetMediaObjectProperty(MediaProp_Type prop, uint propertyIndex)
        {
            return GetMediaObjectProperty(prop, propertyIndex, null);
        }

        public String DeviceName { get { return Prop("DeviceName"); } }
        public String DeviceProduct { get { return Prop("DeviceProduct"); } }
        public String DeviceVendor { get { return Prop("DeviceVendor"); } }
        public String DeviceVersion { get { return Prop("DeviceVersion"); } }
        public String DeviceDrivePath { get { return Prop("DeviceDrivePath"); } }
        public String DeviceSerialNo { get { return Prop("DeviceSerialNo"); } }
        /// <summary>
        /// Answers from the handle alone, without asking the SDK.
        /// </summary>
        public UInt32 DeviceType { get { return deviceHandle != 0 ? IsOptical : 0; } }
        /// <summary>
        /// UInt64 values go through Utils.ToNumber directly, keeping all 64 bits that Number's cast
        /// would cut to 32.
        /// </summary>
        public UInt64 DeviceMediaCaps { get { return Utils.ToNumber(Prop("DeviceMediaCaps")); } }
        /// <summary>
        /// Each read builds a new BusData holding only the bus kind. Nothing set on the returned
        /// object goes back to the drive.
        /// </summary>
        public BusData DeviceBusInfo { get { return new BusData { busKind = Number("DeviceBusInfo") }; } }
        public UInt32 DeviceMaxTransfer { get { return Number("DeviceMaxTransfer"); } }
        public UInt32 DeviceBufferSize { get { return Number("DeviceBufferSize"); } }
        public RegionInfo_Type DeviceRegionInfo { get { return new RegionInfo_Type { CurrentCode = Number("DeviceRegionInfo") }; } }
        public UInt32 DeviceNumEjectPresses { get { return Number("DeviceNumEjectPresses"); } }
        /// <summary>
        /// Setters pass the value to SetProp, which sends it as invariant-culture decimal text that
        /// a later get parses back.
        /// </summary>
        public UInt32 DeviceKind { get { return Number("DeviceKind"); } set { SetProp("DeviceKind", value); } }
        public UInt32 DeviceMaxCopyReadErrors { get { return Number("DeviceMaxCopyReadErrors"); } set { SetProp("DeviceMaxCopyReadErrors", value); } }
        public UInt32 DeviceCopyProtection { get { return Number("DeviceCopyProtection"); } }
        public UInt32 DeviceAuthTypes { get { return Number("DeviceAuthTypes"); } }

        public UInt32 DeviceTrayStatus { get { return Number("DeviceTrayStatus"); } }
        public UInt32 MediaCurrentState { get { return Number("MediaCurrentState"); } }
        public UInt64 MediaBytesUsed { get { return Utils.ToNumber(Prop("MediaBytesUsed")); } }
        public UInt64 MediaBytesFree { get { return Utils.ToNumber(Prop("MediaBytesFree")); } }
        public UInt32 MediaNumSessions { get { return Number("MediaNumSessions"); } }
        public UInt32 MediaNumTracks { get { return Number("MediaNumTracks"); } }
        public UInt32 MediaNumLayers { get { return Number("MediaNumLayers"); } set { SetProp("MediaNumLayers", value); } }
        public UInt32 MediaLayerType { get { return Number("MediaLayerType"); } }
        public UInt32 MediaLayerPropType { get { return Number("MediaLayerPropType"); } }
        public UInt64 MediaMaxLayerJumpAddress { get { return Utils.ToNumber(Prop("MediaMaxLayerJumpAddress")); } set { SetProp("MediaMaxLayerJumpAddress", value); } }
        public UInt32 MediaFeatures { get { return Number("MediaFeatures"); } }
        public String MediaManufacturerString { get { return Prop("MediaManufacturerString"); } }
        public UInt32 MediaCurReadSpeed { get { return Number("MediaCurReadSpeed"); } set { SetProp("MediaCurReadSpeed", value); } }
        public UInt32 MediaCurWriteSpeed { get { return Number("MediaCurWriteSpeed"); } set { SetProp("MediaCurWriteSpeed", value); } }
        /// <summary>
        /// The list comes from comma-separated text, and an empty reply gives null rather than an
        /// empty array.
        /// </summary>
        public ValueType[] MediaWriteSpeedList { get { return Utils.ToList(Prop("MediaWriteSpeedList")); } }
        public UInt64 MediaKind { get { return Utils.ToNumber(Prop("MediaKind")); } set { SetProp("MediaKind", value); } }
        public UInt32 MediaFileFormat { get { return Number("MediaFileFormat"); } set { SetProp("MediaFileFormat", value); } }
        public UInt32 MediaLayerJumpAddress { get { return Number("MediaLayerJumpAddress"); } set { SetProp("MediaLayerJumpAddress", value); } }
        public UInt32 MediaQuality { get { return Number("MediaQuality"); } }
        public UInt64 MediaMinLayerJumpAddress { get { return Utils.ToNumber(Prop("MediaMinLayerJumpAddress")); } }
        public UInt32 MediaSparingAreaSize { get { return Number("MediaSparingAreaSize"); } }
        public UInt32 MediaSparingAreaUsed { get { return Number("MediaSparingAreaUsed"); } }
        /// <summary>
        /// SetProp writes true as "True", and the getter compares with Boolean.TrueString ignoring
        /// case, so set and get round-trip. Any other text, empty included, reads as false.
        /// </summary>
        public Boolean MediaTestWrite { get { return Boolean.TrueString.Equals(Prop("MediaTestWrite"), StringComparison.OrdinalIgnoreCase); } set { SetProp("MediaTestWrite", value); } }
        public UInt32 MediaCurReadSpeedHundrethX { get { return Number("MediaCurReadSpeedHundrethX"); } set { SetProp("MediaCurReadSpeedHundrethX", value); } }
        public UInt32 MediaCurWriteSpeedHundrethX { get { return Number("MediaCurWriteSpeedHundrethX"); } set { SetProp("MediaCurWriteSpeedHundrethX", value); } }
        public ValueType[] MediaWriteSpeedListHundrethX { get { return Utils.ToList(Prop("MediaWriteSpeedListHundrethX")); } }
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
        /// <summary>
        /// The setter joins entries with commas, the form ToList splits. For example, {9, 10} is
        /// written as "9,10" and read back as two UInt32 values. A null list is passed on as null.
        /// </summary>
        public ValueType[] MediaCDTextLanguagesList { get { return Utils.ToList(Prop("MediaCDTextLanguagesList")); } set { SetProp("MediaCDTextLanguagesList", value == null ? null : String.Join<ValueType>(",", value)); } }
        public UInt32 MediaAuthenticationType { get { return Number("MediaAuthenticationType"); } }
        public UInt32 MediaExcludedDVDPlaybackRegions { get { return Number("MediaExcludedDVDPlaybackRegions"); } set { SetProp("MediaExcludedDVDPlaybackRegions", value); } }
        public UInt32 MediaCopyProtection { get { return Number("MediaCopyProtection"); } }

        private String Prop(String key)
        {
            // Every getter funnels through here with its property name and gets the SDK's text as
            // returned, possibly empty.
            return Module1.AS_StorageDevice_GetProp(device, key);
        }

        private UInt32 Number(String key)
        {
            // An empty reply gives 0, and text that is not a number makes Convert throw
            // FormatException. The cast keeps only the low 32 bits of the parsed value.
            return (UInt32)Utils.ToNumber(Prop(key));
        }

        private void SetProp(String key, Object value)
        {
            // Null stays null. Other values are formatted with the invariant culture, so 1234 is
            // sent as "1234" with no locale separators.
            Module1.AS_StorageDevice_SetProp(device, key, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}

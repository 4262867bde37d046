/*
 * Wraps one native storage device object for managed callers and publishes the numeric codes used
 * for tracks, jobs, media kinds, speeds and copy options. GetDeviceObjectProperty and
 * GetMediaObjectProperty turn a property enum value into a read of the matching instance property.
 * The two Set methods accept a boxed value for the writable properties and return StorageError
 * codes for the rest. The instance owns the pointer in device: Dispose runs Dispose(true), which
 * reaches CleanupReferences, deletes the native object once, nulls the pointer and clears the
 * handle, user and XML path. The nested classes marked with StructLayout fix field order for
 * marshaling, and the nested enums name the property, tray, erase and event codes.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Welrano.ManagedStorage
{
    public partial class Device : IDisposable
    {
        /// <summary>
        /// Track type codes. These are public static fields, not const, so they can't appear in
        /// case labels or attribute arguments, and an assignment anywhere changes the value for
        /// every Device. The DataMode* fields further down repeat the same four values.
        /// </summary>
        public static uint TrackType_Audio = 0;
        public static uint TrackType_Data = 1;
        public static uint TrackType_DataMode2 = 2;
        public static uint TrackType_Blank = 69;
        /// <summary>
        /// Track recording modes 0 through 11. RecordMode* below mirrors this set value for value
        /// (RecordModeRO matches TrackMode_RestrictOvr at 6), so a change to one set has to be made
        /// to the other to keep them interchangeable.
        /// </summary>
        public static uint TrackMode_None = 0;
        public static uint TrackMode_TAO = 1;
        public static uint TrackMode_SAO = 2;
        public static uint TrackMode_FixedPacket = 3;
        public static uint TrackMode_VarPacket = 4;
        public static uint TrackMode_Incremental = 5;
        public static uint TrackMode_RestrictOvr = 6;
        public static uint TrackMode_Standard = 7;
        public static uint TrackMode_SAO_Finalize = 8;
        public static uint TrackMode_LayerJump = 9;
        public static uint TrackMode_POW = 10;
        public static uint TrackMode_Incremental_Borderless = 11;

        /// <summary>
        /// Track state bits. Each value is a single bit, so states combine with | and are tested
        /// with &amp;: a track that is Writable and Appendable carries 2 | 8 = 10, and (10 &amp;
        /// Track_IOState_Appendable) != 0 holds.
        /// </summary>
        public static uint Track_IOState_Writable = 2;
        public static uint Track_IOState_Invisible = 4;
        public static uint Track_IOState_Appendable = 8;
        public static uint Track_IOState_Open = 16;
        public static uint Track_IOState_Rewritable = 32;
        public static uint Track_IOState_AutoJump = 64;
        public static uint Track_IOState_Erasable = 128;
        public static uint Track_IOState_Formattable = 256;
        public static uint Track_IOState_Expandable = 2048;
        public static uint Track_IOState_Blank = 4096;

        /// <summary>
        /// Job type codes are plain numbers, not bits. JobTypeIdle shares 65536 with JobStatusIdle,
        /// so a value of 65536 reads as idle under either set.
        /// </summary>
        public static uint JobTypeWriting = 3;
        public static uint JobTypeReading = 4;
        public static uint JobTypeComparing = 5;
        public static uint JobTypeFormatting = 6;
        public static uint JobTypeErasing = 7;
        public static uint JobTypeInitializing = 8;
        public static uint JobTypeFinalizing = 9;
        public static uint JobTypeAborting = 10;
        public static uint JobTypeWriteFilemark = 11;
        public static uint JobTypeSeek = 12;
        public static uint JobTypeIdle = 65536;

        /// <summary>
        /// Compare statuses with ==, not &amp;. JobStatusAborted (131078) is
        /// JobStatusPartialSuccess (131072) plus 6, and JobStatusError (0xFFFE0000) also has the
        /// 0x20000 bit set, so (status &amp; JobStatusPartialSuccess) != 0 is true for aborted and
        /// error results as well.
        /// </summary>
        public static uint JobStatusSuccess = 0;
        public static uint JobStatusRunning = 1;
        public static uint JobStatusBusyAborting = 2;
        public static uint JobStatusIdle = 65536;
        public static uint JobStatusPartialSuccess = 131072;
        public static uint JobStatusAborted = 131078;
        public static uint JobStatusError = 0xFFFE0000;

        public static uint RegionState_NotSet = 0;
        public static uint RegionState_Set = 1;
        public static uint RegionState_LastChanceSet = 2;
        public static uint RegionState_Permanent = 3;

        /// <summary>
        /// Media kind bits, typed ulong because QFlix, QFlixPro and DVDDownload sit above bit 31
        /// (0x100000000 and up) and would not fit a uint. Each is one bit, so a set of kinds is an
        /// OR: MediaIsDvdr | MediaIsDvdrw = 0x80 | 0x100 = 0x180.
        /// </summary>
        public static ulong MediaIsCdRom = 0x1;
        public static ulong MediaIsCdr = 0x2;
        public static ulong MediaIsCdrw = 0x4;
        public static ulong MediaIsDdCdrom = 0x8;
        public static ulong MediaIsDdCdr = 0x10;
        public static ulong MediaIsDdCdrw = 0x20;
        public static ulong MediaIsDvdRom = 0x40;
        public static ulong MediaIsDvdr = 0x80;
        public static ulong MediaIsDvdrw = 0x100;
        public static ulong MediaIsDvdpr = 0x200;
        public static ulong MediaIsDvdprw = 0x400;
        public static ulong MediaIsDvdRam = 0x800;
        public static ulong MediaIsDvdpr9 = 0x1000;
        public static ulong MediaIsDvdr9 = 0x2000;
        public static ulong MediaIsBdr = 0x4000;
        public static ulong MediaIsBdre = 0x8000;
        public static ulong MediaIsHdDvdRom = 0x10000;
        public static ulong MediaIsHdDvdr = 0x20000;
        public static ulong MediaIsHdDvdrw = 0x40000;
        public static ulong MediaIsBdrom = 0x80000;
        public static ulong MediaIsSeqTape = 0x80000000UL;
        public static ulong MediaIsQFlixPro = 0x200000000UL;
        public static ulong MediaIsQFlix = 0x100000000UL;
        public static ulong MediaIsDVDDownload = 0x400000000UL;

        /// <summary>
        /// Media state bits, one bit each and typed uint, unlike the ulong kind bits above. A
        /// blank, appendable, writable disc would read 4096 | 8 | 2 = 4106.
        /// </summary>
        public static uint MediaIsReadable = 1;
        public static uint MediaIsWritable = 2;
        public static uint MediaIsInvisible = 4;
        public static uint MediaIsAppendable = 8;
        public static uint MediaIsRewritable = 32;
        public static uint MediaIsErasable = 128;
        public static uint MediaIsProtected = 1024;
        public static uint MediaIsBlank = 4096;

        /// <summary>
        /// 8192 is a bit none of the MediaIs* state bits above use, so it can be ORed into the same
        /// value without clashing.
        /// </summary>
        public static uint LayerJumpSettable = 8192;

        /// <summary>
        /// Tray status codes start at 1; no status is 0.
        /// </summary>
        public static uint TrayStatusUnknown = 1;
        public static uint TrayStatusOpen = 2;
        public static uint TrayStatusClosed = 3;

        /// <summary>
        /// Scan selectors are choices, not bits: ScanAll is 0 rather than ScanOptical | ScanTape
        /// (3).
        /// </summary>
        public static uint ScanAll = 0;
        public static uint ScanOptical = 1;
        public static uint ScanTape = 2;

        /// <summary>
        /// Bus kind codes are non-contiguous, with Bus_Unknown as 0. They have the same uint type
        /// as BusData.busKind.
        /// </summary>
        public static uint Bus_ATAPI = 25;
        public static uint Bus_SCSI = 26;
        public static uint Bus_USB = 28;
        public static uint Bus_USB2 = 31;
        public static uint Bus_1394 = 32;
        public static uint Bus_Unknown = 0;

        /// <summary>
        /// Authentication bits with None as 0, so several types can be reported together, e.g. CPRM
        /// | AACS = 2 | 4 = 6.
        /// </summary>
        public static uint Authentication_None = 0;
        public static uint Authentication_CPPM = 1;
        public static uint Authentication_CPRM = 2;
        public static uint Authentication_AACS = 4;

        /// <summary>
        /// Storage kind bits 1, 2 and 4, combinable with |.
        /// </summary>
        public static uint IsFile = 1;
        public static uint IsOptical = 2;
        public static uint IsTape = 4;

        /// <summary>
        /// Device feature bits 1, 32, 64 and 128. MediaCanBeDestroyed below takes 512, another free
        /// bit.
        /// </summary>
        public static uint DevFeature_Writer = 1;
        public static uint DevFeature_MediaQuality = 32;
        public static uint DevFeature_DAP = 64;
        public static uint DevFeature_DestroyRO = 128;

        public static uint MediaCanBeDestroyed = 512;

        public static uint Type_Device = 0;
        public static uint Type_File = 1;
        public static uint Type_Folder = 4;

        /// <summary>
        /// SpeedMin is 0, SpeedMax is uint.MaxValue (4294967295) and SpeedVar is one less,
        /// 4294967294, so both special values sit at the very top of the uint range.
        /// </summary>
        public static uint SpeedMin = 0;
        public static uint SpeedMax = uint.MaxValue;
        public static uint SpeedVar = 0xFFFFFFFE;

        /// <summary>
        /// Protection type bits. Every value other than None is a single bit, so protections
        /// combine with |, e.g. CPRM | AACS = 131072 | 262144 = 393216.
        /// </summary>
        public static uint ProtectionTypeNone = 0;
        public static uint ProtectionTypeQflixCSS = 1;
        public static uint ProtectionTypeQflixConsumerCSS = 8;
        public static uint ProtectionType2054 = 16;
        public static uint ProtectionType2064 = 32;
        public static uint ProtectionType2048 = 64;
        public static uint ProtectionTypeDVDDownloadCSS = 512;
        public static uint ProtectionTypeGuardBlockBadECC = 65536;
        public static uint ProtectionTypeCPRM = 131072;
        public static uint ProtectionTypeAACS = 262144;

        /// <summary>
        /// Image format codes 0 through 10, sequential rather than bits.
        /// </summary>
        public static uint FormatTypeUnknown = 0;
        public static uint FormatTypeRaw = 1;
        public static uint FormatTypeOpticalDetect = 2;
        public static uint FormatTypeRaw2048 = 3;
        public static uint FormatTypeRaw2336 = 4;
        public static uint FormatTypeRaw2352 = 5;
        public static uint FormatTypeGI = 6;
        public static uint FormatTypeISOSecureData = 7;
        public static uint FormatTypeISOSecureArchive = 8;
        public static uint FormatType_BIN_CUE = 9;
        public static uint FormatType_C2D = 10;

        /// <summary>
        /// CD-TEXT language codes, plain numbers rather than bits.
        /// </summary>
        public static uint CDTEXT_LANG_GERMAN = 8;
        public static uint CDTEXT_LANG_ENGLISH = 9;
        public static uint CDTEXT_LANG_SPANISH = 10;
        public static uint CDTEXT_LANG_FRENCH = 15;
        public static uint CDTEXT_LANG_ITALIAN = 21;
        public static uint CDTEXT_LANG_DUTCH = 29;
        public static uint CDTEXT_LANG_RUSSIAN = 86;
        public static uint CDTEXT_LANG_KOREAN = 101;
        public static uint CDTEXT_LANG_JAPANESE = 105;
        public static uint CDTEXT_LANG_CHINESE = 117;

        /// <summary>
        /// Same four values as the TrackType_* fields.
        /// </summary>
        public static uint DataModeAudio = 0;
        public static uint DataModeData = 1;
        public static uint DataModeDataMode2 = 2;
        public static uint DataModeBlank = 69;

        /// <summary>
        /// Same values as the TrackMode_* fields, 0 through 11.
        /// </summary>
        public static uint RecordModeNone = 0;
        public static uint RecordModeTAO = 1;
        public static uint RecordModeSAO = 2;
        public static uint RecordModeFixedPacket = 3;
        public static uint RecordModeVarPacket = 4;
        public static uint RecordModeIncremental = 5;
        public static uint RecordModeRO = 6;
        public static uint RecordModeStandard = 7;
        public static uint RecordModeSAOFinalize = 8;
        public static uint RecordModeLayerJump = 9;
        public static uint RecordModePOW = 10;
        public static uint RecordModeIncrementalBorderless = 11;

        /// <summary>
        /// Book type codes. INVALID is 255, apart from the small values the others use.
        /// </summary>
        public static uint MediaBookType_INVALID = 255;
        public static uint MediaBookType_DVDROM = 0;
        public static uint MediaBookType_DVDRAM = 1;
        public static uint MediaBookType_DVDR = 2;
        public static uint MediaBookType_DVDRW = 3;
        public static uint MediaBookType_DVDPRW = 9;
        public static uint MediaBookType_DVDPR = 10;
        public static uint MediaBookType_DVDPR9 = 14;

        public static uint WriteProtectionType_PWP = 1;
        /// <summary>
        /// Layer property bits 1 and 2.
        /// </summary>
        public static uint LayerProp_Symmetrical = 1;
        public static uint LayerProp_Contiguous = 2;

        /// <summary>
        /// Layer mode codes 0 to 2.
        /// </summary>
        public static uint Layer_None = 0;
        public static uint Layer_OTP = 1;
        public static uint Layer_PTP = 2;

        /// <summary>
        /// Media quality codes 0 to 5, with 0 meaning unsupported.
        /// </summary>
        public static uint MediaQuality_Unsupported = 0;
        public static uint MediaQuality_Unknown = 1;
        public static uint MediaQuality_Good = 2;
        public static uint MediaQuality_Normal = 3;
        public static uint MediaQuality_Poor = 4;
        public static uint MediaQuality_Error = 5;

        /// <summary>
        /// Media format codes 0 to 3.
        /// </summary>
        public static uint MediaFormat_None = 0;
        public static uint MediaFormat_Standard = 1;
        public static uint MediaFormat_HighDensity = 2;
        public static uint MediaFormat_DefectManagement = 3;

        /// <summary>
        /// Copy operation codes 1 to 9 are plain numbers. CopyFlagsCompare (3) has the same bits as
        /// CopyFlagsWrite | CopyFlagsTestMode, so (flags &amp; CopyFlagsWrite) != 0 is also true
        /// for a compare; test these with ==.
        /// </summary>
        public static uint CopyFlagsWrite = 1;
        public static uint CopyFlagsTestMode = 2;
        public static uint CopyFlagsCompare = 3;
        public static uint CopyFlagsCompareData = 4;
        public static uint CopyFlagsVerifylessWrite = 5;
        public static uint CopyFlagsVNR = 6;
        public static uint CopyFlagsRealtimeEnabledWrite = 9;

        /// <summary>
        /// CopyFlags_Qflix (768) equals CopyFlags_QflixPro | CopyFlags_GuardBlock (256 | 512), and
        /// CopyFlags_Qflix_Compare_FileSystem (769) is 768 | 1. The two Compare codes below (7 and
        /// 8) fall in the same range as the base codes above.
        /// </summary>
        public static uint CopyFlags_QflixPro = 256;
        public static uint CopyFlags_GuardBlock = 512;
        public static uint CopyFlags_Qflix = 768;
        public static uint CopyFlags_Qflix_Compare_FileSystem = 769;
        public static uint CopyFlags_Compare_CopyProtection = 7;
        public static uint CopyFlags_Compare_ConsumerCopyProtection = 8;

        /// <summary>
        /// Native device object owned by this instance. CleanupReferences deletes it through
        /// Module1.delete and sets it back to null, so null means nothing is attached or it has
        /// already been released.
        /// </summary>
        private unsafe AS_StorageDevice* device = null;
        /// <summary>
        /// Handle reported by GetHandle. It is 0 after construction and again after
        /// CleanupReferences.
        /// </summary>
        private uint deviceHandle = 0;
        /// <summary>
        /// Returned by CurrUsedApp. It is null after construction and after CleanupReferences.
        /// </summary>
        private string currentUser = null;
        /// <summary>
        /// Starts as string.Empty, but CleanupReferences sets it to null, so XMLPath returns null
        /// after Dispose. SetDeviceObjectProperty with DevProp_DeviceXMLOptions writes it.
        /// </summary>
        private string xmlDevicePath = string.Empty;
        /// <summary>
        /// Filled by the write-only MediaFormatTypeForFormatedCap and MediaRecordModeForFormatedCap
        /// properties; 0 by default.
        /// </summary>
        private uint mediaFormatTypeForFormatedCap = 0;
        private uint mediaRecordModeForFormatedCap = 0;
        public string CurrUsedApp
        {
            get
            {
                return currentUser;
            }
        }

        /// <summary>
        /// Returns deviceHandle, which is 0 after construction and after CleanupReferences.
        /// </summary>
        public uint GetHandle
        {
            get
            {
                return deviceHandle;
            }
        }

        /// <summary>
        /// Set through SetDeviceObjectProperty(DevProp_DeviceXMLOptions, ...). It is empty on a new
        /// instance and null after CleanupReferences.
        /// </summary>
        public string XMLPath
        {
            get
            {
                return xmlDevicePath;
            }
        }

        /// <summary>
        /// GetMediaObjectProperty answers MedProp_LayerStart with this getter, which fetches the
        /// "MediaLayerStart" value via Prop and converts it with Utils.ToList.
        /// </summary>
        public ValueType[] MediaLayerStart
        {
            get
            {
                return Utils.ToList(Prop("MediaLayerStart"));
            }
            set
            {
                SetMediaObjectProperty(MediaProp_Type.MedProp_LayerStart, value);
            }
        }
        /// <summary>
        /// Write-only pair with no getters. The stored values stay in the private fields, which the
        /// constructor resets to 0.
        /// </summary>
        public uint MediaFormatTypeForFormatedCap
        {
            set
            {
                mediaFormatTypeForFormatedCap = value;
            }
        }

        public uint MediaRecordModeForFormatedCap
        {
            set
            {
                mediaRecordModeForFormatedCap = value;
            }
        }

        /// <summary>
        /// Sets every field to the same value as its initializer and leaves device null, so
        /// disposing a fresh instance only resets fields and deletes nothing.
        /// </summary>
        public unsafe Device() : base()
        {
            device = null;
            deviceHandle = 0;
            currentUser = null;
            xmlDevicePath = string.Empty;
            mediaFormatTypeForFormatedCap = 0;
            mediaRecordModeForFormatedCap = 0;
        }

        /// <summary>
        /// Explicit-disposal route: runs CleanupReferences(true), then tells the GC that no
        /// finalizer run is needed for this object.
        /// </summary>
        private void Dispose_Destructor()
        {
            CleanupReferences(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Route taken by Dispose(false). It matches Dispose_Destructor except that it passes false
        /// to CleanupReferences.
        /// </summary>
        private void Dispose_Finalizer()
        {
            CleanupReferences(false);
            GC.SuppressFinalize(this);
        }

        /// <param name="prop">property to get</param>
        /// <param name="propertyIndex">if property has a list type, index of desired list item; else 0</param>
        /// <param name="extendedReturnInfo"> extra information, if the property gets modified by the method</param>
        public object GetDeviceObjectProperty(DevProp_Type prop, uint propertyIndex, object extendedReturnInfo)
        {
            {
                // Maps each listed DevProp_Type to the matching property and returns it boxed as
                // object, so callers must unbox to that property's exact type. Values without a
                // case, such as DevProp_Features, DevProp_MediaPresence or DevProp_NumWriteLayers,
                // fall out of the switch and get null. Here null means "no case" rather than an
                // empty value.
                switch (prop) 
                {
                    case DevProp_Type.DevProp_Description:
                        {
                            return DeviceName;
                        }

                    case DevProp_Type.DevProp_MakeName:
                        {
                            return DeviceVendor;
                        }

                    case DevProp_Type.DevProp_ModelName:
                        {
                            return DeviceProduct;
                        }

                    case DevProp_Type.DevProp_Version:
                        {
                            return DeviceVersion;
                        }

                    case DevProp_Type.DevProp_DrivePath:
                        {
                            return DeviceDrivePath;
                        }

                    case DevProp_Type.DevProp_DevType:
                        {
                            return DeviceType;
                        }

                    // DevProp_Type.SupportedType shares value 11 with this member, so it also
                    // lands here and returns DeviceMediaCaps.
                    case DevProp_Type.DevProp_MedTypesCapable:
                        {
                            return DeviceMediaCaps;
                        }

                    case DevProp_Type.DevProp_TrayStatus:
                        {
                            return DeviceTrayStatus;
                        }

                    case DevProp_Type.DevProp_Bus_Info:
                        {
                            return DeviceBusInfo;
                        }

                    case DevProp_Type.DevProp_MaxTransferSize:
                        {
                            return DeviceMaxTransfer;
                        }

                    case DevProp_Type.DevProp_BufferSize:
                        {
                            return DeviceBufferSize;
                        }

                    case DevProp_Type.DevProp_RegionInfo:
                        {
                            return DeviceRegionInfo;
                        }

                    case DevProp_Type.DevProp_NumEjectPresses:
                        {
                            return DeviceNumEjectPresses;
                        }

                    case DevProp_Type.DevProp_DeviceKind:
                        {
                            return DeviceKind;
                        }

                    case DevProp_Type.DevProp_SerialNum:
                        {
                            return DeviceSerialNo;
                        }

                    case DevProp_Type.DevProp_MaxCopyReadErrors:
                        {
                            return DeviceMaxCopyReadErrors;
                        }

                    case DevProp_Type.DevProp_CopyProtection:
                        {
                            return DeviceCopyProtection;
                        }

                    case DevProp_Type.DevProp_AuthenTypes:
                        {
                            return DeviceAuthTypes;
                        }
                }
            }

            // Reached by every value without a case, including DevProp_DeviceXMLOptions, whose
            // value is read through XMLPath instead.
            return null;
        }

        /// <param name="prop">property to get</param>
        /// <param name="propertyIndex">if property has a list type, index of desired list item; else 0</param>
        /// <param name="extendedReturnInfo"> extra information, if the property gets modified by the method</param>
        public object GetMediaObjectProperty(MediaProp_Type prop, uint propertyIndex, object extendedReturnInfo)
        {
            {
                // Same dispatch pattern for media properties: each case returns a property boxed
                // as object. Aliases in MediaProp_Type share values with MedProp_ members and land
                // on the same case; for example MediaType, DataType and MedProp_AvailMedia are all
                // 30 and return MediaKind.
                switch (prop) 
                {
                    case MediaProp_Type.MedProp_Num_Sessions:
                        {
                            return MediaNumSessions;
                        }

                    case MediaProp_Type.MedProp_Num_Tracks:
                        {
                            return MediaNumTracks;
                        }

                    case MediaProp_Type.MedProp_Num_Layers:
                        {
                            return MediaNumLayers;
                        }

                    case MediaProp_Type.MedProp_LayerType:
                        {
                            return MediaLayerType;
                        }

                    case MediaProp_Type.MedProp_LayerProperties:
                        {
                            return MediaLayerPropType;
                        }

                    case MediaProp_Type.MedProp_MaxLayerJumpAddr:
                        {
                            return MediaMaxLayerJumpAddress;
                        }

                    // Goes through the MediaLayerStart getter, so the result is the ValueType[]
                    // built by Utils.ToList.
                    case MediaProp_Type.MedProp_LayerStart:
                        {
                            return MediaLayerStart;
                        }

                    case MediaProp_Type.MedProp_State:
                        {
                            return MediaCurrentState;
                        }

                    case MediaProp_Type.MedProp_Features:
                        {
                            return MediaFeatures;
                        }

                    case MediaProp_Type.MedProp_Bytes_Used:
                        {
                            return MediaBytesUsed;
                        }

                    case MediaProp_Type.MedProp_Bytes_Free:
                        {
                            return MediaBytesFree;
                        }

                    case MediaProp_Type.MedProp_Manufacturer:
                        {
                            return MediaManufacturerString;
                        }

                    case MediaProp_Type.MedProp_CurRead_DataRates:
                        {
                            return MediaCurReadSpeed;
                        }

                    case MediaProp_Type.MedProp_CurWrite_DataRates:
                        {
                            return MediaCurWriteSpeed;
                        }

                    case MediaProp_Type.MedProp_WriteList_DataRates:
                        {
                            return MediaWriteSpeedList;
                        }

                    case MediaProp_Type.MedProp_Kind:
                        {
                            return MediaKind;
                        }

                    case MediaProp_Type.MedProp_FileFormat:
                        {
                            return MediaFileFormat;
                        }

                    case MediaProp_Type.MedProp_LayerJumpAddr:
                        {
                            return MediaLayerJumpAddress;
                        }

                    case MediaProp_Type.MedProp_MediaQuality:
                        {
                            return MediaQuality;
                        }

                    // FormatCapacity, BookType, both WriteProtectionTypes values, RecordMode and
                    // DataMode break instead of returning. They end at the final return null, like
                    // values with no case. MedProp_AvailSpaceBlocks and MedProp_DeviceProfile,
                    // aliases of 42 and 49, also get null.
                    case MediaProp_Type.MedProp_FormatCapacity:
                        {
                            break;
                        }

                    case MediaProp_Type.MedProp_MinLayerJumpAddr:
                        {
                            return MediaMinLayerJumpAddress;
                        }

                    case MediaProp_Type.MedProp_SparingAreaSize:
                        {
                            return MediaSparingAreaSize;
                        }

                    case MediaProp_Type.MedProp_SparingAreaUsed:
                        {
                            return MediaSparingAreaUsed;
                        }

                    case MediaProp_Type.MedProp_BookType:
                        {
                            break;
                        }

                    case MediaProp_Type.MedProp_WriteProtectionTypesSupported:
                        {
                            break;
                        }

                    case MediaProp_Type.MedProp_WriteProtectionTypesActive:
                        {
                            break;
                        }

                    case MediaProp_Type.MedProp_TestWrite:
                        {
                            return MediaTestWrite;
                        }

                    case MediaProp_Type.MedProp_RecordMode:
                        {
                            break;
                        }

                    case MediaProp_Type.MedProp_DataMode:
                        {
                            break;
                        }

                    // The Hundredth_X cases differ from the DataRates cases above only in which
                    // property they read. The aliases MedProp_ReadRate and MedProp_WriteRate land
                    // on these two cases, and SpeedsCD and MedProp_AvailWriteSpeeds land on the
                    // WriteList case below.
                    case MediaProp_Type.MedProp_CurRead_Hundredth_X:
                        {
                            return MediaCurReadSpeedHundrethX;
                        }

                    case MediaProp_Type.MedProp_CurWrite_Hundredth_X:
                        {
                            return MediaCurWriteSpeedHundrethX;
                        }

                    case MediaProp_Type.MedProp_WriteList_Hundredth_X:
                        {
                            return MediaWriteSpeedListHundrethX;
                        }

                    case MediaProp_Type.MedProp_CDText_MediaCatalogNum:
                        {
                            return MediaCDTextMediaCatalogNum;
                        }

                    case MediaProp_Type.MedProp_CDText_Title:
                        {
                            return MediaCDTextTitle;
                        }

                    case MediaProp_Type.MedProp_CDText_Performer:
                        {
                            return MediaCDTextPerformer;
                        }

                    case MediaProp_Type.MedProp_CDText_Songwriter:
                        {
                            return MediaCDTextSongwriter;
                        }

                    case MediaProp_Type.MedProp_CDText_Composer:
                        {
                            return MediaCDTextComposer;
                        }

                    case MediaProp_Type.MedProp_CDText_Arranger:
                        {
                            return MediaCDTextArranger;
                        }

                    case MediaProp_Type.MedProp_CDText_Message:
                        {
                            return MediaCDTextMessage;
                        }

                    case MediaProp_Type.MedProp_CDText_Genre:
                        {
                            return MediaCDTextGenre;
                        }

                    case MediaProp_Type.MedProp_CDText_Genre_Code:
                        {
                            return MediaCDTextGenreCode;
                        }

                    case MediaProp_Type.MedProp_CDText_NumLanguages:
                        {
                            return MediaCDTextNumLanguages;
                        }

                    case MediaProp_Type.MedProp_CDText_Languages:
                        {
                            return MediaCDTextLanguagesList;
                        }

                    case MediaProp_Type.MedProp_CurAuthenType:
                        {
                            return MediaAuthenticationType;
                        }

                    case MediaProp_Type.MedProp_ExcludedDVDPlaybackRegions:
                        {
                            return MediaExcludedDVDPlaybackRegions;
                        }

                    case MediaProp_Type.MedProp_CopyProtection:
                        {
                            return MediaCopyProtection;
                        }
                }
            }

            // Returned both for unlisted values and for the cases that break above.
            return null;
        }

        /// <summary>
        /// Stores a boxed value into one of three writable device settings and returns
        /// StorageError.None; every other DevProp_Type returns StorageError.InvalidParameter and
        /// changes nothing. The uint cases unbox with (uint), which needs a boxed uint exactly:
        /// passing 5u for DevProp_DeviceKind succeeds, while passing 5 (a boxed int) or null throws
        /// instead of returning an error code.
        /// </summary>
        public int SetDeviceObjectProperty(DevProp_Type prop, object inObj)
        {
            switch (prop)
            {
                case DevProp_Type.DevProp_DeviceKind:
                    {
                        DeviceKind = (uint)inObj;
                        break;
                    }

                case DevProp_Type.DevProp_MaxCopyReadErrors:
                    {
                        DeviceMaxCopyReadErrors = (uint)inObj;
                        break;
                    }

                case DevProp_Type.DevProp_DeviceXMLOptions:
                    {
                        // A (string) cast accepts null, so this case can store null in
                        // xmlDevicePath. Any non-string object throws InvalidCastException.
                        xmlDevicePath = (string)inObj;
                        break;
                    }

                default:
                    {
                        return StorageError.InvalidParameter;
                    }
            }
            return StorageError.None;
        }

        /// <summary>
        /// Writable media properties take a boxed value and return StorageError.None. The read-only
        /// ones (counts, layer layout, state, bytes, manufacturer, write lists, quality, capacity,
        /// sparing, book type, write protection, record and data modes) are listed explicitly and
        /// return StorageError.InvalidParameter. Any value reaching default, including
        /// MedProp_CurAuthenType and MedProp_CopyProtection, gets the same code.
        /// </summary>
        public int SetMediaObjectProperty(MediaProp_Type prop, object inObj)
        {
            switch (prop)
            {
                case MediaProp_Type.MedProp_Num_Sessions:
                case MediaProp_Type.MedProp_Num_Tracks:
                    {
                        return StorageError.InvalidParameter;
                    }

                case MediaProp_Type.MedProp_Num_Layers:
                    {
                        MediaNumLayers = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_LayerType:
                case MediaProp_Type.MedProp_LayerProperties:
                    {
                        return StorageError.InvalidParameter;
                    }

                // The unbox type differs by property: (ulong) here and for MedProp_Kind, (uint)
                // for most others, (bool) for TestWrite. The caller's boxed type must match
                // exactly; a boxed uint for MedProp_MaxLayerJumpAddr throws InvalidCastException.
                case MediaProp_Type.MedProp_MaxLayerJumpAddr:
                    {
                        MediaMaxLayerJumpAddress = (ulong)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_LayerStart:
                case MediaProp_Type.MedProp_State:
                case MediaProp_Type.MedProp_Features:
                case MediaProp_Type.MedProp_Bytes_Used:
                case MediaProp_Type.MedProp_Bytes_Free:
                case MediaProp_Type.MedProp_Manufacturer:
                    {
                        return StorageError.InvalidParameter;
                    }

                case MediaProp_Type.MedProp_CurRead_DataRates:
                    {
                        MediaCurReadSpeed = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CurWrite_DataRates:
                    {
                        MediaCurWriteSpeed = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_WriteList_DataRates:
                    {
                        return StorageError.InvalidParameter;
                    }

                // The MediaIs* kind fields are ulong, so SetMediaObjectProperty(MedProp_Kind,
                // MediaIsDvdr) unboxes cleanly, while passing 0x80u would throw.
                case MediaProp_Type.MedProp_Kind:
                    {
                        MediaKind = (ulong)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_FileFormat:
                    {
                        MediaFileFormat = (uint)inObj;
                        break;
                    }

                // Takes uint, even though MedProp_MaxLayerJumpAddr above takes ulong.
                case MediaProp_Type.MedProp_LayerJumpAddr:
                    {
                        MediaLayerJumpAddress = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_MediaQuality:
                case MediaProp_Type.MedProp_FormatCapacity:
                case MediaProp_Type.MedProp_MinLayerJumpAddr:
                case MediaProp_Type.MedProp_SparingAreaSize:
                case MediaProp_Type.MedProp_SparingAreaUsed:
                case MediaProp_Type.MedProp_BookType:
                case MediaProp_Type.MedProp_WriteProtectionTypesSupported:
                case MediaProp_Type.MedProp_WriteProtectionTypesActive:
                    {
                        return StorageError.InvalidParameter;
                    }

                case MediaProp_Type.MedProp_TestWrite:
                    {
                        MediaTestWrite = (bool)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_RecordMode:
                case MediaProp_Type.MedProp_DataMode:
                    {
                        return StorageError.InvalidParameter;
                    }

                case MediaProp_Type.MedProp_CurRead_Hundredth_X:
                    {
                        MediaCurReadSpeedHundrethX = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CurWrite_Hundredth_X:
                    {
                        MediaCurWriteSpeedHundrethX = (uint)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_WriteList_Hundredth_X:
                    {
                        return StorageError.InvalidParameter;
                    }

                case MediaProp_Type.MedProp_CDText_MediaCatalogNum:
                    {
                        MediaCDTextMediaCatalogNum = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Title:
                    {
                        MediaCDTextTitle = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Performer:
                    {
                        MediaCDTextPerformer = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Songwriter:
                    {
                        MediaCDTextSongwriter = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Composer:
                    {
                        MediaCDTextComposer = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Arranger:
                    {
                        MediaCDTextArranger = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Message:
                    {
                        MediaCDTextMessage = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Genre:
                    {
                        MediaCDTextGenre = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_Genre_Code:
                    {
                        MediaCDTextGenreCode = (string)inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_CDText_NumLanguages:
                    {
                        MediaCDTextNumLanguages = (uint)inObj;
                        break;
                    }

                // The array cast itself does not copy the array, and a null array passes the cast.
                case MediaProp_Type.MedProp_CDText_Languages:
                    {
                        MediaCDTextLanguagesList = (ValueType[])inObj;
                        break;
                    }

                case MediaProp_Type.MedProp_ExcludedDVDPlaybackRegions:
                    {
                        MediaExcludedDVDPlaybackRegions = (uint)inObj;
                        break;
                    }

                // Reached by MedProp_CurAuthenType, MedProp_CopyProtection and any value without a
                // case.
                default:
                    {
                        return StorageError.InvalidParameter;
                    }
            }
            return StorageError.None;
        }

        /// <summary>
        /// Releases the native object and resets the identity fields. device is copied to a local,
        /// deleted through Module1.delete only when non-null, and then nulled. deviceHandle,
        /// currentUser and xmlDevicePath are reset on every call; xmlDevicePath is set to null
        /// rather than the string.Empty the constructor uses.
        /// </summary>
        protected unsafe void CleanupReferences(bool IsFromManaged)
        {
            AS_StorageDevice* pAS_StorageDevice = device;
            if (pAS_StorageDevice != null)
            {
                Module1.delete(pAS_StorageDevice);
                // Nulling right after the delete stops get_AS_Storage_Device from handing out the
                // released pointer and makes a second call skip the delete.
                device = null;
            }
            deviceHandle = 0;
            currentUser = null;
            xmlDevicePath = null;
        }

        /// <summary>
        /// Gives internal callers the raw pointer this instance owns. It is null after construction
        /// and after CleanupReferences, and must not be used once Dispose has run, because the
        /// object it pointed to has been deleted.
        /// </summary>
        internal unsafe AS_StorageDevice* get_AS_Storage_Device()
        {
            return device;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Dispose_Destructor();
            }
            else
            {
                Dispose_Finalizer();
            }

        }

        /// <summary>
        /// Public disposal entry point: Dispose(true) does the cleanup, and SuppressFinalize is
        /// called again here. A second Dispose finds device null and skips the delete.
        /// </summary>
        public void Dispose()
        {

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sequential with Pack = 1: when marshaled, fields are laid out in declaration order with
        /// no padding. Progress is nine 4-byte fields, 36 bytes, and reordering or retyping any
        /// field changes the marshaled layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Progress
        {
            public uint ValidBytes;
            public uint CurrentSector;
            public uint TotalSectors;
            public uint DeviceInfo;
            public int ProgressStatus;
            public uint CurrentOperation;
            public uint SourceReadErrorSectors;
            public uint SourceRealtimeReadErrorSectors;
            public uint MiscompareSectors;
        }

        /// <summary>
        /// Five single-byte fields followed by an array reference; with Pack = 1, no padding is
        /// inserted after the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Error
        {
            public byte valid;
            public byte cmd;
            public byte key;
            public byte code;
            public byte qual;
            public ValueType[] other;

            /// <summary>
            /// other starts as 16 slots that are all null, because a ValueType[] holds boxed
            /// references; writers must box values into it.
            /// </summary>
            public Error()
            {
                other = new ValueType[16];
            }
        }

        /// <summary>
        /// Four uint counters followed by a Reserved array, laid out sequentially with Pack = 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class RegionInfo_Type
        {
            public uint CurrentState;
            public uint CurrentCode;
            public uint NumVendorResetsAvailable;
            public uint NumUserChangesAvailable;
            public ValueType[] Reserved;

            /// <summary>
            /// Reserved starts as 4 null slots.
            /// </summary>
            public RegionInfo_Type()
            {
                Reserved = new ValueType[4];
            }
        }

        /// <summary>
        /// Unlike the records above, this class has no StructLayout attribute, and reserved is not
        /// allocated, so it stays null until a caller assigns an array.
        /// </summary>
        public class BusData
        {
            public uint busKind;
            public byte addrValid;
            public byte addrAdapterID;
            public byte addrTargetID;
            public byte addrLunID;
            public ValueType[] reserved;
        }

        /// <summary>
        /// Callback signature with three IntPtr arguments and a uint, returning an int. The
        /// delegate carries only the pointer values and does not marshal what they point to.
        /// </summary>
        public delegate int Callback(IntPtr info, uint infoDword, IntPtr infoPtr, IntPtr callerUse);

        /// <summary>
        /// Device property codes are sparse and not in declaration order (NumWriteLayers 20 sits
        /// before MaxTransferSize 18). Only some of them have cases in GetDeviceObjectProperty and
        /// SetDeviceObjectProperty.
        /// </summary>
        public enum DevProp_Type
        {
            DevProp_Description = 0,
            DevProp_MakeName = 1,
            DevProp_ModelName = 2,
            DevProp_Version = 3,
            DevProp_DrivePath = 6,
            DevProp_DevType = 7,
            DevProp_Features = 10,
            DevProp_MedTypesCapable = 11,
            DevProp_TrayStatus = 12,
            DevProp_Bus_Info = 17,
            DevProp_NumWriteLayers = 20,
            DevProp_MaxTransferSize = 18,
            DevProp_BufferSize = 21,
            DevProp_RegionInfo = 22,
            DevProp_NumEjectPresses = 23,
            DevProp_MediaPresence = 30,
            DevProp_DeviceKind = 99,
            DevProp_MaxCopyReadErrors = 100,
            DevProp_DeviceXMLOptions = 101,
            DevProp_MaxCopyRealtimeReadErrors = 1000,
            DevProp_MaxCopyRealtimeCompareErrors = 1001,
            DevProp_AuthenTypes = 196612,
            DevProp_SerialNum = 196613,
            DevProp_CopyProtection = 196614,
            /// <summary>
            /// Alias of value 11, so switches treat it as DevProp_MedTypesCapable.
            /// </summary>
            SupportedType = DevProp_MedTypesCapable
        }

        /// <summary>
        /// Receives an Event_Type, a uint device value and the caller's IntPtr back.
        /// </summary>
        public delegate void EventCallback(Event_Type TypeOfEvent, uint Device, IntPtr CallerUse);

        /// <summary>
        /// Values are not in declaration order. Lock is an alias for Obtain (1), so once converted
        /// the two cannot be told apart.
        /// </summary>
        public enum ExclusiveAccessType
        {
            Query = 4,
            Obtain = 1,
            QuickObtain = 2,
            Release = 3,
            Lock = Obtain
        }

        /// <summary>
        /// Erase codes 0 to 3; each DestroyRO variant is its Quick or Long value plus 2.
        /// </summary>
        public enum EraseType
        {
            Quick = 0,
            Long = 1,
            QuickDestroyRO = 2,
            LongDestroyRO = 3
        }

        /// <summary>
        /// Tray codes are not in declaration order: Close is 3, while the two Sync variants are 4
        /// and 5.
        /// </summary>
        public enum TrayCtrl
        {
            Lock = 0,
            Unlock = 1,
            Open = 2,
            OpenSync = 4,
            Close = 3,
            CloseSync = 5
        }

        /// <summary>
        /// Register is 1 and Unregister is 2; 0 is not a member.
        /// </summary>
        public enum SetCallbackType
        {
            Callback_Register = 1,
            Callback_Unregister = 2
        }

        /// <summary>
        /// Media property codes, sparse and grouped by range. The aliases at the end reuse existing
        /// values, so in a switch each alias lands on the case of the member it equals, and
        /// Enum.ToString of a shared value may return either name.
        /// </summary>
        public enum MediaProp_Type
        {
            MedProp_Num_Sessions = 3,
            MedProp_Num_Tracks = 4,
            MedProp_Num_Layers = 5,
            MedProp_LayerType = 6,
            MedProp_LayerProperties = 7,
            MedProp_MaxLayerJumpAddr = 8,
            MedProp_LayerStart = 9,
            MedProp_State = 12,
            MedProp_Features = 13,
            MedProp_Bytes_Used = 18,
            MedProp_Bytes_Free = 19,
            MedProp_Manufacturer = 22,
            MedProp_CurRead_DataRates = 23,
            MedProp_CurWrite_DataRates = 24,
            MedProp_WriteList_DataRates = 26,
            MedProp_Kind = 30,
            MedProp_FileFormat = 31,
            MedProp_LayerJumpAddr = 37,
            MedProp_MediaQuality = 39,
            MedProp_FormatCapacity = 42,
            MedProp_MinLayerJumpAddr = 45,
            MedProp_SparingAreaSize = 46,
            MedProp_BookType = 49,
            MedProp_SparingAreaUsed = 50,
            MedProp_WriteProtectionTypesSupported = 51,
            MedProp_WriteProtectionTypesActive = 52,

            /// <summary>
            /// Values 99 to 101 sit outside the lower block. TestWrite can be set; RecordMode and
            /// DataMode get null from the getter and InvalidParameter from the setter.
            /// </summary>
            MedProp_TestWrite = 99,
            MedProp_RecordMode = 100,
            MedProp_DataMode = 101,

            /// <summary>
            /// The Hundredth_X properties start at 65536; WriteList_Hundredth_X skips 65538.
            /// </summary>
            MedProp_CurRead_Hundredth_X = 65536,
            MedProp_CurWrite_Hundredth_X = 65537,
            MedProp_WriteList_Hundredth_X = 65539,

            /// <summary>
            /// CD-TEXT media properties run consecutively from 131072 to 131082.
            /// </summary>
            MedProp_CDText_MediaCatalogNum = 131072,
            MedProp_CDText_Title = 131073,  // CD-TEXT Title
            MedProp_CDText_Performer = 131074,  // CD-TEXT Performer
            MedProp_CDText_Songwriter = 131075,  // CD-TEXT Songwriter
            MedProp_CDText_Composer = 131076,  // CD-TEXT Composer
            MedProp_CDText_Arranger = 131077,  // CD-TEXT Arranger
            MedProp_CDText_Message = 131078,  // CD-TEXT Message
            MedProp_CDText_Genre = 131079,  // CD-TEXT Genre
            MedProp_CDText_Genre_Code = 131080,  // CD-TEXT Genre code
            MedProp_CDText_NumLanguages = 131081,  // CD-TEXT Num. Languages
            MedProp_CDText_Languages = 131082,  // CD-TEXT Languages

            /// <summary>
            /// These three share their numbers with DevProp_AuthenTypes, DevProp_SerialNum and
            /// DevProp_CopyProtection in DevProp_Type, so a raw number alone doesn't say which enum
            /// it came from.
            /// </summary>
            MedProp_CurAuthenType = 196612,
            MedProp_ExcludedDVDPlaybackRegions = 196613,
            MedProp_CopyProtection = 196614,

            // Names the callers use for the properties above.
            Status = MedProp_State,
            /// <summary>
            /// MediaType, DataType and MedProp_AvailMedia all equal MedProp_Kind (30), so Get and
            /// Set treat them as the kind property, including the (ulong) unbox on set.
            /// </summary>
            MediaType = MedProp_Kind,
            LayerCount = MedProp_Num_Layers,
            SpeedsCD = MedProp_WriteList_Hundredth_X,
            DataType = MedProp_Kind,
            MedProp_Universal = MedProp_Num_Sessions,
            MedProp_AvailMedia = MedProp_Kind,
            MedProp_WriteRate = MedProp_CurWrite_Hundredth_X,
            MedProp_ReadRate = MedProp_CurRead_Hundredth_X,
            MedProp_DeviceProfile = MedProp_BookType,
            MedProp_AvailWriteSpeeds = MedProp_WriteList_Hundredth_X,
            MedProp_AvailReadSpeeds = MedProp_CurRead_DataRates,
            MedProp_CDText_Mask = MedProp_CDText_Languages,
            MedProp_RegionCode = MedProp_ExcludedDVDPlaybackRegions,
            MedProp_RawDAO_RAWMULTISESSION = MedProp_RecordMode,
            MedProp_WriteRateCurrent = MedProp_CurWrite_DataRates,
            /// <summary>
            /// MedProp_AvailSpaceBlocks equals MedProp_FormatCapacity (42), which
            /// GetMediaObjectProperty answers with null and SetMediaObjectProperty rejects.
            /// </summary>
            MedProp_AvailSpaceBlocks = MedProp_FormatCapacity,
        }

        /// <summary>
        /// Only ProgressUpdate has an explicit value; the next two follow implicitly as 2 and 3.
        /// </summary>
        public enum Info
        {
            ProgressUpdate = 1,
            PromptForMediaInDevice,
            PromptForAlertRetry
        }

        /// <summary>
        /// Track property codes, consecutive from 1 to 27.
        /// </summary>
        public enum TrackProp_Type
        {
            TrackProp_BlockSize = 1,
            TrackProp_WriteFrameSize = 2,
            TrackProp_OptimalFrameSize = 3,
            TrackProp_TrkType = 4,
            TrackProp_RecordMode = 5,
            TrackProp_SessionNum = 6,
            TrackProp_StartAddr = 7,
            TrackProp_Length = 8,
            TrackProp_RecLength = 9,
            TrackProp_AppendAddr = 10,
            TrackProp_State = 11,
            TrackProp_CurFormatType = 12,
            TrackProp_FormatTypes = 13,
            TrackProp_Copyrighted = 14,
            TrackProp_Pregap = 15,
            TrackProp_ISRC = 16,
            TrackProp_CDText_Title = 17,           // CD-TEXT Title
            TrackProp_CDText_Performer = 18,       // CD-TEXT Performer
            TrackProp_CDText_Songwriter = 19,      // CD-TEXT Songwriter
            TrackProp_CDText_Composer = 20,        // CD-TEXT Composer
            TrackProp_CDText_Arranger = 21,        // CD-TEXT Arranger
            TrackProp_CDText_Message = 22,         // CD-TEXT Message
            TrackProp_NumExtents = 23,
            TrackProp_Postgap = 24,
            TrackProp_CDText_Genre = 25,
            TrackProp_CDText_GenreCode = 26,
            TrackProp_LastRecAddr = 27
        }

        /// <summary>
        /// EventDeviceChanged and EventDeviceArrival both equal 6, so they are one value at
        /// runtime: a handler receiving 6 cannot tell which name was meant, and a switch may list
        /// only one of them.
        /// </summary>
        public enum Event_Type
        {
            EventMediaRemoval = 1,
            EventMediaArrival = 2,
            EventDeviceChanged = 6,
            EventDeviceArrival = 6,
            EventDeviceRemoval = 7
        }

        /// <summary>
        /// Device readiness codes; READY and Drive_Disc are aliases of Ready (17).
        /// </summary>
        public enum State
        {
            Ready = 17,
            BecomingReady = 71,
            NotReady = 70,
            READY = Ready,
            Drive_Disc = Ready
        }
    }
}

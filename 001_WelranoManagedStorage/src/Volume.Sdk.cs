/*
 * Wraps the volume on an opened device's disc. The constructor takes the device's SDK pointer,
 * opens a volume on it and stores the result through set_AS_Volume. Each later step passes that
 * volume to a single Module1 call and returns the SDK's status code. Callbacks, caller data,
 * modes, flags and options are accepted but not forwarded, so none of these methods ever invokes
 * callback. Properties are read by name, and numbers are parsed through Utils.ToNumber.
 */
using System;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of Volume that talks to the storage SDK: the file system on a device's disc. Each step
    /// and property is handed to the SDK.
    /// </summary>
    unsafe public partial class Volume
    {
        public Volume(Device device)
        {
            volumeTarget = device.get_AS_Storage_Device();
            set_AS_Volume(Module1.AS_Volume_Open(volumeTarget));
        }

        /// <summary>
        /// The callback is not called.
        /// </summary>
        public int Open(InfoCallback callback, IntPtr callerUse)
        {
            return Module1.AS_Volume_Load(volume);
        }

        public int Create(UInt32 fsType, String volumeName, UInt32 mode, InfoCallback callback, IntPtr callerUse)
        {
            return Module1.AS_Volume_Create(volume, fsType, volumeName);
        }

        public int Mount(UInt32 mode, InfoCallback callback, IntPtr callerUse)
        {
            return Module1.AS_Volume_Mount(volume);
        }

        public int CreateEntryFromHD(String sourcePath, String destPath, UInt32 flags)
        {
            return Module1.AS_Volume_CreateEntryFromHD(volume, sourcePath, destPath);
        }

        public int Prepare(FlushBorderOptions options, UInt32 flags, InfoCallback callback, IntPtr callerUse)
        {
            return Module1.AS_Volume_Prepare(volume);
        }

        public int Flush(FlushBorderOptions options, UInt32 flags, InfoCallback callback, IntPtr callerUse)
        {
            return Module1.AS_Volume_Flush(volume);
        }

        public UInt32 FileSystemType { get { return (UInt32)Number("FileSystemType"); } }
        public FormatType VolumeFormatType { get { return (FormatType)Number("VolumeFormatType"); } }
        /// <summary>
        /// Text properties are returned exactly as the SDK gives them, without parsing.
        /// </summary>
        public String VolumeName { get { return Module1.AS_Volume_GetProp(volume, "VolumeName"); } }
        public String ApplicationID { get { return Module1.AS_Volume_GetProp(volume, "ApplicationID"); } }
        public UInt32 BlockSize { get { return (UInt32)Number("BlockSize"); } }
        public UInt64 EstimatedFreeBlocks { get { return Number("EstimatedFreeBlocks"); } }
        public UInt64 EstimatedUsedBlocks { get { return Number("EstimatedUsedBlocks"); } }
        public UInt64 FreeBlocks { get { return Number("FreeBlocks"); } }
        public UInt32 NumFiles { get { return (UInt32)Number("NumFiles"); } }
        public UInt32 NumFolders { get { return (UInt32)Number("NumFolders"); } }

        /// <summary>
        /// Returns the full UInt64. The UInt32 properties cast it down to its low 32 bits, while
        /// the block counts use it whole. An empty reply reads 0.
        /// </summary>
        private UInt64 Number(String key)
        {
            return Utils.ToNumber(Module1.AS_Volume_GetProp(volume, key));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of Volume that talks to the storage SDK: the file system on a device's disc.
    /// </summary>
    unsafe public partial class Volume
    {
        private Device volumeDevice;
        // Files staged by CreateEntryFromHD, as hard-disk source and disc path; Flush writes them.
        private List<String[]> volumeEntries = new List<String[]>();

        public Volume(Device device)
        {
            volumeDevice = device;
            volumeTarget = device.get_AS_Storage_Device();
            set_AS_Volume(Module1.AS_Volume_Open(volumeTarget));
        }

        /// <summary>
        /// Succeeds on a blank or written disc in a ready drive. The callback is not called.
        /// </summary>
        public int Open(InfoCallback callback, IntPtr callerUse)
        {
            return volumeDevice.DeviceState == Device.State.Ready ? StorageError.None : StorageError.DeviceNotReady;
        }

        public int Create(UInt32 fsType, String volumeName, UInt32 mode, InfoCallback callback, IntPtr callerUse)
        {
            volumeEntries.Clear();
            Module1.AS_Volume_SetProp(volume, "label", volumeName);
            Module1.AS_Volume_SetProp(volume, "filesystem", fsType.ToString());
            return Open(callback, callerUse);
        }

        public int Mount(UInt32 mode, InfoCallback callback, IntPtr callerUse)
        {
            volumeEntries.Clear();
            return FileSystemType != FSNone ? StorageError.None : StorageError.InvalidOperation;
        }

        public int CreateEntryFromHD(String sourcePath, String destPath, UInt32 flags)
        {
            if (!File.Exists(sourcePath))
                return StorageError.FileNotFound;
            volumeEntries.Add(new String[] { sourcePath, destPath });
            return StorageError.None;
        }

        public int Prepare(FlushBorderOptions options, UInt32 flags, InfoCallback callback, IntPtr callerUse)
        {
            UInt64 size = 0;
            foreach (String[] entry in volumeEntries)
                size += (UInt64)new FileInfo(entry[0]).Length;
            return size > volumeDevice.MediaBytesFree ? StorageError.MediaFull : StorageError.None;
        }

        public int Flush(FlushBorderOptions options, UInt32 flags, InfoCallback callback, IntPtr callerUse)
        {
            String disc = Module1.AS_Volume_Disc(volume, true);
            foreach (String[] entry in volumeEntries)
            {
                String target = Path.Combine(disc, entry[1].TrimStart('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(entry[0], target, true);
            }
            volumeEntries.Clear();
            return StorageError.None;
        }

        /// <summary>
        /// A blank disc has none; a written one has what Create recorded, else ISO.
        /// </summary>
        public UInt32 FileSystemType { get { return Disc == null ? FSNone : (UInt32)Utils.ToNumber(Module1.AS_Volume_GetProp(volume, "filesystem") ?? FSISO.ToString()); } }

        /// <summary>
        /// A blank disc has no format; a video folder at the disc's root gives its video format.
        /// </summary>
        public FormatType VolumeFormatType
        {
            get
            {
                String disc = Disc;
                if (disc == null)
                    return FormatType.Type_Unknown;
                if (Directory.Exists(Path.Combine(disc, "VIDEO_TS")))
                    return FormatType.Type_DVD;
                if (Directory.Exists(Path.Combine(disc, "BDMV")))
                    return FormatType.Type_BDMV;
                return FormatType.Type_Data;
            }
        }

        public String VolumeName { get { return Module1.AS_Volume_GetProp(volume, "label"); } }
        public String ApplicationID { get { return Module1.AS_Volume_GetProp(volume, "ApplicationID"); } }
        public UInt32 BlockSize { get { return 2048; } }
        public UInt64 EstimatedFreeBlocks { get { return volumeDevice.MediaBytesFree / BlockSize; } }
        public UInt64 EstimatedUsedBlocks { get { return (volumeDevice.MediaBytesUsed + BlockSize - 1) / BlockSize; } }
        public UInt64 FreeBlocks { get { return EstimatedFreeBlocks; } }
        public UInt32 NumFiles { get { return Directory.Exists(Disc ?? "") ? (UInt32)Directory.GetFiles(Disc, "*", SearchOption.AllDirectories).Length : 0; } }
        public UInt32 NumFolders { get { return Directory.Exists(Disc ?? "") ? (UInt32)Directory.GetDirectories(Disc, "*", SearchOption.AllDirectories).Length : 0; } }

        private String Disc { get { return Module1.AS_Volume_Disc(volume, false); } }
    }
}

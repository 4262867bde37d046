using System;
using System.IO;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of RTFile that talks to the storage SDK: one file of a volume, read or written.
    /// </summary>
    unsafe public partial class RTFile
    {
        public RTFile(Volume volume)
        {
            volumeTarget = volume.get_AS_Volume();
        }

        /// <summary>
        /// Read opens a file of the disc; Write (Append) adds to a file, creating it and its folders.
        /// </summary>
        public int Open(String path, OpenMode mode)
        {
            if (mode == OpenMode.Closed)
                return StorageError.InvalidParameter;
            file = Module1.AS_File_Open(volumeTarget, path, mode != OpenMode.Read);
            return file == null ? StorageError.FileNotFound : StorageError.None;
        }

        public int Read(UInt32 count, Byte[] buffer, out UInt32 bytesRead)
        {
            bytesRead = (UInt32)Stream.Read(buffer, 0, (int)count);
            return StorageError.None;
        }

        public int Write(UInt32 count, Byte[] buffer, out UInt32 bytesWritten)
        {
            Stream.Write(buffer, 0, (int)count);
            bytesWritten = count;
            return StorageError.None;
        }

        public UInt64 Size { get { return (UInt64)Stream.Length; } }
        public UInt64 CurrentPosition { get { return (UInt64)Stream.Position; } }
        public String Name { get { return Path.GetFileName(Stream.Name); } }
        // A file of a folder-backed disc has no sector address, no real-time data and no extended records.
        public UInt32 LBA { get { return 0; } }
        public Boolean Realtime { get { return false; } }
        public CgmsInfo Cgms { get { return null; } }
        public MacExtHFSType MacExtHFS { get { return null; } }
        public MacExtProDosType MacExtProDos { get { return null; } }
        // Read for all, and write for all unless the file is read-only.
        public UInt32 UDFPermissions { get { return (File.GetAttributes(Stream.Name) & FileAttributes.ReadOnly) != 0 ? 0x1084u : 0x18C6u; } }
        public Volume.DateTime DateCreated { get { return ToVolumeDate(File.GetCreationTimeUtc(Stream.Name)); } }
        public Volume.DateTime DateModified { get { return ToVolumeDate(File.GetLastWriteTimeUtc(Stream.Name)); } }

        private FileStream Stream { get { return Module1.AS_File_Stream(file); } }

        private static Volume.DateTime ToVolumeDate(System.DateTime time)
        {
            return new Volume.DateTime { year = (UInt16)time.Year, month = (byte)time.Month, day = (byte)time.Day, hour = (byte)time.Hour, minute = (byte)time.Minute, second = (byte)time.Second, zone = 0 };
        }
    }
}

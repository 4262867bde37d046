using System;
using System.Runtime.InteropServices;

namespace QuaneMex.Interop
{
    /// <summary>
    /// One archive entry, filled by AS_Archive_FindFirstFile and AS_Archive_FindNextFile.
    /// nLastWriteTime is a FILETIME count, and bIsShow is nonzero for a folder shown as its own
    /// node.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AS_Archive_FindData
    {
        public uint nFileAttributes;
        public UInt64 nFileSize;
        public Int64 nLastWriteTime;
        public int bIsShow;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string strFileName;
    }
}

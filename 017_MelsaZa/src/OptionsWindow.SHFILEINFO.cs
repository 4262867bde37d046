using System;
using System.Runtime.InteropServices;

namespace MelsaZa
{
    public partial class OptionsWindow
    {
        /// <summary>
        /// The shell's SHFILEINFO, filled in by SHGetFileInfo. Nested here so that it does not meet
        /// the other SHFILEINFO that ClassicQuaneMex imports beside this namespace.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
    }
}

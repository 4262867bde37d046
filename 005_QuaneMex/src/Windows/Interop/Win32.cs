/*
 * Declares the Win32 structures and platform calls for shell file information, the Windows folder
 * and window handling. Sequential layout keeps each struct's fields in native memory order, and
 * the fixed-size strings are marshaled as inline character arrays of the native length.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace QuaneMex.Windows.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Shell file information, filled by SHGetFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// CharSet.Auto on the struct and on SHGetFileInfo must agree, so both sides use the same
        /// character width for these inline buffers.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// The Windows calls of the app and its file list.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// Flags combine with a bitwise or; for example, ICON | TYPENAME gives 0x500.
        /// </summary>
        [Flags]
        public enum SHGFI : uint
        {
            ICON = 0x000000100,
            SHGFI_DISPLAYNAME = 0x000000200,
            TYPENAME = 0x000000400,
        }

        /// <summary>
        /// cbFileInfo is expected to be the marshaled size of SHFILEINFO.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);

        /// <summary>
        /// Returns the count of characters copied, or the size needed when the buffer is too small.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern uint GetWindowsDirectory(StringBuilder lpBuffer, uint uSize);

        [DllImport("user32.dll")]
        public static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}

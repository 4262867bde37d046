/*
 * Declares sequential-layout value types and a callback delegate that mirror Win32 structures for
 * calls into native code. Their field order and sizes must match the native definitions exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace QuaneMex.Windows.Interop
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        /// <summary>
        /// Each field is marshalled as a 2-byte unsigned value, which gives a total of 16 bytes
        /// across the eight fields.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Year;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Month;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 DayOfWeek;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Day;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Hour;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Minute;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Second;
        [MarshalAs(UnmanagedType.U2)]
        public Int16 Milliseconds;
    };  

    [StructLayout(LayoutKind.Sequential)]
    public struct MINMAXINFO
    {
        /// <summary>
        /// Holds five POINT fields, in the same order as the Win32 MINMAXINFO structure.
        /// </summary>
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Win32 requires cbSize to be set to the structure's size, for example with
        /// Marshal.SizeOf, before GetMonitorInfo will fill the structure.
        /// </summary>
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Any instance handed to native code must stay referenced from managed code for as long as
    /// native code may call it, or the garbage collector can reclaim it.
    /// </summary>
    public delegate int BrowseCallBackProc(IntPtr hwnd, int msg, IntPtr lp, IntPtr wp);
}

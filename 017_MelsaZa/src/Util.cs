/*
 * Sends a custom control code to a named Windows service through the Service Control Manager by
 * calling advapi32 through P/Invoke. NotifyService connects to the local manager, opens the
 * service with user-defined-control access only, sends the code and closes both handles, returning
 * false if any step fails.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaZa
{
    class Util
    {
        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, uint scParameter);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, uint dwNumServiceArgs);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll")]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);
        public static bool NotifyService() 
        {
            // Null machine and database names select the local computer's active service database.
            IntPtr sc_handle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (sc_handle == System.IntPtr.Zero)
            {
                return false;
            }
            IntPtr sv_handle = OpenService(sc_handle, "QuaneMexLauncher", SERVICE_USER_DEFINED_CONTROL);
            if (sv_handle == System.IntPtr.Zero)
            {
                // The manager handle must be closed here too, because this early return skips the
                // normal cleanup.
                CloseServiceHandle(sc_handle);
                return false;
            }
            SERVICE_STATUS status = new SERVICE_STATUS();
            // Windows accepts custom control codes only from 128 to 255; the status the call fills
            // in is discarded.
            bool ret = ControlService(sv_handle, 129, ref status);
            // The service handle is closed before the manager handle it was opened through.
            CloseServiceHandle(sv_handle);
            CloseServiceHandle(sc_handle);
            return ret;
        }
        //interface with valletra windows service
        public static readonly uint SC_MANAGER_ALL_ACCESS = 983103;
        public static readonly uint SC_MANAGER_CREATE_SERVICE = 2;
        public static readonly uint SC_MANAGER_CONNECT = 1;
        public static readonly uint SC_MANAGER_ENUMERATE_SERVICE = 4;
        public static readonly uint SC_MANAGER_LOCK = 8;
        public static readonly uint SC_MANAGER_MODIFY_BOOT_CONFIG = 32;
        public static readonly uint SC_MANAGER_QUERY_LOCK_STATUS = 16;
        public static readonly uint SERVICE_USER_DEFINED_CONTROL = 256;
        /// <summary>
        /// The seven sequential uint fields must match the native structure field for field,
        /// because ControlService writes into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SERVICE_STATUS 
        { 
        	public uint dwServiceType;            
            public uint dwCurrentState;            
            public uint dwControlsAccepted;            
            public uint dwWin32ExitCode;            
            public uint dwServiceSpecificExitCode;            
            public uint dwCheckPoint;            
            public uint dwWaitHint;
        };
    }
}

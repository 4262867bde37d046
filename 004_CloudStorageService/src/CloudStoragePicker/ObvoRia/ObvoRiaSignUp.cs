/*
 * Calls the ObvoRiaLogin export of the native sign-up library, picking the 32-bit or 64-bit DLL at
 * run time. The native side talks back to managed code through two delegates: one supplies the
 * entered credentials, and the other receives the login result.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;
using CloudStorageService;

namespace CloudStoragePicker.ObvoRia
{
    internal static class ObvoRiaSignUp
    {
        public static ZSStatus ObvoRiaLogin(IntPtr owner, string prod, string language, string account,
        long filesize, bool must_obvoria, NativeMethods.ObvoRiaLoginCallback callback, IntPtr context)
        {
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. Both imports bind the
            // same entry point name, so only the DLL file differs.
            if (NativeMethods.Is32Bit())
                return NativeMethods.ObvoRiaLogin32(owner, prod, language, account, filesize, must_obvoria, callback, context);
            else
                return NativeMethods.ObvoRiaLogin64(owner, prod, language, account, filesize, must_obvoria, callback, context);
        }

        public static class NativeMethods
        {
            const string OBVORIASIGNUP32 = "ObvoRiaSignUp32.dll";
            const string OBVORIASIGNUP64 = "ObvoRiaSignUp64.dll";

            /// <summary>
            /// CharSet.Unicode marshals the string parameters as UTF-16.
            /// </summary>
            [DllImport(OBVORIASIGNUP32, EntryPoint = "ObvoRiaLogin", CharSet=CharSet.Unicode)]
            internal static extern ZSStatus ObvoRiaLogin32(IntPtr owner, string prod, string language, string account, long filesize, bool mustObvoria, ObvoRiaLoginCallback callback, IntPtr context);

            [DllImport(OBVORIASIGNUP64, EntryPoint = "ObvoRiaLogin", CharSet=CharSet.Unicode)]
            internal static extern ZSStatus ObvoRiaLogin64(IntPtr owner, string prod, string language, string account, long filesize, bool mustObvoria, ObvoRiaLoginCallback callback, IntPtr context);

            internal static bool Is32Bit()
            {
                return IntPtr.Size == 4;
            }

            /// <summary>
            /// Invoked by the native dialog with wide-string credentials and a one-byte bool. The
            /// picker answers by invoking resultCallback with the caller value it received.
            /// </summary>
            public delegate void ObvoRiaLoginCallback([MarshalAs(UnmanagedType.LPWStr)] string account, [MarshalAs(UnmanagedType.LPWStr)] string password, [MarshalAs(UnmanagedType.U1)] bool accept_unconfirmed, IntPtr context, ObvoRiaLoginResultCallback resultCallback, IntPtr caller);

            /// <summary>
            /// zssid is marshalled as a wide string, and the picker always passes null for it.
            /// </summary>
            public delegate void ObvoRiaLoginResultCallback(ZSStatus status, [MarshalAs(UnmanagedType.LPWStr)] string zssid, IntPtr caller);
        }
    }
}

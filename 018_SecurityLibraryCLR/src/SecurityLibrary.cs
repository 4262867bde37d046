/*
 * Wraps a natively allocated CSecurityLibrary for managed callers. The constructor allocates an
 * 80-byte block and initializes it through Module1.xd. Both query methods pass the stored pointer
 * to Module1 functions. Dispose releases the native block.
 */
using System;
using System.Runtime.InteropServices;

namespace SecurityLibraryCLR
{
    public class SecurityLibrary : IDisposable
    {
        unsafe CSecurityLibrary* _SL;
        unsafe __POSITION* _POS;

        private unsafe void DestroyNative()
        {
            CSecurityLibrary* _this = _SL;
            if (_this != null)
            {
                // Reads a 32-bit value at byte offset 76 of the 80-byte block; a nonzero value
                // goes to FreeLibrary before the block is deleted.
                uint hModule = *(uint*)((byte*)_this + 76);

                if (hModule != 0)
                {
                    Module1.FreeLibrary(hModule);
                }

                Module1.delete(_this);
            }

            // Clearing the pointer makes a repeated Dispose skip the release.
            _SL = null;
        }

        public unsafe SecurityLibrary()
        {
            CSecurityLibrary* _this = (CSecurityLibrary*)Module1.@new(80);

            CSecurityLibrary* _LocalResult;
            bool constructed = false;

            // If xd throws, constructed stays false and the finally block deletes the raw
            // allocation; if allocation returned null, _SL stays null.
            try
            {
                if (_this != null)
                {
                    _LocalResult = Module1.xd(_this);
                }
                else
                {
                    _LocalResult = null;
                }

                constructed = true;
            }

            finally
            {
                if (!constructed)
                {
                    Module1.delete(_this);
                }
            }

            _SL = _LocalResult;
            _POS = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool InitProduct(string product, string language, [MarshalAs(UnmanagedType.U1)] bool flag1, [MarshalAs(UnmanagedType.U1)] bool flag2, [MarshalAs(UnmanagedType.U1)] bool flag3)
        {
            return Module1.InitProduct(_SL, product, language, flag1, flag2, flag3);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GetCertValueString(string name, ref string value, string defaultValue)
        {
            // value is passed by ref, so the native call can replace the caller's string.
            return Module1.GetCertValueString(_SL, name, ref value, defaultValue);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Native memory is freed only on this path; Dispose(false) does nothing.
            if (disposing)
            {
                DestroyNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Holds one 32-bit handle that starts at zero, and the constructor, CleanupReferences and both
 * Dispose branches all set it back to zero. No native memory is owned here, so disposal just
 * clears the field and stops finalization.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    unsafe public class AudioFile : IDisposable
    {
        /// <summary>
        /// Zero is the only value any code here stores in this field.
        /// </summary>
        UInt32 handle;
        public AudioFile()
        {
            handle = (UInt32)0;
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~AudioFile()
        {
            Dispose(false);
        }
        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        protected void CleanupReferences(Boolean IsFromManaged)
        {
            handle = (UInt32)0;
        }

        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                handle = (UInt32)0;
                GC.SuppressFinalize(this);
            }
            else
            {
                handle = (UInt32)0;
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

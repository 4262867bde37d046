/*
 * Wraps a native file pointer and a volume pointer, with nested classes and flag fields that
 * describe file metadata and open or delete options. Close forwards the file to AS_File_Close and
 * leaves the pointer set. Disposal, from Dispose or the finalizer, deletes the file object if
 * present and clears both pointers.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// Owns an AS_File pointer. A new RTFile starts with a null file pointer, set by Open.
    /// </summary>
    unsafe public partial class RTFile : IDisposable
    {
        public class CgmsInfo
        {
            public byte Info;
            public byte DataStructureType;
            public ValueType[] ProtectionSystemInformation;
        }

        public class MacExtProDosType
        {
            public byte FileType;
            public ushort AuxType;
        }

        public class MacExtHFSType
        {
            public UInt32 FileType;
            public UInt32 FileCreator;
            public UInt16 FinderFlags;
        }

        /// <summary>
        /// Write is an alias of Append, so both are 2 and cannot appear as separate cases in one
        /// switch; Closed is 0, the default.
        /// </summary>
        public enum OpenMode
        {
            Closed, Read, Append,
            Write = Append
        };

        // AS_File_Flags
        public static UInt16 FileIsFile = 0x0001;
        public static UInt16 FileIsDir = 0x0002;
        public static UInt16 FileIsRealTime = 0x0008;

        public static UInt32 CreateParents = 0x00000001; // pass as open flags to allow directories to be created.
        public static UInt32 CreateOverwrite = 0x00000002;
        /// <summary>
        /// DeleteChildren shares the value 1 with CreateParents, so a flag word holding 1 does not
        /// tell them apart.
        /// </summary>
        public static UInt32 DeleteChildren = 0x00000001;

        private AS_File* file;
        private AS_Volume* volumeTarget;

        ~RTFile()
        {
            Dispose(false);
        }

        public int Close()
        {
            // Passes the pointer even when it is null, and does not clear it afterwards.
            return Module1.AS_File_Close(this.file);
        }


        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        protected void CleanupReferences(Boolean IsFromManaged)
        {

            // Nulling both pointers after the delete means a repeated Dispose call deletes
            // nothing.
            if (file != (AS_File*)0)
                Module1.delete(file);
            file = (AS_File*)null;

            volumeTarget = (AS_Volume*)null;
        }
        internal AS_File* GetAS_File()
        {
            return this.file;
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
                CleanupReferences(true);
                GC.SuppressFinalize(this);
            }
            else
            {
                CleanupReferences(false);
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

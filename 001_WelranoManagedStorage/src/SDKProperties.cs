using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    unsafe public partial class SDKProperties : IDisposable
    {
        /// <summary>
        /// Log levels below are single bits: 16 = 0x10, 256 = 0x100, 512 = 0x200, 4096 = 0x1000,
        /// 65536 = 0x10000 and 1048576 = 0x100000. They can be ORed, and LogLevel_Maximum sets all
        /// 64 bits. The Driver values are ids, not bits.
        /// </summary>
        public enum SDKProperty_Type
        {
            LogPath = 1,
            ConfigPath = 2,
            LogFileSize = 3,
            LogLevel = 4,
            Driver = 5,
            Version = 6,
            LogWrap = 7
        };

        /// The minimum log level defined
        public static UInt64 LogLevel_Minimum = 2;

        /// StorageDevice operations pass/fail status messages and basic error info
        public static UInt64 LogLevel_StorageDevice = 16;

        /// Volume operations pass/fail status messages and basic error info
        public static UInt64 LogLevel_Volume = 256;

        /// StreamFS operations pass/fail status messages and basic error info
        public static UInt64 LogLevel_StreamFS = 512;

        /// File operations pass/fail status messages and basic error info
        public static UInt64 LogLevel_File = 4096;

        /// AS_Format_* operations success/fail status messages and basic error info
        public static UInt64 LogLevel_Format = 65536;

        /// OSFile_xxx operations failures messages and basic error info
        public static UInt64 LogLevel_OSFileIO = 1048576;

        /// Show all log messages, the maximum log level defined
        public static UInt64 LogLevel_Maximum = UInt64.MaxValue;

        /// Automatically chooses the best driver
        public static UInt32 Driver_Best = 1;

        /// Use any active driver
        public static UInt32 Driver_Any = 4;

        /// The pxHelp driver
        public static UInt32 Driver_Pxhelp = 2;

        /// The IMAPI driver
        public static UInt32 Driver_Imapi = 92;

        public SDKProperties()
        {
        }

        ~SDKProperties()
        {
            Dispose(false);
        }

        /// <summary>
        /// The value comes back boxed as object, so callers must cast it to the property's own
        /// type. Version yields null.
        /// </summary>
        public object GetSDKObjectProperty(SDKProperties.SDKProperty_Type prop)
        {
            // C# allows any integer cast to the enum. Values outside it reach default and return
            // null instead of throwing.
            switch (prop)
            {
                case SDKProperty_Type.LogPath:
                    return LogFolder;
                case SDKProperty_Type.ConfigPath:
                    return ConfigFolder;
                case SDKProperty_Type.LogFileSize:
                    return LogFileSize;
                case SDKProperty_Type.LogLevel:
                    return LogLevel;
                case SDKProperty_Type.Driver:
                    return Driver;
                case SDKProperty_Type.Version:
                    return null;
                case SDKProperty_Type.LogWrap:
                    return LogWrap;
                default:
                    return null;
            }
        }

        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        protected void CleanupReferences(Boolean IsFromManaged)
        {
        }

        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // No native resource is held. Both branches only suppress finalization.
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
            else
            {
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

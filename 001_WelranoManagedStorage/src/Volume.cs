/*
 * Base wrapper for a native volume. It keeps the volume pointer, a storage device pointer and a
 * cached 32-bit handle. It defines the file-system flags, format types, mode and state bits,
 * progress records and callback delegates that derived classes such as Format use. set_AS_Volume
 * stores a pointer and refreshes the handle from it together. Close calls the native close without
 * clearing anything, while disposal deletes the volume object and zeroes all three fields.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    unsafe public partial class Volume : IDisposable
    {
        public static UInt32 FSNone = 0x00000000;
        public static UInt32 FSDefault = 0x00000001;
        public static UInt32 FSISOLevel1 = 0x00000002;
        public static UInt32 FSISOLevel2 = 0x00000004;
        public static UInt32 FSISOLevel2Long = 0x00000008;
        public static UInt32 FSISOVersionless = 0x00000010;
        public static UInt32 FSJoliet = 0x00000020;
        public static UInt32 FSHFSPlus = 0x00000040;
        public static UInt32 FSUDF102 = 0x00000400;
        public static UInt32 FSUDF15 = 0x00000800;
        public static UInt32 FSUDF2 = 0x00001000;
        /// <summary>
        /// FSUDF201 takes 0x8000, above FSUDF25 and FSUDF26, so the bit values do not follow
        /// version order.
        /// </summary>
        public static UInt32 FSUDF201 = 0x00008000;
        public static UInt32 FSUDF25 = 0x00002000;
        public static UInt32 FSUDF26 = 0x00004000;
        public static UInt32 FSAudio = 0x00200000;
        public static UInt32 FSTDF = 0x02000000;
        public static UInt32 FSVRT = 0x04000000;
        public static UInt32 FSRSAT = 0x08000000;

        /// <summary>
        /// FSISO equals FSISOLevel1 (0x2), and FSBridge is 0x2 | 0x400 = 0x402, the FSISOLevel1 and
        /// FSUDF102 bits together.
        /// </summary>
        public static UInt32 FSISO = FSISOLevel1;
        public static UInt32 FSBridge = FSISO | FSUDF102;

        public enum BootType
        {
            /// <summary>
            /// Members take 0 through 7 in order, so None is the default.
            /// </summary>
            None, Floppy12, Floppy144, Floppy288, HD, NoEmulation, NoEmulationWithBootInfoTable, LoadLast
        };

        public enum ContentProtectionType
        {
            None, CSS, AACS, CPRM
        };

        public enum FormatType
        {
            Type_Unknown = 0,
            Type_Data = 1,
            Type_AudioCD = 2,
            Type_VCD = 3,
            Type_SVCD = 4,
            Type_DVD = 5,
            Type_DVDPlusVR = 6,
            Type_DVDDashVR = 7,
            Type_VRT = 8,
            Type_BDAV = 9,
            Type_BDMV = 10,
            Type_HDDVD = 11,
            Type_DDP20 = 12,
            Type_DDP21 = 13,
            Type_DDP30 = 14,
            Type_CMF20_HD = 15,
            Type_CMF10_BD = 16,
            Type_AVCHD = 17,
            Type_AVCREC = 18,
            /// <summary>
            /// Type_MP3 shares 1 with Type_Data, so the two compare equal and ToString may give
            /// either name.
            /// </summary>
            Type_MP3 = 1,

            // Names the callers use for the types above.
            AUDIO_CD = Type_AudioCD,
            /// <summary>
            /// Several aliases share a value: BLU_RAY and UHD_BD are both 10, and SVCD, SVDCD and
            /// CDXA are all 4, so a switch can list only one name per value.
            /// </summary>
            BLU_RAY = Type_BDMV,
            HD_DVD = Type_HDDVD,
            UHD_BD = Type_BDMV,
            VCD = Type_VCD,
            SVCD = Type_SVCD,
            SVDCD = Type_SVCD,
            CDXA = Type_SVCD,
            DVD_VIDEO = Type_DVD,
            DVD = Type_DVD,
            DVD_VR = Type_DVDDashVR,
            AVCHD = Type_AVCHD
        };

        // AS_Format.Mode
        public static UInt32 ReadOnly = 0x00000001;
        public static UInt32 Mastering = 0x00000002;
        public static UInt32 RTTD = 0x00000004;
        public static UInt32 RTTD_ReservedTrack = 0x00000008;

        // AS_Format.State
        public static UInt32 FileIsMounted = 0x00000001;
        public static UInt32 FileIsDirty = 0x00000002;
        public static UInt32 FileIsAppendable = 0x00000004;

        // AS_Format.FlushOptions
        public static UInt32 FlushVerify = 0x00000001;
        public static UInt32 FlushForceEndAVDP = 0x00000002;

        public enum FlushBorderOptions
        {
            /// <summary>
            /// Border is an alias for Close (2), not a fourth option.
            /// </summary>
            Open = 1,
            Close = 2,
            Final = 3,
            Border = Close
        };

        /// <summary>
        /// Inside Volume and its derived classes, the simple name DateTime means this nested class,
        /// so System.DateTime must be written in full there.
        /// </summary>
        public class DateTime
        {
            public UInt16 year;
            public byte month;
            public byte day;
            public byte hour;
            public byte minute;
            public byte second;
            public sbyte zone;
        };

        // AS_Format_Progress_Type
        public static UInt32 ProgressTypeGeneral = 0x00000000;
        public static UInt32 ProgressTypeFormat = 0x00000001;
        public static UInt32 ProgressTypeMount = 0x00000002;
        public static UInt32 ProgressTypePlan = 0x00000003;
        public static UInt32 ProgressTypeWrite = 0x00000004;
        public static UInt32 ProgressTypeClose = 0x00000005;
        public static UInt32 ProgressTypeVerify = 0x00000006;


        /// <summary>
        /// Six 4-byte fields with Pack = 1 give a 24-byte layout with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Progress
        {
            public Progress()
            {
            }

            public UInt32 ValidBytes;
            public UInt32 CurrentSector;
            public UInt32 TotalSectors;
            public UInt32 ProgressType;
            public Int32 ProgressStatus;
            public UInt32 DeviceHandle;
        };

        public class FileExtent
        {
            public UInt32 Offset;
            public UInt64 Length;
        };


        // AS_Format_Info_Type
        public enum Info
        {
            ProgressUpdate = 1,
            PromptForMediaInDevice = 2,
            PromptForNextMedia = 3
        };

        public delegate Int32 InfoCallback(IntPtr info, UInt32 infoDword, IntPtr infoPtr, IntPtr callerUse);
        public delegate Int32 StreamCallback(long pos, Byte[] buffer, Int32 bytesRequested, IntPtr bytesGiven, IntPtr callerUse);

        /// <summary>
        /// Deleted and nulled by CleanupReferences; set_AS_Volume keeps volumeHandle in step with
        /// it.
        /// </summary>
        private AS_Volume* volume;
        private AS_StorageDevice* volumeTarget;
        private UInt32 volumeHandle;

        // -----------------------------------
        // AS_Volume functions
        // -----------------------------------

        public UInt32 GetHandle { get { return volumeHandle; } }
        public UInt32 FastWrite { get { return 0; } }

        /// <summary>
        /// Protected, for derived classes; others create a Volume from a Device. Every native
        /// pointer starts null and the handle starts at 0.
        /// </summary>
        protected Volume()
        {
            volume = (AS_Volume*)0;
            volumeTarget = (AS_StorageDevice*)0;
            volumeHandle = (UInt32)0;
        }

        ~Volume()
        {
            Dispose(false);
        }

        public int Close()
        {
            // The native close gets the pointer as is, even null. volume and volumeHandle stay set
            // afterwards, so only CleanupReferences deletes the object.
            return Module1.AS_Volume_Close(this.volume);
        }


        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        protected void CleanupReferences(Boolean IsFromManaged)
        {

            // Nulling after the delete keeps a repeated call harmless. For a Format, the finalizer
            // chain reaches this method twice, through ~Format and ~Volume.
            if (volume != (AS_Volume*)null)
                Module1.delete(volume);
            volume = (AS_Volume*)null;

            volumeTarget = (AS_StorageDevice*)0;
            volumeHandle = (UInt32)0;
        }
        internal AS_Volume* get_AS_Volume()
        {
            return this.volume;
        }
        internal void set_AS_Volume(AS_Volume* vol)
        {
            this.volume = vol;
            // The handle is read from the native volume's unused field and cast to 32 bits, and a
            // null pointer gives handle 0. The old pointer is overwritten, not deleted.
            volumeHandle = (vol == (AS_Volume*)null) ? 0 : (UInt32)vol->unused;

        }

        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches run the same cleanup, so native memory is freed even on the finalizer
            // path. Format overrides this method and calls it from a finally block.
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

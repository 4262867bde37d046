/*
 * Wraps the native format pointer taken from a Format object and exposes the audio playlist calls
 * on it. It also defines the tag flags, marshaling layouts and enums that describe tracks and
 * encoders. The pointer is read once in the constructor, and each playlist call checks it for null
 * before forwarding it to Module1. Disposal only clears the pointer and never deletes it; Format's
 * own cleanup is what deletes the native format object.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// Provides audio playlist functions on top of a Format object.
    /// <para>Create a Format object first, then create an Audio object with the Format object as argument.</para>
    /// </summary>
    unsafe public class Audio : IDisposable
    {
        
        
        
        // AS_Audio_Track_Tag_Set

        public static UInt64 Track_Tag_None = 0;
        /// <summary>
        /// The tag values are single bits, so they combine with OR: Track_Tag_Title |
        /// Track_Tag_Artist is 2 | 4 = 6, and Track_Tag_None (0) selects nothing.
        /// </summary>
        public static UInt64 Track_Tag_Track = 1;
        public static UInt64 Track_Tag_Title = 2;
        public static UInt64 Track_Tag_Artist = 4;
        public static UInt64 Track_Tag_Album = 8;
        public static UInt64 Track_Tag_Year = 16;
        public static UInt64 Track_Tag_Genre = 32;
        public static UInt64 Track_Tag_Comment = 64;

        /// <summary>
        /// Pack = 1 removes padding between the two 32-bit header fields and the string fields.
        /// CharSet.Unicode makes the interop marshaler pass the String fields as wide-character
        /// text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class TrackTags
        {
            public UInt32 structSizeBytes;
            public UInt32 reserved;

            public String Track;
            public String Title;
            public String Artist;
            public String Album;
            public String Year;
            public String Genre;
            public String Comment;
            public String Type;
        }

        /// <summary>
        /// The EncoderSettings field is a struct, so its fields sit inline in this layout right
        /// after type, not behind a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class TrackEncoderSettings
        {
            public UInt32 structSizeBytes;
            public Audio.FileType type;
            public Audio.EncoderSettings settings;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EncoderSettings
        {
            public UInt32 structSizeBytes;
            /// <summary>
            /// The nested enum declarations add no fields; the layout holds only the data fields,
            /// starting with structSizeBytes.
            /// </summary>
            public enum BitRateType { CBR, VBR, ABR };
            public enum ChannelType { NormalStereo, JointStereo };
            public enum Quality
            {
                /// <summary>
                /// Quality_Fixed is the only negative value; the others are 0 and 100 up to 1000 in
                /// steps of 100, and Utils copies them to native code as plain ints.
                /// </summary>
                Quality_Fixed = -100,
                Quality_Default = 0,
                Quality_Lowest = 100,
                Quality_200 = 200,
                Quality_300 = 300,
                Quality_400 = 400,
                Quality_500 = 500,
                Quality_600 = 600,
                Quality_700 = 700,
                Quality_800 = 800,
                Quality_900 = 900,
                Quality_Highest = 1000
            };
            public BitRateType bitRateType;
            public ChannelType channelType;
            public Quality quality;
            public UInt32 bytesPerSecond;
            public UInt32 reserved1;
            public UInt32 reserved2;
            public UInt32 channels;
            public UInt32 samplesPerSecond;
            public UInt32 bitsPerSample;
        };

        // AS_Audio_DRM_Status
        public enum DRMStatus
        {
            DRM_OK = 0,
            DRM_NoLicense = 1,
            DRM_BurnCount = 2,
            DRM_PlayCount = 3,
            DRM_Playlist = 4,
            DRM_Generic = 5
        };

        // AS_Audio_File_Type
        public enum FileType
        {
            AutoDetect = 0,
            PCM = 1,
            WAV = 2,
            MP3 = 3,
            WMA = 4,
            M4A = 5,
            OGG = 6,
            AAC = 7,
            AIFF = 8,
            FLAC = 9
        };

        // AS_Audio_Effect
        public enum EffectType
        {
            FadeIn = 0,
            FadeOut = 1,
            Normalize = 2
        };

        // AS_Audio_Track_Property
        public enum TrackProperty
        {
            Track_PregapSize = 0,
            Track_Indices = 1,
            Track_ISRC = 2,
            Track_Title = 3,
            Track_Performer = 4,
            Track_Songwriter = 5,
            Track_Composer = 6,
            Track_Arranger = 7,
            Track_Message = 8,
            Track_Genre = 9,
            Track_GenreCode = 10,
            Track_AudioStart = 11
        };

        public delegate Int32 CreateWMAReaderCallback(IntPtr iUnknown, UInt32 wmtRights, out IntPtr iwmReader);

        /// <summary>
        /// Borrowed from the Format passed to the constructor; it is null when that Format was
        /// null, and again after disposal.
        /// </summary>
        private AS_Format* ourFormat;

        // -----------------------------------
        // Our constructors
        // -----------------------------------

        public Audio(Format format)
        {
            // A null Format is accepted; the playlist methods then return -97011 instead of
            // calling native code.
            if (format != null)
                this.ourFormat = format.get_AS_Format();
            else
                this.ourFormat = (AS_Format*)0;
        }

        ~Audio()
        {
            Dispose(false);
        }

        // -----------------------------------
        // AS_Format_Audio functions
        // -----------------------------------

        public int CreateAudioPlaylist()
        {
            AS_Format* format = this.ourFormat;
            // The null check is the only guard; a non-null pointer goes straight to the native
            // call, and its return code is passed back unchanged.
            if (format == (AS_Format*)null)
                return -97011;
            return Module1.AS_Format_CreateAudioPlaylist(format);
        }
        public int CloseAudioPlaylist()
        {
            AS_Format* format = this.ourFormat;
            if (format == (AS_Format*)null)
                return -97011;
            return Module1.AS_Format_CloseAudioPlaylist(format);
        }

        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        protected void CleanupReferences(Boolean IsFromManaged)
        {
            ourFormat = (AS_Format*)null;
        }

        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches only clear the borrowed pointer and delete nothing, so disposing an
            // Audio leaves the Format's native object in place.
            if (disposing)
            {
                ourFormat = (AS_Format*)null;
                GC.SuppressFinalize(this);
            }
            else
            {
                ourFormat = (AS_Format*)null;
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

/*
 * Holds static logging state, plus helpers that copy encoder settings between native and managed
 * layouts and set native tag strings. Defining TRACE keeps this file's Trace calls compiled in.
 * Writer, Switch and the path fields are static and shared by every Utils instance. The first
 * folder constructor opens the log file, and disposing any instance closes that shared writer and
 * drops the switch.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
namespace Welrano.ManagedStorage
{
    unsafe sealed internal partial class Utils : IDisposable
    {
        static string LogFullPath;
        static string FolderString;
        internal static String LogFileName = "StorageManagedAPI.log";
        static StreamWriter Writer = null;
        static TraceSwitch Switch = null;

        internal Utils(String folderPath, [MarshalAs(UnmanagedType.U1)] bool appendFlag, Encoding encoding, Int32 bufSize)
        {
            FolderString = folderPath;
            // This is plain concatenation, so folderPath needs its trailing separator: "logs/"
            // gives "logs/StorageManagedAPI.log", but "logs" gives "logsStorageManagedAPI.log".
            LogFullPath = FolderString + LogFileName;
            // Only the first folder constructor opens a writer; later ones still change
            // FolderString and LogFullPath but keep writing to the first file.
            if (Writer == null)
                Writer = new StreamWriter(LogFullPath, appendFlag, encoding, bufSize);
        }
        internal Utils(String moduleName, String moduleDesc)
        {
            Switch = new TraceSwitch(moduleName, moduleDesc);
        }
        static internal void SetLogFolder(String folder)
        {
            // Changes only FolderString; LogFullPath and any open Writer keep their earlier
            // values.
            FolderString = folder;
        }
        static internal void Log(String str, Object obj)
        {
            // With a switch, obj is written under category str only when the switch level is
            // Verbose. Without one, obj must be non-null because ToString is called on it.
            if (Switch != null)
                Trace.WriteLineIf(Switch.TraceVerbose, obj, str);
            else
                Trace.WriteLine(str + obj.ToString());
            Trace.Flush();
        }
        static internal void Log(String str)
        {
            Trace.WriteLine(str);
            if (Writer != null)
            {
                Writer.WriteLine(str);
                Writer.Flush();
            }
        }
        /// <summary>
        /// Copies field by field with plain casts. structSizeBytes is not copied in either
        /// direction, and an enum value outside the named members is kept as its number.
        /// </summary>
        static internal void EncoderSettingsToManaged(AS_Audio.EncoderSettings* cfg, ref Audio.EncoderSettings mgdCfg)
        {
            mgdCfg.bitRateType = (Audio.EncoderSettings.BitRateType)cfg->bitRateType;
            mgdCfg.channelType = (Audio.EncoderSettings.ChannelType)cfg->channelType;
            mgdCfg.quality = (Audio.EncoderSettings.Quality)cfg->quality;
            mgdCfg.bytesPerSecond = (uint)cfg->bytesPerSecond;
            mgdCfg.reserved1 = (uint)cfg->reserved1;
            mgdCfg.reserved2 = (uint)cfg->reserved2;
            mgdCfg.channels = (uint)cfg->channels;
            mgdCfg.samplesPerSecond = (uint)cfg->samplesPerSecond;
            mgdCfg.bitsPerSample = (uint)cfg->bitsPerSample;

        }

        static internal void EncoderSettingsToNative(ref Audio.EncoderSettings mgdCfg, AS_Audio.EncoderSettings* cfg)
        {

            cfg->bitRateType = (int)mgdCfg.bitRateType;
            cfg->channelType = (int)mgdCfg.channelType;
            cfg->quality = (int)mgdCfg.quality;
            // In an unchecked context the uint-to-int casts keep the bits, so 3000000000 is stored
            // as -1294967296.
            cfg->bytesPerSecond = (int)mgdCfg.bytesPerSecond;
            cfg->reserved1 = (int)mgdCfg.reserved1;
            cfg->reserved2 = (int)mgdCfg.reserved2;
            cfg->channels = (int)mgdCfg.channels;
            cfg->samplesPerSecond = (int)mgdCfg.samplesPerSecond;
            cfg->bitsPerSample = (int)mgdCfg.bitsPerSample;
        }

        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------
        protected void CleanupReferences(Boolean IsFromManaged)
        {
            // Only the managed path touches the static writer and switch. For a switch that is not
            // IDisposable, the as-cast gives null and the field is only cleared.
            if (IsFromManaged)
            {
                if (Switch != null)
                {
                    IDisposable ID = Switch as IDisposable;
                    if (ID != null)
                        ID.Dispose();
                    Switch = null;
                }
                if (Writer != null)
                {
                    IDisposable ID = Writer;
                    if (ID != null)
                        ID.Dispose();
                    Writer = null;
                }
            }
        }

        private static void SetTagString(AS_String** tagStr, NativeWideString* asStr, String mgdStr)
        {
            // A null tagStr means nothing is written; a null mgdStr writes a null pointer rather
            // than an empty string.
            if (tagStr != null)
            {
                if (mgdStr == null)
                    (*tagStr) = null;
                else
                    (*tagStr) = GetWideString(mgdStr, asStr);
            }
        }
        ~Utils()
        {
            Dispose(false);
        }

        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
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

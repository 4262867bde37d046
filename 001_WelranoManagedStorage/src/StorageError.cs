/*
 * Holds one integer failure code from the storage layer, keeps a small ring buffer of recorded
 * codes, and publishes the named codes as static fields. A caller builds an instance with a code,
 * reads it back through GetLastError, and disposes it. Disposal follows the usual pair: the public
 * method forwards to an overridable hook, then suppresses finalization. The two constructors
 * differ only in whether the buffer capacity is passed in or fixed at ten.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Welrano.ManagedStorage
{
    public class StorageError : IDisposable
    {
        /// <summary>
        /// Next write slot in errorHistory. It starts at 0 as a field default and wraps to 0 once
        /// it reaches the capacity.
        /// </summary>
        private int historyIndex;
        /// <summary>
        /// Code returned by GetLastError. It is set once, by whichever constructor runs.
        /// </summary>
        private int lastError;
        private uint historySize;
        /// <summary>
        /// Codes are stored boxed as ValueType, so reading one back needs an unboxing cast to int.
        /// </summary>
        private ValueType[] errorHistory;
        /// <summary>
        /// Every named code except None is at or below this value. Related codes share a band, for
        /// example device failures at -97060 to -97066 and file failures at -97080 to -97084.
        /// </summary>
        public static int Base = -97000;
        public static int None = 0;
        public static int BufferOverflow = -97010;
        public static int Fatal = -97011;
        public static int NotFound = -97012;
        public static int NotImplemented = -97013;
        public static int NotInitialized = -97014;
        public static int NotSupported = -97015;
        public static int UnsupportedVersion = -97016;
        public static int InvalidAccess = -97017;
        public static int ReentrantCall = -97018;
        public static int DllFailedToLoad = -97019;
        public static int COM_Error = -97020;
        public static int InvalidFile = -97030;
        public static int InvalidFolder = -97031;
        public static int InvalidIndex = -97032;
        public static int InvalidLanguageCode = -97033;
        public static int InvalidMediaType = -97034;
        public static int InvalidMetadata = -97035;
        public static int InvalidMetadataName = -97036;
        public static int InvalidOperation = -97037;
        public static int InvalidParameter = -97038;
        public static int InvalidProjectType = -97039;
        public static int InvalidStringType = -97040;
        public static int InvalidTime = -97041;
        public static int InvalidTimeUnit = -97042;
        public static int InvalidTrackType = -97043;
        public static int InvalidHandle = -97044;
        public static int InvalidSequence = -97045;
        public static int InvalidLayerBreak = -97046;
        public static int DeviceError = -97060;
        public static int DeviceNotReady = -97061;
        public static int DeviceSelected = -97062;
        public static int MediaFull = -97063;
        public static int NotEnoughStorage = -97064;
        public static int DeviceInUse = -97065;
        public static int DeviceInQuickUse = -97066;
        public static int TrackCountOverflow = -97070;
        public static int DeviceSenseError = -97071;
        public static int FullEraseNeeded = -97072;
        public static int DeviceAuthenticationError = -97073;
        public static int MediaError = -97074;
        public static int FileExists = -97080;
        public static int FileNotFound = -97081;
        public static int FolderExists = -97082;
        public static int FolderNotFound = -97083;
        public static int FileOpenFailed = -97084;
        public static int MetadataNotFound = -97100;
        public static int MetadataTypeMismatch = -97101;
        public static int UserCancelled = -97120;
        public static int StreamCallbackError = -97121;
        public static int UserRetryRequested = -97122;
        public static int DataMiscompare = -97140;
        public static int WriteError = -97141;
        public static int ReadError = -97142;
        public static int AudioDecoderError = -97160;
        public static int AudioEncoderError = -97161;
        public static int DRM_InvalidAccess = -97162;
        public static int DRM_NoBurnCount = -97163;
        public static int DRM_NoLicense = -97164;
        public static int DRM_NoWMAReader = -97165;
        public static int ServerInternal = -97200;
        public static int InvalidBurnRetryCount = -97201;
        public static int InvalidDiscKey = -97202;
        public static int InvalidOrderID = -97203;
        public static int InvalidProvider = -97204;
        public static int InvalidSignature = -97205;
        public static int CreatingTitleKey = -97206;
        public static int InvalidRequestXML = -97207;
        public static int OutputFormatNotInSync = -97208;
        public static int OutputNotSupported = -97209;
        public static int InvalidSchemaVersion = -97210;
        public static int InvalidCommand = -97211;
        public static int BlacklistedClientVersion = -97212;
        public static int BlacklistedMachineID = -97213;
        public static int NoBurnAuthorization = -97214;
        public static int BurnAuthorizationAlreadyReceived = -97215;
        public static int BurnAuthorizationAlreadyDone = -97216;
        public static int OrderIDRevoked = -97217;
        public static int JNIInternal = -97218;
        public static int NRKeyNotFound = -97219;
        public static int InvalidMachineID = -97220;
        public static int ProviderKeyNotFound = -97221;
        public static int InvalidServerResponse = -97222;
        public static int ConnectionError = -97223;
        /// <summary>
        /// Records err as both the last error and the first history entry. historyIndex is still 0
        /// at this point, so the wrap check only fires when historySize is 0. In that case the
        /// store into the zero-length array throws IndexOutOfRangeException. With historySize 5,
        /// slot 0 holds err and historyIndex ends at 1.
        /// </summary>
        public StorageError(int err, uint historySize)
        {
            ValueType[] errorHistory = new ValueType[historySize];
            this.errorHistory = errorHistory;
            this.lastError = err;
            if (this.historyIndex >= historySize)
            {
                this.historyIndex = 0;
            }
            int historyIndex = this.historyIndex;
            errorHistory[historyIndex] = err;
            this.historyIndex = historyIndex + 1;
        }
        /// <summary>
        /// Same steps as the two-argument form but with a fixed capacity of ten, which is also
        /// written to historySize. After construction slot 0 holds err and historyIndex is 1.
        /// </summary>
        public StorageError(int err)
        {
            this.historySize = 10;
            ValueType[] errorHistory = new ValueType[10];
            this.errorHistory = errorHistory;
            this.lastError = err;
            if (this.historyIndex >= 10L)
            {
                this.historyIndex = 0;
            }
            int historyIndex = this.historyIndex;
            errorHistory[historyIndex] = err;
            this.historyIndex = historyIndex + 1;
        }
        /// <summary>
        /// Returns the code passed to the constructor, since nothing in this class changes
        /// lastError afterwards.
        /// </summary>
        public int GetLastError()
        {
            return this.lastError;
        }
        /// <summary>
        /// Override point where subclasses release resources; the base version does nothing. The U1
        /// attribute marshals the bool as a single byte.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        /// <summary>
        /// Calls the hook with disposing set to true, then suppresses finalization so the runtime
        /// skips any finalizer for this object after explicit disposal.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

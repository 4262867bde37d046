/*
 * Extends Volume with a native format pointer and many write-only properties. These properties
 * forward disc-format metadata, as strings or booleans, to SetStringProp and SetBooleanProp by
 * property ID. Audio gets the pointer through get_AS_Format, while Format keeps the job of
 * deleting it. Close shuts the native format and clears the inherited volume pointer. Disposal
 * deletes the format object, then lets Volume clean up its own state in a finally block.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    unsafe public partial class Format : Volume
    {
        /// <summary>
        /// These layout classes use Pack = 1, so fields follow each other with no padding;
        /// byteOffset sits directly after the string field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class LogicalLayerBreak
        {
            public String fileName;
            public UInt64 byteOffset;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class TitleKeySetInfo
        {
            public Int32 titleIndex;
            public ValueType[] keyInfo;
            public ValueType[] uKeyInfo;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class TrailerReplacementInfo
        {
            public Int32 replaceIndex;
            public String replacementFolder;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class CSSKeyInfo
        {
            public byte ACC;
            public ValueType[] discKeyBlock;
            public ValueType[] titleKeyBlock;
        }

        private AS_StorageDevice* formatDevice;
        private AS_Format* format;

        // -----------------------------------
        // AS_Format functions
        // -----------------------------------

        public LogicalLayerBreak LayerBreak { get { return null; } }
        public CSSKeyInfo CSS_KeyInfo { set { } }
        public TitleKeySetInfo CSS_TitleKeyInfo { set { } }

        /// <summary>
        /// Each setter forwards one value under a fixed property ID; these properties have no
        /// getter, so a value can be set but not read back through them.
        /// </summary>
        public String AACS_VolumeID { set { SetStringProp(AS_Format.Property.AS_Prop_AACS_VolumeID, value); } }
        public String AACS_TitleKey { set { SetStringProp(AS_Format.Property.AS_Prop_AACS_TitleKey, value); } }
        public String AACS_StartPMSN { set { SetStringProp(AS_Format.Property.AS_Prop_AACS_StartPMSN, value); } }
        public String AACS_EndPMSN { set { SetStringProp(AS_Format.Property.AS_Prop_AACS_EndPMSN, value); } }

        public String DDP_MasterID { get { return null; } set { SetStringProp(AS_Format.Property.AS_Prop_DDP_MasterID, value); } }
        public String DDP_InputImage { set { SetStringProp(AS_Format.Property.AS_Prop_DDP_InputImage, value); } }

        public String DDP3_Title { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_Title, value); } }
        public String DDP3_Author { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_Author, value); } }
        public String DDP3_CopyrightNotice { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_CopyrightNotice, value); } }
        public String DDP3_Abstract { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_Abstract, value); } }
        public String DDP3_DiscID { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_DiscID, value); } }
        public String DDP3_CopyProtectionInfo { set { SetStringProp(AS_Format.Property.AS_Prop_DDP3_CopyProtectionInfo, value); } }

        public String BDCMF_AuthorsNote { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_AuthorsNote, value); } }
        public Boolean BDCMF_BDI_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_BDI_Usage, value); } }
        public Boolean BDCMF_BCA_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_BCA_Usage, value); } }
        public String BDCMF_DiscInfoNote { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_DiscInfoNote, value); } }
        public String BDCMF_TitleName { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_TitleName, value); } }
        public String BDCMF_CopyrightNotice { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_CopyrightNotice, value); } }
        public Boolean BDCMF_BD_J_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_BD_J_Usage, value); } }
        public Boolean BDCMF_BD_Live_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_BD_Live_Usage, value); } }
        public String BDCMF_ContentOwnerNote { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_ContentOwnerNote, value); } }
        public String BDCMF_TitleInfoNote { set { SetStringProp(AS_Format.Property.AS_Prop_BDCMF_TitleInfoNote, value); } }
        public Boolean BDCMF_AACS_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_AACS_Usage, value); } }
        public Boolean BDCMF_BDPlus_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_BDPlus_Usage, value); } }
        public Boolean BDCMF_SequenceKey_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_SequenceKey_Usage, value); } }
        public Boolean BDCMF_SRM_DTCP_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_SRM_DTCP_Usage, value); } }
        public Boolean BDCMF_SRM_HDCP_Usage { set { SetBooleanProp(AS_Format.Property.AS_Prop_BDCMF_SRM_HDCP_Usage, value); } }
        public TrailerReplacementInfo MD_TrailerReplaceInfo { get { return null; } }

        ~Format()
        {
            Dispose(false);
        }

        /// <summary>
        /// AS_Format_Close receives the pointer even when it is null. The native result is returned
        /// only after the inherited volume pointer and handle have been cleared.
        /// </summary>
        public int Close()
        {
            int ret = Module1.AS_Format_Close(this.format);
            // set_AS_Volume(null) overwrites the inherited pointer without deleting it, so a later
            // Volume cleanup finds null and deletes nothing. The format pointer stays set until
            // CleanupReferences.
            set_AS_Volume(null);
            return ret;
        }

        // -----------------------------------
        // Our IDisposable implementation
        // -----------------------------------

        public static UInt32 IsDirty = 0x00000001;
        /// <summary>
        /// IsDirty is 1 and IsAppendable is 2 here, while Volume's FileIsDirty and FileIsAppendable
        /// use 2 and 4, so values from the two sets are not interchangeable.
        /// </summary>
        public static UInt32 IsAppendable = 0x00000002;

        /// <summary>
        /// This hides Volume.CleanupReferences instead of overriding it. Volume's Dispose therefore
        /// keeps calling its own version, and Format's Dispose must call this one itself before
        /// base.Dispose.
        /// </summary>
        protected new void CleanupReferences(Boolean IsFromManaged)
        {

            // Nulling format right after the delete makes a repeat call harmless. The C# finalizer
            // chain runs ~Format and then ~Volume, and both reach this method through the
            // Dispose(false) override.
            if (format != (AS_Format*)null)
                Module1.delete(format);
            format = (AS_Format*)null;
            formatDevice = (AS_StorageDevice*)null;
        }
        /// <summary>
        /// Returns the raw pointer. Format still deletes it in CleanupReferences, and clearing the
        /// field there does not change copies already handed out.
        /// </summary>
        internal AS_Format* get_AS_Format()
        {
            return format;
        }
        // ------------------------------------------------
        // Implement IDisposable.
        //
        // Deriving classes must implement Dispose(bool)
        // ---------------------------------------------

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The try/finally makes base.Dispose run, and with it Volume's cleanup, even
                    // if deleting the format object throws.
                    CleanupReferences(true);
                    GC.SuppressFinalize(this);
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    CleanupReferences(false);
                    GC.SuppressFinalize(this);
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }



    }
}

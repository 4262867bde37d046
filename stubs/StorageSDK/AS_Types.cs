// Stand-in for the native storage SDK's handle types (AS_StorageDevice, AS_Volume, AS_File, AS_Format,
// AS_String, AS_Audio) that Welrano.ManagedStorage holds pointers to. Here a device and a volume carry
// the number of a virtual drive (see VirtualDrives.cs) and a file the id of an open stream.

public struct AS_StorageDevice
{
    public uint number;
}

public struct AS_Volume
{
    public uint unused;
}

public struct AS_File
{
    public uint handle;
}

public struct AS_Format
{
    public enum Property
    {
        AS_Prop_AACS_VolumeID, AS_Prop_AACS_TitleKey, AS_Prop_AACS_StartPMSN, AS_Prop_AACS_EndPMSN,
        AS_Prop_DDP_MasterID, AS_Prop_DDP_InputImage,
        AS_Prop_DDP3_Title, AS_Prop_DDP3_Author, AS_Prop_DDP3_CopyrightNotice, AS_Prop_DDP3_Abstract, AS_Prop_DDP3_DiscID, AS_Prop_DDP3_CopyProtectionInfo,
        AS_Prop_BDCMF_AuthorsNote, AS_Prop_BDCMF_BDI_Usage, AS_Prop_BDCMF_BCA_Usage, AS_Prop_BDCMF_DiscInfoNote, AS_Prop_BDCMF_TitleName,
        AS_Prop_BDCMF_CopyrightNotice, AS_Prop_BDCMF_BD_J_Usage, AS_Prop_BDCMF_BD_Live_Usage, AS_Prop_BDCMF_ContentOwnerNote,
        AS_Prop_BDCMF_TitleInfoNote, AS_Prop_BDCMF_AACS_Usage, AS_Prop_BDCMF_BDPlus_Usage, AS_Prop_BDCMF_SequenceKey_Usage,
        AS_Prop_BDCMF_SRM_DTCP_Usage, AS_Prop_BDCMF_SRM_HDCP_Usage
    }
}

public struct AS_String
{
}

public struct NativeWideString
{
}

public struct AS_Audio
{
    public struct EncoderSettings
    {
        public int bitRateType, channelType, quality, bytesPerSecond, reserved1, reserved2, channels, samplesPerSecond, bitsPerSample;
    }
}

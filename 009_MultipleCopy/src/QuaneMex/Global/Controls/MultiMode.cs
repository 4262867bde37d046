namespace QuaneMex.Global.Controls
{
    /// <summary>
    /// The jobs a source drive offers, as its drive window reports them in the source digit of
    /// MULTIPLE_SOURCE_OR_TARGET_SIGN (drive * 100 + target * 10 + source). 0 offers nothing and 1
    /// is busy (see DeviceListMgr), so the jobs start at 2.
    /// </summary>
    public static class MultiMode
    {
        public const int MULTIPLE_BURN = 2;
        public const int MULTIPLE_COPY = 3;
        public const int MULTIPLE_COPY5_1 = 4;
        public const int MULTIPLE_COPY_LocalDisc = 5;
        public const int MULTIPLE_COPY_LocalDisc_AVFileData = 6;
    }
}

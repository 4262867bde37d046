namespace CloudStorageService.ZipShare
{
    /// <summary>
    /// CloudService DLL 的入口类
    /// </summary>
    public static class ServiceFactory
    {
        /// <summary>
        /// 创建一个ZipShare云服务的实例.
        /// </summary>
        /// <returns>一个可操作ZipShare的云服务实例.</returns>
        public static ICloudService Create(IAuthHandler handler)
        {
            // The handler is passed through unchanged; this factory keeps no reference to it and
            // performs no sign-in itself.
            return new ZipShareService(handler);
        }
    }
}

namespace CloudStorageService.ObvoRia
{
    /// <summary>
    /// Create ObvoRiaService.
    /// </summary>
    public static class ServiceFactory
    {
        /// <summary>
        /// One config instance is shared by every service this factory creates.
        /// </summary>
        private static readonly ObvoRiaConfig obvoRiaConfig = ObvoRiaService.CreateConfig("YOUR_API_KEY");

        /// <summary>
        /// Create a instance of ObvoRiaService.
        /// </summary>
        /// <param name="handler">credential handler.</param>
        /// <returns></returns>
        public static ICloudService Create(IAuthHandler handler)
        {
            return new ObvoRiaService(handler, obvoRiaConfig);
        }
    }
}

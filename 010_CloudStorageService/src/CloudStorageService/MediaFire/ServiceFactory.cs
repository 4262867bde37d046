/*
 * Builds MediaFire cloud services; one static config is created once and shared by every service
 * Create returns, each with its own handler.
 */
using System.Web;

namespace CloudStorageService.MediaFire
{
    public static class ServiceFactory
    {
        private static readonly MediaFireConfig MediaFireConfig = MediaFireService.CreateConfig("YOUR_APPLICATION_ID", "YOUR_API_KEY");
        public static ICloudService Create(IAuthHandler handler)
        {
            return new MediaFireService(handler, MediaFireConfig);
        }
    }
}

/*
 * Creates the S3 service around the host's authentication handler.
 */
namespace CloudStorageService.AmazonS3
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new AmazonS3Service(handler);
        }
    }
}

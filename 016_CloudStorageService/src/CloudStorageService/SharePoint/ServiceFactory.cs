/*
 * Builds the SharePoint cloud service, passing the given authentication handler straight to its
 * constructor.
 */
namespace CloudStorageService.SharePoint
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new SharePointService(handler);
        }
    }
}

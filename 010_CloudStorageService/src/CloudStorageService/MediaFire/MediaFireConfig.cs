/*
 * Holds the application id and API key as read-only values, set once by the constructor.
 */
namespace CloudStorageService.MediaFire
{
    internal class MediaFireConfig
    {
        public readonly string applicationId;
        public readonly string APIKey;

        public MediaFireConfig(string applicationId, string APIKey)
        {
            this.applicationId = applicationId;
            this.APIKey = APIKey;
        }
    }
}

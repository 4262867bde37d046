/*
 * Carries one immutable API key string, fixed when the config is constructed.
 */
namespace CloudStorageService.ObvoRia
{
    internal class ObvoRiaConfig
    {
        //api key
        public readonly string ysiApiKey;

        public ObvoRiaConfig(string apiKey)
        {
            ysiApiKey = apiKey;
        }
    }
}

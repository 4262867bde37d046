using System.Configuration;

namespace CloudStorageService
{
    /// <summary>
    /// The services' server addresses as settings: the appSettings key (named "Service.host", e.g.
    /// "Dropbox.api.dropbox.com") of the running program's .config replaces the whole base URL,
    /// scheme included; without it the address the service names is used.
    /// </summary>
    public static class ServiceSettings
    {
        public static string Address(string key, string defaultAddress)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultAddress;
        }
    }
}

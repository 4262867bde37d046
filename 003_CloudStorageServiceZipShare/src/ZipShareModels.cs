/*
 * Maps JSON replies onto data-contract types: each DataMember Name binds a field to a reply key,
 * so a field can be renamed freely but changing a Name breaks the mapping. UserInfo nests a
 * CloudStorage, which holds the Service array, so an account's storages are reached through
 * userInfo.cloudStorage.services. UpgradeOffer declares no members, so a reply read into it keeps
 * no values.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.ZipShare
{
    /// <summary>
    /// The JSON replies ZipShareAPI reads; each member carries the name the server sends.
    /// </summary>
    [DataContract]
    internal class AuthorizationInfo
    {
        [DataMember(Name = "accessToken")]
        public string accessToken;
        /// <summary>
        /// Kept as text; no type here converts it to a time.
        /// </summary>
        [DataMember(Name = "expiresTimestamp")]
        public string expiresTimestamp;
    }

    [DataContract]
    internal class ServerInfo
    {
        [DataMember(Name = "serverTime")]
        public string serverTime;
    }

    [DataContract]
    internal class UserInfo
    {
        [DataMember(Name = "email")]
        public string email;
        [DataMember(Name = "accountType")]
        public string accountType;
        /// <summary>
        /// Byte counts are long so sizes past the int limit of 2,147,483,647 (about 2 GiB) still
        /// deserialize.
        /// </summary>
        [DataMember(Name = "totalSpace")]
        public long totalSpace;
        [DataMember(Name = "usedSpace")]
        public long usedSpace;
        [DataMember(Name = "maxUpload")]
        public long maxUpload;
        [DataMember(Name = "cloudStorage")]
        public CloudStorage cloudStorage;
    }

    [DataContract]
    internal class CloudStorage
    {
        /// <summary>
        /// A reply without this key leaves the array null, as the serializer does for any absent
        /// member, so readers must check it before use.
        /// </summary>
        [DataMember(Name = "services")]
        public Service[] services;
    }

    /// <summary>
    /// One storage the account can share into; GetQuota takes the one with the most free space.
    /// </summary>
    [DataContract]
    internal class Service
    {
        [DataMember(Name = "sharingEnabled")]
        public bool sharingEnabled;
        [DataMember(Name = "totalSpace")]
        public long totalSpace;
        /// <summary>
        /// A service's free space is totalSpace minus usedSpace; for example, 500 and 120 give 380.
        /// </summary>
        [DataMember(Name = "usedSpace")]
        public long usedSpace;
    }

    [DataContract]
    internal class UpgradeOffer
    {
    }

    [DataContract]
    internal class FileInfo
    {
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "url")]
        public string url;
        [DataMember(Name = "createTime")]
        public string createTime;
        [DataMember(Name = "modifiedTime")]
        public string modifiedTime;
        [DataMember(Name = "fileSize")]
        public long fileSize;
    }

    [DataContract]
    internal class FileList
    {
        [DataMember(Name = "items")]
        public FileInfo[] items;
    }

    /// <summary>
    /// An error reply; status is the HTTP status as text (e.g. "403").
    /// </summary>
    [DataContract]
    internal class Error
    {
        [DataMember(Name = "code")]
        public string code;
        [DataMember(Name = "message")]
        public string message;
        [DataMember(Name = "status")]
        public string status;
    }
}

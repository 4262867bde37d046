/*
 * Data contracts that map Box response payloads onto plain fields: a user, an item, a file, a
 * listing of files, a shared link and an error. Each DataMember Name is the key on the wire, and
 * the C# field name can differ from it. For example, login fills email and etag fills sha1. File
 * extends Item with file details. Item itself is reused for nested references such as creator,
 * owner and parent. FileCollection carries the entries of a listing as File objects.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.Box
{
    [DataContract]
    internal class UserStatus
    {
        [DataMember(Name = "type")]
        public String type;

        /// <summary>
        /// 用户唯一ID
        /// </summary>
        [DataMember(Name = "id")]
        public String id;

        [DataMember(Name = "name")]
        public String name;

        [DataMember(Name = "login")]
        public String email;

        /// <summary>
        /// Timestamps stay raw strings. No date parsing happens during deserialization, so callers
        /// must parse them if needed.
        /// </summary>
        [DataMember(Name = "created_at")]
        public String createdAt;

        [DataMember(Name = "modified_at")]
        public String modifiedAt;

        /// <summary>
        /// The quota and upload-limit figures are long, so values beyond the int range can
        /// deserialize.
        /// </summary>
        [DataMember(Name = "space_amount")]
        public long spaceAmount;

        [DataMember(Name = "space_used")]
        public long spaceUsed;

        [DataMember(Name = "max_upload_size")]
        public long maxUploadSize;

        [DataMember(Name = "timezone")]
        public String timezone;

        [DataMember(Name = "role")]
        public String role;

    }

    [DataContract]
    internal class Item
    {
        [DataMember(Name = "type")]
        public String type;
        [DataMember(Name = "id")]
        public String id;
        [DataMember(Name = "name")]
        public String name;
    }

    [DataContract]
    internal class File : Item
    {
        [DataMember(Name = "path")]
        public String path;

        [DataMember(Name = "path_id")]
        public String pathId;


        /// <summary>
        /// If shared_link_enabled is absent from the payload, the field keeps its default of false.
        /// </summary>
        [DataMember(Name = "shared_link_enabled")]
        public bool sharedLinkEnabled;


        [DataMember(Name = "shared_link")]
        public SharedLink sharedLink;

        /// <summary>
        /// Despite its name, this field holds whatever value arrives under etag.
        /// </summary>
        [DataMember(Name = "etag")]
        public String sha1;

        [DataMember(Name = "created_at")]
        public String createAt;

        [DataMember(Name = "modified_at")]
        public String modifiedAt;

        [DataMember(Name = "description")]
        public String description;

        [DataMember(Name = "size")]
        public long size;

        /// <summary>
        /// Typed as Item, so only the type, id and name of the referenced object are kept.
        /// </summary>
        [DataMember(Name = "created_by")]
        public Item createdBy;

        [DataMember(Name = "modified_by")]
        public Item modifiedBy;

        [DataMember(Name = "owned_by")]
        public Item ownedBy;

        [DataMember(Name = "parent")]
        public Item parent;


    }

    [DataContract]
    internal class FileCollection
    {
        [DataMember(Name = "total_count")]
        public int totalCount;

        /// <summary>
        /// The entries key fills files. Every entry deserializes as a File whatever its type value
        /// says, so file-only fields stay at their defaults for other kinds.
        /// </summary>
        [DataMember(Name = "entries")]
        public File[] files;
    }

    [DataContract]
    internal class SharedLink
    {
        [DataMember(Name = "url")]
        public String url;

        [DataMember(Name = "download_url")]
        public String downloadUrl;

        [DataMember(Name = "access")]
        public String access;
    }

    [DataContract]
    internal class Error
    {
        [DataMember(Name = "type")]
        public String type;

        /// <summary>
        /// Status is kept as a string rather than a number.
        /// </summary>
        [DataMember(Name = "status")]
        public String status;

        [DataMember(Name = "code")]
        public String code;

        [DataMember(Name = "message")]
        public String message;

        [DataMember(Name = "request_id")]
        public String requestId;
    }
}

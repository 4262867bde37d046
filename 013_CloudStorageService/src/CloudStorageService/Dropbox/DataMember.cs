/*
 * Data contracts for the JSON bodies that DropboxAPI reads with DataContractJsonSerializer; each
 * DataMember Name gives the JSON key a field is filled from. AccountInfo nests QuotaInfo, File
 * nests further File entries in contents, ChunkedUploadInfo carries upload state from one chunk
 * call to the next, and FileError holds the error text that HandleException matches on.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.Dropbox {
    #region Common

    [DataContract]
    internal class QuotaInfo {
        [DataMember(Name = "shared")]
        public long shared;
        [DataMember(Name = "quota")]
        public long quota;
        [DataMember(Name = "normal")]
        public long normal;
    }

    [DataContract]
    internal class AccountInfo {
        [DataMember(Name = "referral_link")]
        public Uri referralLink;
        [DataMember(Name = "display_name")]
        public string displayName;
        [DataMember(Name = "email")]
        public string email;
        [DataMember(Name = "uid")]
        public string uid;
        [DataMember(Name = "country")]
        public string country;
        [DataMember(Name = "team")]
        public string team;
        [DataMember(Name = "quota_info")]
        public QuotaInfo quotaInfo;
    }

    /// <summary>
    /// Entry parsed from the replies of upload, metadata and file operations; size is read as a
    /// string while bytes holds the numeric length.
    /// </summary>
    [DataContract]
    internal class File {
        [DataMember(Name = "size")]
        public string size;
        [DataMember(Name = "rev")]
        public string rev;
        [DataMember(Name = "thumb_exists")]
        public bool thumbExists;
        [DataMember(Name = "bytes")]
        public long bytes;
        [DataMember(Name = "modified")]
        public string modified;
        [DataMember(Name = "path")]
        public string path;
        [DataMember(Name = "is_dir")]
        public bool isDir;
        [DataMember(Name = "is_deleted")]
        public bool isDeleted;
        [DataMember(Name = "icon")]
        public string icon;
        [DataMember(Name = "root")]
        public string root;
        [DataMember(Name = "mime_type")]
        public string mimeType;
        [DataMember(Name = "revision")]
        public int revision;
        [DataMember(Name = "hash")]
        public string hash;
        [DataMember(Name = "contents")]
        public File[] contents;
    }

    /// <summary>
    /// Returned by each ChunkedUpload call and passed into the next one, whose query carries its
    /// uploadId and offset; CommitChunkedUpload then sends the uploadId.
    /// </summary>
    [DataContract]
    internal class ChunkedUploadInfo {
        [DataMember(Name = "upload_id")]
        public string uploadId;
        [DataMember(Name = "offset")]
        public long offset;
    }

    [DataContract]
    internal class FileError {
        [DataMember(Name = "error")]
        public string error;
    }

    #endregion
}

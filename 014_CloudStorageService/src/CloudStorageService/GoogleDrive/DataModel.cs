/*
 * Defines the shapes that the shared DataContractJsonSerializers read Google Drive v2 responses
 * into. File holds one file's or folder's metadata, and FileList holds one page of File items plus
 * the paging data. Each DataMember Name must match the JSON key exactly. Keys missing from a
 * response leave their field at its default value: null, 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CloudStorageService.GoogleDrive
{
    [DataContract]
    internal class File
    {
        [DataMember(Name = "kind")]
        public string kind;
        [DataMember(Name = "id")]
        public string id;
        [DataMember(Name = "etag")]
        public string etag;
        [DataMember(Name = "selfLink")]
        public Uri selfLink;
        [DataMember(Name = "webContentLink")]
        public Uri webContentLink;
        [DataMember(Name = "alternateLink")]
        public Uri alternateLink;
        [DataMember(Name = "embedLink")]
        public Uri embedLink;
        [DataMember(Name = "thumbnailLink")]
        public Uri thumbnailLink;
        [DataMember(Name = "title")]
        public string title;

        [DataMember(Name = "mimeType")]
        public string mimeType;
        [DataMember(Name = "description")]
        public string description;
        
        [DataMember(Name = "labels")]
        public Labels labels;
        
        /// <summary>
        /// The dates stay as raw strings; nothing here parses them, so any ordering or display
        /// needs explicit parsing.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public string createdDate;
        [DataMember(Name = "modifiedDate")]
        public string modifiedDate;
        [DataMember(Name = "modifiedByMeDate")]
        public string modifiedByMeDate;
        [DataMember(Name = "lastViewedByMeDate")]
        public string lastViewedByMeDate;
        [DataMember(Name = "sharedWithMeDate")]
        public string sharedWithMeDate;
        /// <summary>
        /// Move, Copy and the "in parents" list filter all work by parent id, and a file can list
        /// more than one parent here.
        /// </summary>
        [DataMember(Name = "parents")]
        public ParentReference[] parents;

        [DataMember(Name = "downloadUrl")]
        public Uri downloadUrl;
        [DataMember(Name = "exportLinks")]
        public ExportLinks exportLinks;
        
        [DataMember(Name = "indexableText")]
        public Dictionary<string, string> indexableText;
        [DataMember(Name = "userPermission")]
        public Permission userPermission;

        [DataMember(Name = "originalFilename")]
        public string originalFilename;
        [DataMember(Name = "fileExtension")]
        public string fileExtension;
        [DataMember(Name = "md5Checksum")]
        public string md5Checksum;
        /// <summary>
        /// A response without fileSize, such as one for a folder, leaves this at 0, so 0 does not
        /// prove the file is empty.
        /// </summary>
        [DataMember(Name = "fileSize")]
        public long fileSize;

        [DataMember(Name = "ownerNames")]
        public string[] ownerNames;
        [DataMember(Name = "lastModifyingUserName")]
        public string lastModifyingUserName;

        /// <summary>
        /// These flags also read false when the key is absent, so false can mean either "not
        /// editable" or "not reported".
        /// </summary>
        [DataMember(Name = "editable")]
        public bool editable;
        [DataMember(Name = "writersCanShare")]
        public bool writersCanShare;
    }
    
    [DataContract]
    internal class FileList
    {
        [DataMember(Name = "kind")]
        public string kind;
        [DataMember(Name = "etag")]
        public string etag;
        [DataMember(Name = "selfLink")]
        public Uri selfLink;
        
        /// <summary>
        /// To fetch the next page, pass this back into GoogleDriveAPI.List. On the last page the
        /// key is absent, the field stays null, and List then leaves pageToken out of the query.
        /// </summary>
        [DataMember(Name = "nextPageToken")]
        public string nextPageToken;
        [DataMember(Name = "nextLink")]
        public Uri nextLink;

        /// <summary>
        /// A page holds at most 1000 items, because FormatListQuery always requests
        /// maxResults=1000.
        /// </summary>
        [DataMember(Name = "items")]
        public File[] items;
    }
}

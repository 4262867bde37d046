/*
 * Defines the data contracts that JSON replies from the storage service are deserialized into.
 * Each reply type has one member mapped to the "response" key, and each content type under it
 * carries "action" and "result" strings next to its payload. Keys are bound by the DataMember
 * Name, so the C# field names can change freely but the Name strings must match the JSON. Several
 * payloads share a key ("doupload", "folder_content") with different shapes, so the caller must
 * pick the type that matches the request it sent.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.IO;

namespace CloudStorageService.MediaFire
{
    /// <summary>
    /// Reply to a session token request; the token is read from responseContent.tokenString.
    /// </summary>
    [DataContract]
    class GetSessionResponseMessage
    {
        /// <summary>
        /// The deserializer builds objects without running field initializers, so this null only
        /// affects instances created with new.
        /// </summary>
        [DataMember(Name = "response")]
        public GetSessionResponseMessageContent responseContent = null;
    }
    
    [DataContract]
    class GetSessionResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// Kept as an opaque string; nothing here checks or parses it.
        /// </summary>
        [DataMember(Name = "session_token")]
        public string tokenString;
        /// <summary>
        /// Every content type has its own "result" string, so each reply can be checked the same
        /// way before its payload is used.
        /// </summary>
        [DataMember(Name = "result")]
        public string resultString;
    }
    
    /// <summary>
    /// Account details from a user info request. Dates and yes/no flags are stored as plain strings
    /// and are not converted here.
    /// </summary>
    [DataContract]
    class AccountDetailedInfo
    {
        [DataMember(Name = "email")]
        public string email;
        [DataMember(Name = "first_name")]
        public string firstName;
        [DataMember(Name = "last_name")]
        public string lastName;
        [DataMember(Name = "display_name")]
        public string displayName;
        [DataMember(Name = "gender")]
        public string gender;
        [DataMember(Name = "birth_date")]
        public string birthDateString;
        [DataMember(Name = "location")]
        public string location;
        [DataMember(Name = "website")]
        public string website;
        /// <summary>
        /// Kept as text rather than bool, so callers compare the string themselves.
        /// </summary>
        [DataMember(Name = "premium")]
        public string premium;
        /// <summary>
        /// Size and count members are long, so values above the Int32 range still fit.
        /// </summary>
        [DataMember(Name = "bandwidth")]
        public long bandwidth;
        [DataMember(Name = "created")]
        public string createdDate;
        [DataMember(Name = "validated")]
        public string hasValidated;
        [DataMember(Name = "max_upload_size")]
        public long maxUploadSize;
        [DataMember(Name = "max_instant_upload_size")]
        public long maxInstantUploadSize;
        [DataMember(Name = "tos_accepted")]
        public string tosAccepted;
        [DataMember(Name = "used_storage_size")]
        public long usedStorageSize;
        [DataMember(Name = "base_storage")]
        public long baseStorage;
        [DataMember(Name = "bonus_storage")]
        public long bonusStorage;
        [DataMember(Name = "storage_limit")]
        public long storageLimit;
        [DataMember(Name = "storage_limit_exceeded")]
        public string storageLimitExceeded;
        [DataMember(Name = "options")]
        public string options;
    }
    
    /// <summary>
    /// Wraps AccountDetailedInfo under the "user_info" key.
    /// </summary>
    [DataContract]
    class AccountInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "user_info")]
        public AccountDetailedInfo detailedInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    class AccountInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public AccountInfoResponseMessageContent responseContent;
    }

    /// <summary>
    /// One file entry. The same type is used for a single-file info reply and for each element of a
    /// file listing.
    /// </summary>
    [DataContract]
    class FileInfo
    {
        [DataMember(Name = "quickkey")]
        public string quickKey;
        [DataMember(Name = "filename")]
        public string fileName;
        [DataMember(Name = "created")]
        public string createdDateString;
        [DataMember(Name = "downloads")]
        public long downloadTimes;
        [DataMember(Name = "description")]
        public string fileDescription;
        [DataMember(Name = "filetype")]
        public string fileType;
        [DataMember(Name = "tags")]
        public string tags;
        /// <summary>
        /// Numeric here, while PollUploadResult keeps its size as a string.
        /// </summary>
        [DataMember(Name = "size")]
        public long fileSize;
        [DataMember(Name = "flag")]
        public string flag;
    }
    
    [DataContract]
    class FileInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "file_info")]
        public FileInfo fileInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }
    
    [DataContract]
    class FileInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public FileInfoResponseMessageContent responseContent;
    }

    /// <summary>
    /// One entry in a share-links reply. An entry carries its own "error" string next to the two
    /// download addresses.
    /// </summary>
    [DataContract]
    class SingleFileShareLinks
    {
        [DataMember(Name = "normal_download")]
        public string normalDownloadURLString;
        [DataMember(Name = "direct_download")]
        public string directDownloadURLString;
        [DataMember(Name = "error")]
        public string error;
    }
    
    [DataContract]
    class GetShareLinksResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// An array, so a single reply can hold links for several files.
        /// </summary>
        [DataMember(Name = "links")]
        public SingleFileShareLinks[] allFileLinks;
        [DataMember(Name = "result")]
        public string resultString;
    }
    [DataContract]
    class GetShareLinksResponseMessage
    {
        [DataMember(Name = "response")]
        public GetShareLinksResponseMessageContent responseContent;
    }

    /// <summary>
    /// One folder entry, used by a folder info reply and as the element type of a folder listing.
    /// </summary>
    [DataContract]
    class FolderInfo
    {
        [DataMember(Name = "folderkey")]
        public string folderKey;
        [DataMember(Name = "name")]
        public string folderName;
        [DataMember(Name = "created")]
        public string createdDateTimeString;
    }

    [DataContract]
    class FolderInfoResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "folder_info")]
        public FolderInfo folderInfo;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    class FolderInfoResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderInfoResponseMessageContent responseContent;
    }
    
    /// <summary>
    /// Upload reply payload. Its result is an int, unlike the string result codes used elsewhere.
    /// </summary>
    [DataContract]
    class UploadedResult
    {
        [DataMember(Name = "result")]
        public int resultId;
        /// <summary>
        /// The key returned here identifies the upload.
        /// </summary>
        [DataMember(Name = "key")]
        public string uploadedKey;
    }
    
    [DataContract]
    class UploadedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "doupload")]
        public UploadedResult uploadedResult;
        [DataMember(Name = "result")]
        public string resultString;
    }
    [DataContract]
    class UploadedResponseMessage
    {
        [DataMember(Name = "response")]
        public UploadedResponseMessageContent responseContent;
    }
    
    /// <summary>
    /// Reply to an upload status poll. It reads the same "doupload" key as
    /// UploadedResponseMessageContent but with the PollUploadResult shape.
    /// </summary>
    [DataContract]
    class PollUploadResponseMessage
    {
        [DataMember(Name = "response")]
        public PollUploadResponseMessageContent responseContent;
    }

    /// <summary>
    /// Status, description and error fields are all strings and are not parsed here.
    /// </summary>
    [DataContract]
    class PollUploadResult
    {
        [DataMember(Name = "result")]
        public string resultCode;
        [DataMember(Name = "status")]
        public string uploadStatus;
        [DataMember(Name = "description")]
        public string description;
        [DataMember(Name = "fileerror")]
        public string fileError;
        /// <summary>
        /// Under the JSON name "quickkey", the same key FileInfo stores in quickKey.
        /// </summary>
        [DataMember(Name = "quickkey")]
        public string fileId;
        [DataMember(Name = "created")]
        public string createdDateString;
        [DataMember(Name = "size")]
        public string fileSize;
    }
    
    [DataContract]
    class PollUploadResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "doupload")]
        public PollUploadResult pollUploadResult;
        [DataMember(Name = "result")]
        public string resultString;
    }

    /// <summary>
    /// Reply to folder creation. The key is read from "folder_key" here, while FolderInfo reads
    /// "folderkey".
    /// </summary>
    [DataContract]
    class FolderCreatedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "result")]
        public string resultString;
        [DataMember(Name = "folder_key")]
        public string folderKey;
        [DataMember(Name = "name")]
        public string folderName;
        [DataMember(Name = "created")]
        public string createdDateTimeString;
    }

    [DataContract]
    class FolderCreatedResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderCreatedResponseMessageContent responseContent;
    }
    
    /// <summary>
    /// One chunk of a folder listing; chunkSize and chunkNumber describe its position among the
    /// chunks.
    /// </summary>
    [DataContract]
    class FolderListedContent
    {
        [DataMember(Name = "chunk_size")]
        public long chunkSize;
        [DataMember(Name = "chunk_number")]
        public long chunkNumber;
        [DataMember(Name = "folders")]
        public FolderInfo[] folders;
    }
    
    [DataContract]
    class FolderListedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "folder_content")]
        public FolderListedContent folderContent;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    class FolderListedResponseMessage
    {
        [DataMember(Name = "response")]
        public FolderListedResponseMessageContent responseContent;
    }

    /// <summary>
    /// Same chunk layout as FolderListedContent, but holding files instead of folders.
    /// </summary>
    [DataContract]
    class FileListedContent
    {
        [DataMember(Name = "chunk_size")]
        public long chunkSize;
        [DataMember(Name = "chunk_number")]
        public long chunkNumber;
        [DataMember(Name = "files")]
        public FileInfo[] files;
    }
    
    [DataContract]
    class FileListedResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        /// <summary>
        /// Maps "folder_content" to the file-shaped content, so a file listing and a folder listing
        /// come from the same JSON key.
        /// </summary>
        [DataMember(Name = "folder_content")]
        public FileListedContent fileContent;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    class FileListedResponseMessage
    {
        [DataMember(Name = "response")]
        public FileListedResponseMessageContent responseContent;
    }
    
    /// <summary>
    /// Holds the upload bitmap as an array of 16-bit words exactly as received; no bits are decoded
    /// here.
    /// </summary>
    [DataContract]
    class UploadBitmap
    {
        [DataMember(Name = "words")]
        public UInt16[] words;
    }
    
    /// <summary>
    /// Unit count and unit size are copied from the reply together with the bitmap.
    /// </summary>
    [DataContract]
    class ResumableUploadDetails
    {
        [DataMember(Name = "number_of_units")]
        public long numberOfUnits;
        [DataMember(Name = "unit_size")]
        public long eachUnitSize;
        [DataMember(Name = "bitmap")]
        public UploadBitmap uploadBitmap;
    }
    
    [DataContract]
    class PreResumableUploadResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "resumable_upload")]
        public ResumableUploadDetails resumableUploadDetails;
        /// <summary>
        /// Holds a file key from the same reply when the "quickkey" member is present.
        /// </summary>
        [DataMember(Name = "quickkey")]
        public string existedFileId;
        [DataMember(Name = "result")]
        public string resultString;
    }

    [DataContract]
    class PreResumableUploadResponseMessage
    {
        /// <summary>
        /// Named repuploadResponseContent rather than responseContent like the other reply types,
        /// so callers must use this field name.
        /// </summary>
        [DataMember(Name = "response")]
        public PreResumableUploadResponseMessageContent repuploadResponseContent;
    }

    /// <summary>
    /// Error reply that uses the same "response" wrapper as the success types.
    /// </summary>
    [DataContract]
    class ErrorResponseMessage
    {
        [DataMember(Name = "response")]
        public ErrorResponseMessageContent responseContent;
    }

    [DataContract]
    class ErrorResponseMessageContent
    {
        [DataMember(Name = "action")]
        public string requestActionString;
        [DataMember(Name = "message")]
        public string errorMessageString;
        /// <summary>
        /// Numeric error code, kept separate from the human-readable "message" text.
        /// </summary>
        [DataMember(Name = "error")]
        public int errorCode;
        [DataMember(Name = "result")]
        public string resultString;
    }
}

/*
 * Defines the data shapes exchanged with the ObvoRia service. DataContract classes cover JSON,
 * such as profile, login data and error bodies. XmlSerializer classes cover XML, such as user,
 * limits, quota, folder listings, upload preparation and PUT status. File is the base of the
 * folder, file and subfolder entries. Its virtual UpdateOn returns null, and each subclass
 * overrides it with whichever timestamp element its XML carries, so one property reads all three.
 * Members absent from the input stay null or 0.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace CloudStorageService.ObvoRia
{
    [DataContract]
    public class ProfileDef
    {
        [DataMember(Name = "firstName")]
        public string firstName = null;
        [DataMember(Name = "provider")]
        public string provider = null;
        [DataMember(Name = "trial_used")]
        public string trial_used = null;
        [DataMember(Name = "caste")]
        public string caste = null;
        [DataMember(Name = "status")]
        public string status = null;
        [DataMember(Name = "product")]
        public string product = null;
        [DataMember(Name = "lastName")]
        public string lastName = null;
        [DataMember(Name = "addr")]
        public string addr = null;
    }

    [DataContract]
    public class UserInfo
    {
        [DataMember(Name = "Profile")]
        public ProfileDef Profile = null;
        [DataMember(Name = "authtoken")]
        public string authtoken = null;
        /// <summary>
        /// Stays 0 when the payload omits AcctMaxFileSize.
        /// </summary>
        [DataMember(Name = "AcctMaxFileSize")]
        public Int64 AcctMaxFileSize = 0;
        [DataMember(Name = "AcctMaxAttach")]
        public string AcctMaxAttach = null;
        [DataMember(Name = "Caste")]
        public string Caste = null;
        [DataMember(Name = "Success")]
        public string Success = null;
        [DataMember(Name = "status")]
        public string status = null;
        [DataMember(Name = "Error")]
        public string Error = null;
    }

    [XmlRootAttribute()]
    public class User
    {
        [XmlElement("firstname")]
        public string firstname;

        [XmlElement("lastname")]
        public string lastname;

        [XmlElement("email")]
        public string email;

        [XmlElement(ElementName = "account", Type = typeof(Account))]
        public Account account;

        [XmlElement(ElementName = "storage", Type = typeof(Storage))]
        public Storage storage;
    }

    [XmlRootAttribute()]
    public class Account
    {
        [XmlElement("maxFileDownloads")]
        public Int64 maxFileDownloads;

        [XmlElement("maxFileSize")]
        public Int64 maxFileSize;
    }

    [XmlRootAttribute()]
    public class Storage
    {
        [XmlElement("currentUsage")]
        public Int64 currentUsage;

        [XmlElement("storageQuota")]
        public Int64 storageQuota;
    }

    /// <summary>
    /// Carries no root attribute and is only used here as a base for listing entries.
    /// </summary>
    public class File
    {
        [XmlAttribute("id")]
        public string id;

        [XmlElement("createdOn")]
        public string createdOn;

        [XmlElement("name")]
        public string name;

        [XmlElement("parentid")]
        public string parentid;

        public virtual string UpdateOn
        {
            get { return null; }
        }
    }

    public class Error
    {
        [XmlElement("code")]
        public string code;

        [XmlElement("message")]
        public string message;
    }

    /// <summary>
    /// Root element is "folder". The files and folders arrays each sit inside a wrapper element
    /// holding repeated "file" or "folder" items.
    /// </summary>
    [XmlRootAttribute("folder")]
    public class FolderIF : File
    {
        [XmlElement("fileCount")]
        public int fileCount;

        [XmlArray("files")]
        [XmlArrayItem(ElementName = "file", Type = typeof(FileInfo))]
        public FileInfo[] files;

        [XmlElement("folderCount")]
        public int folderCount;

        /// <summary>
        /// Subfolder entries use SubFolderInfo, whose counts are strings, unlike the int counts on
        /// this class.
        /// </summary>
        [XmlArray("folders")]
        [XmlArrayItem(ElementName = "folder", Type = typeof(SubFolderInfo))]

        public SubFolderInfo[] folders;

        [XmlElement("size")]
        public Int64 size;

        [XmlElement("type")]
        public string type;

        [XmlElement("updatedOn")]
        public string updatedOn;

        [XmlElement(ElementName = "errorStatus", Type = typeof(Error))]
        public Error error;

        public override string UpdateOn
        {
            get { return updatedOn; }
        }
    }

    [XmlRootAttribute()]
    public class FileInfo : File
    {
        [XmlElement("clickableDownloadUrl")]
        public string clickableDownloadUrl;

        /// <summary>
        /// FileInfo reads lastUpdatedOn rather than updatedOn, and its UpdateOn returns this value.
        /// </summary>
        [XmlElement("lastUpdatedOn")]
        public string lastUpdatedOn;

        [XmlElement("downloadUrl")]
        public string downloadUrl;

        [XmlElement("size")]
        public Int64 size;

        [XmlElement(ElementName = "errorStatus", Type = typeof(Error))]
        public Error error;

        public override string UpdateOn
        {
            get { return lastUpdatedOn; }
        }
    }

    [XmlRootAttribute()]
    public class SubFolderInfo : File
    {
        /// <summary>
        /// Held as strings, so a non-numeric count does not fail deserialization the way an int
        /// field would.
        /// </summary>
        [XmlElement("fileCount")]
        public String fileCount;

        [XmlElement("folderCount")]
        public String folderCount;

        [XmlElement("size")]
        public Int64 size;

        [XmlElement("type")]
        public string type;

        [XmlElement("updatedOn")]
        public string updatedOn;

        public override string UpdateOn
        {
            get { return updatedOn; }
        }
    }

    [XmlRootAttribute()]
    public class PUTResponse
    {
        [XmlElement("status")]
        public string status;
    }

    /// <summary>
    /// Root element is "upload". The uploadURL field maps to the "uploadUrl" element.
    /// </summary>
    [XmlRootAttribute("upload")]
    public class PreUploadInfo
    {
        [XmlElement("fileId")]
        public string fileId;

        [XmlElement("uploadUrl")]
        public string uploadURL;
    }

    [DataContract]
    internal class JsonError
    {
        [DataMember(Name = "status")]
        public string status;

        /// <summary>
        /// The JSON member "errorStatus" deserializes into this errorMessage field.
        /// </summary>
        [DataMember(Name = "errorStatus")]
        public ErrorMessage errorMessage;
    }

    [DataContract]
    internal class ErrorMessage
    {
        [DataMember(Name = "message")]
        public string message;

        [DataMember(Name = "code")]
        public string code;
    }
}

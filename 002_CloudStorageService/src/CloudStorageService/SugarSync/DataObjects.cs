/*
 * Maps SugarSync's XML replies onto classes: the authorization and user records with their quota,
 * the rough folder and file entries of a folder listing, the paging attributes of a listing, and
 * detailed folder and file records. Every contract uses an empty namespace, so the classes match
 * plain unqualified element names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace CloudStorageService.SugarSync {
    #region Authorization

	/// <summary>
	/// With DataContractSerializer, Order sets the element sequence expected on read, and elements
	/// that arrive out of that sequence are not bound to their members.
	/// </summary>
	[DataContract(Namespace = "", Name = "authorization")]
	class Authorization {
		[DataMember(Name = "expiration", Order = 0)]
		public string expiration;
		[DataMember(Name = "user", Order = 1)]
		public string userURL;
	}

	[DataContract(Namespace = "", Name = "user")]
	class User {
		[DataMember(Name = "username", Order = 0)]
		public string userName;
		[DataMember(Name = "nickname", Order = 1)]
		public string nickname;
		[DataMember(Name = "quota", Order = 2)]
		public Quota quota;
		/// <summary>
		/// Orders jump from 2 to 6, but only the relative order matters to the serializer.
		/// </summary>
		[DataMember(Name = "syncfolders", Order = 6)]
		public string syncfoldersUrl;
		[DataMember(Name = "deleted", Order = 7)]
		public string deletedItemsUrl;
		[DataMember(Name = "magicBriefcase", Order = 8)]
		public string magicBriefcaseUrl;
		[DataMember(Name = "webArchive", Order = 9)]
		public string webArchiveUrl;
		[DataMember(Name = "mobilePhotos", Order = 10)]
		public string mobilePhotosUrl;
	}

	[DataContract(Namespace = "", Name = "quota")]
	class Quota {
		[DataMember(Name = "limit", Order = 0)]
		public long limit;
		[DataMember(Name = "usage", Order = 1)]
		public long usage;
	}

    #endregion

    #region folder&file

    /// <summary>
    /// No Order is set here, so these members are read in alphabetical order of their element
    /// names, displayName before ref. Base members are read before any members of the derived
    /// classes.
    /// </summary>
    [DataContract(Namespace = "")]
    class ItemRough {
        [DataMember(Name = "displayName")]
        public string displayName;
        [DataMember(Name = "ref")]
        public string refLink;
    }

    [DataContract(Namespace = "", Name = "collection")]
    class FolderRough : ItemRough {
        [DataMember(Name = "contents")]
        public string contents;
    }

    [DataContract(Namespace = "", Name = "file")]
    class FileRough : ItemRough {
        [DataMember(Name = "size")]
        public Int64 size;
        [DataMember(Name = "lastModified", Order = 3)]
        public string lastModified;
        [DataMember(Name = "fileData", Order = 6)]
        public string fileData;
    }

    /// <summary>
    /// Folders and Files share the element name collectionContents, so one listing reply can be
    /// read as either. Each expects items named by its item type's contract: collection for Folders
    /// and file for Files.
    /// </summary>
    [CollectionDataContract(Namespace = "", Name = "collectionContents")]
    class Folders : List<FolderRough> { }

    [CollectionDataContract(Namespace = "", Name = "collectionContents")]
    class Files : List<FileRough> { }

    [CollectionDataContract(Namespace = "", Name="collectionContents")]
    [KnownType(typeof(FolderRough[]))]
    [KnownType(typeof(FileRough[]))]
    class Items : List<ItemRough> {
        public Items() {
            folders = new List<FolderRough>();
            files = new List<FileRough>();
        }
        [DataMember(Name = "collection")]
        public List<FolderRough> folders { get; set; }
        [DataMember(Name = "file")]
        public List<FileRough> files { get; set;}
    }

    /// <summary>
    /// Uses XmlSerializer attributes, unlike the rest of these types, to read the start, end and
    /// hasMore attributes on the listing's root element. hasMore stays a string and is not parsed.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "collectionContents")]
    public class PagesInfo {
        [System.Xml.Serialization.XmlAttribute("start")]
        public Int32 startPos;
        [System.Xml.Serialization.XmlAttribute("end")]
        public Int32 endPos;
        [System.Xml.Serialization.XmlAttribute("hasMore")]
        public String hasMore;
    }

    /// <summary>
    /// Base for the detail records. displayName and dsid have no Order, so they are read first,
    /// before timeCreated and parent.
    /// </summary>
    [DataContract(Namespace = "")]
    class ItemDetails {
        [DataMember(Name = "displayName")]
        public string displayName;
        [DataMember(Name = "dsid")]
        public string dsid;
        [DataMember(Name = "timeCreated", Order = 2)]
        public string timeCreated;
        [DataMember(Name = "parent", Order = 3)]
        public string parentUrl;
    }

    [DataContract(Namespace = "", Name="folder")]
    class FolderDetails : ItemDetails {
    }

    [DataContract(Namespace = "", Name="file")]
    class FileDetails : ItemDetails {
        [DataMember(Name = "size", Order = 4)]
        public Int64 size;
        [DataMember(Name = "lastModified", Order = 5)]
        public string lastModified;
        [DataMember(Name = "publicLink", Order = 10)]
        public string publicLink;

    }

    #endregion
}

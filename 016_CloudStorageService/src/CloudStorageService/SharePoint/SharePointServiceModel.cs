/*
 * Defines XmlSerializer shapes for SharePoint SOAP response bodies: the list collection, a single
 * list, a newly added list, user info, pages of list items, batched update results and faults.
 * Each chain of classes mirrors the nested Response, Result and payload elements. Deserializing a
 * body yields a graph whose innermost fields hold the lists, rows, users or errors.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    public class ListsBody
    {
        /// <summary>
        /// Only this outer response element names the SharePoint SOAP namespace; the inner chain
        /// declares none of its own.
        /// </summary>
        [XmlElement(ElementName = "GetListCollectionResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
        public GetListCollectionResponse listsResponse;
    }

    public class GetListCollectionResponse
    {
        [XmlElement(ElementName = "GetListCollectionResult")]
        public GetListCollectionResult listsResult;
    }

    public class GetListCollectionResult
    {
        [XmlElement(ElementName = "Lists")]
        public ListsItems lists;
    }

    public class ListsItems
    {
        /// <summary>
        /// Each repeated List child becomes one array entry, with no wrapper element between Lists
        /// and List.
        /// </summary>
        [XmlElement(ElementName = "List")]
        public ListItem[] listItems;
    }

    /// <summary>
    /// Shared by the list-collection, GetList and AddList shapes; every attribute, dates and ID
    /// included, is kept as the raw string sent.
    /// </summary>
    public class ListItem
    {
        [XmlAttribute("DefaultViewUrl")]
        public string defaultViewUrl;

        [XmlAttribute("ID")]
        public string id;

        [XmlAttribute("Title")]
        public string title;

        [XmlAttribute("BaseType")]
        public string BaseType;

        [XmlAttribute("ServerTemplate")]
        public string serverTemplate;

        [XmlAttribute("Created")]
        public string createdData;

        [XmlAttribute("Modified")]
        public string modifiedData;

        [XmlAttribute("WebFullUrl")]
        public string webFullUrl;
    }

    public class ListBody
    {
        /// <summary>
        /// Same element chain as the list collection, but the result holds one List rather than an
        /// array.
        /// </summary>
        [XmlElement(ElementName = "GetListResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
        public GetListResponse listResponse;
    }

    public class GetListResponse
    {
        [XmlElement(ElementName = "GetListResult")]
        public GetListResult listResult;
    }

    public class GetListResult
    {
        [XmlElement(ElementName = "List")]
        public ListItem listItem;
    }

    public class NewListBody
    {
        /// <summary>
        /// An added list comes back in the same ListItem shape as a fetched one.
        /// </summary>
        [XmlElement(ElementName = "AddListResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
        public AddListResponse newListResponse;
    }

    public class AddListResponse
    {
        [XmlElement(ElementName = "AddListResult")]
        public AddListResult newListResult;
    }

    public class AddListResult
    {
        [XmlElement(ElementName = "List")]
        public ListItem newList;
    }

    public class UserBody
    {
        /// <summary>
        /// User info lives in the SOAP directory namespace, not the lists namespace used by the
        /// other bodies.
        /// </summary>
        [XmlElement(ElementName = "GetUserInfoResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/")]
        public GetUserInfoResponse userInfoResponse;
    }

    public class GetUserInfoResponse
    {
        [XmlElement(ElementName = "GetUserInfoResult")]
        public GetUserInfoResult userInfoResult;
    }

    public class GetUserInfoResult
    {
        [XmlElement(ElementName = "GetUserInfo")]
        public GetUserInfo userItem;
    }

    public class GetUserInfo
    {
        [XmlElement(ElementName = "User")]
        public User user;
    }

    public class User
    {
        [XmlAttribute("Sid")]
        public string userId;

        [XmlAttribute("Name")]
        public string name;

        [XmlAttribute("LoginName")]
        public string loginName;

        [XmlAttribute("Email")]
        public string email;

        [XmlAttribute("IsSiteAdmin")]
        public string isSiteAdmin;
    }

    public class ItemBody
    {
        [XmlElement(ElementName = "GetListItemsResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
        public GetListItemsResponse listItemsResponse;
    }

    public class GetListItemsResponse
    {
        [XmlElement(ElementName = "GetListItemsResult")]
        public GetListItemsResult listItemsResult;
    }

    public class GetListItemsResult
    {
        [XmlElement(ElementName = "listitems")]
        public ListItems listItems;
    }

    public class ListItems
    {
        /// <summary>
        /// The data element sits in the rowset namespace, while its row children use
        /// "#RowsetSchema".
        /// </summary>
        [XmlElement(ElementName = "data", Namespace = "urn:schemas-microsoft-com:rowset")]
        public Data data;
    }

    public class Data
    {
        /// <summary>
        /// Holds the server's paging position; like any absent attribute it stays null when the
        /// response omits it.
        /// </summary>
        [XmlAttribute("ListItemCollectionPositionNext")]
        public string nextPagePosition;

        [XmlElement(ElementName = "row", Namespace = "#RowsetSchema")]
        public FileItem[] fileItems;
    }

    public class FileItem
    {
        /// <summary>
        /// Attribute names include spaces exactly as the server writes them.
        /// </summary>
        [XmlAttribute("ows_Last Modified")]
        public string lastModifiedDate;

        [XmlAttribute("ows_ID")]
        public string owsId;

        [XmlAttribute("ows_Created Date")]
        public string createdDate;

        [XmlAttribute("ows_FSObjType")]
        public string itemType;

        [XmlAttribute("ows_FileRef")]
        public string filePath;

        [XmlAttribute("ows_FileLeafRef")]
        public string fileName;

        /// <summary>
        /// Unlike the other attributes, this is parsed as a long, so a non-integer value makes
        /// deserializing the whole body fail.
        /// </summary>
        [XmlAttribute("ows_FileSizeDisplay")]
        public long size;
    }

    public class UpdateItemBody
    {
        [XmlElement(ElementName = "UpdateListItemsResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
        public UpdateListItemsResponse listItemsResponse;
    }

    public class UpdateListItemsResponse
    {
        [XmlElement(ElementName = "UpdateListItemsResult")]
        public UpdateListItemsResult listItemsResult;
    }

    public class UpdateListItemsResult
    {
        [XmlElement(ElementName = "Results")]
        public Results results;
    }

    public class Results
    {
        /// <summary>
        /// One Result per entry in an update batch, each with its own error code and text.
        /// </summary>
        [XmlElement(ElementName = "Result")]
        public Result[] result;
    }

    public class Result
    {
        [XmlElement(ElementName = "ErrorCode")]
        public string ErrorCode;

        [XmlElement(ElementName = "ErrorText")]
        public string ErrorText;

        /// <summary>
        /// On success a result carries the affected row in the same FileItem shape used for item
        /// listings.
        /// </summary>
        [XmlElement(ElementName = "row", Namespace = "#RowsetSchema")]
        public FileItem fileItem;
    }

    public class ErrorBody
    {
        /// <summary>
        /// Fault is named with no namespace of its own, and detail below it is pinned to the empty
        /// namespace.
        /// </summary>
        [XmlElement("Fault")]
        public ErrorFault errorFault;
    }

    public class ErrorFault
    {
        [XmlElement(ElementName = "detail", Namespace = "")]
        public ErrorDetail errorDetail;
    }

    /// <summary>
    /// XmlType puts this type in the SharePoint SOAP namespace, separate from the empty-namespace
    /// detail element that contains it.
    /// </summary>
    [XmlType(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class ErrorDetail
    {
        [XmlElement("errorstring")]
        public string errorstring;

        [XmlElement("errorcode")]
        public string errorcode;
    }
}

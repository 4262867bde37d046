/*
 * Declares the SOAP 1.1 envelope root types that XmlSerializer reads the site's replies into, one
 * for each reply shape. Every class matches an Envelope element in the SOAP 1.1 namespace and maps
 * only its Body to a field. Other envelope children, such as Header, are skipped because
 * XmlSerializer ignores unknown elements by default. The class handed to the serializer decides
 * which Body type the reply is read as.
 */
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    /*---The SOAP 1.1 envelopes of the site's replies; their Body types are in SharePointServiceModel.cs---*/
    public static class XMLDeserialization
    {
        /// <summary>
        /// All seven classes share the same root element, so the Body type, not the XML, tells them
        /// apart, and each needs its own serializer.
        /// </summary>
        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class AllLists
        {
            [XmlElement(ElementName = "Body")]
            public ListsBody listsBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class ListInfo
        {
            [XmlElement(ElementName = "Body")]
            public ListBody listBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class NewList
        {
            [XmlElement(ElementName = "Body")]
            public NewListBody newListBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class UserInfo
        {
            [XmlElement(ElementName = "Body")]
            public UserBody userBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class Items
        {
            [XmlElement(ElementName = "Body")]
            public ItemBody itemBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class UpdateItems
        {
            /// <summary>
            /// The field name matches the one in Items but its type is UpdateItemBody, so code
            /// reading it must use this envelope and not Items.
            /// </summary>
            [XmlElement(ElementName = "Body")]
            public UpdateItemBody itemBody;
        }

        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/", IsNullable = false)]
        [XmlType(AnonymousType = true, Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class ErrorStatus
        {
            /// <summary>
            /// Read with this type, a reply's Body is mapped to ErrorBody whatever the request was.
            /// </summary>
            [XmlElement(ElementName = "Body")]
            public ErrorBody errorBody;
        }
    }
}

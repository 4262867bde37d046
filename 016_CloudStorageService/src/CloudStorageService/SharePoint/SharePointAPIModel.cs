/*
 * XmlSerializer mapping for a SOAP 1.2 envelope whose Body carries a WS-Trust
 * RequestSecurityTokenResponse. The nested fields follow the element chain Envelope, Body,
 * RequestSecurityTokenResponse, then Lifetime and RequestedSecurityToken. MsoCookies is a plain
 * holder with no XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    /*---According to the response of SharePoint API Authentication, define relevant response model---*/
    [XmlRoot(ElementName = "Envelope", Namespace = "http://www.w3.org/2003/05/soap-envelope", IsNullable = false)]
    [XmlType(AnonymousType = true, Namespace = "http://www.w3.org/2003/05/soap-envelope")]
    public class RST
    {
        [XmlElement(ElementName = "Body")]
        public RSTBody rstBody;
    }

    public class RSTBody
    {
        [XmlElement(ElementName = "RequestSecurityTokenResponse", Namespace = "http://schemas.xmlsoap.org/ws/2005/02/trust")]
        public RequestSecurityTokenResponse rstResponse;
    }

    public class RequestSecurityTokenResponse
    {
        [XmlElement(ElementName = "Lifetime")]
        public Lifetime lifeTime;
        [XmlElement(ElementName = "RequestedSecurityToken")]
        public RequestedSecurityToken rst;
    }

    /// <summary>
    /// Created and Expires are looked up in the WSS utility namespace set on this type.
    /// </summary>
    [XmlType(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd")]
    public class Lifetime
    {
        /// <summary>
        /// Both times stay as raw strings; nothing here parses them.
        /// </summary>
        [XmlElement(ElementName = "Created")]
        public string created;
        [XmlElement(ElementName = "Expires")]
        public string expires;
    }

    /// <summary>
    /// BinarySecurityToken is looked up in the WSS secext namespace set on this type.
    /// </summary>
    [XmlType(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
    public class RequestedSecurityToken
    {
        [XmlElement(ElementName = "BinarySecurityToken")]
        public string bst;
    }

    class MsoCookies
    {
        public string fedAuth { get; set; }
        public string rtFa { get; set; }
        public DateTime expires { get; set; }
        public Uri host { get; set; }
    }    
}

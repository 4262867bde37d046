/*
 * Signs a user in to a SharePoint Online site and returns a CookieContainer that carries the
 * site's session cookies. GetCookie splits the credentials, sends a WS-Trust issue request in a
 * SOAP 1.2 envelope to the security token service, and checks that the reply holds a token.
 * GetMsoCookies then posts that token to the site's sign-in page and reads the two cookies from
 * the reply, and GetCookie stores them in a new container.
 */
using System;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService.SharePoint
{
    /// <summary>
    /// Sign-in for SharePoint Online sites: the user name and password go to the security token
    /// service, the token it issues is posted to the site, and the site answers with the FedAuth
    /// and rtFa cookies. They are kept under FixUriForCookies(siteUrl), where CreateHttp reads them.
    /// </summary>
    static class SharePointOnlineAuth
    {
        /// <summary>
        /// ServiceSettings.Address is given a settings key and a default address, and the endpoint
        /// path is appended to whichever address it returns.
        /// </summary>
        static readonly string STSUrl = ServiceSettings.Address("SharePoint.login.microsoftonline.com", "https://login.microsoftonline.com") + "/extSTS.srf";
        /// <summary>
        /// A relative path: siteUrl must end with a slash, since it is appended without a
        /// separator.
        /// </summary>
        const string SignInPage = "_forms/default.aspx?wa=wsignin1.0";

        /// <summary>
        /// Placeholders: {0} is the token service address, {1} the user name, {2} the password and
        /// {3} the site the token is requested for. Each value is XML-escaped before it is
        /// inserted.
        /// </summary>
        const string RSTSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing' xmlns:u='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'>
                            <s:Header>
                                <a:Action s:mustUnderstand='1'>http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>
                                <a:ReplyTo>
                                    <a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address>
                                </a:ReplyTo>
                                <a:To s:mustUnderstand='1'>{0}</a:To>
                                <o:Security s:mustUnderstand='1' xmlns:o='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'>
                                    <o:UsernameToken>
                                        <o:Username>{1}</o:Username>
                                        <o:Password>{2}</o:Password>
                                    </o:UsernameToken>
                                </o:Security>
                            </s:Header>
                            <s:Body>
                                <t:RequestSecurityToken xmlns:t='http://schemas.xmlsoap.org/ws/2005/02/trust'>
                                    <wsp:AppliesTo xmlns:wsp='http://schemas.xmlsoap.org/ws/2004/09/policy'>
                                        <a:EndpointReference>
                                            <a:Address>{3}</a:Address>
                                        </a:EndpointReference>
                                    </wsp:AppliesTo>
                                    <t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>
                                    <t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>
                                    <t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType>
                                </t:RequestSecurityToken>
                            </s:Body>
                        </s:Envelope>";

        /// <summary>
        /// Built once and reused, since constructing an XmlSerializer for a type is costly.
        /// </summary>
        static readonly XmlSerializer RSTSerializer = new XmlSerializer(typeof(RST));

        /// <summary>
        /// accessToken is "domain:user:password" (or "user:password"); the password is its last field.
        /// </summary>
        public static Task<CookieContainer> GetCookie(string siteUrl, string accessToken)
        {
            return Task<CookieContainer>.Factory.StartNewTCS(tcs =>
            {
                int pos = accessToken.LastIndexOf(':');
                string username = accessToken.Substring(0, pos).Replace(':', '\\');
                string password = accessToken.Substring(pos + 1);

                var req = (HttpWebRequest)WebRequest.Create(STSUrl);
                req.Method = "POST";
                req.ContentType = "application/soap+xml; charset=utf-8";

                // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, so
                // credentials holding them cannot break the envelope.
                var body = string.Format(RSTSOAPTemplate, SecurityElement.Escape(STSUrl), SecurityElement.Escape(username), SecurityElement.Escape(password), SecurityElement.Escape(siteUrl));

                req.SetStringBody(body).ContinueWithTCS(tcs, () =>
                {
                    req.GetXMLResponse<RST>(RSTSerializer).ContinueWithTCS(tcs, rst =>
                    {
                        var response = rst.rstBody.rstResponse;
                        // A refused sign-in comes back as a fault, without a token.
                        if (response == null || response.rst == null || response.rst.bst == null)
                        {
                            tcs.TrySetException(new UnauthorizedAccessException());
                            return;
                        }
                        GetMsoCookies(siteUrl, response).ContinueWithTCS(tcs, cookies =>
                        {
                            var cookieContainer = new CookieContainer();
                            // Both cookies share the host and the expiry taken from the token's
                            // lifetime.
                            cookieContainer.Add(cookies.host, new Cookie("FedAuth", cookies.fedAuth) { Expires = cookies.expires });
                            cookieContainer.Add(cookies.host, new Cookie("rtFa", cookies.rtFa) { Expires = cookies.expires });
                            tcs.TrySetResult(cookieContainer);
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Posts the token to the site's sign-in page, which sets the two cookies and redirects.
        /// </summary>
        static Task<MsoCookies> GetMsoCookies(string siteUrl, RequestSecurityTokenResponse response)
        {
            return Task<MsoCookies>.Factory.StartNewTCS(tcs =>
            {
                // The body is the token text alone, sent with a form content type.
                var req = (HttpWebRequest)WebRequest.Create(siteUrl + SignInPage);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // A CookieContainer must be on the request for HttpWebResponse.Cookies to be
                // filled in.
                req.CookieContainer = new CookieContainer();
                // Redirects are not followed, so the cookies are read from the reply that sets
                // them and not from the page it redirects to.
                req.AllowAutoRedirect = false;

                req.SetStringBody(response.rst.bst).ContinueWithTCS(tcs, () =>
                {
                    req.GetResponseAsync(CancellationToken.None).ContinueWithTCS(tcs, resp =>
                    {
                        // The response is disposed once the cookie values are copied out.
                        using (resp)
                        {
                            var cookies = ((HttpWebResponse)resp).Cookies;
                            // If either cookie is absent, no container is built and the task fails
                            // with UnauthorizedAccessException.
                            if (cookies["FedAuth"] == null || cookies["rtFa"] == null)
                            {
                                tcs.TrySetException(new UnauthorizedAccessException());
                                return;
                            }
                            // Convert.ToDateTime parses the expiry string from the token reply's
                            // lifetime and throws on a malformed value. The cookie host is the
                            // site address as adjusted by FixUriForCookies.
                            tcs.TrySetResult(new MsoCookies
                            {
                                fedAuth = cookies["FedAuth"].Value,
                                rtFa = cookies["rtFa"].Value,
                                expires = Convert.ToDateTime(response.lifeTime.expires),
                                host = SharePointAPI.FixUriForCookies(siteUrl)
                            });
                        }
                    });
                });
            });
        }
    }
}

/*
 * Talks to a SharePoint server through its SOAP web services (Lists, UserGroup and Copy) and
 * through plain HTTP HEAD, PUT and GET for file content, exposing each operation as a task. Each
 * SOAP operation follows the same chain: get a request (the static CreateHttp or the service's
 * own), set the SOAPAction header, fill an XML template with string.Format using escaped values,
 * write the body, then read the reply with one of the shared static XmlSerializers and complete a
 * TaskCompletionSource. Failures go to the HandleException overloads, which turn HTTP errors, SOAP
 * fault bodies and per-item batch error codes into the program's Cloud exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static CloudStorageService.SharePoint.XMLDeserialization;

namespace CloudStorageService.SharePoint
{
    /// <summary>
    /// Stateless helper: the only shared data are the read-only templates, SOAPAction strings,
    /// serializers and suffix table, so calls can run side by side without coordination.
    /// </summary>
    static class SharePointAPI
    {
        /// <summary>
        /// SOAPAction header values; each operation sets one of these before writing its body, and
        /// it has to match the operation element inside the body template it sends, so a template
        /// and its action must change together.
        /// </summary>
        const string GetListCollectionSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/GetListCollection";
        const string GetListSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/GetList";
        const string CreateListSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/AddList";
        const string DeleteListSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/DeleteList";
        const string GetUserInfoSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/directory/GetUserInfo";
        const string GetListItemsSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/GetListItems";
        const string UpdateListItemsSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/UpdateListItems";
        const string CopyListItemsSOAPAction = @"http://schemas.microsoft.com/sharepoint/soap/CopyIntoItemsLocal";

        /// <summary>
        /// Has no placeholders, so Login and ListRoot send it as it stands without passing it
        /// through string.Format.
        /// </summary>
        const string GetListCollectionSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetListCollection xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                </GetListCollection>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} is the list name or id; GetDocumentListMetadata escapes it with
        /// SecurityElement.Escape before inserting it.
        /// </summary>
        const string GetListSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                </GetList>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} is the list name, {1} the description and {2} the template id; CreateDocumentLibrary
        /// fills {0} and {1} with the same escaped name.
        /// </summary>
        const string CreateListSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <AddList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <description>{1}</description>
                                    <templateID>{2}</templateID>
                                </AddList>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} is the list id, escaped by DeleteList before it is inserted.
        /// </summary>
        const string DeleteListSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <DeleteList xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                </DeleteList>
                            </soap:Body>
                        </soap:Envelope>";

        const string GetUserInfoSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetUserInfo xmlns='http://schemas.microsoft.com/sharepoint/soap/directory/'>
                                    <userLoginName>{0}</userLoginName>
                                </GetUserInfo>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// Shared by ListFolder and GetMetadata. {1} is inserted as raw markup, so it must already
        /// be valid and escaped; {2} is the folder and {3} the paging position. The server returns
        /// at most 1000 rows per call, so a longer folder is read one page at a time by calling
        /// ListFolder again with a position value.
        /// </summary>
        const string GetDocumentListSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <GetListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <viewFields>
                                        <ViewFields>
                                            <FieldRef Name='FileSizeDisplay' />
                                        </ViewFields>
                                    </viewFields>
                                    <rowLimit>1000</rowLimit>
                                    <!-- Below query element is null for listing whole folder or retrieving a document data in the folder -->
                                    <query>
                                        <Query>
                                            {1}
                                        </Query>
                                    </query>
                                    <queryOptions>
                                        <QueryOptions>
                                            <Folder>{2}</Folder>
                                            <Paging ListItemCollectionPositionNext='{3}' />
                                        </QueryOptions>
                                    </queryOptions>
                                </GetListItems>
                            </soap:Body>
                        </soap:Envelope>";

        /// <summary>
        /// {0} is the list id and {1} holds Method elements. Every caller here puts exactly one
        /// Method with ID 1 into the batch, which is why the reply handlers read only result[0];
        /// errors for that method come back in the result entry and are checked with
        /// HandleException(Result).
        /// </summary>
        const string UpdateListItemsSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <listName>{0}</listName>
                                    <updates>
                                        <Batch OnError='Continue' PreCalc='TRUE'>
                                            {1}
                                        </Batch>
                                   </updates>
                               </UpdateListItems>
                           </soap:Body>
                       </soap:Envelope>";

        /// <summary>
        /// {0} is the absolute source URL and {1} the single destination URL, both built in Copy
        /// from the site URL and a percent-escaped path.
        /// </summary>
        const string CopyListItemsSOAPTemplate = @"<?xml version='1.0' encoding='utf-8'?>
                        <soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>
                            <soap:Body>
                                <CopyIntoItemsLocal xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
                                    <SourceUrl>{0}</SourceUrl>
                                    <DestinationUrls>
                                        <string>{1}</string>
                                   </DestinationUrls>
                               </CopyIntoItemsLocal>
                           </soap:Body>
                       </soap:Envelope>";

        /// <summary>
        /// Filter that matches items whose FileLeafRef equals {0}; GetMetadata escapes the file
        /// name before formatting, and the finished fragment is then placed into the {1} slot of
        /// GetDocumentListSOAPTemplate without further escaping.
        /// </summary>
        const string RetrieveDocumentDataQueryTemplate = @"<Where>
                                                                       <Eq>
                                                                           <FieldRef Name='FileLeafRef'/>
                                                                           <Value Type='Text'>{0}</Value>
                                                                       </Eq>
                                                                   </Where>";

        /// <summary>
        /// Placeholders, in order: Method ID, Cmd, ID field, FSObjType and BaseName, all supplied
        /// by CreateFolder.
        /// </summary>
        const string CreateFolderMethodTemplate = @"<Method ID='{0}' Cmd='{1}'>
                                                                <Field Name='ID'>{2}</Field>
                                                                <Field Name='FSObjType'>{3}</Field>
                                                                <Field Name='BaseName'>{4}</Field>
                                                            </Method>";

        /// <summary>
        /// {2} is the item id (owsId) and {3} the full FileRef, which DeleteItem builds from the
        /// site URL plus the item path.
        /// </summary>
        const string DeleteItemMethodTemplate = @"<Method ID='{0}' Cmd='{1}'>
                                                              <Field Name='ID'>{2}</Field>
                                                              <Field Name='FileRef'>{3}</Field>
                                                          </Method>";

        /// <summary>
        /// RenameItem writes the same new name, without extension, into both BaseName and Title;
        /// {4} receives the caller's item type.
        /// </summary>
        const string RenameItemsMethodTemplate = @"<Method ID='{0}' Cmd='{1}'>
                                                               <Field Name='ID'>{2}</Field>
                                                               <Field Name='FileRef'>{3}</Field>
                                                               <Field Name='FSObjType'>{4}</Field>
                                                               <Field Name='BaseName'>{5}</Field>
                                                               <Field Name='Title'>{6}</Field>
                                                           </Method>";

        /// <summary>
        /// {3} is the current path and {4} the destination path; Move passes both without the site
        /// URL prefix.
        /// </summary>
        const string MoveItemsMethodTemplate = @"<Method ID='{0}' Cmd='{1}'>
                                                             <Field Name='ID'>{2}</Field>
                                                             <Field Name='FileRef'>{3}</Field>
                                                             <Field Name='MoveNewUrl'>{4}</Field>
                                                         </Method>";

        /// <summary>
        /// Built once and reused by every call, because constructing an XmlSerializer generates
        /// serialization code and is costly; ErrorStatusSerializer is used only by
        /// HandleException&lt;T&gt; to read SOAP fault bodies.
        /// </summary>
        static readonly XmlSerializer AllListsSerializer = new XmlSerializer(typeof(AllLists));
        static readonly XmlSerializer ListInfoSerializer = new XmlSerializer(typeof(ListInfo));
        static readonly XmlSerializer NewListSerializer = new XmlSerializer(typeof(NewList));
        static readonly XmlSerializer UserInfoSerializer = new XmlSerializer(typeof(UserInfo));
        static readonly XmlSerializer ItemsSerializer = new XmlSerializer(typeof(Items));
        static readonly XmlSerializer UpdateItemsSerializer = new XmlSerializer(typeof(UpdateItems));
        static readonly XmlSerializer ErrorStatusSerializer = new XmlSerializer(typeof(ErrorStatus));

        /// <summary>
        /// Name endings rejected by IsLegalFileName; the comparison there ignores case, so entries
        /// need not be repeated in other casings.
        /// </summary>
        static readonly string[] IllegalEndStringsForFolderFileName = { ".files", "_files", "-Dateien", "_fichiers", "_bestanden", "_file", "_archivos", 
                                                                        "-filer", "_tiedostot", "_pliki", "_soubory", "_elemei", "_ficheiros", "_arquivos",
                                                                        "_dosyalar", "_datoteke", "_fitxers", "_failid", "_fails", "_bylos", "_fajlovi", "_fitxategiak" };

        /// <summary>
        /// Builds a POST request with one of two kinds of authentication. With isSharePointOnline
        /// set, cookieContainer has to be non-null and its cookies are copied into a Cookie header;
        /// otherwise accessToken has to be a three-part colon-separated token that becomes a
        /// NetworkCredential. The headers set here suit the SOAP calls; callers that need another
        /// verb change Method afterwards.
        /// </summary>
        public static System.Net.HttpWebRequest CreateHttp(string url, string accessToken, CookieContainer cookieContainer = null, bool isSharePointOnline = false)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            if (isSharePointOnline)
            {
                // Cookies are looked up under the www form of the URL that FixUriForCookies
                // produces, not under the URL as given.
                Uri uri = FixUriForCookies(url);
                foreach (Cookie cookie in cookieContainer.GetCookies(uri))
                {
                    // Appends name=value; for each cookie, so cookies a=1 and b=2 give a header of
                    // a=1;b=2;.
                    request.Headers["Cookie"] += cookie.Name + "=" + cookie.Value + ";";
                }
            }
            else
            {
                // Token fields are used as domain, user name, password in that order: a token
                // D:u:p gives user u, password p and domain D.
                string[] loginInfo = DeserializeToken(accessToken);
                request.Credentials = new NetworkCredential(loginInfo[1], loginInfo[2], loginInfo[0]);
            }

            request.ContentType = "text/xml;charset=utf-8";
            request.Accept = "text/xml";
            request.Method = "POST";

            return request;
        }

        /// <summary>
        /// Checks that a site is reachable with the given credentials by asking for its list
        /// collection, and yields that list's web URL with leading slashes removed, so /sites/team
        /// becomes sites/team. It uses the static CreateHttp directly, and siteUrl must end with a
        /// slash because the service path is appended without one.
        /// </summary>
        public static Task<string> Login(string siteUrl, string accessToken, CookieContainer cookie = null, bool isSharePointOnline = false)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                var req = SharePointAPI.CreateHttp(siteUrl + "_vti_bin/Lists.asmx", accessToken, cookie, isSharePointOnline);
                req.Headers["SOAPAction"] = SharePointAPI.GetListCollectionSOAPAction;

                // The SOAPAction header is set and the body written before the response is
                // requested; the response continuation runs only after the body write finishes.
                req.SetStringBody(GetListCollectionSOAPTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<AllLists>(AllListsSerializer).ContinueWithExceptionHandlerTCS(tcs, (AllLists allLists) =>
                        {
                            // Takes the first list of the collection, so it relies on the reply
                            // holding at least one list.
                            var tempListItem = allLists.listsBody.listsResponse.listsResult.lists.listItems[0];

                            tcs.TrySetResult(tempListItem.webFullUrl.TrimStart('/'));
                        },
                        SharePointAPI.HandleException);
                    },
                SharePointAPI.HandleException);
            });
        }

        /// <summary>
        /// Same request as Login, but sent through the service's own CreateHttp and returning the
        /// whole deserialized list collection.
        /// </summary>
        public static Task<AllLists> ListRoot(SharePointService service)
        {
            return Task<AllLists>.Factory.StartNewTCS((tcs) =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = SharePointAPI.GetListCollectionSOAPAction;

                    req.SetStringBody(SharePointAPI.GetListCollectionSOAPTemplate).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<AllLists>(AllListsSerializer).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Asks the UserGroup service for the current user, whose login name comes from the
        /// service's stored token. A token that is null or not exactly three fields makes
        /// DeserializeToken throw UnauthorizedAccessException. The cancellation token is handed
        /// only to the body write.
        /// </summary>
        public static Task<UserInfo> GetAccountInfo(SharePointService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<UserInfo>.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/usergroup.asmx").ContinueWithTCS(tcs, req =>
                {
                    string[] loginInfo = SharePointAPI.DeserializeToken(service._accessToken);
                    var body = string.Format(SharePointAPI.GetUserInfoSOAPTemplate, SecurityElement.Escape(loginInfo[0] + "\\" + loginInfo[1]));

                    req.Headers["SOAPAction"] = SharePointAPI.GetUserInfoSOAPAction;

                    req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UserInfo>(UserInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Reads one page of items in folderPath of the given list; nextPagePosition selects which
        /// page, and the returned Items hold at most 1000 rows.
        /// </summary>
        public static Task<Items> ListFolder(string folderPath, string listId, string nextPagePosition, SharePointService service)
        {
            return Task<Items>.Factory.StartNewTCS((tcs) =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = SharePointAPI.GetListItemsSOAPAction;

                    // The query slot gets an empty string, so no filter is applied and the
                    // folder's items are listed.
                    var body = string.Format(SharePointAPI.GetDocumentListSOAPTemplate,
                                                                            SecurityElement.Escape(listId),
                                                                            string.Empty,
                                                                            SecurityElement.Escape(folderPath),
                                                                            SecurityElement.Escape(nextPagePosition));

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<Items>(ItemsSerializer).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Fetches the definition of a single list by its id with the GetList call and returns it
        /// as ListInfo.
        /// </summary>
        public static Task<ListInfo> GetDocumentListMetadata(string listId, SharePointService service)
        {
            return Task<ListInfo>.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    req.Headers["SOAPAction"] = SharePointAPI.GetListSOAPAction;

                    var body = string.Format(SharePointAPI.GetListSOAPTemplate, SecurityElement.Escape(listId));

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<ListInfo>(ListInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Looks up one file by splitting its path into folder and file name and running
        /// GetListItems in that folder with a FileLeafRef filter on the name; the returned Items
        /// hold the matching rows.
        /// </summary>
        public static Task<Items> GetMetadata(string filePath, string listId, SharePointService service)
        {
            return Task<Items>.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    // The split is at the last slash: Docs/a/b.txt gives fileName b.txt and
                    // folderPath Docs/a. A path with no slash gives b.txt for both.
                    int lastPos = filePath.LastIndexOf('/');
                    string fileName = (lastPos == -1) ? filePath : filePath.Substring(lastPos + 1);
                    string query = string.Format(RetrieveDocumentDataQueryTemplate, SecurityElement.Escape(fileName));
                    string folderPath = (lastPos == -1) ? filePath : filePath.Substring(0, lastPos);
                    // The query is inserted as it stands because it is markup whose value was
                    // escaped above; the paging slot stays empty, so only the first page is asked
                    // for.
                    var body = string.Format(SharePointAPI.GetDocumentListSOAPTemplate, SecurityElement.Escape(listId), query, SecurityElement.Escape(folderPath), string.Empty);

                    req.Headers["SOAPAction"] = SharePointAPI.GetListItemsSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<Items>(ItemsSerializer).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Creates a list named libraryName, using the same escaped string as its description and
        /// passing template id 101 as a literal. The cancellation token reaches both the body write
        /// and the response read.
        /// </summary>
        public static Task<NewList> CreateDocumentLibrary(string libraryName, SharePointService service, CancellationToken cancellationToken)
        {
            return Task<NewList>.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    var escapedLibraryName = SecurityElement.Escape(libraryName);
                    var body = string.Format(SharePointAPI.CreateListSOAPTemplate, escapedLibraryName, escapedLibraryName, "101");

                    req.Headers["SOAPAction"] = SharePointAPI.CreateListSOAPAction;

                    req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<NewList>(NewListSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Adds a folder through an UpdateListItems batch with a single New method. The returned
        /// FileItem comes from the first result, and a nonzero error code in that result is turned
        /// into a Cloud exception by HandleException(Result) before any result is set.
        /// </summary>
        public static Task<FileItem> CreateFolder(string folderPath, string listId, string folderName, SharePointService service, CancellationToken cancellationToken)
        {
            return Task<FileItem>.Factory.StartNewTCS((tcs) =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    // BaseName is the folder path without its first segment plus the new name:
                    // folderPath Lib/sub with folderName Reports gives sub/Reports. GetFolderPath
                    // returns null when folderPath has no slash. The folder name goes through
                    // EscapeDataName, which also doubles backslashes.
                    var method = string.Format(SharePointAPI.CreateFolderMethodTemplate,
                                                                                "1",
                                                                                "New",
                                                                                "New",
                                                                                "1",
                                                                                SecurityElement.Escape(GetFolderPath(folderPath)) + "/" + EscapeDataName(folderName));

                    var body = string.Format(SharePointAPI.UpdateListItemsSOAPTemplate, SecurityElement.Escape(listId), method);

                    req.Headers["SOAPAction"] = SharePointAPI.UpdateListItemsSOAPAction;

                    req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, (UpdateItems updateItem) =>
                        {
                            // Only the first result is read because the batch carries one method;
                            // TrySetResult is reached only when HandleException(Result) finds the
                            // success code.
                            var result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];

                            HandleException(result);

                            tcs.TrySetResult(result.fileItem);
                        },
                        SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Uploads content in two steps: a HEAD request to the file's URL, then a PUT that streams
        /// the body. The whole path goes through Uri.EscapeDataString, which escapes slashes too,
        /// so Docs/a b.txt becomes Docs%2Fa%20b.txt. length and streamAction are handed to
        /// SetStreamBody for the PUT.
        /// </summary>
        public static Task UploadFile(string filePath, long length, Func<long, Stream, Task> streamAction, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp(Uri.EscapeDataString(filePath)).ContinueWithTCS(tcs, req =>
                {
                    // Lets requests share an authenticated connection, so the HEAD and the PUT
                    // that follows can use the same one.
                    req.SetUnsafeAuthenticatedConnectionSharing(true);
                    req.Method = "HEAD";

                    // The HEAD's outcome is inspected only through task.Status; its response
                    // content is not used.
                    req.GetVoidResponse(cancellationToken).ContinueWithTCSTask(tcs, task =>
                    {
                        // A HEAD that completes and a HEAD that faults both lead to the PUT, so a
                        // failed HEAD does not stop the upload; only a canceled HEAD ends the task
                        // as canceled.
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                            case TaskStatus.Faulted:
                                var exception = task.Exception;

                                // A new request is created for the PUT because an HttpWebRequest
                                // that has already been sent cannot be sent again.
                                service.CreateHttp(Uri.EscapeDataString(filePath)).ContinueWithTCS(tcs, req1 =>
                                {
                                    req1.SetUnsafeAuthenticatedConnectionSharing(true);
                                    req1.Method = "PUT";

                                    req1.SetStreamBody(length, streamAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                                    {
                                        req1.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                                    },
                                    SharePointAPI.HandleException);
                                });
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Downloads a file with a GET to its percent-escaped path and hands the response to
        /// streamAction through GetStreamResponse; errors go through HandleException like the SOAP
        /// calls.
        /// </summary>
        public static Task DownloadFile(string filePath, Func<long, Stream, Task> streamAction, SharePointService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp(Uri.EscapeDataString(filePath)).ContinueWithTCS(tcs, req =>
                {
                    req.Method = "GET";

                    req.GetStreamResponse(streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Renames an item through an UpdateListItems batch with a single Update method. The
        /// extension is dropped from newName before use, so Plan.v2.docx becomes Plan.v2. FileRef
        /// is the site URL plus filePath, and itemType is written into FSObjType.
        /// </summary>
        public static Task<FileItem> RenameItem(string filePath, string listId, string owsId, string itemType, string newName, SharePointService service)
        {
            return Task<FileItem>.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    // GetFileNameWithoutExtension already escapes the name with EscapeDataName,
                    // which is why newName is inserted below without SecurityElement.Escape;
                    // escaping it again would turn &amp; into &amp;amp;.
                    newName = SharePointAPI.GetFileNameWithoutExtension(newName);

                    var method = string.Format(SharePointAPI.RenameItemsMethodTemplate,
                                                                                "1",
                                                                                "Update",
                                                                                SecurityElement.Escape(owsId),
                                                                                SecurityElement.Escape(service._siteUrl + filePath),
                                                                                SecurityElement.Escape(itemType),
                                                                                newName,
                                                                                newName);

                    var body = string.Format(SharePointAPI.UpdateListItemsSOAPTemplate, SecurityElement.Escape(listId), method);

                    req.Headers["SOAPAction"] = SharePointAPI.UpdateListItemsSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer).ContinueWithExceptionHandlerTCS(tcs, (UpdateItems updateItem) =>
                        {
                            // The single result is checked for an error code, and on success its
                            // FileItem becomes the task's result.
                            var result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];

                            HandleException(result);

                            tcs.TrySetResult(result.fileItem);
                        },
                        SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Deletes a whole list by id; the reply body is not read, so the task completes as soon as
        /// a response arrives without an HTTP error.
        /// </summary>
        public static Task DeleteList(string listId, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    var body = string.Format(SharePointAPI.DeleteListSOAPTemplate, SecurityElement.Escape(listId));

                    req.Headers["SOAPAction"] = SharePointAPI.DeleteListSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Deletes one item through an UpdateListItems batch with a single Delete method; the item
        /// is named both by owsId and by its full URL, built from the site URL plus filePath.
        /// </summary>
        public static Task DeleteItem(string filePath, string listId, string owsId, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    var method = string.Format(SharePointAPI.DeleteItemMethodTemplate,
                                                                                "1",
                                                                                "Delete",
                                                                                SecurityElement.Escape(owsId),
                                                                                SecurityElement.Escape(service._siteUrl + filePath));

                    var body = string.Format(SharePointAPI.UpdateListItemsSOAPTemplate, SecurityElement.Escape(listId), method);

                    req.Headers["SOAPAction"] = SharePointAPI.UpdateListItemsSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer).ContinueWithExceptionHandlerTCS(tcs, (UpdateItems updateItem) =>
                        {
                            // The result carries no data needed here; it is read only so a nonzero
                            // error code can be turned into an exception before the task
                            // completes.
                            var result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];

                            HandleException(result);

                            tcs.TrySetResult();
                        },
                        SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Copies a file within the site through Copy.asmx. Both paths are percent-escaped as a
        /// whole and prefixed with the site URL, so the server receives absolute URLs; the reply
        /// body is not read.
        /// </summary>
        public static Task Copy(string srcFilePath, string dstFilePath, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Copy.asmx").ContinueWithTCS(tcs, req =>
                {
                    var body = string.Format(CopyListItemsSOAPTemplate, 
                                                                    service._siteUrl + Uri.EscapeDataString(srcFilePath),
                                                                    service._siteUrl + Uri.EscapeDataString(dstFilePath));

                    req.Headers["SOAPAction"] = SharePointAPI.CopyListItemsSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Moves an item through an UpdateListItems batch with a single Move method. Unlike
        /// DeleteItem and RenameItem, both paths are sent without the site URL prefix and are only
        /// escaped for XML.
        /// </summary>
        public static Task Move(string filePath, string dstFilePath, string listId, string owsId, SharePointService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.CreateHttp("_vti_bin/Lists.asmx").ContinueWithTCS(tcs, req =>
                {
                    var method = string.Format(SharePointAPI.MoveItemsMethodTemplate,
                                                                                "1",
                                                                                "Move",
                                                                                SecurityElement.Escape(owsId),
                                                                                SecurityElement.Escape(filePath),
                                                                                SecurityElement.Escape(dstFilePath));

                    var body = string.Format(SharePointAPI.UpdateListItemsSOAPTemplate, SecurityElement.Escape(listId), method);

                    req.Headers["SOAPAction"] = SharePointAPI.UpdateListItemsSOAPAction;

                    req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetXMLResponse<UpdateItems>(UpdateItemsSerializer).ContinueWithExceptionHandlerTCS(tcs, (UpdateItems updateItem) =>
                        {
                            // As in DeleteItem, the single result is checked for its error code
                            // before the task completes with no value.
                            var result = updateItem.itemBody.listItemsResponse.listItemsResult.results.result[0];

                            HandleException(result);

                            tcs.TrySetResult();
                        },
                        SharePointAPI.HandleException);
                    },
                    SharePointAPI.HandleException);
                });
            });
        }

        /// <summary>
        /// Sends no request: the link is just the site URL with path appended, unescaped, wrapped
        /// in a Uri.
        /// </summary>
        public static Task<Uri> GetShareLink(string path, SharePointService service)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                tcs.TrySetResult(new Uri(service._siteUrl + path));
            });
        }

        public static Uri FixUriForCookies(string Url)
        {
            Uri uri = new Uri(Url);

            if (!uri.Host.StartsWith("www"))
            {
                if (uri.Scheme == "http")
                {
                    uri = new Uri(Url.Replace("http://", "http://www."));
                }
                else if (uri.Scheme == "https")
                {
                    uri = new Uri(Url.Replace("https://", "https://www."));
                }
            }

            return uri;
        }

        /// <summary>
        /// Returns false when name ends with any entry of IllegalEndStringsForFolderFileName,
        /// ignoring case: Report_FILES is rejected, but report.files.txt passes because only the
        /// ending is compared.
        /// </summary>
        public static bool IsLegalFileName(string name)
        {
            foreach (var illegalEndStrings in IllegalEndStringsForFolderFileName)
            {
                if (name.EndsWith(illegalEndStrings, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits a token of the form domain:user:password on colons. A null token or any count of
        /// parts other than three throws UnauthorizedAccessException, so a field that itself
        /// contains a colon makes the token unusable; empty fields pass, as :: gives three empty
        /// strings.
        /// </summary>
        static string[] DeserializeToken(string accessToken)
        {
            if (accessToken == null) throw new UnauthorizedAccessException();

            string[] loginInfo = accessToken.Split(':');

            if (loginInfo.Length != 3) throw new UnauthorizedAccessException();

            return loginInfo;
        }

        /// <summary>
        /// Cuts at the last dot and escapes what is left: a.b.c gives a.b, a name without a dot is
        /// kept whole, and .hidden gives an empty string because the dot is at position 0.
        /// </summary>
        private static string GetFileNameWithoutExtension(string path)
        {
            int pos = path.LastIndexOf('.');
            if (pos == -1)
            {
                return EscapeDataName(path);
            }
            return EscapeDataName(path.Substring(0, pos));
        }

        /// <summary>
        /// Drops everything up to and including the first slash: Lib/a/b gives a/b, Lib/ gives an
        /// empty string, and Lib gives null.
        /// </summary>
        private static string GetFolderPath(string path)
        {
            int pos = path.IndexOf('/');
            if (pos == -1)
            {
                return null;
            }
            return path.Substring(pos + 1);
        }

        /// <summary>
        /// Backslashes are doubled first and ampersands escaped before the other characters, so
        /// entities created by later replacements are not escaped again: a&amp;b's becomes
        /// a&amp;amp;b&amp;apos;s.
        /// </summary>
        private static string EscapeDataName(string name)
        {
            return name.Replace(@"\", @"\\")
                          .Replace("&", "&amp;")
                          .Replace("<", "&lt;")
                          .Replace(">", "&gt;")
                          .Replace("'", "&apos;")
                          .Replace("\"", "&quot;");
        }

        /// <summary>
        /// Checks one UpdateListItems result. Only the exact string 0x00000000 counts as success;
        /// each listed code throws the Cloud exception it is mapped to, with two codes both mapped
        /// to CloudInvaildFileNameException. Any other code throws CloudUnknownException with the
        /// server's error text. The comparison is exact, so codes must match these lower-case hex
        /// strings.
        /// </summary>
        private static void HandleException(Result result)
        {
            if (result.ErrorCode != "0x00000000")
            {
                if (result.ErrorCode == "0x81020073")
                {
                    throw new CloudInvaildFileNameException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x800700ce")
                {
                    throw new CloudPathTooLongException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x81020020")
                {
                    throw new CloudFileNotFoundException(new Exception(result.ErrorText));
                }
                else if (result.ErrorCode == "0x80070005")
                {
                    throw new CloudAccessDeniedException(result.ErrorText);
                }
                else if (result.ErrorCode == "0x8102003d")
                {
                    throw new CloudDeleteNotSupportException();
                }
                else if (result.ErrorCode == "0x81020030")
                {
                    throw new CloudInvaildFileNameException(new Exception(result.ErrorText));
                }
                else
                {
                    throw new CloudUnknownException(result.ErrorText, null);
                }
            }
        }

        /// <summary>
        /// Failure handler passed into the task chains; it completes tcs with a translated
        /// exception and looks only at the first inner exception. An HTTP error response is first
        /// read as a SOAP fault body; a WebException without an HTTP response is mapped by its
        /// WebExceptionStatus; anything else goes to HandleOtherException.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            if (exception.InnerException is WebException)
            {
                WebException we = exception.InnerException as WebException;
                
                if (we.Response is HttpWebResponse)
                {
                    var response = we.Response as HttpWebResponse;
                    var status = response.StatusCode;

                    // For BadGateway the response body is not read: the response is disposed and
                    // the task fails with CloudNoNetworkConnnectionException straight away.
                    if (status == HttpStatusCode.BadGateway)
                    {
                        response.Dispose();

                        tcs.TrySetException(new CloudNoNetworkConnnectionException(we));

                        return;
                    }

                    // Reads the error body asynchronously. If it parses as a SOAP fault, its
                    // detail code decides the exception; if it doesn't, the HTTP status code is
                    // used instead; if the read is canceled, tcs is canceled too.
                    response.GetXMLResponse<ErrorStatus>(ErrorStatusSerializer).ContinueWithTCSTask(tcs, new Action<Task<ErrorStatus>>(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                ErrorStatus error = task.Result;
                                tcs.TrySetException(SharePointAPI.HandleExceptionError(error, we));
                                break;
                            case TaskStatus.Faulted:
                                var exception_u = task.Exception;
                                tcs.TrySetException(SharePointAPI.HandleExceptionResponseStatus(status, we));
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    }));
                }
                else
                {
                    // No HTTP response exists here, for example when the name could not be
                    // resolved or the connection failed, so only the WebExceptionStatus is left to
                    // go on.
                    tcs.TrySetException(SharePointAPI.HandleWebExceptionStatus(we.Status, we));
                }
            }
            else
            {
                tcs.TrySetException(SharePointAPI.HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Reads the fault detail; the one code listed becomes CloudFileNotFoundException, and
        /// every other code becomes CloudUnknownException carrying both the error text and the
        /// code.
        /// </summary>
        private static Exception HandleExceptionError(ErrorStatus error, WebException webException)
        {
            var detail = error.errorBody.errorFault.errorDetail;

            if (detail.errorcode == "0x82000006")
            {
                return new CloudFileNotFoundException(detail.errorstring, null, webException);
            }
            else
            {
                return new CloudUnknownException(detail.errorstring, detail.errorcode, webException);
            }
        }

        /// <summary>
        /// Maps HTTP status codes to the program's exceptions; Unauthorized becomes the standard
        /// UnauthorizedAccessException, and any status not listed returns the original WebException
        /// unchanged.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(null, webException);
                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.Unauthorized:
                    return new UnauthorizedAccessException(null, webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                default:
                    return webException;
            }
        }

        /// <summary>
        /// Maps transport failures: a name resolution failure counts as no network, and connect
        /// failures and timeouts get their own exceptions; any other status returns the original
        /// WebException.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return new CloudNoNetworkConnnectionException(webException);
                case WebExceptionStatus.ConnectFailure:
                    return new CloudConnectFailureException(webException);
                case WebExceptionStatus.Timeout:
                    return new CloudTimeOutException(webException);
                default:
                    return webException;
            }
        }

        /// <summary>
        /// Wraps an IOException, such as a connection dropped mid-transfer, in
        /// CloudConnectionClosedException; every other exception is returned as it came in.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            if (exception is IOException)
            {
                return new CloudConnectionClosedException(exception as IOException);
            }

            return exception;
        }
    }
}

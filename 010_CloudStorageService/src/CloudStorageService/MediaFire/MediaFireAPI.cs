/*
 * Wraps the MediaFire REST API as static, task-returning calls made on behalf of a
 * MediaFireService. Each public method builds a query URL from one of the templates below. It then
 * hands the service an action that sets the HTTP method, sends the request, deserializes the JSON
 * reply with a shared serializer and completes a TaskCompletionSource. Uploads run in stages: send
 * the bytes, read back an upload key, then poll poll_upload every three seconds until the reported
 * status is 99. Most request failures pass through HandleException, which turns web errors, HTTP
 * status codes and MediaFire error codes into Cloud* exceptions.
 */
using CloudStoragePicker;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Threading;

namespace CloudStorageService.MediaFire
{
    /// <summary>
    /// The only fields are read-only URL templates and serializers, set once when the type
    /// initializes, so calls share no mutable state.
    /// </summary>
    internal static class MediaFireAPI
    {
        #region MediaFire API

        /// <summary>
        /// Resolved once through ServiceSettings.Address with a built-in fallback; every template
        /// below concatenates it, so the base stays fixed for the life of the process.
        /// </summary>
        private static readonly string MediaFire = ServiceSettings.Address("MediaFire.www.mediafire.com", "https://www.mediafire.com");
        /// <summary>
        /// {0} is the API group and {1} the method, e.g. Format(..., "user", "get_info") yields
        /// .../api/user/get_info.php?response_format=json; because the query string already starts
        /// here, every parameter appended later begins with '&amp;'.
        /// </summary>
        private static readonly string MediaFireAPIURL = MediaFire + "/api/{0}/{1}.php?response_format=json";
        private static readonly string MediaFireUserAPIURL = MediaFire + "/api/user/{0}.php?response_format=json";
        /// <summary>
        /// {0} is the file method and {1} the quick key, inserted exactly as the caller passes it,
        /// with no escaping.
        /// </summary>
        private static readonly string MediaFireFileAPIURL = MediaFire + "/api/file/{0}.php?quick_key={1}&response_format=json";
        /// <summary>
        /// {0} is the folder method and {1} the folder key, inserted as given.
        /// </summary>
        private static readonly string MediaFireFolderAPIURL = MediaFire + "/api/folder/{0}.php?folder_key={1}&response_format=json";
        /// <summary>
        /// Shared by the upload, poll_upload and pre_upload calls; each adds its own parameters
        /// after response_format.
        /// </summary>
        internal static readonly string MediaFireUploadAPIURL = MediaFire + "/api/upload/{0}.php?response_format=json";

        #endregion

        #region Serializer

        /// <summary>
        /// Each serializer is built once and reused by every call that reads the matching response
        /// type.
        /// </summary>
        private static readonly DataContractJsonSerializer GetSessionResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(GetSessionResponseMessage));

        private static readonly DataContractJsonSerializer FileInfoResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(FileInfoResponseMessage));

        private static readonly DataContractJsonSerializer AccountInfoResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(AccountInfoResponseMessage));

        private static readonly DataContractJsonSerializer GetShareLinksResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(GetShareLinksResponseMessage));

        private static readonly DataContractJsonSerializer FolderInfoResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(FolderInfoResponseMessage));

        private static readonly DataContractJsonSerializer UploadedResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(UploadedResponseMessage));

        private static readonly DataContractJsonSerializer PollUploadResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(PollUploadResponseMessage));

        private static readonly DataContractJsonSerializer FolderCreatedResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(FolderCreatedResponseMessage));

        private static readonly DataContractJsonSerializer FolderListedResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(FolderListedResponseMessage));

        private static readonly DataContractJsonSerializer FileListedResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(FileListedResponseMessage));

        private static readonly DataContractJsonSerializer PreResumableUploadResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(PreResumableUploadResponseMessage));

        /// <summary>
        /// Used only in HandleException, to read the JSON body that comes with an HTTP error
        /// response.
        /// </summary>
        private static readonly DataContractJsonSerializer ErrorResponseMessageSerializer
            = new DataContractJsonSerializer(typeof(ErrorResponseMessage));

        #endregion

        #region MediaFire REST API Method

        /// <summary>
        /// Sends a GET to user/get_info and resolves with the detailedInfo part of the reply; a
        /// failed request is converted by HandleException.
        /// </summary>
        public static Task<AccountDetailedInfo> GetAccountInfo(MediaFireService service)
        {
            string url = String.Format(MediaFireAPIURL, "user", "get_info");
            // The service supplies the TaskCompletionSource and request; the action's job is to
            // finish that source with the parsed value or a mapped exception.
            System.Action<TaskCompletionSource<AccountDetailedInfo>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<AccountInfoResponseMessage>(AccountInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.detailedInfo),
                        HandleException<AccountDetailedInfo>);
            };

            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Sends a GET to file/get_info for the quick key and resolves with the fileInfo part of
        /// the reply.
        /// </summary>
        public static Task<FileInfo> GetFileInfo(string fileId, MediaFireService service)
        {
            string url = String.Format(MediaFireFileAPIURL, "get_info", fileId);
            Action<TaskCompletionSource<FileInfo>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<FileInfoResponseMessage>(FileInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.fileInfo),
                        HandleException<FileInfo>);
            };

            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Sends a GET to folder/get_info for the folder key and resolves with the folderInfo part
        /// of the reply.
        /// </summary>
        public static Task<FolderInfo> GetFolderInfo(string folderId, MediaFireService service)
        {
            string url = String.Format(MediaFireFolderAPIURL, "get_info", folderId);
            Action<TaskCompletionSource<FolderInfo>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<FolderInfoResponseMessage>(FolderInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.folderInfo),
                        HandleException<FolderInfo>);
            };

            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Does not go through the service and sends no session_token; it builds the request from
        /// the credential URL itself and resolves with the tokenString field of the reply.
        /// </summary>
        public static Task<string> GetAccessToken(string email, string password, string applicationId, string signature)
        {
            string url = CombineGetSessionTokenURL(email, password, applicationId, signature);
            // The request is created before the task starts, so an unusable URL throws from
            // HttpWebRequest.Create straight to the caller instead of faulting the returned task.
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Method = "GET";

            return Task.Factory.StartNewTCS<string>((tcs) =>
            {
                req.GetJsonResponse<GetSessionResponseMessage>(GetSessionResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.tokenString),
                        HandleException<string>);
            });
        }

        /// <summary>
        /// The name is checked locally before any network traffic; a failing name throws
        /// ArgumentException synchronously rather than returning a faulted task.
        /// </summary>
        public static Task RenameFile(string fileId, string newFileName, MediaFireService service)
        {
            // Passes only for a non-null name of 3 to 255 characters: "ab" fails, "abc" passes,
            // and a 256-character name fails.
            if (!IsNewNameValid(newFileName))
            {
                throw new ArgumentException("Invalid file name", newFileName);
            }

            // EscapeDataString keeps the name from breaking the query, e.g. "a b&c" is sent as
            // "a%20b%26c".
            string url = String.Format(MediaFireFileAPIURL, "update", fileId) + "&filename=" + Uri.EscapeDataString(newFileName);
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// Unlike RenameFile, no length check is made here; the escaped name goes straight to
        /// folder/update.
        /// </summary>
        public static Task RenameFolder(string folderId, string newName, MediaFireService service)
        {
            string url = String.Format(MediaFireFolderAPIURL, "update", folderId) + "&foldername=" + Uri.EscapeDataString(newName);
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// folder_key here names the destination folder; both keys are appended without escaping.
        /// </summary>
        public static Task MoveFile(string fileId, string folderId, MediaFireService service)
        {
            string url = String.Format(MediaFireFileAPIURL, "move", fileId) + "&folder_key=" + folderId;
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// Uses the generic template because folder/move takes a source and a destination key
        /// instead of a single folder_key.
        /// </summary>
        public static Task MoveFolder(string srcFolderId, string desFolderId, MediaFireService service)
        {
            string url = String.Format(MediaFireAPIURL, "folder", "move") + "&folder_key_src=" + srcFolderId + "&folder_key_dst=" + desFolderId;
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// Calls file/delete; the returned task carries no value and finishes once the reply
        /// arrives, with the body ignored.
        /// </summary>
        public static Task DeleteFile(string fileId, MediaFireService service)
        {
            string url = String.Format(MediaFireFileAPIURL, "delete", fileId);
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// Calls folder/delete in the same way, with no value on success.
        /// </summary>
        public static Task DeleteFolder(string folderId, MediaFireService service)
        {
            string url = String.Format(MediaFireFolderAPIURL, "delete", folderId);
            return MakeVoidTaskResultHttpExecute(url, service);
        }

        /// <summary>
        /// Returns one page of file entries; chunk defaults to 1, the first page, and callers fetch
        /// further pages by passing higher numbers.
        /// </summary>
        public static Task<FileListedContent> ListFiles(string folderID, MediaFireService service, long chunk = 1)
        {
            // For folderID "abc" and chunk 2 this yields
            // .../api/folder/get_content.php?folder_key=abc&response_format=json&content_type=files&chunk=2.
            string url = String.Format(MediaFireFolderAPIURL, "get_content", folderID) + "&content_type=files&chunk=" + Convert.ToString(chunk);
            Action<TaskCompletionSource<FileListedContent>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<FileListedResponseMessage>(FileListedResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.fileContent),
                        HandleException<FileListedContent>);
            };

            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Same request as ListFiles with content_type=folders, resolving with the folderContent
        /// part of the reply.
        /// </summary>
        public static Task<FolderListedContent> ListFolders(string folderId, MediaFireService service, long chunk = 1)
        {
            string url = String.Format(MediaFireFolderAPIURL, "get_content", folderId) + "&content_type=folders&chunk=" + Convert.ToString(chunk);
            Action<TaskCompletionSource<FolderListedContent>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<FolderListedResponseMessage>(FolderListedResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        (responseMessage) => tcs.SetResult(responseMessage.responseContent.folderContent),
                        HandleException<FolderListedContent>);
            };

            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Runs QueryShareLinkDetails and keeps only the normal download link; DownloadFile uses
        /// the direct link from the same query instead.
        /// </summary>
        public static Task<string> ShareFile(string fileId, MediaFireService service)
        {
            return Task.Factory.StartNewTCS<string>((tcs) =>
            {
                QueryShareLinkDetails(fileId, service)
                    .ContinueWithTCS(tcs, linkDetails => tcs.SetResult(linkDetails.normalDownloadURLString));
            });
        }

        /// <summary>
        /// Chain: PerformUpload sends the bytes and yields an upload key, RetrievePollUploadResult
        /// polls that key until it is final, then a FileInfo is built from the poll result. Each
        /// stage starts only inside the previous stage's success callback.
        /// </summary>
        public static Task<FileInfo> UpdateFile(string fileId, string updateFileName, string folderId, long length,
            Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<FileInfo>((tcs) =>
            {
                // Differs from UploadFile only by the quickkey parameter carrying the existing
                // file's key; folderId goes in uploadkey, and neither is escaped.
                string url = String.Format(MediaFireUploadAPIURL, "upload") + "&quickkey=" + fileId + "&uploadkey=" + folderId;
                PerformUpload(url, updateFileName, length, streamAction, service, cancellationToken)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                        .ContinueWithTCS(tcs, (pollUploadResult) =>
                        {
                            // Built locally: the key, creation date and size come from the poll
                            // result, but the name is the one the caller passed. Convert.ToInt64
                            // turns a null size into 0 and throws FormatException on non-numeric
                            // text.
                            FileInfo updatedFileInfo = new FileInfo()
                            {
                                quickKey = pollUploadResult.fileId,
                                fileName = updateFileName,
                                createdDateString = pollUploadResult.createdDateString,
                                fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                            };
                            tcs.SetResult(updatedFileInfo);
                        });
                    });
            });
        }

        /// <summary>
        /// External-transfer form of UpdateFile: the body is streamed from the given stream with
        /// progress reports. The task finishes with no value once polling reports a final status.
        /// </summary>
        public static Task UpdateFileExternal(string fileId, string updateFileName, string folderId, Stream stream,
                                                              CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return Task.Factory.StartNewTCS<VoidTaskResult>((tcs) =>
            {
                // Same URL as UpdateFile: quickkey names the file being replaced and uploadkey
                // carries folderId.
                string url = String.Format(MediaFireUploadAPIURL, "upload") + "&quickkey=" + fileId + "&uploadkey=" + folderId;
                PerformExternalUpload(url, updateFileName, stream, cancellationToken, progress, service)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                        .ContinueWithTCS(tcs, (pollUploadResult) => { tcs.SetResult(); });
                    });
            });
        }

        /// <summary>
        /// Uploads a new file into folderId. streamAction writes length bytes, the reply gives an
        /// upload key, and polling turns that key into the final quick key placed in the returned
        /// FileInfo.
        /// </summary>
        public static Task<FileInfo> UploadFile(string uploadFileName, string folderId, long length,
            Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS<FileInfo>((tcs) =>
            {
                // No quickkey parameter, which separates a new upload from the update calls above.
                string url = String.Format(MediaFireUploadAPIURL, "upload") + "&uploadkey=" + folderId;
                PerformUpload(url, uploadFileName, length, streamAction, service, cancellationToken)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                        .ContinueWithTCS(tcs, pollUploadResult =>
                        {
                            FileInfo uploadedFileInfo = new FileInfo()
                            {
                                quickKey = pollUploadResult.fileId,
                                fileName = uploadFileName,
                                createdDateString = pollUploadResult.createdDateString,
                                fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                            };
                            tcs.SetResult(uploadedFileInfo);
                        });
                    });
            });
        }

        /// <summary>
        /// External-transfer form of UploadFile, with progress reports; it builds the same FileInfo
        /// once polling finishes.
        /// </summary>
        public static Task<FileInfo> UploadFileExternal(string uploadFileName, string folderId, Stream stream,
                                                              CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return Task.Factory.StartNewTCS<FileInfo>((tcs) =>
            {
                string url = String.Format(MediaFireUploadAPIURL, "upload") + "&uploadkey=" + folderId;
                PerformExternalUpload(url, uploadFileName, stream, cancellationToken, progress, service)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                        .ContinueWithTCS(tcs, pollUploadResult =>
                        {
                            FileInfo uploadedFileInfo = new FileInfo()
                            {
                                quickKey = pollUploadResult.fileId,
                                fileName = uploadFileName,
                                createdDateString = pollUploadResult.createdDateString,
                                fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                            };
                            tcs.SetResult(uploadedFileInfo);
                        });
                    });
            });
        }

        /// <summary>
        /// Shared by the rename, move and delete calls: sends a GET, ignores the response body, and
        /// completes with no value on success or with a mapped exception on failure.
        /// </summary>
        private static Task MakeVoidTaskResultHttpExecute(string prefixUrl, MediaFireService service)
        {
            Action<TaskCompletionSource<VoidTaskResult>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetVoidResponse()
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        () => tcs.SetResult(),
                        HandleException<VoidTaskResult>);
            };
            return service.HttpExecute(prefixUrl, action);
        }

        /// <summary>
        /// Resolves with the upload key, not a file id; callers must poll that key with
        /// RetrievePollUploadResult to learn the final quick key.
        /// </summary>
        private static Task<string> PerformUpload(string url, string fileName, long length,
            Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<string>(url, (tcs, req) =>
            {
                req.ContentType = "application/octet-stream";
                // EscapeUriString turns spaces into %20 but leaves reserved characters such as '&'
                // and '/' as they are. UploadResumbleByUnit escapes the same header with
                // EscapeDataString.
                req.Headers["x-filename"] = Uri.EscapeUriString(fileName);
                // Carries the same declared length that SetStreamBody receives below.
                req.Headers["x-filesize"] = Convert.ToString(length);
                req.Method = "POST";
                // With Expect100Continue off, the body is sent without first waiting for a 100
                // Continue reply.
                req.SetExpect100Continue(false);
                // The response is requested only after the body step succeeds; a failure in either
                // step goes to HandleException<string>.
                req.SetStreamBody(length, streamAction, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        () => req.GetJsonResponse<UploadedResponseMessage>(UploadedResponseMessageSerializer, cancellationToken)
                        .ContinueWithExceptionHandlerTCS
                            (
                                tcs,
                                (responseMessage) => ParseUploadResult(tcs, responseMessage), HandleException<string>
                            ),
                        HandleException<string>
                    );
            });
        }

        /// <summary>
        /// Reads the result id in the upload reply. Zero or positive means accepted and the upload
        /// key is returned. A negative id faults the task: -203 becomes CloudFileNotFoundException,
        /// and -1 or any other negative id becomes CloudUnknownException.
        /// </summary>
        private static void ParseUploadResult(TaskCompletionSource<string> uploadTcs, UploadedResponseMessage message)
        {
            int resultId = message.responseContent.uploadedResult.resultId;

            if (resultId >= 0)
            {
                uploadTcs.SetResult(message.responseContent.uploadedResult.uploadedKey);
            }
            else
            {
                uploadTcs.SetException(HandleUploadExceptionResultId(resultId));
            }
        }

        /// <summary>
        /// External-uploader counterpart of PerformUpload. The reply's upload key is returned
        /// directly, without the result-id check that ParseUploadResult applies.
        /// </summary>
        private static Task<string> PerformExternalUpload(string url, string uploadFileName, Stream stream, CancellationToken cancellationToken,
                                                                                            Action<long> progress, MediaFireService service)
        {
            return service.ExternalUploaderExecute<string>(url, (tcs, uploader) =>
            {
                uploader.SetHeader("Content-Type", "application/octet-stream");
                // Here the file name is passed to the header unescaped.
                uploader.SetHeader("x-filename", uploadFileName);
                uploader.Method = "POST";
                uploader.SetStreamBody(stream, cancellationToken, progress).ContinueWithTCS(tcs, () =>
                {
                    // x-filesize is set from stream.Length after the body step completes and
                    // before the response is requested, so the stream must support Length.
                    uploader.SetHeader("x-filesize", Convert.ToString(stream.Length));
                    uploader.GetJsonResponse<UploadedResponseMessage>(UploadedResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        (responseMessage) => { tcs.SetResult(responseMessage.responseContent.uploadedResult.uploadedKey); },
                        HandleException<string>);
                });
            });
        }

        /// <summary>
        /// Decides one polling round. The result is final only when fileError is empty, resultCode
        /// converts to 0 and uploadStatus converts to 99; then tcs gets the result. With no error
        /// but any other status, it waits and polls the same URL again for the same tcs. An error
        /// text or nonzero code faults tcs with CloudUnknownException carrying the description.
        /// </summary>
        private static void TryParseUploadStatus(TaskCompletionSource<PollUploadResult> tcs, PollUploadResult result, string reqURLString, MediaFireService service)
        {
            // Convert.ToInt32 turns a null code into 0 and throws FormatException on non-numeric
            // text.
            int resultCode = Convert.ToInt32(result.resultCode);
            int uploadStatus = Convert.ToInt32(result.uploadStatus);

            if (result.fileError.Length == 0 && resultCode == 0)
            {
                // Example: status 17 with no error leads to another poll after 3 s; status 99
                // completes tcs with this round's result.
                if (uploadStatus == 99)
                {
                    tcs.SetResult(result);
                }
                else
                {
                    int delayMilliSecond = 3000;
                    // The delay gets CancellationToken.None and no cancel handler, so the caller's
                    // token neither stops the wait nor reaches the later poll requests.
                    CancellationToken cancellationToken = CancellationToken.None;
                    // No round counter exists; polling goes on until a reply is final or reports
                    // an error, or until a request fails.
                    Action pollResultNextAction = () => RetryRetrievePollUploadResult(tcs, reqURLString, service);
                    Action handleCancelAction = null;

                    Utils.DelayExecute(delayMilliSecond, cancellationToken, pollResultNextAction, handleCancelAction);
                }
            }
            else
            {
                tcs.SetException(new CloudUnknownException(result.description));
            }
        }

        /// <summary>
        /// Sends one follow-up poll and completes the tcs from the first RetrievePollUploadResult
        /// call, not the startTcs the service supplies. The caller's task is therefore finished by
        /// whichever round sees a final status. The trailing continuation also forwards the service
        /// task's outcome to that same tcs.
        /// </summary>
        private static void RetryRetrievePollUploadResult(TaskCompletionSource<PollUploadResult> tcs, string reqURLString, MediaFireService service)
        {
            service.HttpExecute<PollUploadResult>(reqURLString, (startTcs, req) =>
            {
                req.Method = "GET";
                // Unlike the first poll, this request is read without a cancellation token.
                req.GetJsonResponse<PollUploadResponseMessage>(PollUploadResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS
                    (
                        tcs,
                        (pollUploadResponseMessage) => TryParseUploadStatus(tcs, pollUploadResponseMessage.responseContent.pollUploadResult, reqURLString, service),
                        HandleException<PollUploadResult>
                    );
            })
                .ContinueWithExceptionHandlerTCS(tcs, (finishedResult) => tcs.SetResult(finishedResult), HandleException<PollUploadResult>);
        }


        /// <summary>
        /// Starts polling upload/poll_upload for uploadedKey. Its task resolves only when
        /// TryParseUploadStatus sees a final status, possibly after several 3 s rounds. The
        /// cancellation token covers only this first response read.
        /// </summary>
        public static Task<PollUploadResult> RetrievePollUploadResult(string uploadedKey, MediaFireService service, CancellationToken cancellationToken)
        {
            // The key is appended unescaped; the full URL is kept and passed on so every later
            // round reuses it.
            string pollUploadUrl = string.Format(MediaFireUploadAPIURL, "poll_upload") + "&key=" + uploadedKey;
            System.Action<TaskCompletionSource<PollUploadResult>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<PollUploadResponseMessage>(PollUploadResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS
                    (
                        tcs,
                        (pollUploadResponseMessage) => TryParseUploadStatus(tcs, pollUploadResponseMessage.responseContent.pollUploadResult, pollUploadUrl, service),
                        HandleException<PollUploadResult>
                    );
            };

            return service.HttpExecute<PollUploadResult>(pollUploadUrl, action);
        }

        /// <summary>
        /// Two requests: file/get_links to find the direct download URL, then a plain request to
        /// that URL whose response stream is handed to streamAction.
        /// </summary>
        public static Task DownloadFile(string fileId, Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                QueryShareLinkDetails(fileId, service).ContinueWithTCS(tcs,
                    links =>
                    {
                        // Created directly rather than through the service, so no session_token is
                        // appended, and it uses HttpWebRequest's default GET method.
                        HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(links.directDownloadURLString);
                        req.GetStreamResponse(streamAction, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException<VoidTaskResult>);
                    });
            });
        }

        /// <summary>
        /// External-downloader form of DownloadFile: writes the file at the direct link into the
        /// given stream and reports progress. The service's download task completes the outer task.
        /// </summary>
        public static Task DownloadExternalFile(string fileId, Stream stream, CancellationToken cancellationToken,
                                                                                        Action<long> progress, MediaFireService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                QueryShareLinkDetails(fileId, service).ContinueWithTCS(tcs, links =>
                {
                    service.ExternalDownloaderExecute<VoidTaskResult>(links.directDownloadURLString, (downloadTcs, uploader) =>
                    {
                        uploader.DownloadToStreamAsync(stream, cancellationToken, progress).CompleteWithTCS(downloadTcs);
                    })
                   .CompleteWithTCS(tcs);
                });
            });
        }

        /// <summary>
        /// Reads only the first entry of allFileLinks, the one for the single key requested. A
        /// non-null error on that entry is raised by ThrowGetLinkException instead of setting a
        /// result.
        /// </summary>
        private static Task<SingleFileShareLinks> QueryShareLinkDetails(string fileId, MediaFireService service)
        {
            string url = String.Format(MediaFireFileAPIURL, "get_links", fileId);
            System.Action<TaskCompletionSource<SingleFileShareLinks>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<GetShareLinksResponseMessage>(GetShareLinksResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        (responseMessage) =>
                        {
                            // Assumes the reply contains at least one entry; an empty array would
                            // throw IndexOutOfRangeException at this point.
                            SingleFileShareLinks linkDetail = responseMessage.responseContent.allFileLinks[0];
                            string error = linkDetail.error;

                            if (error != null)
                            {
                                ThrowGetLinkException(error);
                            }
                            else
                            {
                                // TrySetResult returns false instead of throwing if tcs has
                                // already been completed.
                                tcs.TrySetResult(linkDetail);
                            }
                        },
                        HandleException<SingleFileShareLinks>);
            };
            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Creates folderName under parentFolderId through folder/create. The FolderInfo is filled
        /// only with the key, name and creation time from the reply; its other fields keep their
        /// defaults.
        /// </summary>
        public static Task<FolderInfo> CreateFolder(string folderName, string parentFolderId, MediaFireService service, CancellationToken cancellationToken)
        {
            // The folder name is escaped, the parent key is appended as given.
            string url = String.Format(MediaFireAPIURL, "folder", "create") + "&foldername=" + Uri.EscapeDataString(folderName) + "&parent_key=" + parentFolderId;
            System.Action<TaskCompletionSource<FolderInfo>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<FolderCreatedResponseMessage>(FolderCreatedResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(
                        tcs,
                        (responseMessage) =>
                        {
                            FolderCreatedResponseMessageContent content = responseMessage.responseContent;
                            FolderInfo createdFolderInfo = new FolderInfo()
                            {
                                folderKey = content.folderKey,
                                folderName = content.folderName,
                                createdDateTimeString = content.createdDateTimeString
                            };
                            tcs.SetResult(createdFolderInfo);
                        },
                        HandleException<FolderInfo>);
            };
            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// First step of a resumable upload: sends the name, target folder, whole-file hash and
        /// stream.Length to upload/pre_upload with resumable=yes and returns the reply content
        /// unchanged.
        /// </summary>
        public static Task<PreResumableUploadResponseMessageContent> PreuploadResumable(string fileName, string folderId, string fileHash,
                                                                                        Stream stream, MediaFireService service)
        {
            // The name is escaped here because CombinePreuploadResumbleURL appends every value as
            // given; stream.Length throws NotSupportedException for a stream that cannot seek.
            string url = CombinePreuploadResumbleURL(Uri.EscapeDataString(fileName), folderId, fileHash, stream.Length);
            System.Action<TaskCompletionSource<PreResumableUploadResponseMessageContent>, HttpWebRequest> action = (tcs, req) =>
            {
                req.Method = "GET";
                req.GetJsonResponse<PreResumableUploadResponseMessage>(PreResumableUploadResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS
                    (
                        tcs,
                        responseMessage => tcs.SetResult(responseMessage.repuploadResponseContent),
                        HandleException<PreResumableUploadResponseMessageContent>
                    );
            };
            return service.HttpExecute(url, action);
        }

        /// <summary>
        /// Sends one unit of a resumable upload. Headers carry the whole file's name, size and hash
        /// plus this unit's id, size and SHA-256. The reply goes through ParseUploadResult, so a
        /// negative result id faults the task.
        /// </summary>
        public static Task<string> UploadResumbleByUnit(ResumbleUploadContext context, Stream stream, CancellationToken cancellationToken,
                                                                                                Action<long> progress, MediaFireService service)
        {
            return service.HttpExecute<string>(context.UploadURL, (tcs, req) =>
            {
                req.ContentType = "application/octet-stream";

                req.Headers["x-filename"] = Uri.EscapeDataString(context.UploadFileName);
                req.Headers["x-filesize"] = Convert.ToString(stream.Length);
                req.Headers["x-filehash"] = context.UploadFileHash;

                // Moves the caller's stream to the unit start, so the stream must be seekable, and
                // its position is left changed.
                stream.Position = context.CurrentTotalLength;
                var remaingLength = stream.Length - stream.Position;
                // Example: a 10,000,000-byte stream with CurrentTotalLength 8,388,608 and
                // ResumbleLength 4,194,304 leaves 1,611,392 bytes, so the last unit is 1,611,392
                // bytes.
                var streamLength = Math.Min(remaingLength, context.ResumbleLength);
                Substream subStream = new Substream(stream, streamLength);

                req.Headers["x-unit-id"] = Convert.ToString(context.CurrentUnitId);
                req.Headers["x-unit-size"] = Convert.ToString(subStream.Length);
                // The unit hash must be taken before SetBody reads the substream;
                // CalculateFileHash calls SetPosition(0) on it afterwards.
                req.Headers["x-unit-hash"] = CalculateFileHash(subStream);

                req.Method = "POST";
                req.SetExpect100Continue(false);

                // Same two-step order as PerformUpload: write the unit body, then read and parse
                // the JSON reply.
                req.SetBody(subStream, cancellationToken, progress).ContinueWithExceptionHandlerTCS(
                        tcs,
                        () => req.GetJsonResponse<UploadedResponseMessage>(UploadedResponseMessageSerializer, cancellationToken)
                        .ContinueWithExceptionHandlerTCS
                            (
                                tcs,
                                (responseMessage) => ParseUploadResult(tcs, responseMessage), HandleException<string>
                            ),
                        HandleException<string>);
            });
        }

        #endregion

        #region Request Creator

        /// <summary>
        /// Appends the token with '&amp;', which depends on the prefix already holding a query
        /// string; every template here includes ?response_format=json. The token is not escaped.
        /// </summary>
        internal static HttpWebRequest CreateHttp(string prefixUrlString, string validAccessToken)
        {
            string uploadURL = prefixUrlString + "&session_token=" + validAccessToken;
            return (HttpWebRequest)HttpWebRequest.Create(uploadURL);
        }

        /// <summary>
        /// Passes the URL on unchanged; unlike the uploader below, no session token is added.
        /// </summary>
        internal static IExternalDownloader CreateExternalDownloader(string downloadUrlString)
        {
            return ExternalManager.ExternalTransfer.CreateExternalDownloader(downloadUrlString);
        }

        /// <summary>
        /// Appends the session token exactly as CreateHttp does, then lets ExternalManager build
        /// the uploader.
        /// </summary>
        internal static IExternalUploader CreateExternalUploader(string prefixUrlString, string validAccessToken)
        {
            string uploadURL = prefixUrlString + "&session_token=" + validAccessToken;
            return ExternalManager.ExternalTransfer.CreateExternalUploader(uploadURL);
        }

        #endregion

        /// <summary>
        /// Hashes the stream with SHA-256 through ExternalManager, then calls SetPosition(0) so the
        /// next reader starts from the beginning. The digest is returned as 64 lowercase hex
        /// characters.
        /// </summary>
        internal static string CalculateFileHash(Stream stream)
        {
            byte[] hashInByte = ExternalManager.ExternalCryptographic.SHA256(stream);
            stream.SetPosition(0);

            return ConvertToHashInString(hashInByte).ToString();
        }

        #region Helper Methods

        private static bool IsNewNameValid(string newName)
        {
            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // counts as two.
            return newName != null && newName.Length <= 255 && newName.Length >= 3;
        }

        /// <summary>
        /// "x2" writes two lowercase hex digits per byte, with a leading zero where needed, e.g.
        /// {0x0A, 0xFF} becomes "0aff".
        /// </summary>
        private static string ConvertToHashInString(byte[] hashInByte)
        {
            StringBuilder hashInString = new StringBuilder();

            for (int i = 0; i < hashInByte.Length; ++i)
            {
                hashInString.Append(hashInByte[i].ToString("x2"));
            }

            return hashInString.ToString();
        }

        /// <summary>
        /// All values are appended as given, so the caller must escape fileName first, e.g.
        /// .../upload/pre_upload.php?response_format=json&amp;filename=a%20b&amp;upload_folder_key=k&amp;hash=h&amp;size=42&amp;resumable=yes.
        /// </summary>
        private static string CombinePreuploadResumbleURL(string fileName, string folderId, string fileHash, long fileLength)
        {
            StringBuilder reqUrl = new StringBuilder();
            reqUrl.Append(String.Format(MediaFireUploadAPIURL, "pre_upload"));
            reqUrl.Append("&filename=").Append(fileName);
            reqUrl.Append("&upload_folder_key=").Append(folderId);
            reqUrl.Append("&hash=").Append(fileHash);
            reqUrl.Append("&size=").Append(Convert.ToString(fileLength));
            reqUrl.Append("&resumable=yes");

            return reqUrl.ToString();
        }

        /// <summary>
        /// Email and password are escaped; a null one leaves an empty value such as "&amp;email=",
        /// because appending a null string adds nothing. applicationId and signature are appended
        /// as given.
        /// </summary>
        private static string CombineGetSessionTokenURL(string email, string password, string applicationId, string signature)
        {
            StringBuilder reqUrl = new StringBuilder();
            reqUrl.Append(String.Format(MediaFireUserAPIURL, "get_session_token"));
            reqUrl.Append("&email=").Append(email == null ? null : Uri.EscapeDataString(email));
            reqUrl.Append("&password=").Append(password == null ? null : Uri.EscapeDataString(password));
            reqUrl.Append("&application_id=").Append(applicationId);
            reqUrl.Append("&signature=").Append(signature);

            return reqUrl.ToString();
        }

        /// <summary>
        /// Never returns normally. Only the exact text "Invalid QuickKey", compared
        /// case-insensitively, becomes CloudFileNotFoundException; any other text becomes
        /// CloudUnknownException.
        /// </summary>
        private static void ThrowGetLinkException(string errorMessage)
        {
            if (errorMessage.Equals("Invalid QuickKey", StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudFileNotFoundException(errorMessage);
            }
            else
            {
                throw new CloudUnknownException(errorMessage);
            }
        }

        #endregion

        #region Exception Handler

        /// <summary>
        /// Examines only the first inner exception. A WebException with an HTTP response has its
        /// body parsed as a MediaFire error. A WebException without a response is mapped by its
        /// status, and anything else goes to HandleOtherException. TrySet* calls leave a tcs that
        /// is already complete untouched.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            WebException webException = exception.InnerException as WebException;

            if (webException != null)
            {
                HttpWebResponse httpResponse = webException.Response as HttpWebResponse;

                if (httpResponse != null)
                {
                    // Captured before the body is read, for use if the body cannot be parsed.
                    HttpStatusCode statusCode = httpResponse.StatusCode;
                    httpResponse.GetJsonResponse<ErrorResponseMessage>(ErrorResponseMessageSerializer)
                    .ContinueWithTCSTask(tcs, task =>
                    {
                        switch (task.Status)
                        {
                            // A parsed error body is mapped by code and message in
                            // HandleExceptionError.
                            case TaskStatus.RanToCompletion:
                                ErrorResponseMessage errorMessage = task.Result;
                                tcs.TrySetException(HandleExceptionError(errorMessage, webException));
                                break;
                            // If the error body is not valid JSON, the HTTP status code alone
                            // decides the exception.
                            case TaskStatus.Faulted:
                                Debug.Assert(task.Exception != null);
                                tcs.TrySetException(HandleExceptionResponseStatus(statusCode, webException));
                                break;
                            // If reading the error body is cancelled, the original task is
                            // cancelled instead of faulted.
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    });
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Examples: 502 BadGateway becomes CloudNoNetworkConnnectionException, while an unlisted
        /// status such as 404 falls through to CloudConnectFailureException.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                // NotModified and Unauthorized are created with a null message and keep the
                // WebException as the inner exception.
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.Unauthorized:
                    return new UnauthorizedAccessException(null, webException);
                case HttpStatusCode.Forbidden:
                    return new CloudForbiddenException(webException.Message, webException);
                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                default:
                    return new CloudConnectFailureException(webException);
            }
        }

        /// <summary>
        /// Only -203 has its own mapping; any other negative id gives a CloudUnknownException with
        /// no message.
        /// </summary>
        private static Exception HandleUploadExceptionResultId(int resultId)
        {
            switch (resultId)
            {
                case -203:
                    return new CloudFileNotFoundException(string.Empty);
                default:
                    return new CloudUnknownException();
            }
        }

        /// <summary>
        /// Four statuses are translated; any other, e.g. Timeout, returns the original WebException
        /// unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.ConnectionClosed)
            {
                return new CloudConnectionClosedException(webException);
            }
            else if (status == WebExceptionStatus.ReceiveFailure)
            {
                return new CloudReceiveFailureException(webException);
            }
            else
            {
                return webException;
            }
        }

        /// <summary>
        /// Matches on the code and the exact message text together, case-insensitively, so a known
        /// code with different wording falls to CloudUnknownException. E.g. code 105 with "The
        /// supplied Session Token is expired or invalid" gives UnauthorizedAccessException, but
        /// code 105 with other text gives CloudUnknownException.
        /// </summary>
        private static Exception HandleExceptionError(ErrorResponseMessage errorMessage, WebException webException)
        {
            int errorCode = errorMessage.responseContent.errorCode;
            string message = errorMessage.responseContent.errorMessageString;

            // Session problems (104, 105), a bad signature (127), invalid parameters (129) and bad
            // credentials (107) all become UnauthorizedAccessException.
            if ((errorCode == 104
               && message.Equals("Session Token is missing", StringComparison.OrdinalIgnoreCase))
               || (errorCode == 105
               && message.Equals("The supplied Session Token is expired or invalid", StringComparison.OrdinalIgnoreCase))
               )
            {
                return new UnauthorizedAccessException(message, webException);
            }
            else if (errorCode == 110
                && message.Equals("Unknown or Invalid QuickKey", StringComparison.OrdinalIgnoreCase))
            {
                return new CloudFileNotFoundException(message, webException);
            }
            else if (errorCode == 112
                && message.Equals("Unknown or Invalid FolderKey", StringComparison.OrdinalIgnoreCase))
            {
                return new CloudFileNotFoundException(message, webException);
            }
            else if (errorCode == 118
                && message.Equals("The File Name specified is invalid", StringComparison.OrdinalIgnoreCase))
            {
                return new CloudInvaildFileNameException(message, webException);
            }
            else if (errorCode == 127
                && message.Equals("The signature you specified is invalid", StringComparison.OrdinalIgnoreCase))
            {
                return new UnauthorizedAccessException(message, webException);
            }
            else if (errorCode == 129
                && message.Equals("One or more parameters for this request are invalid", StringComparison.OrdinalIgnoreCase))
            {
                return new UnauthorizedAccessException(message, webException);
            }
            else if (errorCode == 107
                && message.Equals("The Credentials you entered are invalid", StringComparison.OrdinalIgnoreCase))
            {
                return new UnauthorizedAccessException(message, webException);
            }
            else
            {
                return new CloudUnknownException(message, webException);
            }
        }

        /// <summary>
        /// Any IOException, including subclasses, becomes CloudConnectionClosedException; every
        /// other exception is returned unchanged.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            IOException ioException = exception as IOException;

            if (ioException != null)
            {
                return new CloudConnectionClosedException(ioException);
            }
            else
            {
                return exception;
            }
        }

        #endregion
    }
}

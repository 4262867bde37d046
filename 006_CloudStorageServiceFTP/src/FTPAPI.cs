using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.FTP
{
    /// <summary>
    /// One record of a folder listing; Id is the path from the site root, without a leading slash.
    /// </summary>
    class FTPFileInfo
    {
        public string Id, Name;
        public DateTime ModifiedDate;
        public bool IsDir;
        public long Size;
    }

    /// <summary>
    /// The FTP commands behind the service and its entries, over FtpWebRequest. Ids are paths from
    /// the site root. The credential string is "user,password,..."; the fields after the password
    /// are kept in the token only.
    /// </summary>
    static class FTPAPI
    {
        #region Fields
        /// <summary>
        /// A Unix "ls -l" line of a file or folder: type, links, owner, group, size, date, name.
        /// </summary>
        static readonly Regex UnixListLine = new Regex(@"^([-d])\S+\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\w{3}\s+\d{1,2}\s+(?:\d{4}|\d{1,2}:\d{2}))\s(.+)$");
        #endregion

        #region Login / Request
        /// <summary>
        /// Sends PWD to the site; a wrong user or password fails with UnauthorizedAccessException.
        /// </summary>
        public static Task Login(string ftpSite, string credentials)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var req = CreateFtpRequest(ftpSite + "/", credentials);
                req.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, (tcs1, exception) =>
                {
                    var response = (exception.InnerException as WebException)?.Response as FtpWebResponse;
                    if (response != null && response.StatusCode == FtpStatusCode.NotLoggedIn)
                        tcs1.TrySetException(new UnauthorizedAccessException(response.StatusDescription, exception.InnerException));
                    else
                        tcs1.TrySetTaskException(exception);
                });
            });
        }

        public static FtpWebRequest CreateFtpRequest(string url, string credentials)
        {
            string[] ss = credentials.Split(',');
            var req = (FtpWebRequest)WebRequest.Create(url);
            req.Credentials = new NetworkCredential(ss[0], ss[1]);
            return req;
        }

        /// <summary>
        /// Creates the request for id with the service's credentials, sets method and hands it to send.
        /// </summary>
        static Task<T> Request<T>(string id, string method, FTPService service, Action<FtpWebRequest, TaskCompletionSource<T>> send)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                service.CreateFtpRequest(id)
                    .ContinueWithTCS(tcs, req =>
                    {
                        req.Method = method;
                        send(req, tcs);
                    });
            });
        }

        static void VoidResponse(FtpWebRequest req, TaskCompletionSource<VoidTaskResult> tcs)
        {
            req.GetVoidResponse().CompleteWithTCS(tcs);
        }
        #endregion

        #region List
        public static Task<FTPFileInfo[]> ListDetails(string folderId, FTPService service)
        {
            return Request<FTPFileInfo[]>(folderId, WebRequestMethods.Ftp.ListDirectoryDetails, service, (req, tcs) =>
            {
                req.GetStringResponse()
                    .ContinueWithTCS(tcs, listing =>
                    {
                        string prefix = folderId.Length > 0 ? folderId + "/" : string.Empty;
                        tcs.TrySetResult(listing.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(line => UnixListLine.Match(line))
                            .Where(m => m.Success && m.Groups[4].Value != "." && m.Groups[4].Value != "..")
                            .Select(m => new FTPFileInfo
                            {
                                Id = prefix + m.Groups[4].Value,
                                Name = m.Groups[4].Value,
                                IsDir = m.Groups[1].Value == "d",
                                Size = long.Parse(m.Groups[2].Value),
                                ModifiedDate = ParseListDate(m.Groups[3].Value)
                            }).ToArray());
                    });
            });
        }

        /// <summary>
        /// "MMM d HH:mm" (within the last year) or "MMM d yyyy".
        /// </summary>
        static DateTime ParseListDate(string text)
        {
            text = Regex.Replace(text, @"\s+", " ");
            var date = DateTime.ParseExact(text, text.Contains(":") ? "MMM d HH:mm" : "MMM d yyyy", CultureInfo.InvariantCulture);
            return date > DateTime.Now.AddDays(1) ? date.AddYears(-1) : date;
        }

        public static Task<Uri> GetShareLink(string id, FTPService service)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                service.CreateFtpRequest(id).ContinueWithTCS(tcs, req => tcs.TrySetResult(req.RequestUri));
            });
        }
        #endregion

        #region Delete, Rename, Copy, Create folder
        public static Task DeleteFile(string id, FTPService service)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.DeleteFile, service, VoidResponse);
        }

        public static Task RemoveDirectory(string id, FTPService service)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.RemoveDirectory, service, VoidResponse);
        }

        /// <summary>
        /// newName is taken in id's folder, or from the site root when it starts with "/".
        /// </summary>
        public static Task Rename(string id, string newName, FTPService service)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.Rename, service, (req, tcs) =>
            {
                req.RenameTo = newName;
                VoidResponse(req, tcs);
            });
        }

        /// <summary>
        /// Downloads srcId into memory and uploads it as dstId.
        /// </summary>
        public static Task CopyFile(string srcId, string dstId, FTPService service)
        {
            var buffer = new MemoryStream();
            return Task.Factory.StartNewTCS(tcs =>
            {
                Download(srcId, Utils.DownloadAction(buffer, CancellationToken.None, null), service, CancellationToken.None)
                    .ContinueWithTCS(tcs, () =>
                    {
                        buffer.Position = 0;
                        Upload(dstId, buffer.Length, Utils.UploadAction(buffer, CancellationToken.None, null), service, CancellationToken.None)
                            .CompleteWithTCS(tcs);
                    });
            });
        }

        public static Task Createfolder(string id, FTPService service)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.MakeDirectory, service, VoidResponse);
        }
        #endregion

        #region Download / Upload
        public static Task Download(string id, Func<long, Stream, Task> readAction, FTPService service, CancellationToken cancellationToken)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.DownloadFile, service, (req, tcs) =>
            {
                req.GetStreamResponse(readAction, cancellationToken).CompleteWithTCS(tcs);
            });
        }

        /// <summary>
        /// Writes the body, then waits for the server's reply to the transfer.
        /// </summary>
        public static Task Upload(string id, long length, Func<long, Stream, Task> writeAction, FTPService service, CancellationToken cancellationToken)
        {
            return Request<VoidTaskResult>(id, WebRequestMethods.Ftp.UploadFile, service, (req, tcs) =>
            {
                req.SetStreamBody(length, writeAction, cancellationToken)
                    .ContinueWithTCS(tcs, () => req.GetVoidResponse(cancellationToken).CompleteWithTCS(tcs));
            });
        }
        #endregion
    }
}

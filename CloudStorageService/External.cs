using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICryptographicExternal
    {
        byte[] MD5(byte[] contentByte);
        /// <summary>
        /// HMAC-MD5 keyed with contentByte over an empty message.
        /// </summary>
        byte[] HMAC_MD5(byte[] contentByte);
        byte[] HMAC_SHA1(string sign, string secretKey);
        byte[] SHA1(byte[] contentByte);
        byte[] SHA256(Stream fs);
    }

    public interface IThreadExternal
    {
        bool IsMTA { get; }
    }

    public interface IExternalDownloader
    {
        void SetHeader(string name, string value);
        /// <summary>
        /// Downloads into stream; progress gets the bytes received so far.
        /// </summary>
        Task DownloadToStreamAsync(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    /// <summary>
    /// Method, headers and body may be set in any order; the request is sent by GetJsonResponse.
    /// </summary>
    public interface IExternalUploader
    {
        string Method { set; }
        void SetHeader(string name, string value);
        /// <summary>
        /// Takes stream (from its position to its end) as the body; progress gets the bytes sent.
        /// </summary>
        Task SetStreamBody(Stream stream, CancellationToken cancellationToken, Action<long> progress);
        /// <summary>
        /// Sends the request and reads the reply; a failed request faults with the WebException.
        /// </summary>
        Task<T> GetJsonResponse<T>(DataContractJsonSerializer serializer, CancellationToken cancellationToken);
    }

    public interface IExternalTransfer
    {
        IExternalDownloader CreateExternalDownloader(string url);
        IExternalUploader CreateExternalUploader(string url);
    }

    /// <summary>
    /// Services the host installs (see DesktopExtension.Install). ExternalTransfer defaults to
    /// plain HttpWebRequest transfers.
    /// </summary>
    public static class ExternalManager
    {
        public static ICryptographicExternal ExternalCryptographic { get; set; }
        public static IThreadExternal ExternalThread { get; set; }
        public static IExternalTransfer ExternalTransfer { get; set; } = new HttpExternalTransfer();
    }

    class HttpExternalTransfer : IExternalTransfer
    {
        public IExternalDownloader CreateExternalDownloader(string url)
        {
            return new HttpExternalDownloader(url);
        }

        public IExternalUploader CreateExternalUploader(string url)
        {
            return new HttpExternalUploader(url);
        }
    }

    class HttpExternalDownloader : IExternalDownloader
    {
        protected readonly HttpWebRequest _req;

        public HttpExternalDownloader(string url)
        {
            _req = WebRequest.CreateHttp(url);
        }

        public void SetHeader(string name, string value)
        {
            _req.SetHeader(name, value);
        }

        public Task DownloadToStreamAsync(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return _req.GetStreamResponse(Utils.DownloadAction(stream, cancellationToken, progress), cancellationToken);
        }
    }

    class HttpExternalUploader : HttpExternalDownloader, IExternalUploader
    {
        private Stream _body;
        private CancellationToken _bodyCancellationToken;
        private Action<long> _progress;

        public HttpExternalUploader(string url) : base(url)
        {
        }

        public string Method
        {
            set { _req.Method = value; }
        }

        public Task SetStreamBody(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            _body = stream;
            _bodyCancellationToken = cancellationToken;
            _progress = progress;
            return Task.Factory.CompletedTask();
        }

        public Task<T> GetJsonResponse<T>(DataContractJsonSerializer serializer, CancellationToken cancellationToken)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                var send = _body == null ? Task.Factory.CompletedTask() : _req.SetBody(_body, _bodyCancellationToken, _progress);
                send.ContinueWithTCS(tcs, () => _req.GetJsonResponse<T>(serializer, cancellationToken).CompleteWithTCS(tcs));
            });
        }
    }
}

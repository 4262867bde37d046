// Part of the cloud servers' stand-in (see CloudServer.cs): one request, read whole, and the reply
// its routes set, sent after they return. System.Web's HttpUtility is not used: on Mono it re-reads
// the program's configuration, which would undo the settings the tests re-point.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CloudServers
{
    public class Call
    {
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();

        public readonly string Method;
        /// <summary>
        /// The path as sent (still escaped), after the service's prefix, e.g. "/api/1/account/info".
        /// </summary>
        public string Path;
        /// <summary>
        /// The service's own address as the client reached it, e.g. "http://127.0.0.1:8790/dropbox".
        /// </summary>
        public string BaseUrl;
        public readonly NameValueCollection Query;
        public readonly NameValueCollection Headers;
        public readonly byte[] Body;
        /// <summary>
        /// The client's address, e.g. "127.0.0.1".
        /// </summary>
        public readonly string Client;

        public int Status = 404;
        public string ContentType = "text/plain";
        public byte[] ReplyBody = Encoding.UTF8.GetBytes("No such route");
        public readonly NameValueCollection ReplyHeaders = new NameValueCollection();

        public Call(HttpListenerRequest request)
        {
            Method = request.HttpMethod;
            var rawUrl = request.RawUrl;
            var question = rawUrl.IndexOf('?');
            Path = question < 0 ? rawUrl : rawUrl.Substring(0, question);
            Query = ParseForm(question < 0 ? "" : rawUrl.Substring(question + 1));
            Headers = request.Headers;
            Client = request.RemoteEndPoint.Address.ToString();
            BaseUrl = request.Url.GetLeftPart(UriPartial.Authority);
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            // Mono's listener ends an aborted request's body early, without an error.
            if (body.Length < request.ContentLength64)
                throw new IOException("The request ended before its body did");
            Body = body.ToArray();
        }

        /// <summary>
        /// The unescaped rest of the path after prefix, or null if the path doesn't start with it.
        /// </summary>
        public string Tail(string prefix)
        {
            return Path.StartsWith(prefix, StringComparison.Ordinal) ? Uri.UnescapeDataString(Path.Substring(prefix.Length)) : null;
        }

        /// <summary>
        /// The body's form fields (application/x-www-form-urlencoded).
        /// </summary>
        public NameValueCollection Form()
        {
            return ParseForm(Encoding.UTF8.GetString(Body));
        }

        /// <summary>
        /// name=value pairs joined by '&amp;', with '+' and %XX decoded.
        /// </summary>
        public static NameValueCollection ParseForm(string text)
        {
            var values = new NameValueCollection();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                values.Add(Decode(equals < 0 ? pair : pair.Substring(0, equals)), equals < 0 ? "" : Decode(pair.Substring(equals + 1)));
            }
            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        public void Reply(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            ReplyBody = body;
        }

        public void Text(int status, string text, string contentType = "text/plain")
        {
            Reply(status, contentType, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// value as JSON: dictionaries and anonymous objects become objects, arrays arrays.
        /// </summary>
        public void Json(int status, object value)
        {
            Text(status, JsonSerializer.Serialize(value), "application/json");
        }

        public void Redirect(string url)
        {
            Text(302, "");
            ReplyHeaders["Location"] = url;
        }

        internal void Send(HttpListenerResponse response)
        {
            response.StatusCode = Status;
            response.ContentType = ContentType;
            response.Headers.Add(ReplyHeaders);
            response.ContentLength64 = ReplyBody.Length;
            if (Method != "HEAD")
                response.OutputStream.Write(ReplyBody, 0, ReplyBody.Length);
            response.Close();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Synchronous HTTP client over HttpClient. Every request blocks until it is answered or times
    /// out, and leaves its outcome in Answered, Status, NoAnswerReason, Succeeded and Response.
    /// Server certificates are accepted as they are, since controllers and intercoms serve
    /// self-signed ones.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Seconds a request may take when Link is given 0. 0 keeps the client's default.
        /// </summary>
        public int TimeOut { get; set; }

        /// <summary>
        /// Strips \r and \n from received bodies.
        /// </summary>
        public bool RemoveCRLF { get; set; }

        public bool Answered { get; private set; }
        /// <summary>
        /// HTTP status of the last request, 0 when no answer came.
        /// </summary>
        public int Status { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        public bool Succeeded => Status >= 200 && Status <= 299;
        public HttpResponseMessage Response { get; private set; }

        private readonly bool useProxy;
        private readonly bool allowRedirect;
        private HttpClient client;
        private string baseURL = string.Empty;
        private string accept = string.Empty;
        private NetworkCredential digest;
        private readonly Dictionary<string, string> defaultHeaders = new Dictionary<string, string>();
        private string content;

        /// <param name="useProxy">Whether the system proxy is used.</param>
        /// <param name="allowRedirect">Whether redirects are followed.</param>
        public SOLNOTECHttp(bool useProxy, bool allowRedirect)
        {
            this.useProxy = useProxy;
            this.allowRedirect = allowRedirect;
        }

        /// <summary>
        /// Digest credentials, used when the server challenges with Digest. Takes effect at Link.
        /// </summary>
        public void AddDigestAuthentication(string username, string password)
        {
            digest = new NetworkCredential(username, password);
        }

        public void AddDefaultHeader(string name, string value)
        {
            lock (defaultHeaders) { defaultHeaders[name] = value; }
        }

        public void ClearDefaultHeaders()
        {
            lock (defaultHeaders) { defaultHeaders.Clear(); }
        }

        /// <summary>
        /// Sets the base URL and makes the client. seconds of 0 uses TimeOut, or the client's
        /// default when that is 0 too. contentType, when given, is the accepted answer type. False
        /// when the URL is unusable.
        /// </summary>
        public bool Link(string url, int seconds, string contentType)
        {
            onConsole?.Invoke($"SOLNOTECHttp.Link({url}, {seconds})");
            try
            {
                baseURL = url?.Trim().TrimEnd('/') ?? string.Empty;
                Uri uri;
                if (!Uri.TryCreate(baseURL, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    return false;
                accept = contentType ?? string.Empty;

                var handler = new SocketsHttpHandler
                {
                    UseProxy = useProxy,
                    AllowAutoRedirect = allowRedirect,
                    Credentials = digest == null ? null : new CredentialCache { { uri, "Digest", digest } },
                };
                handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

                client?.Dispose();
                client = new HttpClient(handler, true);
                int timeout = seconds > 0 ? seconds : TimeOut;
                if (timeout > 0)
                    client.Timeout = TimeSpan.FromSeconds(timeout);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECHttp.Link", ex);
                return false;
            }
        }

        /// <summary>
        /// GET base+path. The body is parsed as T whatever the status; default when it is empty or
        /// does not parse.
        /// </summary>
        public T getJSON<T>(string path, int preference)
        {
            send(new HttpRequestMessage(HttpMethod.Get, baseURL + path));
            return getContentJSON<T>();
        }

        /// <summary>
        /// GET base+path; the body is ignored.
        /// </summary>
        public void getNoResponse(string path, int preference)
        {
            send(new HttpRequestMessage(HttpMethod.Get, baseURL + path));
        }

        /// <summary>
        /// POST body (empty when null) as contentType to base+endPoint. headerVer goes in header
        /// "ver", each non-null entry of headers as a header of its own. Returns the body text, or
        /// null when no answer came.
        /// </summary>
        public string sendString(string headerVer, string endPoint, string body, Dictionary<string, string> headers, string contentType)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, baseURL + endPoint);
            request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "text/plain" : contentType);
            if (headerVer != null)
                request.Headers.TryAddWithoutValidation("ver", headerVer);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    if (header.Value != null)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            send(request);
            return Answered ? content : null;
        }

        /// <summary>
        /// Parses the body of the last response as T; default when it is empty or does not parse.
        /// </summary>
        public T getContentJSON<T>()
        {
            if (string.IsNullOrWhiteSpace(content))
                return default(T);
            try
            {
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception ex)
            {
                onConsole?.Invoke($"SOLNOTECHttp cannot parse {typeof(T).Name}: {ex.Message}");
                return default(T);
            }
        }

        private void send(HttpRequestMessage request)
        {
            onConsole?.Invoke($"SOLNOTECHttp {request.Method} {request.RequestUri}");
            Answered = false;
            Status = 0;
            Response = null;
            content = null;
            NoAnswerReason = string.Empty;

            HttpClient http = client;
            if (http == null)
            {
                NoAnswerReason = "Not linked";
                return;
            }
            if (accept != string.Empty)
                request.Headers.TryAddWithoutValidation("Accept", accept);
            lock (defaultHeaders)
            {
                foreach (var header in defaultHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            try
            {
                var response = http.Send(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (RemoveCRLF)
                    text = text.Replace("\r", string.Empty).Replace("\n", string.Empty);
                content = text;
                Response = response;
                Status = (int)response.StatusCode;
                Answered = true;
            }
            catch (Exception ex)
            {
                // A time-out shows as a cancellation whose inner exception tells so.
                NoAnswerReason = ex is TaskCanceledException && ex.InnerException is TimeoutException
                    ? "Timed out" : (ex.InnerException?.Message ?? ex.Message);
                onConsole?.Invoke($"SOLNOTECHttp no answer: {NoAnswerReason}");
            }
        }

        /// <summary>
        /// Disposes the client, which also cancels a request in progress.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}

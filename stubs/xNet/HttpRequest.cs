// Stand-in for the xNet HTTP library, which no registry serves: only the members that
// Library.Network.BrowserTOR calls, handing the work on to .NET's own HttpClient.
using System;
using System.Net;
using System.Net.Http;

namespace xNet.Net
{
    public enum HttpStatusCode
    {
        /// <summary>
        /// Only OK is defined here, unlike xNet's enum listing every status code; other codes still
        /// come from Get, as unnamed values.
        /// </summary>
        OK = 200
    }

    public class Socks5ProxyClient
    {
        internal Uri Address { get; private set; }

        public static Socks5ProxyClient Parse(string proxyAddress)
        {
            return new Socks5ProxyClient { Address = new Uri("socks5://" + proxyAddress) };
        }
    }

    public class HttpResponse
    {
        internal string Text;
        public Uri Address { get; internal set; }
        public HttpStatusCode StatusCode { get; internal set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class HttpRequest : IDisposable
    {
        private HttpClient client;
        public string UserAgent { get; set; }
        public bool KeepAlive { get; set; }
        public string Referer { get; set; }
        public int MaximumAutomaticRedirections { get; set; }
        public int ReadWriteTimeout { get; set; }
        public int ConnectTimeout { get; set; }
        public Socks5ProxyClient Proxy { get; set; }

        /// <summary>
        /// Unlike xNet, which throws HttpException on a 4xx or 5xx reply unless
        /// IgnoreProtocolErrors is set, this stub returns every reply.
        /// </summary>
        public HttpResponse Get(string url)
        {
            var handler = new SocketsHttpHandler {
                MaxAutomaticRedirections = MaximumAutomaticRedirections,
                ConnectTimeout = TimeSpan.FromMilliseconds(ConnectTimeout),
                UseProxy = Proxy != null,
                Proxy = Proxy == null ? null : new WebProxy(Proxy.Address)
            };
            handler.SslOptions.RemoteCertificateValidationCallback = delegate { return true; };
            client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(ReadWriteTimeout) };

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            if (Referer != null)
                request.Headers.TryAddWithoutValidation("Referer", Referer);
            request.Headers.ConnectionClose = !KeepAlive;

            var response = client.Send(request);
            return new HttpResponse {
                Address = response.RequestMessage.RequestUri,
                StatusCode = (HttpStatusCode)(int)response.StatusCode,
                Text = response.Content.ReadAsStringAsync().Result
            };
        }

        public void Dispose()
        {
            if (client != null)
                client.Dispose();
        }
    }
}

using System;
using System.Linq;
using System.Text;
using xNet.Net;

namespace Library.Network
{
    public class BrowserTOR
    {
        public result get(string url, Encoding encoding, string Referer = null, bool UsingTor = false)
        {
            HttpRequest http = null;
            result res = new result();
            try
            {
                http = new HttpRequest();
                http.UserAgent = "Safari/5.05 (Windows; U; Windows NT 6.0; ru; rv:1.9.2.13) Net/02022012 Safari/5.05.112";
                http.KeepAlive = true;
                http.Referer = Referer;
                http.MaximumAutomaticRedirections = 3;
                http.ReadWriteTimeout = 30 * 1000;
                http.ConnectTimeout = 30 * 1000;

                if (UsingTor) {
                    if ((System.Threading.Interlocked.Increment(ref CountGet) - 1) % 40 == 0) {
                        RefreshTor(DateTime.Now);
                    }

                    http.Proxy = socks;
                }
                var response = http.Get(url);
                res.url = response.Address.AbsoluteUri;
                res.StatusCode = response.StatusCode;
                res.html = response.ToString();
                res.ReplyStatus = true;
            }
            catch (Exception Ex)
            {
                res.exception = Ex;
            }
            finally
            {
                url = null;
                if (http != null) {
                    http.Dispose();
                    http = null;
                }
            }
            return res;
        }
        private static int CountGet = 0;

        private static Socks5ProxyClient socks = Socks5ProxyClient.Parse("127.0.0.1:9050");

        #region TOR
        private static DateTime LastTime = DateTime.Now;
        private int countConnection = 0;

        public void RefreshTor(DateTime time) {
            if (countConnection < 10 && (time - LastTime).Seconds < 30) {
                try {
                    bool success = false;

                    System.Net.Sockets.Socket socket = null;
                    try {
                        socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        socket.Connect("127.0.0.1", 9051);
                    }
                    catch { }
                    socket.Send(System.Text.Encoding.ASCII.GetBytes("AUTHENTICATE \"passwd\"\n"));
                    if (GetDataReceive(socket).Contains("250")) {
                        socket.Send(System.Text.Encoding.ASCII.GetBytes("SETEVENTS SIGNAL\r\n"));
                        socket.Send(System.Text.Encoding.ASCII.GetBytes("SIGNAL NEWNYM\r\n"));
                        if (GetDataReceive(socket).Contains("250")) {
                            success = true;
                        }
                    }

                    socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    socket.Close();
                    socket.Dispose();
                    socket = null;
                    if (!success) {
                        countConnection++;
                        RefreshTor(LastTime);
                    }
                }
                catch { }
                System.Threading.Thread.Sleep(3 * 1000);
                LastTime = time;
            }
        }

        private string GetDataReceive(System.Net.Sockets.Socket server)
        {
            byte[] data = new byte[1024];
            int recv = server.Receive(data);
            string stringData = System.Text.Encoding.ASCII.GetString(data, 0, recv);
            server = null;
            data = null;
            return stringData;
        }
        #endregion

        public class result
        {
            public string url { get; internal set; }
            public string html { get; internal set; }
            public HttpStatusCode StatusCode { get; internal set; }
            public Exception exception { get; internal set; }
            public bool ReplyStatus { get; internal set; }
        }
    }
}

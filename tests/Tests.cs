/*
 * Checks BrowserTOR.get against a throwaway loopback server that sends scripted raw HTTP replies,
 * then runs the built StatOnline program as a child process, feeding its input on stdin and
 * reading the domain.txt it writes. A last test talks to a Tor control port to see that RefreshTor
 * makes Tor emit a new-identity signal.
 */
using Library.Network;
using StatOnline;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Needs the stand-ins of stubs/start for statonline.ru and Tor.
    public class Tests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; the port is returned before any accept, which
        /// works because Start already queues incoming connections. Each reply answers one
        /// connection in order, after a single read of up to 4096 bytes of request.
        /// </summary>
        static int Serve(params string[] replies)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => {
                foreach (string reply in replies)
                    using (var client = listener.AcceptTcpClient()) {
                        client.GetStream().Read(new byte[4096]);
                        client.GetStream().Write(Encoding.UTF8.GetBytes(reply));
                    }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void GetFollowsRedirectToThePage()
        {
            // The 302 reply closes its connection, so following the redirect takes a second
            // connection, which gets the second reply.
            int port = Serve("HTTP/1.1 302 Found\r\nLocation: /page\r\nContent-Length: 0\r\nConnection: close\r\n\r\n",
                "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n\r\n<b>Позиций: 2</b>");
            var res = new BrowserTOR().get("http://127.0.0.1:" + port + "/", Encoding.Default, "statonline.ru");
            Assert.True(res.ReplyStatus);
            // url holds the address after the redirect, not the one requested.
            Assert.Equal("http://127.0.0.1:" + port + "/page", res.url);
            Assert.Equal(xNet.Net.HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("<b>Позиций: 2</b>", res.html);
        }

        [Fact]
        public void GetOfClosedPortFails()
        {
            // Nothing is expected to listen on port 1, so the failure must come back through
            // ReplyStatus and exception rather than as a thrown error.
            var res = new BrowserTOR().get("http://127.0.0.1:1/", Encoding.Default);
            Assert.False(res.ReplyStatus);
            Assert.NotNull(res.exception);
            Assert.Null(res.html);
        }

        // Runs the built StatOnline in dir, with its network off (unshare -n) unless network is set.
        static string RunProgram(string dir, string input, bool network = true)
        {
            // Removing the extension turns the assembly path into the launcher executable that
            // sits beside it.
            string path = Path.ChangeExtension(typeof(nsInfo).Assembly.Location, null);
            // unshare -n starts the program in a new network namespace, so it has no network.
            var start = new ProcessStartInfo(network ? path : "unshare", network ? "" : "-n " + path) {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (var program = Process.Start(start)) {
                program.StandardInput.Write(input);
                // Closing stdin ends the input, and reading all output before WaitForExit keeps a
                // full pipe from blocking the child.
                program.StandardInput.Close();
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ProgramWritesDomainsOfZoneAndNameServer()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The input is mixed-case and padded with spaces, while the expected lines are
            // lower-case.
            RunProgram(dir, ".RU\n NS1.Jino.RU \n");
            Assert.Equal(new[] { "jino-one.ru", "jino-two.ru" }, File.ReadAllLines(Path.Combine(dir, "domain.txt")));
        }

        [Fact]
        public void ProgramSaysErrorWhenTheCountCantBeRead()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // With no network, the page count cannot be fetched, so the output must end in the
            // error line and no file may be written.
            Assert.EndsWith("Error ;(\n", RunProgram(dir, ".ru\nns1.jino.ru\n", false));
            Assert.False(File.Exists(Path.Combine(dir, "domain.txt")));
        }

        [Fact]
        public void RefreshTorAsksForNewIdentity()
        {
            // Each of the two commands must be answered with 250 OK before RefreshTor runs. The
            // loop then reads events until NEWNYM; a closed stream gives null and fails, and a
            // silent one throws after the 30-second timeout.
            using (var control = new TcpClient("127.0.0.1", 9051)) {
                control.ReceiveTimeout = 30 * 1000;
                var reader = new StreamReader(control.GetStream());
                control.GetStream().Write(Encoding.ASCII.GetBytes("AUTHENTICATE \"passwd\"\r\nSETEVENTS SIGNAL\r\n"));
                Assert.Equal("250 OK", reader.ReadLine());
                Assert.Equal("250 OK", reader.ReadLine());
                // A time before LastTime keeps (time - LastTime).Seconds below 30.
                new BrowserTOR().RefreshTor(DateTime.MinValue);
                string line;
                while ((line = reader.ReadLine()) != "650 SIGNAL NEWNYM")
                    Assert.NotNull(line);
            }
        }
    }
}

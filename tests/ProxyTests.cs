using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ProxyTests
    {
        /// <summary>The proxy stand-in as the managers start it: the exe with the rules file and port.</summary>
        internal static Process StartProxy(string rulesFile, int port)
        {
            string exe = Path.Combine(TestEnv.Root, "stubs", "proxy", "bin", "Debug", "net48", "linux", "3EyesProxy.exe");
            var psi = new ProcessStartInfo(exe, $"\"{rulesFile}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables.Remove("JALVIDEX_BASE_URL");
            var process = Process.Start(psi);
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            process.Kill();
            throw new TimeoutException("proxy did not listen");
        }

        private static HttpListener Origin(int port) => Listen($"http://+:{port}/", context =>
        {
            byte[] body = Encoding.UTF8.GetBytes("origin says hi to " + context.Request.Url.Host);
            context.Response.OutputStream.Write(body, 0, body.Length);
        });

        /// <summary>An HTTP server on prefix that answers each request with answer, until stopped.</summary>
        internal static HttpListener Listen(string prefix, Action<HttpListenerContext> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        answer(context);
                        context.Response.Close();
                    }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>A request sent to the proxy itself (HttpClient would go around it for loopback hosts).</summary>
        private static (HttpStatusCode status, string body) Get(int proxyPort, string url)
        {
            using (var client = new TcpClient("127.0.0.1", proxyPort))
            {
                var stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes($"GET {url} HTTP/1.0\r\nHost: {new Uri(url).Authority}\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                string response = new StreamReader(stream).ReadToEnd();
                int split = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                return ((HttpStatusCode)int.Parse(response.Split(' ')[1]), response.Substring(split + 4));
            }
        }

        private static string Connect(int proxyPort, string target)
        {
            using (var client = new TcpClient("127.0.0.1", proxyPort))
            {
                var stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public void ProxyServesAllowedHostsBlocksOthersAndFollowsRuleChanges()
        {
            using (var env = new TestEnv())
            {
                int proxyPort = TestEnv.FreePort(), originPort = TestEnv.FreePort();
                string rules = env.File("proxy_rules.json", "{\"whitelist\":[\"http://localhost/\"],\"blacklist\":[\"ads.localhost\"]}");
                var origin = Origin(originPort);
                var proxy = StartProxy(rules, proxyPort);
                try
                {
                    var allowed = Get(proxyPort, $"http://localhost:{originPort}/page");
                    Assert.Equal((HttpStatusCode.OK, "origin says hi to localhost"), allowed);

                    var unlisted = Get(proxyPort, $"http://127.0.0.1:{originPort}/");
                    Assert.Equal(HttpStatusCode.Forbidden, unlisted.status);
                    Assert.Contains("127.0.0.1", unlisted.body);
                    Assert.Equal(HttpStatusCode.Forbidden, Get(proxyPort, $"http://ads.localhost:{originPort}/").status);

                    Assert.StartsWith("HTTP/1.1 200", Connect(proxyPort, $"localhost:{originPort}"));
                    Assert.StartsWith("HTTP/1.1 403", Connect(proxyPort, $"127.0.0.1:{originPort}"));
                    Assert.StartsWith("HTTP/1.1 403", Connect(proxyPort, $"ads.localhost:{originPort}"));

                    File.WriteAllText(rules, "{\"whitelist\":[\"127.0.0.1\"],\"blacklist\":[]}");
                    Assert.Equal(HttpStatusCode.OK, Get(proxyPort, $"http://127.0.0.1:{originPort}/").status);
                    Assert.Equal(HttpStatusCode.Forbidden, Get(proxyPort, $"http://localhost:{originPort}/").status);

                    // An entry matches its own host and the hosts below it, not a host that merely ends with it.
                    File.WriteAllText(rules, "{\"whitelist\":[\"calhost\",\"127.0.0.1\"],\"blacklist\":[\"27.0.0.1\"]}");
                    Assert.Equal(HttpStatusCode.Forbidden, Get(proxyPort, $"http://localhost:{originPort}/").status);
                    Assert.Equal(HttpStatusCode.OK, Get(proxyPort, $"http://127.0.0.1:{originPort}/").status);
                }
                finally
                {
                    proxy.Kill();
                    origin.Stop();
                }
            }
        }
    }
}

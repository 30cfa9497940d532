// Stand-in for the external filtering proxy that CysaRia (eltaBexProxy.exe) and QuadeDor
// (3EyesProxy.exe) start; the real one (a bundled filter) is not in this repository. An HTTP and
// CONNECT proxy on 127.0.0.1:8080 whose decisions come from the project's own CysaRia.DomainAcl,
// filled from proxy_rules.json ({"whitelist":[...],"blacklist":[...]}), re-read when it changes.
// Like the real filter, it always lets the service's own site through (JALVIDEX_BASE_URL's host).
// Start: mono eltaBexProxy.exe <proxy_rules.json> [port]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CysaRia;
using Newtonsoft.Json.Linq;

namespace FilteringProxy
{
    public static class Program
    {
        private static readonly DomainAcl Acl = new DomainAcl();
        private static readonly object AclLock = new object();
        private static string _rulesFile;
        private static DateTime _rulesLoadedFrom = DateTime.MinValue;

        public static int Main(string[] args)
        {
            _rulesFile = Path.GetFullPath(args.Length > 0 ? args[0] : "proxy_rules.json");
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException ex)
            {
                Console.Error.WriteLine($"Port {port} is taken ({ex.Message}); another proxy runs there.");
                return 1;
            }
            Console.WriteLine($"Filtering proxy on 127.0.0.1:{port}, rules {_rulesFile}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>Reloads the rules when the file's write time has changed since the last load.</summary>
        private static bool IsAllowed(string host)
        {
            lock (AclLock)
            {
                DateTime written = File.Exists(_rulesFile) ? File.GetLastWriteTimeUtc(_rulesFile) : DateTime.MinValue;
                if (written != _rulesLoadedFrom)
                {
                    Acl.ClearAll();
                    var rules = written == DateTime.MinValue ? new JObject() : JObject.Parse(File.ReadAllText(_rulesFile));
                    foreach (var url in rules["whitelist"] ?? new JArray()) Acl.AddToWhitelist(HostOf((string)url), true);
                    foreach (var url in rules["blacklist"] ?? new JArray()) Acl.AddToBlacklist(HostOf((string)url), true);
                    string serviceSite = Environment.GetEnvironmentVariable("JALVIDEX_BASE_URL");
                    if (!string.IsNullOrEmpty(serviceSite)) Acl.AddToWhitelist(HostOf(serviceSite), false);
                    _rulesLoadedFrom = written;
                    Console.WriteLine("Rules loaded from " + _rulesFile);
                }
                return Acl.IsUrlAllowed(host);
            }
        }

        private static string HostOf(string url)
        {
            string normalized = UrlNormalizer.NormalizeUrl(url) ?? "";
            int slash = normalized.IndexOf('/');
            return slash < 0 ? normalized : normalized.Substring(0, slash);
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    string head = ReadHead(stream);
                    if (head == null) return;
                    string[] requestLine = head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
                    string method = requestLine[0], target = requestLine[1];

                    bool connect = method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase);
                    var uri = connect ? new Uri("https://" + target) : new Uri(target);
                    if (!IsAllowed(uri.Host))
                    {
                        Console.WriteLine($"BLOCKED {method} {target}");
                        string page = $"<html><body><h1>Blocked</h1><p>{WebUtility.HtmlEncode(uri.Host)} is blocked by your parent's settings.</p></body></html>";
                        Write(stream, $"HTTP/1.1 403 Forbidden\r\nContent-Type: text/html\r\nContent-Length: {Encoding.UTF8.GetByteCount(page)}\r\nConnection: close\r\n\r\n{page}");
                        return;
                    }

                    Console.WriteLine($"ALLOWED {method} {target}");
                    using (var origin = new TcpClient(uri.Host, uri.Port))
                    {
                        var originStream = origin.GetStream();
                        if (connect)
                            Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        else
                            Write(originStream, ForwardedHead(head, method + " " + uri.PathAndQuery + " " + requestLine[2]));
                        var up = stream.CopyToAsync(originStream);
                        var down = originStream.CopyToAsync(stream);
                        Task.WaitAny(up, down);
                        if (!connect) down.Wait(TimeSpan.FromSeconds(30));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Connection error: " + ex.Message);
                }
            }
        }

        /// <summary>The request in origin form, one request per connection.</summary>
        private static string ForwardedHead(string head, string requestLine)
        {
            var forwarded = new StringBuilder(requestLine + "\r\n");
            foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line == head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal))) continue;
                if (line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)) continue;
                forwarded.Append(line).Append("\r\n");
            }
            return forwarded.Append("Connection: close\r\n\r\n").ToString();
        }

        /// <summary>Reads the request line and headers, up to the blank line, byte by byte.</summary>
        private static string ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString();
            }
            return null;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

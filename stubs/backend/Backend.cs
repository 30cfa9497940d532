// Stand-in for the product's web backend, which is not in this repository: a small HttpListener
// server on loopback for local runs and tests. It answers each endpoint the programs call from a
// data file (devices, users, settings, update package, chat), keeps every request that carries a
// body (one JSON line each, in the record file) and has the parent's side of the website under
// /parent/. Start: mono Backend.exe <port> <data.json> <record.jsonl>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class BackendServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly string _recordFile;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Func<Request, object>> _routes;
        private readonly List<(string deviceId, string userId, HttpListenerResponse response)> _streams =
            new List<(string, string, HttpListenerResponse)>();

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        public class Request
        {
            public HttpListenerContext Context;
            public string Path;
            public Dictionary<string, string> Query;
            public string Body;
            public JToken Json => string.IsNullOrEmpty(Body) ? new JObject() : JToken.Parse(Body);
            public string this[string key] => Query.TryGetValue(key, out var v) ? v : (Json as JObject)?[key]?.ToString();
        }

        public BackendServer(int port, string dataFile, string recordFile)
        {
            Port = port;
            _dataFile = dataFile;
            _recordFile = recordFile;
            _routes = new Dictionary<string, Func<Request, object>>(StringComparer.OrdinalIgnoreCase)
            {
                [""] = HomePage,
                ["/api/HasUpdates"] = HasUpdates,
                ["/api/DownloadUpdate"] = DownloadUpdate,
                ["/api/ReportChildStatusProblem"] = Acknowledge,
                ["/api/notifications/sse-direct"] = OpenEventStream,
                ["/api/GetChildChatMessages"] = GetChatMessages,
                ["/api/SendChildChatMessage"] = SendChildChatMessage,
                ["/api/MarkChatMessagesRead"] = MarkChatMessagesRead,
                ["/api/ReportChatClientStatus"] = Acknowledge,
                ["/api/GetUsersForDeviceId"] = r => Device(r)?["users"] ?? new JArray(),
                ["/api/GetUserSettingsByDeviceId"] = r => Found(r, Device(r)?["settings"]),
                ["/api/GetAppLimits"] = r => Device(r)?["appLimits"]?[r["username"]] ?? new JArray(),
                ["/api/GetChildAccountDevices"] = GetChildAccountDevices,
                ["/api/GetProxyCertificate"] = r => Found(r, Data["certificate"] == null ? null : (JToken)File.ReadAllText(DataPath((string)Data["certificate"]))),
                ["/api/SetDesktopSettings"] = Acknowledge,
                ["/api/ReportAppUsage"] = Acknowledge,
                ["/api/RequestMoreTime"] = Acknowledge,
                ["/api/CheckMoreTimeApproval"] = CheckMoreTimeApproval,
                ["/api/RequestPermission"] = r => new { success = true, requestId = Guid.NewGuid().ToString() },
                ["/api/CheckinCurrentUser"] = Acknowledge,
                ["/api/GetUserForDeviceId"] = r => Device(r)?["users"] ?? new JArray(),
                ["/api/GetUpdatedSettings"] = GetUpdatedSettings,
                ["/api/ServiceHeartbeat"] = Acknowledge,
                ["/api/UpdateUserStatus"] = Acknowledge,
                ["/api/LogSecurityEvent"] = Acknowledge,
                ["/api/UploadDiagnosticLog"] = Acknowledge,
                ["/parent/more-time"] = ParentAnswersMoreTime,
                ["/parent/chat"] = ParentWritesChat,
                ["/parent/sse"] = PushEvent,
                ["/parent/sse-drop"] = DropEventStreams,
            };
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public static void Main(string[] args)
        {
            using (var server = new BackendServer(int.Parse(args[0]), args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("Backend stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        /// <summary>The data file as it is now; a run may change it between requests.</summary>
        public JObject Data
        {
            get { lock (_lock) return JObject.Parse(File.ReadAllText(_dataFile)); }
        }

        private void SaveData(JObject data)
        {
            lock (_lock) File.WriteAllText(_dataFile, data.ToString());
        }

        /// <summary>Every recorded request whose path ends with the given endpoint name.</summary>
        public List<JObject> Recorded(string endpoint)
        {
            lock (_lock)
            {
                if (!File.Exists(_recordFile)) return new List<JObject>();
                return File.ReadAllLines(_recordFile).Select(JObject.Parse)
                    .Where(r => r["path"].ToString().EndsWith(endpoint, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = new Request
            {
                Context = context,
                Path = context.Request.Url.AbsolutePath.TrimEnd('/'),
                Query = context.Request.QueryString.AllKeys.Where(k => k != null)
                    .ToDictionary(k => k, k => context.Request.QueryString[k], StringComparer.OrdinalIgnoreCase),
            };
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request.Body = reader.ReadToEnd();
            try
            {
                if (request.Body.Length > 0) Record(request);
                if (!_routes.TryGetValue(request.Path, out var route))
                {
                    Reply(context, 404, new { error = "no such endpoint: " + request.Path });
                    return;
                }
                object result = route(request);
                if (result != null) Reply(context, 200, result);
            }
            catch (Exception ex)
            {
                Reply(context, 500, new { error = ex.Message });
            }
        }

        private void Record(Request request)
        {
            var line = new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["method"] = request.Context.Request.HttpMethod,
                ["path"] = request.Path,
                ["query"] = JObject.FromObject(request.Query),
                ["body"] = request.Body,
            };
            lock (_lock) File.AppendAllText(_recordFile, line.ToString(Formatting.None) + "\n");
        }

        private static void Reply(HttpListenerContext context, int status, object body, string contentType = null)
        {
            try
            {
                byte[] bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body is string s ? s : JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType ?? (body is byte[] ? "application/octet-stream" : "application/json");
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
        }

        private object Acknowledge(Request request) => new { success = true };

        /// <summary>The website's home page, a plain page (the agent's proxy self-test loads it).</summary>
        private object HomePage(Request request)
        {
            Reply(request.Context, 200, "<html><body>JalviDex</body></html>", "text/html");
            return null;
        }

        // ── Updates ───────────────────────────────────────────────────────────

        private object HasUpdates(Request request)
        {
            var update = Data["update"];
            if (update == null) return new { };
            return new
            {
                Version = (string)update["version"],
                DownloadUrl = BaseUrl + "/api/DownloadUpdate",
                Checksum = (string)update["checksum"],
            };
        }

        private object DownloadUpdate(Request request) => File.ReadAllBytes(DataPath((string)Data["update"]["package"]));

        /// <summary>A file named in the data file, relative to the data file's folder.</summary>
        private string DataPath(string name) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dataFile)), name);

        // ── Devices (data: devices.<deviceId>.{token, users, settings, appLimits, children, parents}) ──

        private JToken Device(Request request) => Data["devices"]?[request["deviceId"] ?? request["device_id"] ?? ""];

        /// <summary>The value, or a 404 when the data file has none.</summary>
        private static object Found(Request request, JToken value)
        {
            if (value != null) return value.Type == JTokenType.String ? (object)(string)value : value.ToString();
            Reply(request.Context, 404, new { error = "not found" });
            return null;
        }

        private object GetChildAccountDevices(Request request)
        {
            var device = ((JObject)Data["devices"] ?? new JObject()).Properties().Select(p => p.Value)
                .FirstOrDefault(d => (string)d["token"] == request["token"]);
            return Found(request, device?["children"]);
        }

        /// <summary>The settings of the device whose token it is; 204 when no device has that token.</summary>
        private object GetUpdatedSettings(Request request)
        {
            var device = ((JObject)Data["devices"] ?? new JObject()).Properties().Select(p => p.Value)
                .FirstOrDefault(d => (string)d["token"] == request["token"]);
            if (device?["settings"] != null) return device["settings"].ToString();
            Reply(request.Context, 204, "");
            return null;
        }

        /// <summary>The parent's answer to a more-time request, handed out once.</summary>
        private object CheckMoreTimeApproval(Request request)
        {
            lock (_lock)
            {
                var data = Data;
                string key = request["deviceId"] + "/" + request["username"];
                int minutes = (int?)data["moreTime"]?[key] ?? 0;
                if (minutes > 0) { ((JObject)data["moreTime"]).Remove(key); SaveData(data); }
                return new { approvedMinutes = minutes };
            }
        }

        /// <summary>
        /// Parent side: approves more time ({deviceId, username, approvedMinutes}); the device
        /// gets it by SSE (extend_time) and from its next CheckMoreTimeApproval poll.
        /// </summary>
        private object ParentAnswersMoreTime(Request request)
        {
            lock (_lock)
            {
                var data = Data;
                var moreTime = (JObject)(data["moreTime"] ?? (data["moreTime"] = new JObject()));
                moreTime[request["deviceId"] + "/" + request["username"]] = int.Parse(request["approvedMinutes"]);
                SaveData(data);
            }
            var text = $"event: notification\ndata: <notification><action>extend_time</action><data approvedMinutes=\"{request["approvedMinutes"]}\"/></notification>\n\n";
            int delivered = Streams(request).Count(s => WriteToStream(s.response, text));
            return new { success = true, delivered };
        }
   
        // ── Server-sent events ────────────────────────────────────────────────

        /// <summary>Keeps a text/event-stream open for the device (and user) until the parent side drops it.</summary>
        private object OpenEventStream(Request request)
        {
            var response = request.Context.Response;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            WriteToStream(response, ": connected\n\n");
            lock (_streams) _streams.Add((request["deviceId"], request["userId"], response));
            return null;
        }

        private static bool WriteToStream(HttpListenerResponse response, string text)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
                return true;
            }
            catch { return false; }
        }

        private List<(string deviceId, string userId, HttpListenerResponse response)> Streams(Request request)
        {
            string deviceId = request["deviceId"], userId = request["userId"];
            lock (_streams)
                return _streams.Where(s => (deviceId == null || s.deviceId == deviceId) && (userId == null || s.userId == userId)).ToList();
        }

        /// <summary>Parent side: sends {event, id, data} to each open stream of the device (and user); answers how many got it.</summary>
        private object PushEvent(Request request)
        {
            var json = (JObject)request.Json;
            var text = new StringBuilder();
            if (json["event"] != null) text.Append("event: ").Append(json["event"]).Append('\n');
            if (json["id"] != null) text.Append("id: ").Append(json["id"]).Append('\n');
            foreach (string line in ((string)json["data"] ?? "").Split('\n')) text.Append("data: ").Append(line).Append('\n');
            text.Append('\n');
            int delivered = Streams(request).Count(s => WriteToStream(s.response, text.ToString()));
            return new { delivered };
        }

        /// <summary>Parent side: ends the open streams of the device (and user), as a dropped connection would.</summary>
        private object DropEventStreams(Request request)
        {
            var dropped = Streams(request);
            foreach (var stream in dropped)
            {
                try { stream.response.Close(); } catch { }
                lock (_streams) _streams.Remove(stream);
            }
            return new { dropped = dropped.Count };
        }
   
        // ── Chat ──────────────────────────────────────────────────────────────
        // Messages live in the data file under chat.<deviceId>/<username>; parents under
        // devices.<deviceId>.parents.

        private JArray Conversation(JObject data, Request request)
        {
            var chat = (JObject)(data["chat"] ?? (data["chat"] = new JObject()));
            string key = request["deviceId"] + "/" + request["username"];
            return (JArray)(chat[key] ?? (chat[key] = new JArray()));
        }

        private JObject AddMessage(Request request, string from, string text, string senderName = null, string senderParentId = null)
        {
            lock (_lock)
            {
                var data = Data;
                long id = 1 + ((JObject)data["chat"] ?? new JObject()).Properties()
                    .SelectMany(p => p.Value).Select(m => (long)m["id"]).DefaultIfEmpty(0).Max();
                var message = new JObject
                {
                    ["id"] = id, ["from"] = from, ["text"] = text, ["senderName"] = senderName,
                    ["senderParentId"] = senderParentId, ["sentAt"] = DateTime.UtcNow, ["deliveredAt"] = DateTime.UtcNow, ["readAt"] = null,
                };
                Conversation(data, request).Add(message);
                SaveData(data);
                return message;
            }
        }

        private object GetChatMessages(Request request)
        {
            var data = Data;
            long afterId = long.Parse(request["afterId"] ?? "0");
            var messages = Conversation(data, request);
            return new JObject
            {
                ["messages"] = new JArray(messages.Where(m => (long)m["id"] > afterId)),
                ["receipts"] = new JArray(messages.Where(m => (string)m["from"] == "child")
                    .Select(m => new JObject { ["id"] = m["id"], ["deliveredAt"] = m["deliveredAt"], ["readAt"] = m["readAt"] })),
                ["parents"] = data["devices"]?[request["deviceId"]]?["parents"] ?? new JArray(),
            }.ToString();
        }

        private object SendChildChatMessage(Request request) => AddMessage(request, "child", request["message"]).ToString();

        /// <summary>The child has seen these parent messages: their readAt is set.</summary>
        private object MarkChatMessagesRead(Request request)
        {
            lock (_lock)
            {
                var data = Data;
                var ids = request.Json["messageIds"].Select(i => (long)i).ToList();
                int marked = 0;
                foreach (var message in Conversation(data, request).Where(m => ids.Contains((long)m["id"])))
                {
                    message["readAt"] = request["readAt"];
                    marked++;
                }
                SaveData(data);
                return new { success = true, marked };
            }
        }

        /// <summary>Parent side: a parent writes to the child ({deviceId, username, text, senderName, senderParentId}).</summary>
        private object ParentWritesChat(Request request) =>
            AddMessage(request, "parent", request["text"], request["senderName"], request["senderParentId"]).ToString();
    }
}

/*
 * Talks to the chat web API over HTTP. It polls for new messages together with delivery and read
 * receipts and the family's parent list, sends the child's messages, posts read receipts, and
 * posts status and diagnostic reports. Every request goes through one static HttpClient with the
 * proxy disabled and a 20-second timeout. Each request carries the device id and username given at
 * construction and goes to a base URL chosen once in the constructor. Poll and send throw
 * HttpRequestException on a non-success status, while the report methods catch failures and return
 * false. Response sections that are missing or malformed parse to empty lists rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatApp
{
    public class ChatService
    {
        /// <summary>
        /// One client serves all instances; because the static constructor builds it, its handler
        /// settings and timeout apply to every request.
        /// </summary>
        private static readonly HttpClient Http;

        private readonly string _baseUrl;
        private readonly string _username;
        private readonly string _deviceId;

        /// <summary>
        /// Set by SendAsync to the error text of the latest failed send, and cleared to null after
        /// a successful one.
        /// </summary>
        public string LastSendError { get; private set; }

        static ChatService()
        {
            var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            Http = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(20) };
        }

        public ChatService(string username, string deviceId)
        {
            string env = Environment.GetEnvironmentVariable("CHATAPP_API_BASE");
            string cfg = ConfigurationManager.AppSettings["ApiBaseUrl"];
            // Precedence is a non-blank CHATAPP_API_BASE environment variable, then the ApiBaseUrl
            // app setting if present, then a built-in default. Trailing slashes are trimmed so the
            // "/api/..." paths can be appended directly.
            _baseUrl = (string.IsNullOrWhiteSpace(env) ? (cfg ?? "https://chat-api.example") : env).TrimEnd('/');
            _username = username;
            _deviceId = deviceId;
        }

        /// <summary>
        /// The body is read once and handed to three independent parsers, so a body missing
        /// receipts or parents still yields its messages.
        /// </summary>
        public async Task<PollResult> PollAsync(long afterId, CancellationToken ct)
        {
            // A null device id or username becomes an empty string before escaping, and escaping
            // keeps reserved characters from breaking the query string.
            string url = _baseUrl + "/api/GetChildChatMessages"
                + "?deviceId=" + Uri.EscapeDataString(_deviceId ?? "")
                + "&username=" + Uri.EscapeDataString(_username ?? "")
                + "&afterId=" + afterId
                // Polling never marks messages as read; read receipts are sent
                // separately via MarkReadAsync.
                + "&markRead=false";

            using (HttpResponseMessage resp = await Http.GetAsync(url, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    string errBody = "";
                    try { errBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                    // If reading the body fails, it stays empty; otherwise it is cut to 300
                    // characters so the exception message stays bounded.
                    if (errBody.Length > 300) errBody = errBody.Substring(0, 300);
                    throw new HttpRequestException(
                        "HTTP " + (int)resp.StatusCode + " " + resp.StatusCode +
                        " from GetChildChatMessages :: " + errBody);
                }
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return new PollResult
                {
                    Messages = ParseMessagesResponse(json),
                    Receipts = ParseReceipts(json),
                    Parents = ParseParents(json)
                };
            }
        }

        /// <summary>
        /// Each list starts empty, so consumers can enumerate it without null checks even when a
        /// section is absent.
        /// </summary>
        public class PollResult
        {
            public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
            public List<Receipt> Receipts { get; set; } = new List<Receipt>();
            public List<ParentInfo> Parents { get; set; } = new List<ParentInfo>();
        }

        /// <summary>Name + primary flag for one of the family's parent accounts.
        /// Surfaced via the GetChildChatMessages response.</summary>
        public class ParentInfo
        {
            [JsonProperty("id")]        public string Id        { get; set; }
            [JsonProperty("name")]      public string Name      { get; set; }
            [JsonProperty("isPrimary")] public bool   IsPrimary { get; set; }
        }

        /// <summary>Delivery / read state of a message the child has sent.</summary>
        public class Receipt
        {
            [JsonProperty("id")]          public long      Id             { get; set; }
            [JsonProperty("deliveredAt")] public DateTime? DeliveredAtUtc { get; set; }
            [JsonProperty("readAt")]      public DateTime? ReadAtUtc      { get; set; }
        }

        /// <summary>Tell the server that the child has actually seen these messages.</summary>
        public async Task<bool> MarkReadAsync(IEnumerable<long> messageIds, DateTime readAtUtc, CancellationToken ct)
        {
            var ids = new List<long>();
            // Non-positive ids, such as local messages with Id 0, are dropped. For example, {0, 5,
            // 7} posts [5, 7], while {0} returns true without any request.
            foreach (long id in messageIds) if (id > 0) ids.Add(id);
            if (ids.Count == 0) return true;

            string url = _baseUrl + "/api/MarkChatMessagesRead";
            var payload = new
            {
                deviceId = _deviceId,
                username = _username,
                readerRole = "child",
                messageIds = ids,
                readAt = readAtUtc.ToString("o")
            };
            using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
            {
                // Only the status code is used and the body is never read; network errors and
                // cancellation propagate to the caller.
                return resp.IsSuccessStatusCode;
            }
        }

        /// <summary>Reports chat-specific connection health. Best-effort only;
        /// failures are swallowed.</summary>
        public async Task<bool> ReportStatusAsync(DateTime? lastSuccessfulPollUtc, int consecutiveFailures, long highestSeenId, string appVersion, CancellationToken ct)
        {
            string url = _baseUrl + "/api/ReportChatClientStatus";
            // A null lastSuccessfulPollUtc serializes as JSON null, and reportedAt comes from this
            // machine's clock at send time.
            var payload = new
            {
                deviceId           = _deviceId,
                username           = _username,
                appVersion         = appVersion,
                lastSuccessfulPoll = lastSuccessfulPollUtc?.ToString("o"),
                consecutiveFailures = consecutiveFailures,
                highestSeenId      = highestSeenId,
                reportedAt         = DateTime.UtcNow.ToString("o")
            };
            try
            {
                using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        public async Task<bool> ReportSendFailureAsync(string attemptedText, string error, string appVersion, CancellationToken ct)
        {
            try
            {
                string url = _baseUrl + "/api/ReportChatClientStatus";
                // Only the length of the attempted text is sent, not the text itself; null text
                // counts as length 0.
                var payload = new
                {
                    deviceId = _deviceId,
                    username = _username,
                    appVersion = appVersion,
                    eventType = "send_failed",
                    lastSendError = error,
                    lastSendAttemptLength = (attemptedText ?? "").Length,
                    reportedAt = DateTime.UtcNow.ToString("o")
                };
                using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>Reports network failures during PollAsync. Each report includes
        /// deviceId + username + Windows user name to disambiguate cursor mismatches.</summary>
        public async Task<bool> ReportPollFailureAsync(string detail, int consecutive, long highestSeenId, string appVersion, CancellationToken ct)
        {
            try
            {
                string url = _baseUrl + "/api/ReportChildStatusProblem";
                // The details string puts the device, user, Windows account name, failure count,
                // cursor and version in front of the caller's detail. For example, consecutive 3
                // and highestSeenId 42 give "... consecutiveFailures=3 cursor=42 v=... :: detail".
                var payload = new
                {
                    appName     = "dalvoMex",
                    deviceId    = _deviceId,
                    username    = _username,
                    problemType = "chat_poll_failed",
                    problemTime = DateTime.UtcNow.ToString("o"),
                    details     = "identity[device=" + _deviceId + " user=" + _username + " winUser=" + Environment.UserName + "] " +
                                  $"consecutiveFailures={consecutive} cursor={highestSeenId} v={appVersion} :: {detail}"
                };
                using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        public async Task<bool> ReportPollDiagnosticsAsync(long since, int fetched, int added, int skipped, int total, int parentCount, long highestSeenId, string appVersion, CancellationToken ct)
        {
            try
            {
                string url = _baseUrl + "/api/ReportChildStatusProblem";
                // The report is labelled chat_poll_empty only when fetched and total are both
                // zero. Fetched 0 with total 12 is still sent as chat_poll_diagnostics.
                bool transportIssue = fetched == 0 && total == 0;
                var payload = new
                {
                    appName     = "dalvoMex",
                    deviceId    = _deviceId,
                    username    = _username,
                    problemType = transportIssue ? "chat_poll_empty" : "chat_poll_diagnostics",
                    problemTime = DateTime.UtcNow.ToString("o"),
                    details     = "identity[device=" + _deviceId + " user=" + _username + " winUser=" + Environment.UserName + "] " +
                                  $"poll[since={since} fetched={fetched} added={added} skipped={skipped}] " +
                                  $"state[total={total} parentMsgs={parentCount} cursor={highestSeenId}] v={appVersion}"
                };
                using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
                {
                    return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing or non-array "parents" member gives an empty list. So do a top-level array,
        /// whose string indexer throws here, and a parse error.
        /// </summary>
        private static List<ParentInfo> ParseParents(string json)
        {
            var parents = new List<ParentInfo>();
            if (string.IsNullOrWhiteSpace(json)) return parents;
            try
            {
                JToken root = JToken.Parse(json);
                JToken pt = root["parents"];
                if (pt != null && pt.Type == JTokenType.Array)
                    return pt.ToObject<List<ParentInfo>>() ?? parents;
            }
            catch { }
            return parents;
        }

        /// <summary>
        /// Same lenient rules as ParseParents, applied to the "receipts" member.
        /// </summary>
        private static List<Receipt> ParseReceipts(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<Receipt>();
            try
            {
                JToken root = JToken.Parse(json);
                JToken rt = root["receipts"];
                if (rt != null && rt.Type == JTokenType.Array)
                    return rt.ToObject<List<Receipt>>() ?? new List<Receipt>();
            }
            catch { }
            return new List<Receipt>();
        }

        /// <summary>
        /// Accepts several response shapes in order: a bare message object with "text", an object
        /// wrapping one under "message", then a message list, whose last entry is taken. If none
        /// match, it builds a local message with Id 0 and the current UTC time, which shows no
        /// status glyph and sorts last in MessageStore.Save.
        /// </summary>
        public async Task<ChatMessage> SendAsync(string text, CancellationToken ct)
        {
            string url = _baseUrl + "/api/SendChildChatMessage";
            var payload = new { deviceId = _deviceId, username = _username, message = text };
            using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    string body = "";
                    try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                    if (body.Length > 300) body = body.Substring(0, 300);
                    // The error text includes the full URL and the truncated body, and it is
                    // stored before throwing so callers can read it after catching.
                    LastSendError = "HTTP " + (int)resp.StatusCode + " " + resp.StatusCode + " from " + url + " :: " + body;
                    throw new HttpRequestException(LastSendError);
                }
                // Cleared on success so an earlier error does not outlive a working send.
                LastSendError = null;
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                ChatMessage single = TryParseSingle(json);
                if (single != null) return single;
                var list = ParseMessagesResponse(json);
                if (list.Count > 0) return list[list.Count - 1];
                return new ChatMessage { Id = 0, From = "child", Text = text, SentAtUtc = DateTime.UtcNow };
            }
        }

        /// <summary>
        /// Accepts either a top-level array or an object with a "messages" array; any other shape
        /// or a parse error gives an empty list.
        /// </summary>
        private static List<ChatMessage> ParseMessagesResponse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<ChatMessage>();
            try
            {
                JToken root = JToken.Parse(json);
                if (root.Type == JTokenType.Array) return root.ToObject<List<ChatMessage>>() ?? new List<ChatMessage>();
                JToken m = root["messages"];
                if (m != null && m.Type == JTokenType.Array) return m.ToObject<List<ChatMessage>>() ?? new List<ChatMessage>();
                return new List<ChatMessage>();
            }
            catch { return new List<ChatMessage>(); }
        }

        /// <summary>
        /// Returns null for a parse error or an unrecognized shape. Only the presence of the "text"
        /// key is tested, so an explicit null text still counts as a message.
        /// </summary>
        private static ChatMessage TryParseSingle(string json)
        {
            try
            {
                JToken root = JToken.Parse(json);
                if (root.Type == JTokenType.Object && root["text"] != null) return root.ToObject<ChatMessage>();
                JToken m = root["message"];
                if (m != null) return m.ToObject<ChatMessage>();
                return null;
            }
            catch { return null; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Landedor
{
    /// <summary>
    /// Sends offline diagnostic logs to POST /api/UploadDiagnosticLog.
    /// - Fire-and-forget from the service so it can't block the caller
    /// - Failed POSTs are queued on disk; a retry timer drains the queue when
    ///   connectivity returns
    /// - Per-(deviceId, component, problemType) local cool-off of 1 hour so a
    ///   scenario failing over and over doesn't hammer the server
    /// </summary>
    public static class DiagnosticUploader
    {
        /// <summary>
        /// One client serves the whole process. The 20-second timeout limits each POST, so a drain
        /// waits at most 20 s on the line that stops it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            // Explicit about proxy bypass so a proxy doesn't get in the way.
            UseProxy = false,
            Proxy = null,
            UseDefaultCredentials = false
        }, disposeHandler: true)
        { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Per-(deviceId|component|problemType) last-success timestamp.
        /// In-memory only – lost on service restart.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastSuccessUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only a successful send starts the cool-off. A key that keeps failing is sent and queued
        /// again on every call.
        /// </summary>
        private static readonly object _lastSuccessLock = new object();
        private static readonly TimeSpan _perTypeCooldown = TimeSpan.FromHours(1);

        /// <summary>
        /// Local queue file – lines are JSON payloads we couldn't upload.
        /// </summary>
        private static readonly string _queueDir = @"C:\ProgramData\3Eyes\Logs";
        /// <summary>
        /// One JSON object per line. DrainQueueAsync splits on lines, and SerializeObject's default
        /// unindented output keeps each payload on one line.
        /// </summary>
        private static readonly string _queuePath = Path.Combine(_queueDir, "diagnostic-queue.jsonl");
        /// <summary>
        /// The size is checked before each append, so the file can pass 1 MB by one payload.
        /// Trimming halves the line count, not the byte count.
        /// </summary>
        private static readonly long _queueMaxBytes = 1_048_576; // 1 MB cap, drop oldest beyond
        private static readonly object _queueLock = new object();

        /// <summary>
        /// Kept in a static field so the timer stays reachable for the life of the process.
        /// </summary>
        private static readonly Timer _drainTimer;

        /// <summary>
        /// Runs on first use of the class, so draining starts only after something touches
        /// DiagnosticUploader. The first drain is 60 s later, then every 15 minutes.
        /// </summary>
        static DiagnosticUploader()
        {
            // A failure here is ignored. Later appends then fail on their own and are logged by
            // EnqueueForRetry.
            try { Directory.CreateDirectory(_queueDir); } catch { }
            // Retry queued logs every 15 minutes.
            _drainTimer = new Timer(_ => DrainQueueBackground(), null,
                TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(15));
        }

        /// <summary>
        /// Fire-and-forget POST. Returns immediately – never blocks the caller.
        /// Safe to call from any code path inside the service.
        /// </summary>
        public static void UploadFireAndForget(
            string apiBaseUrl,
            string deviceId,
            string username,
            string component,
            string problemType,
            string message,
            string logFilePath,
            int tailBytes = 32 * 1024)
        {
            // Every exception is caught inside the task, so none goes unobserved.
            Task.Run(async () =>
            {
                try { await UploadAsync(apiBaseUrl, deviceId, username, component, problemType, message, logFilePath, tailBytes).ConfigureAwait(false); }
                catch (Exception ex)
                { BootstrapLogger.Warn($"DiagnosticUploader background task failed: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Upload (awaitable). Returns true when the server accepted the log;
        /// a failed send is queued for retry.
        /// </summary>
        public static async Task<bool> UploadAsync(
            string apiBaseUrl,
            string deviceId,
            string username,
            string component,
            string problemType,
            string message,
            string logFilePath,
            int tailBytes = 32 * 1024)
        {
            // Returns before the payload is built, so a blank URL is never queued. Every queued
            // line therefore carries a usable _apiBaseUrl.
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                BootstrapLogger.Warn("DiagnosticUploader: no API base URL — skipping");
                return false;
            }

            // Local 1-hour cool-off per (deviceId, component, problemType) so a
            // failing scenario that repeats every few seconds doesn't spam.
            string key = $"{deviceId}|{component}|{problemType}";
            lock (_lastSuccessLock)
            {
                // Example key: "dev1|Service|Crash". The comparer ignores case, so "service"
                // shares that cool-off. A null part becomes empty text in the key.
                if (_lastSuccessUtc.TryGetValue(key, out var last)
                    && (DateTime.UtcNow - last) < _perTypeCooldown)
                {
                    return false;
                }
            }

            // Returns empty text for a missing path or a read error, so the log is still sent
            // without content.
            string tail = BootstrapLogger.ReadTail(logFilePath, tailBytes);
            string filename = string.IsNullOrEmpty(logFilePath)
                ? "(no log file)"
                : Path.GetFileName(logFilePath);

            // timestamp is fixed here, so a retried entry keeps its original time. _apiBaseUrl
            // travels with the entry so a queued line knows its target; it is stripped before the
            // POST.
            var payload = new
            {
                deviceId = deviceId ?? "",
                username = username ?? "",
                component = component,
                problemType = problemType,
                message = message,
                logFile = filename,
                logContent = tail,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                timestamp = DateTime.UtcNow.ToString("o"),
                _apiBaseUrl = apiBaseUrl
            };

            bool? ok = await TrySendPayloadAsync(payload).ConfigureAwait(false);
            if (ok == true)
            {
                lock (_lastSuccessLock)
                {
                    _lastSuccessUtc[key] = DateTime.UtcNow;
                }
                // Successful POST opportunistically drains the retry queue too.
                _ = Task.Run(() => DrainQueueAsync());
                return true;
            }
            else
            {
                // Serialized with the anonymous type's property names as written, including
                // _apiBaseUrl. A payload the server rejected for good is not queued.
                if (ok == false) EnqueueForRetry(payload);
                return false;
            }
        }

        /// <summary>
        /// Takes either a fresh anonymous payload or a JObject parsed from the queue. Returns true
        /// when sent, null when the server rejected it for good (a 4xx other than 408 and 429),
        /// and false for any other failure, exceptions included, which is worth a retry.
        /// </summary>
        private static async Task<bool?> TrySendPayloadAsync(object payload)
        {
            try
            {
                // payload may be an anonymous type from UploadAsync or a
                // JObject from a queued, previously-serialized entry.
                JObject dict = JObject.FromObject(payload);
                string apiBase = (string)dict["_apiBaseUrl"];
                // Removed so the target URL is never part of the request body.
                dict.Remove("_apiBaseUrl");

                string json = dict.ToString(Formatting.None);
                // Example: base "x/" becomes "x/api/UploadDiagnosticLog" rather than "x//api/...".
                string url = apiBase.TrimEnd('/') + "/api/UploadDiagnosticLog";

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                {
                    // A 4xx other than 408 and 429 is a rejection for good; any other non-2xx
                    // status counts as a failure and leaves the entry queued.
                    if (resp.IsSuccessStatusCode)
                    {
                        BootstrapLogger.Info($"DiagnosticUploader: sent {dict["problemType"] ?? "?"}");
                        return true;
                    }
                    BootstrapLogger.Warn(
                        $"DiagnosticUploader: server returned {(int)resp.StatusCode} for {dict["problemType"] ?? "?"}");
                    int status = (int)resp.StatusCode;
                    if (status >= 400 && status < 500 && status != 408 && status != 429) return null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                BootstrapLogger.Warn($"DiagnosticUploader POST failed: {ex.Message}");
                return false;
            }
        }

        private static void EnqueueForRetry(object payload)
        {
            try
            {
                string json = JsonConvert.SerializeObject(payload);
                lock (_queueLock)
                {
                    // Cap queue size – drop oldest lines if we exceed limit.
                    if (File.Exists(_queuePath) && new FileInfo(_queuePath).Length > _queueMaxBytes)
                    {
                        TrimQueueFile();
                    }
                    File.AppendAllText(_queuePath, json + Environment.NewLine, Encoding.UTF8);
                }
                BootstrapLogger.Info($"DiagnosticUploader: queued for retry ({json.Length} B)");
            }
            catch (Exception ex)
            {
                BootstrapLogger.Warn($"DiagnosticUploader.EnqueueForRetry failed: {ex.Message}");
            }
        }

        private static void TrimQueueFile()
        {
            try
            {
                // Keep only the newest half of lines.
                var lines = File.ReadAllLines(_queuePath);
                // Keeps at least one line. Example: 5 lines gives keep = 2, so the 3 oldest are
                // skipped and a single oversized line survives.
                int keep = Math.Max(1, lines.Length / 2);
                var trimmed = lines.Skip(lines.Length - keep).ToArray();
                File.WriteAllLines(_queuePath, trimmed);
                BootstrapLogger.Warn($"DiagnosticUploader: queue trimmed from {lines.Length} to {trimmed.Length} entries (1 MB cap hit)");
            }
            catch { }
        }

        private static void DrainQueueBackground()
        {
            Task.Run(() => DrainQueueAsync());
        }

        private static async Task DrainQueueAsync()
        {
            List<string> lines;
            // The snapshot and the delete share the enqueue lock. An entry queued mid-drain
            // therefore lands in a new file and is not deleted.
            lock (_queueLock)
            {
                if (!File.Exists(_queuePath)) return;
                try { lines = new List<string>(File.ReadAllLines(_queuePath)); }
                catch { return; }
                if (lines.Count == 0) return;
                // Clear the queue while draining. We'll re-add failed entries.
                try { File.Delete(_queuePath); } catch { }
            }

            var stillFailing = new List<string>();
            foreach (var raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                object payload;
                // A line that fails to parse is dropped for good, not re-queued.
                try { payload = JObject.Parse(raw); }
                catch { continue; }

                bool? ok = await TrySendPayloadAsync(payload).ConfigureAwait(false);
                // Stops at the first failure and puts that line and every later one back, keeping
                // their order. A line the server rejected for good is dropped.
                if (ok == false)
                {
                    stillFailing.Add(raw);
                    // Once one send fails, stop draining so we don't hammer.
                    // Preserve any lines after the failing one.
                    int idx = lines.IndexOf(raw);
                    for (int i = idx + 1; i < lines.Count; i++) stillFailing.Add(lines[i]);
                    break;
                }
            }

            if (stillFailing.Count > 0)
            {
                lock (_queueLock)
                {
                    // Appended, so entries queued during the drain now come before the older
                    // re-queued ones.
                    try { File.AppendAllLines(_queuePath, stillFailing, Encoding.UTF8); }
                    catch { }
                }
                // The drained count also includes blank and unparseable lines that were skipped.
                BootstrapLogger.Info($"DiagnosticUploader: drained {lines.Count - stillFailing.Count}, {stillFailing.Count} still pending");
            }
            else
            {
                BootstrapLogger.Info($"DiagnosticUploader: drained {lines.Count} queued items");
            }
        }
    }
}

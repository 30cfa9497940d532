using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace WindowsNetworking
{
    /// <summary>
    /// One server-sent event: the event: line, the id: line and the data: lines joined by newlines.
    /// </summary>
    public class SseEvent
    {
        public string EventType { get; set; }
        public string Id { get; set; }
        public string Data { get; set; }
    }

    public class SseEventArgs : EventArgs
    {
        public SseEventArgs(SseEvent sseEvent) { Event = sseEvent; }
        public SseEvent Event { get; }
    }

    /// <summary>
    /// Keeps a text/event-stream GET open and raises EventReceived for each event. It goes
    /// straight to the server, never through the system proxy (control-plane traffic), and
    /// reconnects by itself when the stream drops.
    /// </summary>
    public class ServerSentEventsClient : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);
        private readonly string _url;
        private readonly HttpClient _httpClient;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _readLoop;

        public event EventHandler<SseEventArgs> EventReceived;
        public event EventHandler<string> ConnectionOpened;
        public event EventHandler<string> ConnectionClosed;
        public event EventHandler<Exception> ConnectionError;

        /// <param name="timeout">How long the stream may stay silent before it is reopened.</param>
        public ServerSentEventsClient(string url, TimeSpan timeout)
        {
            _url = url;
            _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = timeout };
        }

        /// <summary>Returns once the stream is open (or the first try failed); reading goes on in the background.</summary>
        public async Task StartAsync()
        {
            Stream stream = await ConnectAsync().ConfigureAwait(false);
            _readLoop = Task.Run(() => ReadLoopAsync(stream));
        }

        public async Task StopAsync()
        {
            _cts.Cancel();
            if (_readLoop != null)
            {
                try { await _readLoop.ConfigureAwait(false); } catch { }
            }
        }

        private async Task<Stream> ConnectAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, _url);
                request.Headers.Accept.ParseAdd("text/event-stream");
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                ConnectionOpened?.Invoke(this, "Connected to " + _url);
                return stream;
            }
            catch (Exception ex) when (!_cts.IsCancellationRequested)
            {
                Logger.Warn($"SSE: connect to {_url} failed: {ex.Message}");
                ConnectionError?.Invoke(this, ex);
                return null;
            }
        }

        private async Task ReadLoopAsync(Stream stream)
        {
            TimeSpan delay = TimeSpan.FromSeconds(1);
            while (!_cts.IsCancellationRequested)
            {
                if (stream != null)
                {
                    delay = TimeSpan.FromSeconds(1);
                    try
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                            await ReadEventsAsync(reader).ConfigureAwait(false);
                        if (!_cts.IsCancellationRequested) ConnectionClosed?.Invoke(this, "Stream ended");
                    }
                    catch (Exception ex) when (!_cts.IsCancellationRequested)
                    {
                        ConnectionClosed?.Invoke(this, "Stream dropped: " + ex.Message);
                        ConnectionError?.Invoke(this, ex);
                    }
                    catch { }
                }
                if (_cts.IsCancellationRequested) break;
                try { await Task.Delay(delay, _cts.Token).ConfigureAwait(false); } catch { break; }
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxReconnectDelay.Ticks));
                stream = await ConnectAsync().ConfigureAwait(false);
            }
        }

        private async Task ReadEventsAsync(StreamReader reader)
        {
            string eventType = null, id = null;
            var data = new StringBuilder();
            bool hasData = false;
            using (_cts.Token.Register(reader.Dispose))
            {
                string line;
                while ((line = await WithIdleTimeout(reader.ReadLineAsync()).ConfigureAwait(false)) != null)
                {
                    if (line.Length == 0)
                    {
                        if (hasData)
                            EventReceived?.Invoke(this, new SseEventArgs(new SseEvent { EventType = eventType ?? "message", Id = id, Data = data.ToString() }));
                        eventType = null;
                        data.Clear();
                        hasData = false;
                        continue;
                    }
                    if (line.StartsWith(":")) continue;
                    int colon = line.IndexOf(':');
                    string field = colon < 0 ? line : line.Substring(0, colon);
                    string value = colon < 0 ? "" : line.Substring(colon + 1);
                    if (value.StartsWith(" ")) value = value.Substring(1);
                    switch (field)
                    {
                        case "event": eventType = value; break;
                        case "id": id = value; break;
                        case "data":
                            if (hasData) data.Append('\n');
                            data.Append(value);
                            hasData = true;
                            break;
                    }
                }
            }
        }

        private async Task<string> WithIdleTimeout(Task<string> read)
        {
            if (await Task.WhenAny(read, Task.Delay(_httpClient.Timeout, _cts.Token)).ConfigureAwait(false) != read)
                throw new TimeoutException("No data within " + _httpClient.Timeout);
            return await read.ConfigureAwait(false);
        }

        public void Dispose()
        {
            _cts.Cancel();
            _httpClient.Dispose();
        }
    }
}

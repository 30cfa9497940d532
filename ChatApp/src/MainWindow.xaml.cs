using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ChatApp
{
    public partial class MainWindow : Window
    {
        private readonly ChatService _service;
        private readonly ObservableCollection<ChatMessage> _messages = new ObservableCollection<ChatMessage>();
        private readonly MessageStore _store = new MessageStore();
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer();
        private readonly TimeSpan _pollInterval;
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        private bool _isPolling;
        private long _highestSeenId = 0;
        private bool _closeToTray = true;

        // Read receipts: we mark parent messages read only when we're genuinely
        // looking at them:
        //   - window must be visible and focused
        //   - after sleep/wake/unlock, a receipt needs a fresh user interaction
        //     (a stale timer and an old top-level window aren't attention)
        //   - ids drop from the queue only after a confirmed POST (retried next cycle)
        private readonly HashSet<long> _pendingReadReceipts = new HashSet<long>();
        private readonly object _receiptLock = new object();
        private readonly DispatcherTimer _readReceiptTimer = new DispatcherTimer();
        private readonly DispatcherTimer _statusReportTimer = new DispatcherTimer();
        private DateTime? _suspendedAtUtc;
        private bool _isFlushingReceipts;
        private bool _requireFreshFocusForReceipts;
        private string _parentDisplayName = "Parent";
        private DateTime? _lastSuccessfulPollUtc;
        private int _consecutivePollFailures;

        // System tray state.
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private int _unreadCount = 0;
        private int _pollDiagCounter = 0;  // throttles poll diagnostics (empty polls every 30s would spam)

        // Single-toast model: each new parent message updates the existing toast.
        // Avoids visual spam from rapid-fire messages and keeps focus on the latest one.
        private ParentMessageToast _liveToast;

        public MainWindow()
        {
            InitializeComponent();

            // Identity: environment overrides win (used by tests), otherwise the
            // device id comes from DeviceIdResolver.
            string chatUser = Environment.GetEnvironmentVariable("CHATAPP_USERNAME");
            if (string.IsNullOrWhiteSpace(chatUser)) chatUser = Environment.UserName;
            string deviceSource;
            string deviceId = Environment.GetEnvironmentVariable("CHATAPP_DEVICE_ID");
            if (!string.IsNullOrWhiteSpace(deviceId)) deviceSource = "CHATAPP_DEVICE_ID env (test override)";
            else deviceId = DeviceIdResolver.Resolve(out deviceSource);
            Debug.WriteLine("ChatApp identity: user=" + chatUser + " device_id=" + deviceId + " (source: " + deviceSource + ")");
            _service = new ChatService(chatUser, deviceId);
            MessagesList.ItemsSource = _messages;

            // Read config up front so the UI shows the right name immediately, even
            // before the first poll's display_name has come back from the server.
            string configuredName = ConfigurationManager.AppSettings["ParentDisplayName"] ?? "Parent";
            ContactName.Text = configuredName;
            // First-letter avatar.
            AvatarInitial.Text = string.IsNullOrEmpty(configuredName) ? "?" : configuredName.Substring(0, 1).ToUpperInvariant();
            
            // Load persisted messages first (offline backup). A saved-but-unsent
            // message (Id 0) that is more than 24h old is dropped at load.
            var saved = _store.Load();
            int pruned = 0;
            foreach (var m in saved)
            {
                // Only unsent placeholders are aged out; confirmed messages (Id above 0) are kept
                // however old.
                if (m.Id == 0 && (DateTime.UtcNow - m.SentAtUtc) > TimeSpan.FromHours(24))
                {
                    pruned++;
                    continue;
                }
                _messages.Add(m);
            }
            // Reconcile stale local pending echoes against confirmed self-messages:
            // a pending copy is removed when a confirmed message with the same
            // text already exists, so local duplicate bubbles don't survive restarts.
            int staleDupes = 0;
            // The loop runs backwards so RemoveAt does not shift the indexes still to be visited.
            var confirmedTexts = new HashSet<string>(_messages.Where(m => m.Id > 0 && m.IsFromChild && m.Text != null).Select(m => m.Text), StringComparer.Ordinal);
            for (int i = _messages.Count - 1; i >= 0; i--)
            {
                var m = _messages[i];
                // Failed sends are left in place so they stay visible as "not sent", even if a
                // confirmed copy with the same text exists.
                if (m.Id == 0 && !m.SendFailed && m.IsFromChild && m.Text != null && confirmedTexts.Contains(m.Text))
                {
                    _messages.RemoveAt(i);
                    staleDupes++;
                }
            }
            if (pruned > 0 || staleDupes > 0)
            {
                Debug.WriteLine($"Pruned {pruned} stale + {staleDupes} duplicate unsent message(s)");
                _store.Save(_messages);
            }

            // Sort by server message id (Id-asc), with unsent placeholders (Id==0) 
            // pinned at the end by using long.MaxValue.
            SortMessagesInPlace();
            _highestSeenId = _store.HighestId(_messages);
            ScrollToBottom();

            // Get polling interval from configuration, default to 30 seconds
            int pollSeconds;
            // Values below 5 seconds, missing or unparseable settings all fall back to 30 seconds.
            if (!int.TryParse(ConfigurationManager.AppSettings["PollIntervalSeconds"], NumberStyles.Integer, CultureInfo.InvariantCulture, out pollSeconds) || pollSeconds < 5)
            {
                pollSeconds = 30;
            }

            _pollInterval = TimeSpan.FromSeconds(pollSeconds);
            _pollTimer.Interval = _pollInterval;
            _pollTimer.Tick += async (s, e) => await PollOnceAsync();
            _pollTimer.Start();

            // Kick off an immediate fetch so the chat isn't empty for 30s on launch.
            Dispatcher.InvokeAsync(async () => await PollOnceAsync(initialLoad: true), DispatcherPriority.Background);

            MessageInput.TextChanged += OnInputTextChanged;

            // Create tray icon FIRST (before any minimize-to-tray could happen) so
            // the user has a recovery path back to the chat.
            InitializeTrayIcon();

            // Auto-show chat window at startup when invoked with CHATAPP_SHOW_ON_START=1.
            if (Environment.GetEnvironmentVariable("CHATAPP_SHOW_ON_START") == "1")
            {
                // Loaded priority defers the show until the window can be laid out; any failure is
                // swallowed so startup continues.
                Dispatcher.InvokeAsync(() => { try { ShowChatWindow(); } catch { } }, DispatcherPriority.Loaded);
            }

            // System power and session events. Suspend is only a boundary marker:
            // no flush/fetch should happen in that instant. Resume and interactive
            // unlock restart polling; interactivity is still required before any
            // actual receipt write.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;

            // Read-receipt timer: every 2s while window is active, flush pending IDs
            // to the server. Cheap because we no-op when _pendingReadReceipts is empty
            // and only POST when there's actually work to do.
            _readReceiptTimer.Interval = TimeSpan.FromSeconds(2);
            _readReceiptTimer.Tick += async (s, e) => await FlushReadReceiptsIfVisibleAsync();
            _readReceiptTimer.Start();

            // Also flush when window becomes eligible (was hidden, restored, focused).
            // This catches messages that arrived while the user was Alt-Tabbed away.
            Activated += async (s, e) => await FlushReadReceiptsIfVisibleAsync();
            StateChanged += async (s, e) => await FlushReadReceiptsIfVisibleAsync();
            IsVisibleChanged += async (s, e) => await FlushReadReceiptsIfVisibleAsync();

            // Status heartbeat (best effort): every 15 min the client reports
            // last-poll time + failure count. Plus one immediate report at startup.
            _statusReportTimer.Interval = TimeSpan.FromMinutes(15);
            _statusReportTimer.Tick += async (s, e) => await ReportClientStatusAsync();
            _statusReportTimer.Start();
            Dispatcher.InvokeAsync(async () => await ReportClientStatusAsync(), DispatcherPriority.Background);
        }

        // Re-sort _messages in place into Id-asc order with unsent (Id==0)
        // appended at the end. Only mutates the collection when the order
        // actually changes - clearing and re-adding fires CollectionChanged
        // and flickers the rendered list even if the resulting sequence is identical.
        private void SortMessagesInPlace()
        {
            try
            {
                // Key example: ids 7, 3 and an unsent 0 sort as 3, 7, 0, because 0 maps to
                // long.MaxValue. Equal keys (several unsent) fall back to SentAtUtc, so pending
                // messages keep the order they were typed in.
                var sorted = _messages
                    .OrderBy(m => m.Id == 0 ? long.MaxValue : m.Id)
                    .ThenBy(m => m.SentAtUtc)
                    .ToList();

                // SequenceEqual compares references with the default comparer, so a re-sort that
                // keeps the same object order returns here without firing CollectionChanged;
                // replacing a message object with an equal copy still counts as a change.
                if (sorted.SequenceEqual(_messages))
                {
                    return;
                }

                _messages.Clear();
                foreach (var m in sorted) _messages.Add(m);
                Debug.WriteLine("Thread re-ordered");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("SortMessagesInPlace: " + ex.Message);
            }
        }
        // Sleep/wake boundary. Suspend records the time; it must NOT be
        // treated as attention. Resume restarts the timers, resets the failure
        // count and polls. Receipt flush is deferred until fresh user input
        // proves an actual human returned, not the process.
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    _suspendedAtUtc = DateTime.UtcNow;
                    Debug.WriteLine("Suspending - read receipts held until fresh focus");
                    return;
                }
                if (e.Mode != PowerModes.Resume) return;

                // If no Suspend was seen, the sleep length is logged as zero.
                var slept = _suspendedAtUtc.HasValue ? DateTime.UtcNow - _suspendedAtUtc.Value : TimeSpan.Zero;
                _suspendedAtUtc = null;
                Debug.WriteLine($"Resumed after {slept.TotalMinutes:F1} min");
                _requireFreshFocusForReceipts = true;

                Dispatcher.InvokeAsync(async () =>
                {
                    // Restarting the timers resets their intervals so the next ticks count from
                    // resume, not from before sleep.
                    try { _pollTimer.Stop(); _pollTimer.Start(); } catch { }
                    try { _readReceiptTimer.Stop(); _readReceiptTimer.Start(); } catch { }
                    _consecutivePollFailures = 0;
                    await PollOnceAsync(initialLoad: true);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex) { Debug.WriteLine("OnPowerModeChanged: " + ex.Message); }
        }

        // Session boundaries. Disconnect/logoff/lock revoke attention immediately.
        // Reconnect/unlock still require interactivity before flushing, because
        // RDP reconnect and lock-screen state changes are not human intent.
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                switch (e.Reason)
                {
                    case SessionSwitchReason.ConsoleDisconnect:
                    case SessionSwitchReason.SessionLogoff:
                    case SessionSwitchReason.SessionLock:
                        // Every boundary event only raises the flag; it is cleared only by the
                        // flush path after fresh input.
                        _requireFreshFocusForReceipts = true; // lock screen is not attention
                        break;
                    case SessionSwitchReason.ConsoleConnect:
                    case SessionSwitchReason.SessionUnlock:
                        _requireFreshFocusForReceipts = true;
                        Dispatcher.InvokeAsync(async () => await PollOnceAsync(initialLoad: true), DispatcherPriority.Background);
                        break;
                }
            }
            catch { }
        }

        // ---------- System tray ----------

        private void InitializeTrayIcon()
        {
            try
            {
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Text = "eltaBex Chat",
                    Visible = true,
                    Icon = LoadTrayIcon()
                };

                // Right-click menu - user actions secondary, but discoverable.
                var menu = new System.Windows.Forms.ContextMenu();
                menu.MenuItems.Add("Open chat", (s, e) => ShowChatWindow());
                menu.MenuItems.Add("-");
                menu.MenuItems.Add("Hide", (s, e) => Hide());
                _trayIcon.ContextMenu = menu;

                // Left-click on the tray icon opens the chat window directly.
                _trayIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowChatWindow();
                };

                // Balloon click opens chat too + clears unread count.
                // The toast shows for ~10s; if the user clicks it, they're intending
                // to read - so taking that as "seen, all clear" matches intent.
                _trayIcon.BalloonTipClicked += (s, e) => ShowChatWindow();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Tray icon failed: " + ex.Message);
            }
        }

        private System.Drawing.Icon LoadTrayIcon()
        {
            // Use the executable's own icon, falling back to the default
            // application icon.
            try
            {
                var appExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(appExe);
                if (icon != null) return icon;
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        // Show the chat window and bring focus. Used by tray-click, balloon-click
        // and the toast's reply action. Also clears the unread count and tries to
        // flush pending read receipts.
        private void ShowChatWindow()
        {
            try
            {
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Toggling Topmost pushes the window above others when Activate alone does not
                // bring it forward.
                Topmost = true;
                Topmost = false;  // Bring-to-front trick
                Focus();
                SetUnreadCount(0);
                ScrollToBottom();
                _ = FlushReadReceiptsIfVisibleAsync();
            }
            catch (Exception ex) { Debug.WriteLine("ShowChatWindow failed: " + ex.Message); }
        }

        // Update the unread count and the tray icon tooltip.
        private void SetUnreadCount(int n)
        {
            _unreadCount = n < 0 ? 0 : n;
            if (_trayIcon == null) return;
            try
            {
                var tip = "eltaBex Chat - " + _parentDisplayName;
                var withCount = _unreadCount > 0 ? tip + " (" + _unreadCount + " new)" : tip;
                // The text is cut to 62 characters because NotifyIcon rejects longer tooltip text;
                // the catch covers any remaining failure.
                _trayIcon.Text = withCount.Length > 62 ? withCount.Substring(0, 62) : withCount;
            }
            catch { }
        }

        // Flush any pending read receipts to the server - but only when we have
        // a genuinely foreground window. After resume/unlock, a timer tick or old
        // activation is not enough; the user must provide fresh input.
        // Reentrance-guarded.
        private async Task FlushReadReceiptsIfVisibleAsync()
        {
            // A plain flag is enough because every caller runs on the dispatcher thread; the lock
            // below protects the set's contents, not this flag.
            if (_isFlushingReceipts) return;
            if (!WindowVisibility.IsGenuinelyVisibleAndFocused(this)) return;
            // The flag is cleared only once fresh input is seen, so after resume or unlock every
            // flush attempt returns here until the user interacts within the last 30 seconds.
            if (_requireFreshFocusForReceipts)
            {
                if (!WindowVisibility.HasRecentUserInput(TimeSpan.FromSeconds(30))) return;
                _requireFreshFocusForReceipts = false;
            }

            long[] toSend;
            lock (_receiptLock)
            {
                // An empty queue returns before any network call, which keeps the 2-second timer
                // cheap.
                if (_pendingReadReceipts.Count == 0) return;
                toSend = new long[_pendingReadReceipts.Count];
                _pendingReadReceipts.CopyTo(toSend);
            }

            // The flag is set only after the early returns, so no path leaves it stuck at true.
            _isFlushingReceipts = true;
            try
            {
                var readAt = DateTime.UtcNow;
                var ok = await _service.MarkReadAsync(toSend, readAt, _shutdownCts.Token).ConfigureAwait(true);
                if (ok)
                {
                    // Remove sent ids + update local read-state for any messages
                    // we just told the server about, so UI shows "Read" immediately.
                    lock (_receiptLock)
                    {
                        // Only the ids actually sent are removed; ids queued by a poll during the
                        // await stay for the next flush. On failure or a false result nothing is
                        // removed and the same ids are retried.
                        foreach (var id in toSend) _pendingReadReceipts.Remove(id);
                    }
                    foreach (var m in _messages)
                    {
                        // Local read time is set only where still missing, and only on parent
                        // messages, so an earlier server-side read time is never overwritten.
                        if (m.IsFromParent && Array.IndexOf(toSend, m.Id) >= 0 && m.ReadAtUtc == null)
                            m.ReadAtUtc = readAt;
                    }
                    Debug.WriteLine("Read receipts sent for " + toSend.Length + " message(s)");
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
            catch (Exception ex)
            {
                Debug.WriteLine("MarkRead failed: " + ex.Message);
                // Don't clear the queue - will retry on next cycle.
            }
            finally
            {
                _isFlushingReceipts = false;
            }
        }

        // Diagnostic helper: send failures are reported to the server so they
        // leave a trace instead of silence.
        private async Task ReportSendFailureAsync(string attemptedText, string error)
        {
            try
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
                await _service.ReportSendFailureAsync(attemptedText, error, ver, _shutdownCts.Token).ConfigureAwait(true);
            }
            catch { }
        }

        private async Task ReportPollDiagnosticsAsync(long since, int fetched, int added, int skipped, int total, int parentCount)
        {
            try
            {
                _pollDiagCounter++;
                // Throttle: a truly empty poll (nothing came back, nothing in the
                // thread) repeats every 30s and is pure noise - report only the
                // first three reports and every 10th after. Polls that fetched
                // something but added nothing report every 10th; polls that added
                // messages always report.
                var emptyAndSilent = fetched == 0 && total == 0;
                // Example for empty polls: counts 1, 2, 3 report, then 10, 20, 30. The counter is
                // shared by all kinds of poll, so the every-10th rule counts all polls, not just
                // empty ones.
                if (emptyAndSilent) { if (_pollDiagCounter > 3 && _pollDiagCounter % 10 != 0) return; }
                else if (added == 0) { if (_pollDiagCounter % 10 != 0) return; }
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
                await _service.ReportPollDiagnosticsAsync(since, fetched, added, skipped, total, parentCount,
                                                          _highestSeenId, ver, _shutdownCts.Token).ConfigureAwait(true);
            }
            catch { }
        }

        // Throttled by the caller (first failure of a run + every 10th) - a dark
        // network repeats it every 30s otherwise.
        private async Task ReportPollFailureAsync(string detail, int consecutive)
        {
            try
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
                await _service.ReportPollFailureAsync(detail, consecutive, _highestSeenId, ver, _shutdownCts.Token).ConfigureAwait(true);
            }
            catch { }
        }

        private async Task ReportClientStatusAsync()
        {
            try
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
                await _service.ReportStatusAsync(_lastSuccessfulPollUtc, _consecutivePollFailures,
                                                 _highestSeenId, ver, _shutdownCts.Token).ConfigureAwait(true);
            }
            catch { }
        }

        private async Task PollOnceAsync(bool initialLoad = false, bool fromStart = false)
        {
            // Guards against overlap between timer ticks, resume, unlock and the startup fetch. A
            // call that finds a poll in flight is dropped, not queued.
            if (_isPolling) return;
            _isPolling = true;
            try
            {
                // Only fetch new messages since last seen, with a grace window:
                // re-fetch a 100-id window behind the frontier and let the client
                // dedupe by id. fromStart re-pulls everything.
                long since = fromStart ? 0 : Math.Max(0, _highestSeenId - 100);
                var result = await _service.PollAsync(since, _shutdownCts.Token).ConfigureAwait(true);
                // Success is recorded as soon as the request returns, before any content checks,
                // so a null or empty result still resets the failure count and refreshes the
                // status heartbeat.
                _lastSuccessfulPollUtc = DateTime.UtcNow;
                _consecutivePollFailures = 0;
                // Once result is past this check it cannot be null, so the later "result != null"
                // tests always pass.
                if (result == null) return;

                // Update parent name from server's display_name if set
                if (result != null && result.Parents != null && result.Parents.Count > 0)
                {
                    var header = result.Parents.Count == 1
                        ? result.Parents[0].Name
                        : string.Join(" & ", result.Parents.Select(p => p.Name));
                    if (!string.Equals(header, _parentDisplayName, StringComparison.Ordinal))
                    {
                        _parentDisplayName = header;
                        ContactName.Text = header;
                        AvatarInitial.Text = string.IsNullOrEmpty(header) ? "?" : header.Substring(0, 1).ToUpperInvariant();
                        SetUnreadCount(_unreadCount); // refreshes tray tooltip with new name
                    }
                }

                // Apply delivery/read receipts to our own sent messages.
                // Receipts for messages not held locally are dropped.
                if (result != null && result.Receipts != null && result.Receipts.Count > 0)
                {
                    // Index _messages by id so receipt application is O(n+m).
                    var byId = _messages
                        .Where(m => m.IsFromChild && m.Id > 0)
                        .GroupBy(m => m.Id)
                        .ToDictionary(g => g.Key, g => g.First());
                    foreach (var r in result.Receipts)
                    {
                        // Receipts for messages not held locally, or not sent by the child, are
                        // ignored. If several local entries share an id, only the first gets the
                        // timestamps.
                        if (!byId.TryGetValue(r.Id, out var mine)) continue;
                        // Only fill in timestamps that are still missing locally.
                        if (r.DeliveredAtUtc != null && mine.DeliveredAtUtc == null)
                            mine.DeliveredAtUtc = r.DeliveredAtUtc;
                        if (r.ReadAtUtc != null && mine.ReadAtUtc == null)
                            mine.ReadAtUtc = r.ReadAtUtc;
                    }
                }

                var fetchedList = result != null && result.Messages != null
                    ? result.Messages
                    : new List<ChatMessage>();

                // Empty polls are the normal steady state (no new messages).
                if (fetchedList.Count == 0)
                {
                    // Still worth reporting (throttled) for silence diagnosis.
                    _ = ReportPollDiagnosticsAsync(since, 0, 0, 0, _messages.Count,
                        _messages.Count(m => m.IsFromParent));
                    return;
                }

                // Dedupe fetched messages against the local list by Id (Id>0).
                var haveIds = new HashSet<long>(_messages.Where(m => m.Id > 0).Select(m => m.Id));
                ChatMessage latestParentInBatch = null;
                int addedCount = 0;
                int skippedCount = 0;
                int reconciledCount = 0;

                // Insert in ascending-id order so the local list stays chronological.
                foreach (var msg in fetchedList.OrderBy(m => m.Id))
                {
                    // HashSet.Add returns false for an id already present, so this one call both
                    // tests and records the id; it also drops duplicates inside the same batch.
                    // Messages with Id 0 from the server are never deduped.
                    if (msg.Id > 0 && !haveIds.Add(msg.Id)) { skippedCount++; continue; }

                    // Reconcile optimistic echoes of our own messages: a pending
                    // local copy with the same text is dropped once the server copy
                    // shows up, so the message doesn't appear twice.
                    if (msg.IsFromChild && msg.Id > 0)
                    {
                        // Only the first matching pending copy is removed per confirmed message,
                        // so two pending sends of the same text need two confirmed copies before
                        // both disappear. Matching is by exact ordinal text.
                        var orphan = _messages.FirstOrDefault(m =>
                            m.Id == 0 && !m.SendFailed && m.IsFromChild
                            && string.Equals(m.Text, msg.Text, StringComparison.Ordinal));
                        // Failed pendings stay as visible "not sent" bubbles.
                        if (orphan != null) { _messages.Remove(orphan); reconciledCount++; }
                    }

                    _messages.Add(msg);
                    addedCount++;
                    // _highestSeenId only moves forward; it feeds the next poll's since window and
                    // the diagnostics reports.
                    if (msg.Id > _highestSeenId) _highestSeenId = msg.Id;
                    if (msg.IsFromParent)
                    {
                        latestParentInBatch = msg;
                        // Queue for read receipt - actual POST happens when window is active.
                        lock (_receiptLock) { _pendingReadReceipts.Add(msg.Id); }
                    }
                }

                // Added messages are appended after any unsent placeholders, so the re-sort is
                // what moves pending (Id 0) bubbles back to the end.
                SortMessagesInPlace();

                // Persisting after the sort keeps the saved order matching the displayed order.
                _store.Save(_messages);
                ScrollToBottom();

                _ = ReportPollDiagnosticsAsync(since, fetchedList.Count, addedCount, skippedCount, _messages.Count,
                    _messages.Count(m => m.IsFromParent));

                // Try to flush read receipts now (no-op if window not visible/active)
                _ = FlushReadReceiptsIfVisibleAsync();

                // Surface a toast for the most recent parent message in this batch;
                // the sound is skipped on the initial-load batch.
                if (latestParentInBatch != null)
                {
                    ShowOrUpdateToast(latestParentInBatch);
                    // On an initial-load batch (startup, resume, unlock) the toast and balloon
                    // still show but the sound is skipped.
                    if (!initialLoad) PlayNotificationSound();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _consecutivePollFailures++;
                ConnectionStatus.Text = "Reconnecting…";
                Debug.WriteLine("Poll failed: " + ex.Message);
                // Diagnostics to the server, throttled: first failure of a run +
                // every 10th (a dark network repeats the poll every 30s).
                var detail = ex.GetType().Name + ": " + ex.Message;
                if (ex.InnerException != null) detail += " | inner=" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                // Example: failures 1, 10, 20, 30 report; 2 to 9 do not. The count resets on any
                // successful poll and on resume, so a new outage reports its first failure again.
                if (_consecutivePollFailures == 1 || _consecutivePollFailures % 10 == 0)
                    _ = ReportPollFailureAsync(detail, _consecutivePollFailures);
            }
            finally
            {
                _isPolling = false;
                // Only after a poll that succeeded, so the "Reconnecting…" text set in the catch
                // stays; the color a failed send set is cleared with it.
                if (_messages.Count > 0 && _consecutivePollFailures == 0)
                {
                    ConnectionStatus.Text = "Online";
                    ConnectionStatus.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
                }
            }
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendCurrentInputAsync();
        }

        private async void MessageInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                await SendCurrentInputAsync();
            }
        }

        private async Task SendCurrentInputAsync()
        {
            // Whitespace-only input is treated as empty and sends nothing; the text that is sent
            // is the trimmed version.
            var text = (MessageInput.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text)) return;
            MessageInput.IsEnabled = false;
            SendButton.IsEnabled = false;

            // Optimistic local echo. Replaced with server-confirmed copy below,
            // or marked failed on error (text restored to the input).
            var optimistic = new ChatMessage
            {
                Id = 0,
                From = "child",
                Text = text,
                SentAtUtc = DateTime.UtcNow
            };
            _messages.Add(optimistic);
            // The pending copy is saved before the network call, so a crash mid-send leaves it on
            // disk for the startup reconcile and 24-hour prune.
            _store.Save(_messages);
            ScrollToBottom();
            MessageInput.Text = string.Empty;

            try
            {
                var sent = await _service.SendAsync(text, _shutdownCts.Token).ConfigureAwait(true);
                if (sent != null)
                {
                    // The index is looked up after the await because a poll may have already
                    // removed or moved the pending copy; if it is gone the confirmed copy is not
                    // inserted here, and the next poll brings it in by id.
                    var idx = _messages.IndexOf(optimistic);
                    if (idx >= 0)
                    {
                        // Replace the pending copy with the server-confirmed message
                        // (which carries the real server id). Future polls will dedupe
                        // by id rather than text, so duplicates don't appear even if
                        // the same text is sent again.
                        _messages[idx] = sent;
                    }
                    _store.Save(_messages);
                }
            }
            catch (Exception ex)
            {
                // Mark the optimistic bubble failed instead of deleting it, and
                // restore the text to the input so it can be sent again.
                optimistic.SendFailed = true;
                optimistic.SendError = ex.Message;
                ConnectionStatus.Text = "Message not sent - tap to retry";
                ConnectionStatus.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
                // The text is restored only if the input is still empty, so anything typed during
                // the send is not overwritten.
                if (string.IsNullOrEmpty(MessageInput.Text)) MessageInput.Text = text;
                Debug.WriteLine("Send failed: " + ex.Message);
                _ = ReportSendFailureAsync(text, ex.Message);
            }
            finally
            {
                MessageInput.IsEnabled = true;
                SendButton.IsEnabled = true;
                MessageInput.Focus();
            }
        }

        private void OnInputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            InputPlaceholder.Visibility = string.IsNullOrEmpty(MessageInput.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ScrollToBottom()
        {
            // Use Dispatcher.BeginInvoke so the scroll fires AFTER items have laid out.
            Dispatcher.BeginInvoke(
                new Action(() => MessagesScroll.ScrollToEnd()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void ShowOrUpdateToast(ChatMessage msg)
        {
            // Resolve the sender's name, falling back to the configured
            // ParentDisplayName app setting (default "Parent").
            string senderName = msg.DisplaySender;
            if (string.IsNullOrWhiteSpace(senderName) || senderName == "Parent")
            {
                senderName = System.Configuration.ConfigurationManager.AppSettings["ParentDisplayName"] ?? "Parent";
            }

            // Unread count + tray balloon update on every parent message - even
            // when a toast is updating in place - so the user gets the signal
            // that something new arrived.
            SetUnreadCount(_unreadCount + 1);
            try
            {
                _trayIcon?.ShowBalloonTip(10000, senderName, msg.Text,
                    System.Windows.Forms.ToolTipIcon.Info);
            }
            catch { }

            if (_liveToast != null)
            {
                // Reuse the existing toast, in place.
                _liveToast.UpdateContent(senderName, msg.Text);
            }
            else
            {
                // No toast open - create and show.
                var toast = new ParentMessageToast(senderName, msg.Text);
                toast.ReplyClicked += () =>
                {
                    // User wants to respond - raise the main window.
                    ShowChatWindow();
                };
                toast.Closed += (s, e) =>
                {
                    // Clear the reference so the next new message creates a fresh toast.
                    if (ReferenceEquals(_liveToast, toast)) _liveToast = null;
                };
                _liveToast = toast;
                toast.Show();
            }
        }

        private static void PlayNotificationSound()
        {
            try { System.Media.SystemSounds.Asterisk.Play(); }
            catch { /* sound optional - never block on it */ }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        // Side-panel + tray pattern: anchor to the bottom-right of the work area
        // every time we appear. Close-X hides instead of closing, so the window
        // can be re-shown repeatedly.
        private void AnchorToBottomRight()
        {
            const double margin = 10;
            var wa = SystemParameters.WorkArea;
            // Before the first layout ActualWidth and ActualHeight are 0, so the declared 360 by
            // 560 size is used instead.
            double w = (ActualWidth > 0) ? ActualWidth : Width;
            double h = (ActualHeight > 0) ? ActualHeight : Height;
            Left = wa.Right - w - margin;
            Top = wa.Bottom - h - margin;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AnchorToBottomRight();
        }

        // Re-anchor whenever Show() puts the window back on screen.
        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue) AnchorToBottomRight();
        }

        // Close-X hides the window to the tray instead of quitting. Only when
        // _closeToTray is off does closing tear down timers, event hooks and
        // the tray icon.
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closeToTray)
            {
                // Cancelling the close keeps the window object alive so Show can bring it back;
                // timers and tray keep running while hidden.
                e.Cancel = true;
                Hide();
            }
            else
            {
                // Real shutdown path. Dispose the NotifyIcon so it doesn't linger
                // in the tray after the process exits.
                _shutdownCts.Cancel();
                _pollTimer.Stop();
                _readReceiptTimer.Stop();
                _statusReportTimer.Stop();
                // SystemEvents handlers are static, so without unhooking they would keep this
                // window reachable.
                try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
                try { Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
                try
                {
                    if (_trayIcon != null)
                    {
                        _trayIcon.Visible = false;
                        _trayIcon.Dispose();
                        _trayIcon = null;
                    }
                }
                catch { }
            }
        }

    }  // class MainWindow

}  // namespace ChatApp

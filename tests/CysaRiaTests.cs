using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CysaRia;
using JalviDexWebsite.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using ZetaIpc.Runtime.Client;

namespace Tests
{
    [Collection("process state")]
    public class CysaRiaTests : IClassFixture<CysaRiaFixture>
    {
        private readonly CysaRiaFixture _app;
        public CysaRiaTests(CysaRiaFixture app) { _app = app; }

        private string UserData(string file) => Path.Combine(_app.Env.Dir, "userdata", "eltaBex", file);
        private static string ProxySetting(string name) =>
            (string)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings").GetValue(name)?.ToString();

        [Fact]
        public void ListedChildGetsAHiddenAgentSettingsProxyAndAStartupReport()
        {
            Assert.False(_app.OnUi(() => _app.Form.Visible));
            Assert.True(File.Exists(UserData("cached_settings.json")));
            Assert.Equal(new[] { _app.User }, JObject.Parse(File.ReadAllText(UserData("cached_users.json")))["users"].Select(u => (string)u));

            var rules = JObject.Parse(File.ReadAllText(ProxyServerManager.RulesFilePath));
            Assert.Equal(new[] { "http://localhost/" }, rules["whitelist"].Select(u => (string)u));
            Assert.Equal(new[] { "ads.localhost" }, rules["blacklist"].Select(u => (string)u));
            var startupLog = _app.Bodies("/api/ReportChildStatusProblem").Select(b => (string)b["problem_type"] + ":" + (string)b["error_message"]);
            Assert.True(((ProxyServerManager)_app.Field("proxyManager")).IsExternalProxyRunning, string.Join("\n", startupLog));
            Assert.Equal("127.0.0.1:8080", ProxySetting("ProxyServer"));

            var startup = _app.Bodies("/api/ReportChildStatusProblem").First(b => (string)b["problem_type"] == "startup_report");
            Assert.True((bool)startup["proxy_running"]);
            Assert.StartsWith("<versions reporter=\"CysaRia\"", (string)startup["component_versions"]);

            // The proxy self-test (its timer's tick): the website's home page loads, a site off the whitelist does not.
            int pid = ((ProxyServerManager)_app.Field("proxyManager")).ExternalProxyPid;
            _app.Call("ProxyFilterTest_Tick", null, EventArgs.Empty);
            CysaRiaFixture.WaitFor(() => (int)_app.Field("_lastTestedProxyPid") == pid, 40);
            Assert.DoesNotContain(_app.Bodies("/api/ReportChildStatusProblem"), b => (string)b["problem_type"] == "proxy_filter_broken");
        }

        [Fact]
        public void UserNotListedForTheDeviceIsReportedAndNotFiltered()
        {
            using (var env = new TestEnv())
            {
                var backend = env.Backend("{\"devices\":{}}");
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CysaRia.exe") + "\"") { UseShellExecute = false };
                psi.EnvironmentVariables["JALVIDEX_BASE_URL"] = backend.BaseUrl;
                psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(env.Dir, "userdata");
                psi.EnvironmentVariables["ProgramData"] = Path.Combine(env.Dir, "ProgramData");
                using (var process = Process.Start(psi))
                {
                    try
                    {
                        CysaRiaFixture.WaitFor(() => backend.Recorded("/api/ReportChildStatusProblem").Any(r => ((string)r["body"]).Contains("user_not_recognized")), 90);
                        Assert.False(File.Exists(Path.Combine(env.Dir, "ProgramData", "eltaBex", "proxy_rules.json")));
                        Assert.DoesNotContain(backend.Recorded("/api/ReportChildStatusProblem"), r => ((string)r["body"]).Contains("startup_report"));
                    }
                    finally { process.Kill(); }
                }
            }
        }

        [Fact]
        public void WithTheBackendDownCachedUsersThenCachedSettingsUsersAndCachedSettingsAreUsed()
        {
            _app.Backend.Dispose();
            try
            {
                Assert.Equal(new[] { _app.User }, ((Task<List<string>>)_app.Call("Get3EyesUsers")).Result);

                File.Delete(UserData("cached_users.json"));
                Assert.Equal(new[] { _app.User }, ((Task<List<string>>)_app.Call("Get3EyesUsers")).Result);

                _app.OnUi(() =>
                {
                    _app.SetField("allUserSettings", null);
                    _app.Call("GetLatestUserSettings");
                });
                Assert.Equal("http://localhost/", ((AllUserSettings)_app.Field("allUserSettings")).whitelists.Single().Url);
            }
            finally { _app.StartBackend(); }
        }

        private void Push(string action, string data = "")
        {
            SharedClientsTests.Post($"{_app.Backend.BaseUrl}/parent/sse?deviceId={_app.DeviceId}",
                new JObject { ["event"] = "notification", ["id"] = action, ["data"] = $"<n><action>{action}</action>{data}</n>" }.ToString());
        }

        [Fact]
        public void SseEventsRefetchSettingsWriteTheUpdateTriggerAndExtendTime()
        {
            CysaRiaFixture.WaitFor(() => (DateTime?)_app.Field("_sseFirstConnectedTime") < DateTime.Now.AddSeconds(-10), 30);
            string trigger = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes", "trigger_update.txt");
            File.Delete(trigger);
            File.Delete(UserData("cached_settings.json"));

            Push("settings_update");
            Push("force_update");
            Push("extend_time", "<data approvedMinutes=\"25\"/>");

            CysaRiaFixture.WaitFor(() => File.Exists(UserData("cached_settings.json")) && File.Exists(trigger) && _app.Field("_temporaryAccessUntil") != null);
            var until = (DateTime)_app.Field("_temporaryAccessUntil");
            Assert.InRange((until - DateTime.Now).TotalMinutes, 24, 25);
            _app.SetField("_temporaryAccessUntil", null);
        }

        private static WebsiteAccessWindow WindowOn(DayOfWeek day, string start, string end) => new WebsiteAccessWindow
        {
            DayOfWeek = (int)day,
            Start = DateTime.Today.Add(TimeSpan.Parse(start)),
            End = DateTime.Today.Add(TimeSpan.Parse(end)),
        };

        [Fact]
        public void OutsideTheAccessWindowTheBlockerShowsAndTheParentsApprovalLiftsIt()
        {
            var settings = (AllUserSettings)_app.Field("allUserSettings");
            var tomorrow = DateTime.Today.AddDays(1).DayOfWeek;
            settings.accessWindows = new List<WebsiteAccessWindow> { WindowOn(tomorrow, "00:00", "23:59") };
            _app.OnUi(() => _app.Call("FixAccessWindowDayOfWeek", settings));
            try
            {
                _app.OnUi(() => _app.Call("CheckAccessWindowStatusAsync"));
                CysaRiaFixture.WaitFor(() => _app.OnUi(() => ((Form)_app.Field("_currentBlocker"))?.Visible == true));

                _app.OnUi(() => _app.Call("OnRequestMoreTimeClicked", null, EventArgs.Empty));
                CysaRiaFixture.WaitFor(() => _app.Bodies("/api/RequestMoreTime").Any());
                Assert.Equal(Environment.UserName, (string)_app.Bodies("/api/RequestMoreTime").Last()["username"]);

                SharedClientsTests.Post(_app.Backend.BaseUrl + "/parent/more-time", $"{{\"deviceId\":\"{_app.DeviceId}\",\"username\":\"{_app.User}\",\"approvedMinutes\":10}}");
                CysaRiaFixture.WaitFor(() => _app.Field("_currentBlocker") == null && _app.Field("_temporaryAccessUntil") != null, 40);
                Assert.True(_app.OnUi(() => Application.OpenForms.OfType<MoreTimeApprovalPopup>().Any()));
            }
            finally
            {
                settings.accessWindows = new List<WebsiteAccessWindow>();
                _app.SetField("_temporaryAccessUntil", null);
                _app.OnUi(() => { foreach (var popup in Application.OpenForms.OfType<MoreTimeApprovalPopup>().ToList()) popup.Close(); });
            }
        }

        [Fact]
        public void AForegroundAppOverItsLimitIsClosedAndUsageIsPosted()
        {
            string program = _app.Env.File(_app.LimitedProgram);
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
            Process app = null;
            // No refresh here: the limits fetched at start apply.
            void RunInFront()
            {
                app = Process.Start(new ProcessStartInfo(program, "300") { UseShellExecute = false });
                File.WriteAllText(Path.Combine(_app.Env.State, "foreground_pid"), app.Id.ToString());
                CysaRiaFixture.WaitFor(() => app.HasExited, 30);
            }
            try
            {
                RunInFront();
                // Closed in under a whole second of focus, it has no second to report yet: a second
                // start adds to today's time, and that closing reports it.
                System.Threading.Thread.Sleep(3000);
                if (!_app.Bodies("/api/ReportAppUsage").Any()) RunInFront();
                CysaRiaFixture.WaitFor(() => _app.Bodies("/api/ReportAppUsage").Any());
                var usage = _app.Bodies("/api/ReportAppUsage").Last()["usage"].Single(u => (string)u["processName"] == _app.LimitedProgram);
                Assert.True((int)usage["seconds"] > 0);
            }
            finally
            {
                File.Delete(Path.Combine(_app.Env.State, "foreground_pid"));
                if (app != null && !app.HasExited) app.Kill();
            }
        }

        [Fact]
        public void ServiceRequestsOverIpcShowTheBlockerAndAskThePermissionOfABlockedDownload()
        {
            var client = new IpcClient();
            client.Initialize(12000, 0, (Encoding)null);

            var blockerRequest = Task.Run(() => client.Send("<x><mustGetMoreTime/></x>"));
            CysaRiaFixture.WaitFor(() => _app.OnUi(() => Application.OpenForms.OfType<FullScreenBlockerForm>().Any()));
            _app.OnUi(() => Application.OpenForms.OfType<FullScreenBlockerForm>().Single().Close());
            Assert.True(blockerRequest.Wait(10000));

            var notification = new JObject
            {
                ["fileName"] = "game.exe", ["message"] = "A program was downloaded", ["originalPath"] = "/home/kid/Downloads/game.exe",
                ["blockedPath"] = "/blocked/game.exe", ["username"] = _app.User,
            };
            var permissionRequest = Task.Run(() => client.Send("<blocked_download>" + notification.ToString(Newtonsoft.Json.Formatting.None) + "</blocked_download>"));
            CysaRiaFixture.WaitFor(() => _app.OnUi(() => Application.OpenForms.OfType<PermissionRequestForm>().Any()));
            _app.OnUi(() => Application.OpenForms.OfType<PermissionRequestForm>().Single().AcceptButton.PerformClick());
            // The "request sent" message box comes before the request goes out.
            CysaRiaFixture.WaitFor(() =>
            {
                _app.OnUi(() => { foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != _app.Form).ToList()) form.Close(); });
                return _app.Bodies("/api/RequestPermission").Any();
            });
            Assert.Equal("game.exe", (string)_app.Bodies("/api/RequestPermission").Single()["FileName"]);
            permissionRequest.Wait(10000);
        }

        // Runs Program.Main; on a line from stdin prints the system proxy setting, clicks the tray
        // menu's Exit, and prints the setting again as the process ends, after the agent's own
        // exit handlers.
        private const string TrayExitDriver = @"
using System; using System.Linq; using System.Reflection; using System.Threading; using System.Windows.Forms; using Microsoft.Win32;
static class TrayExit
{
    static void Print(string when)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@""Software\Microsoft\Windows\CurrentVersion\Internet Settings""))
            Console.WriteLine(when + "": ProxyEnable="" + key.GetValue(""ProxyEnable"") + "" ProxyServer="" + (key.GetValue(""ProxyServer"") ?? ""(none)""));
    }

    [STAThread]
    static void Main()
    {
        new Thread(() =>
        {
            Console.ReadLine();
            Print(""before"");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Print(""after"");
            var form = Application.OpenForms.OfType<CysaRia.Form1>().Single();
            var tray = (NotifyIcon)typeof(CysaRia.Form1).GetField(""notifyIconObject"", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.BeginInvoke((Action)(() => tray.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == ""Exit"").PerformClick()));
        }) { IsBackground = true }.Start();
        typeof(CysaRia.Form1).Assembly.EntryPoint.Invoke(null, null);
    }
}";

        [Fact]
        public void TrayExitStopsTheProxyAndRemovesTheSystemProxy()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, driver = Path.Combine(bin, "TrayExit.exe");
            File.WriteAllText(_app.Env.File("TrayExit.cs"), TrayExitDriver);
            Assert.Equal(0, TestEnv.RunToEnd(new ProcessStartInfo("mcs", $"-out:\"{driver}\" -r:\"{Path.Combine(bin, "CysaRia.exe")}\" -r:System.Windows.Forms.dll \"{_app.Env.File("TrayExit.cs")}\""), null, 60000).code);
            File.Copy(Path.Combine(bin, "CysaRia.exe.config"), driver + ".config", true);

            // The agent of this test hands port 8080 to the one started here, until it ends.
            var healthTimer = (Timer)_app.Field("_proxyHealthTimer");
            _app.OnUi(() => healthTimer.Stop());
            ((ProxyServerManager)_app.Field("proxyManager")).StopExternalProxy();
            try
            {
                int Startups() => _app.Bodies("/api/ReportChildStatusProblem").Count(b => (string)b["problem_type"] == "startup_report");
                int before = Startups();
                var (code, output) = TestEnv.RunToEnd(new ProcessStartInfo("mono", $"\"{driver}\"") { RedirectStandardInput = true }, process =>
                {
                    CysaRiaFixture.WaitFor(() => Startups() > before, 90);
                    process.StandardInput.WriteLine("exit");
                }, 60000);
                Assert.Equal(0, code);
                Assert.Contains("before: ProxyEnable=1 ProxyServer=127.0.0.1:8080", output);
                Assert.Contains("after: ProxyEnable=0 ProxyServer=(none)", output);
            }
            finally
            {
                ((Task)_app.Call("TryStartProxyAndEnableSettings")).Wait();
                _app.OnUi(() => healthTimer.Start());
            }
        }

        /// <summary>A message of the registration page, as WebView2 hands it to the agent.</summary>
        private sealed class WebMessage : RealProxy
        {
            private readonly string _message;
            private WebMessage(string message) : base(typeof(CoreWebView2).Assembly.GetType("Microsoft.Web.WebView2.Core.Raw.ICoreWebView2WebMessageReceivedEventArgs")) { _message = message; }
            public override IMessage Invoke(IMessage call) => new ReturnMessage(_message, null, 0, null, (IMethodCallMessage)call);

            public static CoreWebView2WebMessageReceivedEventArgs Args(string message) => (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(
                typeof(CoreWebView2WebMessageReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { new WebMessage(message).GetTransparentProxy() }, null);
        }

        [Fact]
        public void RegistrationPutsTheFamilysChildrenInTheSharedUserList()
        {
            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "eltaBex", "shared_users.json");
            File.Delete(shared);
            _app.OnUi(() => _app.Call("CoreWebView2_WebMessageReceived", null, WebMessage.Args("updateData|tok1")));
            CysaRiaFixture.WaitFor(() => _app.Bodies("/api/SetDesktopSettings").Any());
            _app.OnUi(() => _app.Call("CoreWebView2_WebMessageReceived", null, WebMessage.Args("userCreated|" + _app.User)));

            CysaRiaFixture.WaitFor(() => File.Exists(shared) && File.ReadAllText(shared).Contains(_app.ChildId));
            var child = JArray.Parse(File.ReadAllText(shared)).Single(u => (string)u["UserId"] == _app.ChildId);
            Assert.Equal(_app.User, (string)child["Username"]);
        }

        // ── Rules ─────────────────────────────────────────────────────────────

        [Fact]
        public void AccessWindowMatchesItsDayAndTimeIncludingOvernightAndWrappingDays()
        {
            var monday10 = new DateTime(2026, 12, 14, 10, 0, 0);
            bool Inside(DayOfWeek from, DayOfWeek to, string start, string end, DateTime now) =>
                (bool)_app.Call("IsCurrentTimeInAccessWindow", new WebsiteAccessWindow
                {
                    Start = monday10.Date.AddDays(from - DayOfWeek.Monday).Add(TimeSpan.Parse(start)),
                    End = monday10.Date.AddDays(to - DayOfWeek.Monday).Add(TimeSpan.Parse(end)),
                }, now);

            Assert.True(Inside(DayOfWeek.Monday, DayOfWeek.Monday, "09:00", "11:00", monday10));
            Assert.False(Inside(DayOfWeek.Monday, DayOfWeek.Monday, "11:00", "12:00", monday10));
            Assert.False(Inside(DayOfWeek.Tuesday, DayOfWeek.Tuesday, "09:00", "11:00", monday10));
            Assert.True(Inside(DayOfWeek.Monday, DayOfWeek.Monday, "22:00", "11:00", monday10));
            Assert.True(Inside(DayOfWeek.Saturday, DayOfWeek.Monday + 7, "08:00", "12:00", monday10));

            var next = Form1.GetNextDateTime(0, 9, 30);
            Assert.Equal((DayOfWeek.Sunday, 9, 30), (next.DayOfWeek, next.Hour, next.Minute));
        }

        [Fact]
        public void AWindowsEndIsWarnedOfThoughTheSameLevelWasShownForAnEarlierWindow()
        {
            var settings = (AllUserSettings)_app.Field("allUserSettings");
            var now = DateTime.Now;
            settings.accessWindows = new List<WebsiteAccessWindow> { new WebsiteAccessWindow { DayOfWeek = (int)now.DayOfWeek, Start = now.Date, End = now.AddMinutes(10) } };
            // The 15-minute warning of a window that ended two hours ago.
            ((HashSet<int>)_app.Field("_shownWarnings")).Add(15);
            _app.SetField("_firstWarningShownAt", now.AddHours(-2).AddMinutes(-15));
            try
            {
                _app.OnUi(() => _app.Call("CheckAccessWindowStatusAsync"));
                CysaRiaFixture.WaitFor(() => _app.OnUi(() => Application.OpenForms.OfType<TimeWarningPopup>().Any()));
            }
            finally
            {
                settings.accessWindows = new List<WebsiteAccessWindow>();
                ((HashSet<int>)_app.Field("_shownWarnings")).Clear();
                _app.OnUi(() => { foreach (var popup in Application.OpenForms.OfType<TimeWarningPopup>().ToList()) popup.Close(); });
            }
        }

        [Fact]
        public void TemporaryAccessKeepsTheBlockerAwayUntilItEnds()
        {
            var settings = (AllUserSettings)_app.Field("allUserSettings");
            settings.accessWindows = new List<WebsiteAccessWindow> { WindowOn(DateTime.Today.AddDays(1).DayOfWeek, "00:00", "23:59") };
            _app.OnUi(() => _app.Call("FixAccessWindowDayOfWeek", settings));
            try
            {
                _app.SetField("_temporaryAccessUntil", DateTime.Now.AddMinutes(5));
                _app.OnUi(() => _app.Call("CheckAccessWindowStatusAsync"));
                System.Threading.Thread.Sleep(1000);
                Assert.Null(_app.Field("_currentBlocker"));

                _app.SetField("_temporaryAccessUntil", DateTime.Now.AddMinutes(-1));
                _app.OnUi(() => _app.Call("CheckAccessWindowStatusAsync"));
                CysaRiaFixture.WaitFor(() => _app.Field("_currentBlocker") != null);
                Assert.Null(_app.Field("_temporaryAccessUntil"));
            }
            finally
            {
                settings.accessWindows = new List<WebsiteAccessWindow>();
                _app.OnUi(() => ((Form)_app.Field("_currentBlocker"))?.Close());
            }
        }

        [Fact]
        public void AppLimitWarnsOnceInsideTheWarningSpanAndReportsEachCheckOverTheLimit()
        {
            var monitor = new ProcessFocusMonitor("kid", 1000, null);
            var usage = (Dictionary<string, ProcessUsageStats>)typeof(ProcessFocusMonitor).GetField("_usage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
            var calls = new List<string>();
            var enforcer = new AppLimitEnforcer(monitor, (name, limit) => calls.Add($"exceeded {name} {limit}"), (name, left) => calls.Add($"warning {name} {left}"));
            enforcer.SetLimits(new Dictionary<string, int> { ["game.exe"] = 30, ["other"] = 60 });

            usage["game"] = new ProcessUsageStats { ProcessName = "game", TotalFocusTime = TimeSpan.FromMinutes(20) };
            enforcer.Check();
            usage["game"].TotalFocusTime = TimeSpan.FromMinutes(26.5);
            enforcer.Check();
            enforcer.Check();
            usage["game"].TotalFocusTime = TimeSpan.FromMinutes(30);
            enforcer.Check();
            enforcer.Check();

            Assert.Equal(new[] { "warning game 4", "exceeded game 30", "exceeded game 30" }, calls);
        }

        [Fact]
        public void ComputerUsersAreThisMachinesLoginAccounts()
        {
            var accounts = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
                .Where(f => int.Parse(f[2]) >= 1000 && int.Parse(f[2]) < 65534 && !f[6].EndsWith("nologin") && !f[6].EndsWith("false"))
                .Select(f => f[0]);
            Assert.Equal(accounts, Form1.GetComputerUsers());
        }

        [Fact]
        public void TheSameProblemIsReportedOncePerDay()
        {
            int before = _app.Bodies("/api/ReportChildStatusProblem").Count(b => (string)b["problem_type"] == "test_problem");
            _app.Call("ReportProxyStatus", null, "test_problem", "same detail");
            _app.Call("ReportProxyStatus", null, "test_problem", "same detail");
            _app.Call("ReportProxyStatus", null, "test_problem", "other detail");
            CysaRiaFixture.WaitFor(() => _app.Bodies("/api/ReportChildStatusProblem").Count(b => (string)b["problem_type"] == "test_problem") == before + 2);
            System.Threading.Thread.Sleep(500);
            Assert.Equal(before + 2, _app.Bodies("/api/ReportChildStatusProblem").Count(b => (string)b["problem_type"] == "test_problem"));
        }
    }
}

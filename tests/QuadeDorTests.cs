using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuadeDor;
using Xunit;

namespace Tests
{
    [Collection("process state")]
    public class QuadeDorTests : IClassFixture<QuadeDorFixture>
    {
        private readonly QuadeDorFixture _qd;
        public QuadeDorTests(QuadeDorFixture qd) { _qd = qd; }

        private List<JObject> Bodies(string endpoint) => _qd.Backend.Recorded(endpoint).Select(r => JObject.Parse((string)r["body"])).ToList();

        [Fact]
        public void StartPublishesTheDeviceIdAndSendsStartupAndHealthReports()
        {
            Assert.Contains(_qd.DeviceId, File.ReadAllText(_qd.CommonData("device_id.json")));
            var startup = Bodies("/api/ServiceHeartbeat").First();
            Assert.Equal("service_startup", (string)startup["eventType"]);
            Assert.StartsWith("<versions reporter=\"QuadeDor\"", (string)startup["versionXml"]);
            CysaRiaFixture.WaitFor(() => Bodies("/api/ReportChildStatusProblem").Any(b => (string)b["source"] == "QuadeDor" && b["healthJson"] != null), 60);
        }

        [Fact]
        public void AChildOnTheConsoleGetsTheProxyTheRulesChannelAndTheAgent()
        {
            _qd.LogIn();
            Assert.Contains(_qd.Backend.Recorded("/api/UpdateUserStatus"), r => ((string)r["body"]).Contains("\"login\""));
            // The login is posted before the rules channel opens.
            CysaRiaFixture.WaitFor(() => _qd.Log.Contains("SSE: Started SSE connection for user '" + _qd.User + "'"));
            Assert.NotEmpty(QuadeDorFixture.Pids("CysaRia"));
            Assert.NotEmpty(QuadeDorFixture.Pids("3EyesProxy"));
        }

        [Fact]
        public void AnSseRulesUpdateRewritesTheProxyRules()
        {
            _qd.LogIn();
            CysaRiaFixture.WaitFor(() => _qd.Log.Contains("SSE: Connection opened"));
            SharedClientsTests.Post($"{_qd.Backend.BaseUrl}/parent/sse?userId={_qd.User}",
                "{\"event\":\"notification\",\"id\":\"b1\",\"data\":\"<n><action>blacklist_update</action><data><blacklist><url>ads.localhost</url></blacklist></data></n>\"}");
            string rules = _qd.Path("ProgramData/3Eyes/proxy_rules.json");
            CysaRiaFixture.WaitFor(() => File.Exists(rules) && File.ReadAllText(rules).Contains("ads.localhost"));
            Assert.Equal(new[] { "ads.localhost" }, JObject.Parse(File.ReadAllText(rules))["blacklist"].Select(u => (string)u));
        }

        [Fact]
        public void TheSettingsLongPollIsStoredAndCachedAndTheChildListRefreshed()
        {
            CysaRiaFixture.WaitFor(() => File.Exists(_qd.CommonData("settings_cache.json")) && File.ReadAllText(_qd.CommonData("settings_cache.json")).Contains(_qd.BlacklistedProgram), 90);
            Assert.Contains(_qd.User, File.ReadAllText(_qd.CommonData("users_cache.json")));
        }

        [Fact]
        public void ABlacklistedProgramIsKilledAndReported()
        {
            _qd.LogIn();
            CysaRiaFixture.WaitFor(() => File.Exists(_qd.CommonData("settings_cache.json")) && File.ReadAllText(_qd.CommonData("settings_cache.json")).Contains(_qd.BlacklistedProgram), 90);
            string program = _qd.Env.File(_qd.BlacklistedProgram);
            File.Copy("/bin/sleep", program, true);
            Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
            // Deaf to SIGTERM, which Mono's CloseMainWindow sends, as a program without a window is
            // to CloseMainWindow on Windows: the service's Kill ends it.
            var game = Process.Start("sh", $"-c 'trap \"\" TERM; exec \"{program}\" 300'");
            try
            {
                CysaRiaFixture.WaitFor(() => game.HasExited, 30);
                CysaRiaFixture.WaitFor(() => Bodies("/api/LogSecurityEvent").Any(b => (string)b["processName"] == _qd.BlacklistedProgram));
            }
            finally { if (!game.HasExited) game.Kill(); }
        }

        [Fact]
        public void ADownloadedProgramIsMovedToBlockedStorageAndTheAgentIsTold()
        {
            _qd.LogIn();
            string agentLog = _qd.Path("userdata/eltaBex/logs/CysaRia.log");
            CysaRiaFixture.WaitFor(() => _qd.Log.Contains("Started monitoring downloads") && File.Exists(agentLog) && File.ReadAllText(agentLog).Contains("IPC server listening"), 60);
            string downloads = _qd.Path($"drive/Users/{_qd.User}/Downloads"), watched = _qd.Path($"drive\\Users/{_qd.User}/Downloads");
            // The watcher sees the literal folder, the service's file calls (under MONO_IOMAP) the
            // mapped one; cp writes the literal one.
            foreach (string file in new[] { "notes.txt", "game.exe" })
            {
                File.WriteAllText(Path.Combine(downloads, file), file == "game.exe" ? "MZ downloaded program" : "not a program");
                Process.Start("cp", $"\"{Path.Combine(downloads, file)}\" \"{Path.Combine(watched, file)}\"").WaitForExit();
            }

            CysaRiaFixture.WaitFor(() => File.Exists(Path.Combine(downloads, "game.BLOCKED.txt")));
            Assert.False(File.Exists(Path.Combine(downloads, "game.exe")));
            Assert.True(File.Exists(Path.Combine(downloads, "notes.txt")));
            Assert.NotEmpty(Directory.GetFiles(_qd.Path($"C:/Users/{_qd.User}/AppData/Local/3Eyes/BlockedFiles"), "*.blocked"));
            CysaRiaFixture.WaitFor(() => File.ReadAllText(agentLog).Contains("<blocked_download>"));

            // A browser finishes a download by renaming its partial file to the final name.
            File.WriteAllText(Path.Combine(downloads, "setup.exe"), "MZ downloaded program");
            Process.Start("cp", $"\"{Path.Combine(downloads, "setup.exe")}\" \"{Path.Combine(watched, "setup.exe.crdownload")}\"").WaitForExit();
            Process.Start("mv", $"\"{Path.Combine(watched, "setup.exe.crdownload")}\" \"{Path.Combine(watched, "setup.exe")}\"").WaitForExit();
            CysaRiaFixture.WaitFor(() => File.Exists(Path.Combine(downloads, "setup.BLOCKED.txt")));
            Assert.False(File.Exists(Path.Combine(downloads, "setup.exe")));
        }

        [Fact]
        public void AKilledAgentIsRestartedByTheWatchdog()
        {
            _qd.LogIn();
            int before = QuadeDorFixture.Pids("CysaRia").Single();
            Process.GetProcessById(before).Kill();
            CysaRiaFixture.WaitFor(() => QuadeDorFixture.Pids("CysaRia").Any(pid => pid != before), 40);
        }

        [Fact]
        public void TheAppUpdaterRunsOnScheduleAndWhenTheTriggerFileAppears()
        {
            CysaRiaFixture.WaitFor(() => File.Exists(_qd.CommonData("appupdater_lastrun.txt")), 90);
            string first = File.ReadAllText(_qd.CommonData("appupdater_lastrun.txt"));
            Thread.Sleep(1100);
            File.WriteAllText(_qd.CommonData("trigger_update.txt"), DateTime.UtcNow.ToString("o"));
            CysaRiaFixture.WaitFor(() => !File.Exists(_qd.CommonData("trigger_update.txt")) && File.ReadAllText(_qd.CommonData("appupdater_lastrun.txt")) != first, 150);
        }

        [Fact]
        public void WhenTheChildLeavesTheProxyAndAgentStopAndTheLogoutIsPosted()
        {
            _qd.LogIn();
            _qd.LogOut();
            Assert.Contains(_qd.Backend.Recorded("/api/UpdateUserStatus"), r => ((string)r["body"]).Contains("\"logout\""));
        }

        [Fact]
        public void CtrlCStopsTheServiceCleanly()
        {
            string bootstrap = _qd.Path("C:/ProgramData/3Eyes/Logs/bootstrap.log");
            var second = _qd.Start("QuadeDor.exe --console");
            CysaRiaFixture.WaitFor(() => File.ReadAllText(bootstrap).Split('\n').Count(l => l.Contains("QuadeDor started")) >= 2, 60);
            int monoPid = Process.GetProcessesByName("mono").Concat(Process.GetProcessesByName("mono-sgen"))
                .Select(p => p.Id).Where(id => File.ReadAllText($"/proc/{id}/cmdline").Contains("QuadeDor.exe")).Max();
            Process.Start("kill", $"-INT {monoPid}").WaitForExit();
            Assert.True(second.WaitForExit(30000));
            Assert.Contains("QuadeDor stopped", File.ReadAllText(bootstrap));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using QuadeDor;
using Xunit;

namespace Tests
{
    /// <summary>The rules the service's jobs rest on, on a SmartyService that is not started.</summary>
    [Collection("process state")]
    public class QuadeDorRulesTests : IDisposable
    {
        private static readonly TestEnv SharedEnv = new TestEnv();
        private static readonly Backend.BackendServer SharedBackend = StartBackend();
        private readonly SmartyService _service = new SmartyService();

        private static Backend.BackendServer StartBackend()
        {
            var backend = SharedEnv.Backend("{}");
            // Read once, when SmartyService is first used.
            Environment.SetEnvironmentVariable("JALVIDEX_BASE_URL", backend.BaseUrl);
            return backend;
        }

        private object Call(string name, params object[] args) =>
            typeof(SmartyService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(_service, args);
        private FieldInfo Field(string name) => typeof(SmartyService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        [Fact]
        public void ABlockedFileIsStoredUnreadableAndRestoresToTheSameBytes()
        {
            byte[] original = System.Text.Encoding.UTF8.GetBytes("MZ program bytes " + Guid.NewGuid());
            string stored = SharedEnv.File("blocked/file.blocked"), restored = SharedEnv.File("restored/file.exe");
            File.WriteAllBytes(stored, original);

            Call("EncryptBlockedFile", stored);
            Assert.NotEqual(original, File.ReadAllBytes(stored));
            Call("DecryptAndRestoreFile", stored, restored);
            Assert.Equal(original, File.ReadAllBytes(restored));
        }

        [Fact]
        public void TheSameChildProblemIsReportedOnceUntilItChanges()
        {
            string child = "child" + Guid.NewGuid().ToString("N").Substring(0, 6);
            ((HashSet<string>)Field("_activeChildUsers").GetValue(_service)).Add(child);
            int Reports() => SharedBackend.Recorded("/api/ReportChildStatusProblem").Count(r => ((string)r["body"]).Contains(child));

            Call("CheckChildStatusAndReportProblems", new object[] { null });
            CysaRiaFixture.WaitFor(() => Reports() == 1);
            Call("CheckChildStatusAndReportProblems", new object[] { null });
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(1, Reports());
        }

        [Fact]
        public void TheAppUpdaterRunsOnlyWhenItsIntervalHasPassed()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppUpdater.exe"), SharedEnv.File("ProgramFiles/JalviDex/AppUpdate/AppUpdater.exe"), true);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(SharedEnv.Dir, "ProgramFiles"));
            var lastRun = Field("_lastAppUpdaterRun");

            var recent = DateTime.Now.AddMinutes(-29);
            lastRun.SetValue(_service, recent);
            Call("CheckAndLaunchAppUpdater");
            Assert.Equal(recent, lastRun.GetValue(_service));

            lastRun.SetValue(_service, DateTime.Now.AddMinutes(-31));
            Call("CheckAndLaunchAppUpdater");
            Assert.InRange((DateTime)lastRun.GetValue(_service), DateTime.Now.AddSeconds(-10), DateTime.Now);
        }

        [Fact]
        public void AProxyRulesEventWritesBothListsAndAListUpdateKeepsTheOther()
        {
            string rules = Path.GetFullPath(ConfigurationManager.AppSettings["ProxyRulesFile"]);
            Directory.CreateDirectory(Path.GetDirectoryName(rules));
            File.Delete(rules);

            Call("HandleSseEvent", "<n><action>proxy_rules_update</action><data><whitelist><url>a.test</url><url> b.test </url></whitelist><blacklist><url>ads.a.test</url></blacklist></data></n>");
            Call("HandleSseEvent", "<n><action>whitelist_update</action><data><whitelist><url>c.test</url></whitelist></data></n>");

            var written = JObject.Parse(File.ReadAllText(rules));
            Assert.Equal(new[] { "c.test" }, written["whitelist"].Select(u => (string)u));
            Assert.Equal(new[] { "ads.a.test" }, written["blacklist"].Select(u => (string)u));
        }

        [Fact]
        public void AProgramsOwnerIsReadThroughWmi()
        {
            var proxy = ProxyTests.StartProxy(SharedEnv.File("rules.json", "{}"), TestEnv.FreePort());
            try
            {
                Assert.True((bool)Call("Is3EyesProxyRunningForUser", Environment.UserName));
                Assert.False((bool)Call("Is3EyesProxyRunningForUser", "someone-else"));
            }
            finally { proxy.Kill(); }
        }

        [Fact]
        public void AQueuedDiagnosticTheServerRejectsIsDroppedAndTheLaterOnesAreDelivered()
        {
            var received = new List<string>();
            string baseUrl = $"http://127.0.0.1:{TestEnv.FreePort()}";
            var server = ProxyTests.Listen(baseUrl + "/", context =>
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (received) received.Add(body);
                context.Response.StatusCode = body.Contains("malformed") ? 400 : 200;
            });
            string component = "Test" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(@"C:\ProgramData\3Eyes\Logs"); // as the uploader does
            using (TestEnv.WindowsFile(Path.Combine(@"C:\ProgramData\3Eyes\Logs", "diagnostic-queue.jsonl"), string.Join("\n", new[] { "malformed", "queued" }.Select(p =>
                new JObject { ["component"] = component, ["problemType"] = p, ["_apiBaseUrl"] = baseUrl }.ToString(Newtonsoft.Json.Formatting.None)))))
            {
                try
                {
                    // A successful upload drains the queue.
                    Assert.True(Landedor.DiagnosticUploader.UploadAsync(baseUrl, "dev", "child", component, "fresh", "m", null).Result);
                    CysaRiaFixture.WaitFor(() => { lock (received) return received.Any(b => b.Contains("\"queued\"")); });
                }
                finally { server.Stop(); }
            }
        }

        public void Dispose() { }
    }
}

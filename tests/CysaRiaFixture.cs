using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Backend;
using CysaRia;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CysaRia started as Program.Main starts it (Form1 on its own UI thread, under Xvfb) for a
    /// child listed on the backend stand-in, with the filtering proxy stand-in installed.
    /// </summary>
    public sealed class CysaRiaFixture : IDisposable
    {
        public readonly TestEnv Env = new TestEnv();
        public readonly string DeviceId = WindowsNetworking.ComputerIdentifier.GetUniqueComputerId();
        public readonly string User = Environment.UserName.ToLowerInvariant();
        public BackendServer Backend;
        public Form1 Form;
        private readonly int _port = TestEnv.FreePort();
        public readonly string LimitedProgram = "limitedgame" + new Random().Next(1000, 9999);
        public readonly string ChildId = Guid.NewGuid().ToString();

        public string DataJson => new JObject
        {
            ["certificate"] = "proxy-ca.pem",
            ["devices"] = new JObject
            {
                [DeviceId] = new JObject
                {
                    ["token"] = "tok1",
                    ["users"] = new JArray(User),
                    ["children"] = new JObject { [ChildId] = User },
                    ["settings"] = JObject.FromObject(new
                    {
                        whitelists = new[] { new { Url = "http://localhost/" } },
                        blacklists = new[] { new { Url = "ads.localhost" } },
                        computerUsers = new[] { new { computer_username = User, jalvidex_user_id = "c1" } },
                        accessWindows = new object[0],
                    }),
                    ["appLimits"] = new JObject { [User] = new JArray(new JObject { ["processName"] = LimitedProgram, ["dailyLimitMinutes"] = 0 }) },
                },
            },
        }.ToString();

        public CysaRiaFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Env.Dir, "userdata"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Env.Dir, "ProgramData"));
            Environment.SetEnvironmentVariable("WINHOST_STATE", Env.State);
            File.Copy(Path.Combine(TestEnv.Root, "stubs/proxy/bin/Debug/net48/linux/eltaBexProxy.exe"), Env.File("ProgramData/eltaBex/3Prox/eltaBexProxy.exe"));
            Env.File("proxy-ca.pem", "-----BEGIN CERTIFICATE-----\nstand-in\n-----END CERTIFICATE-----\n");
            StartBackend();
            Environment.SetEnvironmentVariable("JALVIDEX_BASE_URL", Backend.BaseUrl);
            // Windows has this key for every user; Mono's registry starts empty.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings").Dispose();

            var created = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new Form1 { WindowState = FormWindowState.Minimized, ShowInTaskbar = false };
                created.Set();
                // As Program.Main: a UI-thread exception (WebView2 painting without its runtime) is
                // reported, and does not end the agent.
                Application.ThreadException += (s, e) => Call("ReportUnhandledException", "ui_thread_exception", e.Exception);
                Application.Run(Form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.Wait();
            WaitFor(() => Backend.Recorded("/api/ReportChildStatusProblem").Any(r => ((string)r["body"]).Contains("startup_report")), 90);
        }

        public void StartBackend() { Backend = new BackendServer(_port, Env.File("data.json", Backend == null ? DataJson : null), Env.File("posted.jsonl")); Backend.Start(); }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "condition not met in time");
                Thread.Sleep(200);
            }
        }

        public T OnUi<T>(Func<T> action) => (T)Form.Invoke(action);
        public void OnUi(Action action) => Form.Invoke(action);

        public object Field(string name) => typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
        public void SetField(string name, object value) => typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(Form, value);
        public object Call(string name, params object[] args) =>
            typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(Form, args);

        public List<JObject> Bodies(string endpoint) => Backend.Recorded(endpoint).Select(r => JObject.Parse((string)r["body"])).ToList();

        public void Dispose()
        {
            ((ProxyServerManager)Field("proxyManager"))?.StopExternalProxy();
            try
            {
                OnUi(() =>
                {
                    ((ZetaIpc.Runtime.Server.IpcServer)Field("_ipcServer"))?.Stop();
                    Call("PerformGlobalCleanup");
                    Application.ExitThread();
                });
            }
            catch { }
            Backend?.Dispose();
            Env.Dispose();
        }
    }
}

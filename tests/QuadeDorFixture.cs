using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Backend;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// QuadeDor installed in the JalviDex layout (Service, CysaRia, AppUpdate, the proxy) and
    /// started by its README command (console mode, under a terminal so that Ctrl+C reaches it),
    /// against the backend stand-in, with nobody on the console yet.
    /// </summary>
    public sealed class QuadeDorFixture : IDisposable
    {
        public readonly TestEnv Env = new TestEnv();
        public readonly string DeviceId = WindowsNetworking.ComputerIdentifier.GetUniqueComputerId();
        public readonly string User = Environment.UserName;
        public readonly string BlacklistedProgram = "badgame" + new Random().Next(1000, 9999);
        public readonly BackendServer Backend;
        public Process Service;

        public string Path(string relative) => System.IO.Path.Combine(Env.Dir, relative);
        public string CommonData(string file) => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "3Eyes", file);

        public QuadeDorFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Install(System.IO.Path.Combine(TestEnv.Root, "JalviDexWebsite/bin/Debug/net48"), "ProgramFiles/JalviDex/Service");
            Install(System.IO.Path.Combine(TestEnv.Root, "CysaRia/bin/Debug/net48"), "ProgramFiles/JalviDex/CysaRia");
            Install(System.IO.Path.Combine(TestEnv.Root, "AppUpdater/bin/Debug/net48"), "ProgramFiles/JalviDex/AppUpdate");
            File.Copy(System.IO.Path.Combine(TestEnv.Root, "stubs/proxy/bin/Debug/net48/linux/3EyesProxy.exe"), Env.File("ProgramData/3Eyes/3Prox/3EyesProxy.exe"));
            File.Copy(System.IO.Path.Combine(TestEnv.Root, "stubs/proxy/bin/Debug/net48/linux/eltaBexProxy.exe"), Env.File("ProgramData/eltaBex/3Prox/eltaBexProxy.exe"));
            var config = XDocument.Load(Path("ProgramFiles/JalviDex/Service/QuadeDor.exe.config"));
            foreach (var setting in config.Descendants("add"))
            {
                if ((string)setting.Attribute("key") == "ProxyRulesFile") setting.SetAttributeValue("value", Path("ProgramData/3Eyes/proxy_rules.json"));
                if ((string)setting.Attribute("key") == "ProxyExePath") setting.SetAttributeValue("value", Path("ProgramData/3Eyes/3Prox/3EyesProxy.exe"));
            }
            config.Save(Path("ProgramFiles/JalviDex/Service/QuadeDor.exe.config"));

            // What the installer and Windows provide: the device token, the user's profile
            // (both spellings of SystemDrive\Users under MONO_IOMAP), the service's log folder.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\3eyes")) key.SetValue("3eyes", "tok-" + DeviceId);
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings").Dispose();
            foreach (string dir in new[] { $"drive/Users/{User}/Downloads", $"drive\\Users/{User}/Downloads", "C:/ProgramData/3Eyes/Logs", $"C:/Users/{User}/AppData/Local/3Eyes/BlockedFiles" })
                Process.Start("mkdir", $"-p \"{Path(dir)}\"").WaitForExit(); // mkdir: Mono would map the backslash
            File.Delete(CommonData("appupdater_lastrun.txt"));
            File.Delete(CommonData("settings_cache.json"));

            Env.File("proxy-ca.pem", "-----BEGIN CERTIFICATE-----\nstand-in\n-----END CERTIFICATE-----\n");
            Backend = Env.Backend(new JObject
            {
                ["certificate"] = "proxy-ca.pem",
                ["devices"] = new JObject
                {
                    [DeviceId] = new JObject
                    {
                        ["token"] = "tok-" + DeviceId,
                        ["users"] = new JArray(User),
                        ["settings"] = JObject.FromObject(new
                        {
                            whitelists = new[] { new { Url = "http://localhost/" } },
                            blacklists = new object[0],
                            blacklistProcesses = new[] { new { ProcessName = BlacklistedProgram } },
                            computerUsers = new[] { new { computer_username = User, jalvidex_user_id = "c1" } },
                            accessWindows = new object[0],
                        }),
                    },
                },
            }.ToString());
            Service = Start("QuadeDor.exe --console");
            CysaRiaFixture.WaitFor(() => Backend.Recorded("/api/ServiceHeartbeat").Any(), 60);
        }

        private void Install(string from, string to)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(to)));
            Process.Start("cp", $"-r \"{from}\" \"{Path(to)}\"").WaitForExit();
        }

        /// <summary>The README's start command: under `script`, so that the program has a terminal.</summary>
        public Process Start(string arguments)
        {
            var psi = new ProcessStartInfo("script", $"-qfc \"mono '{Path("ProgramFiles/JalviDex/Service/" + arguments.Split(' ')[0])}' {string.Join(" ", arguments.Split(' ').Skip(1))}\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = Env.Dir,
            };
            var env = psi.EnvironmentVariables;
            env["WINHOST_STATE"] = Env.State;
            env["MONO_IOMAP"] = "all";
            env["JALVIDEX_BASE_URL"] = Backend.BaseUrl;
            env["ProgramFiles"] = Path("ProgramFiles");
            env["ProgramData"] = Path("ProgramData");
            env["XDG_DATA_HOME"] = Path("userdata");
            env["SystemDrive"] = Path("drive");
            env["PATH"] = System.IO.Path.Combine(TestEnv.Root, "stubs", "cmd") + ":" + env["PATH"];
            var process = Process.Start(psi);
            process.BeginOutputReadLine();
            return process;
        }

        public string Log => File.Exists(Path("ProgramFiles/JalviDex/Service/Logs/QuadeDor.log"))
            ? new StreamReader(new FileStream(Path("ProgramFiles/JalviDex/Service/Logs/QuadeDor.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd() : "";

        public static int[] Pids(string name) => Process.GetProcessesByName(name).Select(p => p.Id).ToArray();

        private bool _loggedIn;
        private int StatusPosts(string status) => Backend.Recorded("/api/UpdateUserStatus").Count(r => ((string)r["body"]).Contains($"\"{status}\""));

        /// <summary>The child comes onto the console; returns once the service has handled it.</summary>
        public void LogIn()
        {
            if (_loggedIn) return;
            int before = StatusPosts("login");
            File.WriteAllText(System.IO.Path.Combine(Env.State, "console_user"), User + "\n");
            CysaRiaFixture.WaitFor(() => StatusPosts("login") > before && Pids("CysaRia").Any() && Pids("3EyesProxy").Any(), 60);
            _loggedIn = true;
        }

        public void LogOut()
        {
            int before = StatusPosts("logout");
            File.Delete(System.IO.Path.Combine(Env.State, "console_user"));
            _loggedIn = false;
            CysaRiaFixture.WaitFor(() => StatusPosts("logout") > before && !Pids("CysaRia").Any() && !Pids("3EyesProxy").Any(), 30);
        }

        public void Dispose()
        {
            File.Delete(System.IO.Path.Combine(Env.State, "console_user"));
            foreach (var name in new[] { "QuadeDor", "CysaRia", "3EyesProxy", "eltaBexProxy" })
                foreach (var p in Process.GetProcessesByName(name)) try { p.Kill(); } catch { }
            foreach (var p in Process.GetProcessesByName("mono").Where(p => { try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Env.Dir); } catch { return false; } }))
                try { p.Kill(); } catch { }
            try { Service?.Kill(); } catch { }
            Env.Dispose();
        }
    }
}

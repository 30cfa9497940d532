using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Backend;

namespace Tests
{
    /// <summary>Paths, a scratch folder, a backend stand-in and program runs for the tests.</summary>
    public sealed class TestEnv : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "jalvidex-test-" + Guid.NewGuid().ToString("N"));
        public string State => Path.Combine(Dir, "state");
        private BackendServer _backend;

        public TestEnv()
        {
            Directory.CreateDirectory(State);
        }

        public string File(string relative, string content = null)
        {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (content != null) System.IO.File.WriteAllText(path, content);
            return path;
        }

        public BackendServer Backend(string dataJson)
        {
            _backend = new BackendServer(FreePort(), File("data.json", dataJson), File("posted.jsonl"));
            _backend.Start();
            return _backend;
        }

        /// <summary>
        /// Puts a file where a Windows path in the code finds it under Mono, relative to the
        /// working folder: File.Exists looks for the literal name, a read under MONO_IOMAP for the
        /// name with its backslashes turned to folders (every write and delete maps too, hence cp
        /// and rm for the literal one). Disposing removes both.
        /// </summary>
        public static IDisposable WindowsFile(string windowsPath, string content)
        {
            string mapped = Path.Combine(Environment.CurrentDirectory, windowsPath.Replace('\\', '/'));
            string literal = Path.Combine(Environment.CurrentDirectory, windowsPath);
            Directory.CreateDirectory(Path.GetDirectoryName(mapped));
            System.IO.File.WriteAllText(mapped, content);
            Process.Start("cp", $"\"{mapped}\" \"{literal}\"").WaitForExit();
            return new Removal(() => Process.Start("rm", $"-f \"{mapped}\" \"{literal}\"").WaitForExit());
        }

        private sealed class Removal : IDisposable
        {
            private Action _remove;
            public Removal(Action remove) { _remove = remove; }
            public void Dispose() { _remove?.Invoke(); _remove = null; }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs a program of the build with Mono, as its README start command does, and returns its output.</summary>
        public string Run(string exe, string args = "", params (string name, string value)[] env)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
            {
                WorkingDirectory = Dir,
            };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "cmd") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["WINHOST_STATE"] = State;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            return RunToEnd(psi).output;
        }

        /// <summary>Runs a program to its end (after whileRunning, killed past timeoutMs) and returns its exit code and output.</summary>
        public static (int code, string output) RunToEnd(ProcessStartInfo psi, Action<Process> whileRunning = null, int timeoutMs = -1)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (var process = Process.Start(psi))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                try { whileRunning?.Invoke(process); }
                finally { if (!process.WaitForExit(timeoutMs)) process.Kill(); }
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!System.IO.File.Exists(Path.Combine(dir.FullName, "JalviDex.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            _backend?.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

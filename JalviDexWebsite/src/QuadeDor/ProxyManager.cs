using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;

namespace QuadeDor
{
    /// <summary>
    /// Runs the external filtering proxy (3EyesProxy.exe, app setting ProxyExePath) on
    /// 127.0.0.1:8080 with the rules file the service keeps (app setting ProxyRulesFile).
    /// </summary>
    public class ProxyManager : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int ProxyPort = 8080;
        private readonly object _lock = new object();
        private Process _process;

        private static string ProxyExePath => ConfigurationManager.AppSettings["ProxyExePath"] ?? @"C:\ProgramData\3Eyes\3Prox\3EyesProxy.exe";
        private static string RulesFilePath => ConfigurationManager.AppSettings["ProxyRulesFile"] ?? @"C:\ProgramData\3Eyes\proxy_rules.json";

        public bool IsProxyRunning
        {
            get { lock (_lock) return _process != null && !_process.HasExited; }
        }

        /// <summary>Starts the proxy for the user unless it already runs; true when it runs and listens.</summary>
        public bool StartProxy(string username, string windowsUsername, string deviceId)
        {
            lock (_lock)
            {
                if (IsProxyRunning) return true;
                try
                {
                    string exe = ProxyExePath, rules = RulesFilePath;
                    if (!File.Exists(exe))
                    {
                        Logger.Error($"PROXY: {exe} not found");
                        return false;
                    }
                    if (!File.Exists(rules))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rules)));
                        File.WriteAllText(rules, "{\"whitelist\":[],\"blacklist\":[]}");
                    }
                    _process = Process.Start(new ProcessStartInfo(exe, $"\"{Path.GetFullPath(rules)}\" {ProxyPort}")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe)),
                    });
                    Logger.Info($"PROXY: started {exe} (PID {_process.Id}) for {username} ({windowsUsername}) on device {deviceId}");
                    for (int i = 0; i < 50 && !_process.HasExited; i++)
                    {
                        try
                        {
                            using (var client = new TcpClient())
                            {
                                client.Connect(IPAddress.Loopback, ProxyPort);
                                return true;
                            }
                        }
                        catch (SocketException) { Thread.Sleep(200); }
                    }
                    Logger.Error($"PROXY: not listening on {ProxyPort} (exited: {_process.HasExited})");
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Error($"PROXY: could not start: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>Stops the proxy this manager started; true when none runs afterwards.</summary>
        public bool StopProxy()
        {
            lock (_lock)
            {
                if (_process == null) return true;
                try
                {
                    if (!_process.HasExited)
                    {
                        _process.Kill();
                        _process.WaitForExit(5000);
                    }
                    bool stopped = _process.HasExited;
                    Logger.Info($"PROXY: stopped (PID {_process.Id}): {stopped}");
                    _process.Dispose();
                    _process = null;
                    return stopped;
                }
                catch (Exception ex)
                {
                    Logger.Error($"PROXY: could not stop: {ex.Message}");
                    return false;
                }
            }
        }

        public void Dispose() => StopProxy();
    }
}

using System.Collections.Generic;

namespace CysaRia
{
    /// <summary>
    /// What one start of the external filtering proxy found, step by step.
    /// </summary>
    public class ProxyDiagnosticResult
    {
        public bool FilesReady { get; set; }
        public bool CertificateFound { get; set; }
        public bool CertificateDownloaded { get; set; }
        public bool ProcessStarted { get; set; }
        public bool ProcessStillAlive { get; set; }
        public bool ProxyRunning { get; set; }
        public string FailureReason { get; set; }
        public List<string> DiagnosticLog { get; } = new List<string>();

        public string Summary => ProxyRunning
            ? "Proxy running on 127.0.0.1:" + ProxyServerManager.ProxyPort
            : "Proxy not running: " + (FailureReason ?? "unknown");
    }
}

using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Landedor;

namespace QuadeDor
{
    /// <summary>The Windows service "QuadeDor": its start and stop run SmartyService.</summary>
    public class QuadeDorService : ServiceBase
    {
        private SmartyService _service;

        public QuadeDorService()
        {
            ServiceName = "QuadeDor";
        }

        protected override void OnStart(string[] args) => StartService();

        protected override void OnStop() => StopService();

        /// <summary>
        /// Starts SmartyService. Its start and any failure go to the bootstrap log; a failed start
        /// also sends that log to the backend.
        /// </summary>
        public void StartService()
        {
            BootstrapLogger.Info("QuadeDor starting");
            try
            {
                _service = new SmartyService();
                _service.Start();
                BootstrapLogger.Info("QuadeDor started");
            }
            catch (Exception ex)
            {
                BootstrapLogger.Error("QuadeDor failed to start", ex);
                DiagnosticUploader.UploadFireAndForget(SmartyService.websiteRoot, SmartyService.device_id, Environment.UserName,
                    "QuadeDor", "service_start_failed", ex.GetType().Name + ": " + ex.Message, BootstrapLogger.FallbackPath);
                throw;
            }
        }

        public void StopService()
        {
            BootstrapLogger.Info("QuadeDor stopping");
            _service?.Stop();
            BootstrapLogger.Info("QuadeDor stopped");
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Runs as a Windows service, or in the foreground until Ctrl+C with --console (and always
        /// where the host is not Windows).
        /// </summary>
        private static void Main(string[] args)
        {
            var service = new QuadeDorService();
            if (!args.Contains("--console") && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ServiceBase.Run(service);
                return;
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            service.StartService();
            Console.WriteLine("QuadeDor running in the console; Ctrl+C stops it.");
            stop.Wait();
            service.StopService();
        }
    }
}

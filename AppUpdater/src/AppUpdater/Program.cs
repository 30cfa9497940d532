/*
 * Runs one update pass for an installed JalviDex component set and then exits. Main takes a
 * machine-wide mutex, and RunUpdate stores the install root in the shared _jalviDexDir field. It
 * then reads every component's file version and keeps the lowest as the baseline, which
 * CheckAndApplyUpdatesAsync compares with the version the server offers. When the offer is newer,
 * DownloadAndApplyUpdateAsync downloads and hash-checks the zip, stops the QuadeDor service and
 * component processes, copies each payload folder into place, restarts and health-checks the
 * service, and reports the outcome to the backend. The updater's own folder is replaced later by a
 * detached batch script that waits for this process to exit.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AppUpdater
{
    /// <summary>
    /// All members are static; the only mutable state is _jalviDexDir, plus the shared HttpClient
    /// instance.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so a second copy
        /// started in another logon session also sees it and exits.
        /// </summary>
        private const string MUTEX_NAME = @"Global\JalviDex_AppUpdater_SingleInstance";
        private const string DEFAULT_UPDATE_URL = "https://updates.example/api/HasUpdates";
        private const string SERVICE_NAME = "QuadeDor";
        private const int SERVICE_TIMEOUT_SECONDS = 60;
        /// <summary>
        /// Shared by the update check and the package download, so this five-minute timeout bounds
        /// the whole zip transfer; ReportVersionsToServer uses its own short-lived client instead.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Assigned once by RunUpdate before any update step; ApplyUpdates, ReportVersionsToServer
        /// and the log lines in DownloadAndApplyUpdateAsync read it, so those must not run before
        /// it is set.
        /// </summary>
        private static string _jalviDexDir;

        /// <summary>
        /// The leading asterisk makes icacls read the value as a SID rather than an account name,
        /// so the grant does not depend on the local name of the Administrators group.
        /// </summary>
        private const string ADMINISTRATORS_SID = "*S-1-5-32-544";

        private static string UPDATE_URL
        {
            get
            {
                // Re-read on every access, so both uses in CheckAndApplyUpdatesAsync see the
                // current environment. Trailing slashes are trimmed first, so a base ending in
                // host/ still yields host/api/HasUpdates with a single slash.
                string baseUrl = Environment.GetEnvironmentVariable("JALVIDEX_BASE_URL");
                if (!string.IsNullOrWhiteSpace(baseUrl))
                    return baseUrl.TrimEnd('/') + "/api/HasUpdates";
                return DEFAULT_UPDATE_URL;
            }
        }

        static void Main(string[] args)
        {
            bool createdNew;
            // initiallyOwned is true, and createdNew is false whenever the named mutex already
            // exists, which is how a running instance is detected.
            using (var mutex = new Mutex(true, MUTEX_NAME, out createdNew))
            {
                if (!createdNew)
                {
                    Console.WriteLine("Another instance of AppUpdater is already running. Exiting.");
                    return;
                }

                // RunUpdate blocks until the whole pass ends, so the mutex stays held across the
                // download, the file copies and the service restart.
                RunUpdate();
            }
        }

        /// <summary>
        /// Top-level driver: any exception escaping the steps below is printed with its stack trace
        /// and swallowed, so the process exits normally even after a failure.
        /// </summary>
        static void RunUpdate()
        {
            Console.WriteLine("Starting JalviDex update check...");

            try
            {
                // Directory of the running assembly, the starting point for the upward search in
                // GetJalviDexDirectory.
                string currentDir = GetCurrentDirectory();
                Console.WriteLine($"Current directory: {currentDir}");

                // Get JalviDex directory
                _jalviDexDir = GetJalviDexDirectory(currentDir);
                // Null means JALVIDEX_DIR was not set and no ancestor folder is named JalviDex; in
                // that case nothing is checked or changed.
                if (string.IsNullOrEmpty(_jalviDexDir))
                {
                    Console.WriteLine("Could not find JalviDex installation directory");
                    return;
                }
                Console.WriteLine($"JalviDex directory: {_jalviDexDir}");

                // Get current versions
                var versions = GetComponentVersions(_jalviDexDir);
                // Prints each component and the lowest-version baseline before the server is
                // contacted.
                DisplayVersions(versions);

                // Check for updates and download
                CheckAndApplyUpdatesAsync(versions).GetAwaiter().GetResult();

                Console.WriteLine("\nUpdate check complete.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during update check: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Decides whether to install. A non-success status, an empty body or a missing Version
        /// ends the pass quietly. A malformed version string makes the Version constructor throw,
        /// which the catch below reports without installing anything.
        /// </summary>
        static async Task CheckAndApplyUpdatesAsync(ComponentVersions versions)
        {
            try
            {
                Console.WriteLine($"\nChecking for updates at: {UPDATE_URL}");

                var response = await HttpClient.GetAsync(UPDATE_URL);
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Update check failed with status: {response.StatusCode}");
                    return;
                }

                string json = await response.Content.ReadAsStringAsync();
                // The fields this file reads from the result are Version, DownloadUrl and
                // Checksum; a body of JSON null gives a null object, which the next check handles.
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(json);

                if (updateInfo == null || string.IsNullOrEmpty(updateInfo.Version))
                {
                    Console.WriteLine("No update information available.");
                    return;
                }

                // The baseline is the lowest installed component version, so a single missing or
                // older component is enough to make the offer look newer.
                var currentVersion = new Version(GetComparableInstalledVersion(versions));
                var availableVersion = new Version(updateInfo.Version);

                Console.WriteLine($"Current version: {currentVersion}, Available version: {availableVersion}");

                if (availableVersion <= currentVersion)
                {
                    Console.WriteLine("No updates available. You are running the latest version.");
                    return;
                }

                Console.WriteLine($"\nUpdate available! Downloading version {updateInfo.Version}...");
                // DownloadAndApplyUpdateAsync catches and reports its own failures, so the catch
                // below mainly sees errors from the check itself.
                await DownloadAndApplyUpdateAsync(updateInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking for updates: {ex.Message}");
            }
        }

        /// <summary>
        /// Install pipeline, where order matters. The hash is checked before anything is extracted,
        /// and the update marker is written before any service file changes. Processes are stopped
        /// before copying because a file held open by a running process cannot be replaced. Any
        /// thrown error jumps to the catch, which reports failure and tries to start the service;
        /// the finally always clears the marker and the temporary folder.
        /// </summary>
        static async Task DownloadAndApplyUpdateAsync(UpdateInfo updateInfo)
        {
            // A fixed folder under the user temp path. It is wiped at the start and end of each
            // run, so leftovers from an interrupted run cannot mix into a new package.
            string tempPath = Path.Combine(Path.GetTempPath(), "JalviDexUpdate");
            string downloadPath = Path.Combine(tempPath, "update.zip");
            string extractPath = Path.Combine(tempPath, "extracted");

            try
            {
                // Clean up any existing temp files
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, recursive: true);
                
                Directory.CreateDirectory(tempPath);
                // ZipFile.ExtractToDirectory throws if a target file already exists, so the
                // extraction folder is created fresh and empty right after the wipe.
                Directory.CreateDirectory(extractPath);

                // Download
                Console.WriteLine($"Downloading from: {updateInfo.DownloadUrl}");
                // EnsureSuccessStatusCode throws on a non-2xx reply, sending control to the catch,
                // which reports update_failed and attempts a service start.
                using (var response = await HttpClient.GetAsync(updateInfo.DownloadUrl))
                {
                    response.EnsureSuccessStatusCode();
                    using (var fileStream = new FileStream(downloadPath, FileMode.Create))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }
                }

                Console.WriteLine("Download complete.");

                // Verify the SHA-256 of the downloaded package against the server-provided
                // checksum BEFORE extracting/applying — refuse to install a tampered or
                // corrupted package. A package the server gives no checksum for is refused too.
                if (!string.IsNullOrWhiteSpace(updateInfo.Checksum))
                {
                    Console.WriteLine("Verifying checksum...");
                    // ComputeSha256 hashes the file as written to disk, so the check covers
                    // exactly the bytes that will be extracted.
                    string actual = ComputeSha256(downloadPath);
                    string expected = updateInfo.Checksum.Trim();
                    // Accepts either bare hex or a prefixed form: "sha256:AB12..." becomes
                    // "AB12..." after dropping the seven prefix characters.
                    if (expected.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                        expected = expected.Substring(7);
                    // The comparison is case-insensitive, so an uppercase server value AB12
                    // matches the lowercase ab12 computed locally. The early return still runs the
                    // finally, which removes the marker and the temp files.
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"CHECKSUM MISMATCH — aborting. Expected {expected}, got {actual}");
                        return;
                    }
                    Console.WriteLine("Checksum OK.");
                }
                else
                {
                    // A blank or missing checksum also ends the run before extraction, so a
                    // package is only extracted after its hash has matched.
                    Console.WriteLine("Server did not provide a checksum — aborting.");
                    return;
                }

                Console.WriteLine("Extracting update package...");
                // The archive's top-level folders select the components: ApplyUpdates looks for
                // QuadeDor, CysaRia, JalviDexManager, AppUpdater and ChatApp and skips any that
                // are absent.
                ZipFile.ExtractToDirectory(downloadPath, extractPath);
                Console.WriteLine("Extraction complete.");

                BeginUpdateMarker(); // anti-tamper yields to this in-place update until it's done

                // Apply updates — skipped in TEST MODE (JALVIDEX_DIR set): never stop
                // the owner's real service/processes from an automated test, and copy
                // straight into the self-contained test dir.
                bool isTestMode = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("JALVIDEX_DIR"));
                // Stays false in test mode and when the service was already stopped or not
                // installed, so the normal path restarts only a service this run stopped.
                bool serviceWasRunning = false;
                
                if (!isTestMode)
                {
                    // Stop the service FIRST, then verify and keep killing any residual
                    // component processes until none remain — files are unreplaceable
                    // while a single instance is alive.
                    Console.WriteLine("\n--- Stopping QuadeDor ---");
                    // True means this call stopped or waited out a running service; StopQuadeDor
                    // documents the states that return false.
                    serviceWasRunning = StopQuadeDor();

                    Console.WriteLine("\n--- Stopping CysaRia processes ---");
                    // KillProcesses returns true when no instance is left, so each result is
                    // negated. The |= lets every later call still run after an earlier failure, so
                    // all three names are cleared before deciding.
                    bool survived = !KillProcesses("CysaRia");
                    Console.WriteLine("\n--- Stopping eltaBexChat processes ---");
                    survived |= !KillProcesses("eltaBexChat");
                    Console.WriteLine("\n--- Stopping JalviDexManager processes ---");
                    survived |= !KillProcesses("JalviDexManager");
                    // Throwing here aborts before any file is copied; the catch then reports the
                    // failure and starts the service that was just stopped.
                    if (survived)
                        throw new InvalidOperationException("component processes survived and keep their files locked");
                }
                else
                {
                    Console.WriteLine("\n--- TEST MODE: skipping service stop / process kill ---");
                }

                // Update executables
                Console.WriteLine($"\n--- Applying updates ---");
                Console.WriteLine($"    install root: {_jalviDexDir}");
                Console.WriteLine($"    targets: Service, CysaRia, Manager, AppUpdate, Chat");
                // A copy failure inside a component rethrows, so later components are skipped and
                // the catch takes over; files already replaced before the failure stay replaced.
                ApplyUpdates(extractPath);

                // The normal path starts the service only if it was running before; the catch path
                // below starts it whatever its earlier state.
                if (serviceWasRunning)
                {
                    Console.WriteLine("\n--- Starting QuadeDor ---");
                    StartQuadeDor();

                    // Post-update health check: verify the service came up running
                    // and is not immediately crashing.
                    Console.WriteLine("\n--- Post-update health check ---");
                    // The ten-second pause lets a service that starts and then crashes reach a
                    // non-Running state before its status is read once.
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                    try
                    {
                        using (var sc = new ServiceController(SERVICE_NAME))
                        {
                            sc.Refresh();
                            if (sc.Status != ServiceControllerStatus.Running)
                                Console.WriteLine($"WARNING: {SERVICE_NAME} is not running after update (status: {sc.Status}). Manual intervention may be required.");
                            else
                                Console.WriteLine($"QuadeDor is healthy after update.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Could not verify service health: {ex.Message}");
                    }
                }

                // The service's monitor relaunches CysaRia for logged-on users
                // whose child process was killed during the update.
                if (!isTestMode)
                {
                    Console.WriteLine("\n--- Relaunching CysaRia for active child users ---");
                    RelaunchCysaRiaForActiveUsers();
                }

                // Refresh the service's OWN self-heal backup AFTER all updates have
                // been applied. Otherwise every legit service update looks like
                // tampering on the next service start and gets reverted.
                Console.WriteLine("\n--- Refreshing self-heal backups ---");
                // Runs after ApplyUpdates so the backup holds the same service files that are now
                // installed; it does nothing when the package carries no QuadeDor folder.
                RefreshSelfHealBackups(extractPath);

                Console.WriteLine("\n--- Cleaning up legacy phantom directories ---");
                // Receives the install root and Console.WriteLine as its log sink.
                InstallLayout.CleanupLegacyPhantomDirs(_jalviDexDir, Console.WriteLine);

                Console.WriteLine("\n=== Update completed successfully! ===");

                // Report updated versions to the backend.
                ReportVersionsToServer("update_complete", null);
            }
            catch (Exception ex)
            {
                // Failure path: the exception text becomes the message of an update_failed report.
                Console.WriteLine($"Error applying update: {ex.Message}");
                ReportVersionsToServer("update_failed", ex.Message);
                // Try to restart the service anyway
                Console.WriteLine("Attempting to restart service...");
                // Starts the service regardless of its state before the update, in test mode too;
                // StartQuadeDor returns at once if it is already running.
                StartQuadeDor();
            }
            finally
            {
                // Runs on every exit from the method, including the checksum early returns, so the
                // service's self-heal is not left standing down after this run; errors while
                // deleting temp files are ignored.
                EndUpdateMarker();
                // Clean up temp files
                try
                {
                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, recursive: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the installed version set and this updater's health to the
        /// backend's child status problem endpoint.
        /// </summary>
        private static void ReportVersionsToServer(string status, string error)
        {
            // Best effort: every failure, including network errors and the 15-second timeout, is
            // logged and swallowed, so reporting never changes the update outcome.
            try
            {
                string baseUrl = Environment.GetEnvironmentVariable("JALVIDEX_BASE_URL");
                if (string.IsNullOrWhiteSpace(baseUrl))
                    baseUrl = "https://updates.example";
                // Uses the same JALVIDEX_BASE_URL override as UPDATE_URL, with trailing slashes
                // trimmed before the path is appended.
                string url = baseUrl.TrimEnd('/') + "/api/ReportChildStatusProblem";
                string versionsXml = ComponentVersionInfo.GetVersionXml("AppUpdater", _jalviDexDir);
                // Real per-machine identifier — reporting a machine name as deviceId
                // created an orphan group no device could ever read.
                string deviceId = TryGetDeviceId();
                string healthJson = ComponentVersionInfo.GetHealthJson("AppUpdater", _jalviDexDir);
                // The JSON is assembled by hand. Every string value passes through JsonEscape, and
                // the timestamp uses the round-trip "o" format in UTC. versionsXml and healthJson
                // are embedded as escaped strings, not as nested objects.
                string payload = "{\"source\":\"AppUpdater\",\"deviceId\":\"" + JsonEscape(deviceId) +
                    "\",\"username\":\"" + JsonEscape(Environment.UserName) +
                    "\",\"machineName\":\"" + JsonEscape(Environment.MachineName) +
                    "\",\"osVersion\":\"" + JsonEscape(Environment.OSVersion.VersionString) +
                    "\",\"problemType\":\"" + JsonEscape(status) +
                    "\",\"timestamp\":\"" + DateTime.UtcNow.ToString("o") +
                    "\",\"message\":\"" + JsonEscape(error ?? "AppUpdater run complete") +
                    "\",\"versionsXml\":\"" + JsonEscape(versionsXml) +
                    "\",\"healthJson\":\"" + JsonEscape(healthJson) + "\"}";
                // A separate client with a 15-second timeout, disposed after this one request.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    // Blocks on the async post; only the status code is logged, and the response
                    // body is ignored.
                    var resp = client.PostAsync(url, content).GetAwaiter().GetResult();
                    Console.WriteLine($"Reported versions to server: {resp.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to report versions to server: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the device's stable eltaBex ID from device_id.json
        /// (C:\ProgramData\3Eyes, where the service publishes it, then the local application
        /// data folder) or the registry. Falls back to a clearly-marked unresolved id rather
        /// than using the machine name as the deviceId.
        /// </summary>
        private static string TryGetDeviceId()
        {
            // Checked in order: the machine-wide file first, then the per-user one. The first file
            // whose device_id is non-blank wins; a missing, empty or unparseable file only moves
            // on to the next candidate.
            string[] candidatePaths = {
                @"C:\ProgramData\3Eyes\device_id.json",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltaBex", "device_id.json")
            };

            foreach (string path in candidatePaths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    string json = File.ReadAllText(path);
                    if (string.IsNullOrWhiteSpace(json)) continue;

                    var obj = JToken.Parse(json);
                    // The ?. yields null when the property is absent, and ToString also turns a
                    // numeric id into text; null or blank falls through to the next source.
                    string id = obj["device_id"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        Console.WriteLine($"  device_id resolved from {path}: {id}");
                        return id.Trim();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  could not read device_id from {path}: {ex.Message}");
                }
            }

            try
            {
                // Read from HKLM. A missing key gives null, and the as-cast gives null for a
                // non-string value; both fall through to the marked fallback.
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\3Eyes"))
                {
                    string regId = key?.GetValue("device_id") as string;
                    if (!string.IsNullOrWhiteSpace(regId))
                    {
                        Console.WriteLine($"  device_id resolved from registry: {regId}");
                        return regId.Trim();
                    }
                }
            }
            catch { }

            Console.WriteLine("  WARNING: no persisted device_id found — reporting under a marked fallback id");
            // The UNRESOLVED_ prefix keeps a machine-name fallback distinguishable on the server
            // from a real device id.
            return "UNRESOLVED_" + Environment.MachineName;
        }

        /// <summary>
        /// Backslashes are escaped first so the ones added for quotes and line breaks are not
        /// doubled again: a"b becomes a\"b. Null becomes an empty string.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// Maps each archive folder to its install folder; four names differ (QuadeDor to Service,
        /// JalviDexManager to Manager, AppUpdater to AppUpdate, ChatApp to Chat). A folder missing
        /// from the package leaves that component untouched.
        /// </summary>
        static void ApplyUpdates(string extractPath)
        {
            // Service update
            string extractedService = Path.Combine(extractPath, SERVICE_NAME);
            string serviceDir = Path.Combine(_jalviDexDir, "Service");
            if (Directory.Exists(extractedService))
            {
                Console.WriteLine($"Updating QuadeDor in: {serviceDir}");
                CopyDirectoryContents(extractedService, serviceDir);
            }

            // Child update
            string extractedChild = Path.Combine(extractPath, "CysaRia");
            string childDir = Path.Combine(_jalviDexDir, "CysaRia");
            if (Directory.Exists(extractedChild))
            {
                Console.WriteLine($"Updating CysaRia in: {childDir}");
                CopyDirectoryContents(extractedChild, childDir);
            }

            // Manager update. Extracted dir is "JalviDexManager" but canonical
            // install root is "Manager".
            string extractedManager = Path.Combine(extractPath, "JalviDexManager");
            string managerDir = Path.Combine(_jalviDexDir, "Manager");
            if (Directory.Exists(extractedManager))
            {
                Console.WriteLine($"Updating JalviDexManager in: {managerDir}");
                CopyDirectoryContents(extractedManager, managerDir);
            }

            // AppUpdater self-update (applied by a script after this process exits)
            string extractedUpdater = Path.Combine(extractPath, "AppUpdater");
            string updaterDir = Path.Combine(_jalviDexDir, "AppUpdate");
            if (Directory.Exists(extractedUpdater))
            {
                Console.WriteLine($"Updating AppUpdater in: {updaterDir}");
                // The running updater's own files cannot be overwritten in place, so its payload
                // is staged and a detached script copies it after this process exits.
                CreateSelfUpdateScript(extractedUpdater, updaterDir);
            }

            // Chat update
            string extractedChat = Path.Combine(extractPath, "ChatApp");
            string chatDir = Path.Combine(_jalviDexDir, "Chat");
            if (Directory.Exists(extractedChat))
            {
                Console.WriteLine($"Updating ChatApp in: {chatDir}");
                CopyDirectoryContents(extractedChat, chatDir);
            }
        }

        /// <summary>
        /// Signals the Service's anti-tamper self-heal to stand down for the
        /// duration of this updater run, so a legitimate in-place update is
        /// not reverted before it is done.
        /// </summary>
        private static string UpdateMarkerPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "eltaBex", "update-in-progress.lock");

        /// <summary>
        /// A failure to write the marker is only a warning: the update goes on even though the
        /// service's self-heal may then revert it.
        /// </summary>
        private static void BeginUpdateMarker()
        {
            try
            {
                string marker = UpdateMarkerPath;
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                // Holds the UTC start time and this process id. Its presence is the signal, and
                // EndUpdateMarker deletes it from the finally of DownloadAndApplyUpdateAsync.
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o") + Environment.NewLine + "pid=" + Process.GetCurrentProcess().Id);
                Console.WriteLine("  Update marker written: " + marker);
            }
            catch (Exception ex) { Console.WriteLine("  WARNING: could not write update marker (" + ex.Message + ") — anti-tamper may revert the service update"); }
        }

        private static void EndUpdateMarker()
        {
            try
            {
                if (File.Exists(UpdateMarkerPath)) { File.Delete(UpdateMarkerPath); Console.WriteLine("  Update marker cleared"); }
            }
            catch (Exception ex) { Console.WriteLine("  WARNING: could not clear update marker: " + ex.Message); }
        }

        /// <summary>
        /// Mirrors the package's QuadeDor folder, subfolders included, into the machine-wide
        /// ServiceBackup folder. Files are only added or overwritten, never deleted. Per-file copy
        /// failures are skipped silently and show up only as a lower count.
        /// </summary>
        private static void RefreshSelfHealBackups(string extractPath)
        {
            try
            {
                string extractedService = Path.Combine(extractPath, SERVICE_NAME);
                if (!Directory.Exists(extractedService)) return;

                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "eltaBex", "ServiceBackup");
                Directory.CreateDirectory(backupDir);
                int copied = 0;
                foreach (string file in Directory.GetFiles(extractedService, "*", SearchOption.AllDirectories))
                {
                    // The relative path under the source root: a file at QuadeDor\bin\x.dll inside
                    // the extracted tree gives bin\x.dll under the backup folder.
                    string rel = file.Substring(extractedService.Length).TrimStart('\\', '/');
                    string dest = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    try
                    {
                        File.Copy(file, dest, overwrite: true);
                        copied++;
                    }
                    catch { }
                }
                Console.WriteLine($"  Refreshed self-heal backup ({copied} files) at {backupDir}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("  WARNING: could not refresh self-heal backup: " + ex.Message);
            }
        }

        /// <summary>
        /// Tests real write access by creating a probe file and writing one byte to it;
        /// DeleteOnClose removes the probe when the stream closes. Any failure, including
        /// CreateDirectory throwing, reads as not writable.
        /// </summary>
        static bool IsDirectoryWritable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".eltabex-write-probe.tmp");
                using (var fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    fs.WriteByte(0);
                return true;
            }
            catch { return false; }
        }

        static bool TryGrantTemporaryWrite(string dir)
        {
            Console.WriteLine("  Target is not writable — temporarily granting Administrators Modify on " + dir);
            // Adds Modify for Administrators, inherited by files (OI) and subfolders (CI), applied
            // recursively (/T), continuing past errors (/C) and without per-file output (/Q).
            bool ok = RunCommand("icacls", "\"" + dir + "\" /grant " + ADMINISTRATORS_SID + ":(OI)(CI)M /T /C /Q");
            if (!ok) Console.WriteLine("  WARNING: icacls grant failed — copy will likely fail");
            return ok;
        }

        /// <summary>
        /// /grant:r replaces the Administrators entries with read-and-execute, which removes the
        /// temporary Modify grant; other entries on the folder are left as they are.
        /// </summary>
        static void RestoreHardenedAcl(string dir)
        {
            bool ok = RunCommand("icacls", "\"" + dir + "\" /grant:r " + ADMINISTRATORS_SID + ":(OI)(CI)RX /T /C /Q");
            Console.WriteLine(ok ? "  Restored hardened ACL on " + dir : "  WARNING: could not restore hardened ACL on " + dir + " — run: icacls \"" + dir + "\" /grant:r Administrators:(OI)(CI)RX /T");
        }

        /// <summary>
        /// Wraps the recursive copy with ACL handling. Write access is granted only when the probe
        /// fails. The finally restores read-and-execute only if that grant succeeded, even when the
        /// copy throws.
        /// </summary>
        static void CopyDirectoryContents(string sourceDir, string targetDir)
        {
            // Ensure target exists before granting
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            bool granted = false;
            try
            {
                // Only the top-level target is probed; subfolders receive the grant through the
                // inheritance flags and /T.
                if (!IsDirectoryWritable(targetDir))
                    granted = TryGrantTemporaryWrite(targetDir);

                CopyDirectoryContentsCore(sourceDir, targetDir);
            }
            finally
            {
                if (granted) RestoreHardenedAcl(targetDir);
            }
        }

        // In-place update: each file swapped via .bak so a failed copy can be
        // rolled back, and the failure ends the update. The target is never deleted first, so
        // runtime data that ships no payload files survives; this is strictly
        // additive/replacing.
        static void CopyDirectoryContentsCore(string sourceDir, string targetDir)
        {
            // Needed on recursion, where a subfolder from the package may not exist in the install
            // tree yet.
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            // Copy all files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destPath = Path.Combine(targetDir, fileName);

                try
                {
                    // The old file is renamed to .bak rather than deleted so it can be moved back
                    // if the new copy fails. Any stale .bak is removed first because File.Move
                    // fails when its destination exists.
                    if (File.Exists(destPath))
                    {
                        string backup = destPath + ".bak";
                        if (File.Exists(backup)) File.Delete(backup);
                        File.Move(destPath, backup);
                    }
                    File.Copy(file, destPath, overwrite: true);
                    Console.WriteLine($"  Updated: {fileName}");
                    // Clean up the backup on success so a leftover .bak does not
                    // get in the way of the next run.
                    try { string prev = destPath + ".bak"; if (File.Exists(prev)) File.Delete(prev); }
                    catch (Exception cleanupEx) { Console.WriteLine($"    (leftover {fileName}.bak — in use, will clean next run: {cleanupEx.Message})"); }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  Error updating {fileName}: {ex.Message}");
                    // Try to restore from backup
                    string backupPath = destPath + ".bak";
                    // Restore is best effort: a failing restore is ignored, and the original copy
                    // error is still rethrown.
                    if (File.Exists(backupPath))
                    {
                        try
                        {
                            if (File.Exists(destPath))
                                File.Delete(destPath);
                            File.Move(backupPath, destPath);
                            Console.WriteLine($"  Restored {fileName} from backup");
                        }
                        catch { }
                    }
                    // Rethrowing stops the loop, so the remaining files and subfolders are not
                    // copied and the whole update is treated as failed.
                    throw;
                }
            }

            // Copy all subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subDir);
                string destPath = Path.Combine(targetDir, dirName);
                // Recurses once per subfolder; at each level, files are handled before subfolders.
                CopyDirectoryContentsCore(subDir, destPath);
            }
        }

        /// <summary>
        /// Works in two stages. First the payload is copied to a staging folder outside the install
        /// tree. Then a batch file is written and launched; it waits for this process id to
        /// disappear before copying the staged files over targetDir. If staging fails, no script is
        /// written and the updater keeps its current files.
        /// </summary>
        static void CreateSelfUpdateScript(string sourceDir, string targetDir)
        {
            // Stage the new payload OUTSIDE the directory being replaced.
            string stagingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "eltaBex", "UpdaterStaging");
            try
            {
                // Cleared first so files left by an earlier staging run are not copied along with
                // the new payload.
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
                Directory.CreateDirectory(stagingDir);
                foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    // With sourceDir ending in AppUpdater, a file AppUpdater\lib\a.dll gives
                    // lib\a.dll and is staged under UpdaterStaging\lib.
                    string rel = file.Substring(sourceDir.Length).TrimStart('\\', '/');
                    string dest = Path.Combine(stagingDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(file, dest, overwrite: true);
                }
                Console.WriteLine($"  Staged AppUpdater payload to {stagingDir}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  Could not stage AppUpdater payload: {ex.Message} — self-update skipped");
                return;
            }

            string updateScriptPath = Path.Combine(Path.GetTempPath(), "update_appupdater.bat");
            // The script polls for this PID. While the process lives, tasklist prints a line
            // containing it, find sets errorlevel 0, and the loop sleeps one second and tries
            // again; it gives up after 120 tries.
            int selfPid = Process.GetCurrentProcess().Id;
            // Wait (up to ~2 minutes) for this process to exit, then copy the
            // staged payload over the target and remove the staging dir.
            string script =
                $"@echo off\nsetlocal\nset TRIES=0\n" +
                $":waitloop\n" +
                $"tasklist /FI \"PID eq {selfPid}\" 2>NUL | find /I \"{selfPid}\" >NUL\n" +
                $"if not errorlevel 1 (\n" +
                $"    set /a TRIES+=1\n" +
                $"    if !TRIES! GEQ 120 goto giveup\n" +
                $"    timeout /t 1 /nobreak > nul\n" +
                $"    goto waitloop\n" +
                $")\n" +
                $"echo Updating AppUpdater...\n" +
                $"xcopy /Y /E /I \"{stagingDir}\\*\" \"{targetDir}\\\"\n" +
                $"if errorlevel 1 (\n" +
                $"    echo xcopy FAILED >> \"%TEMP%\\eltabex-selfupdate.log\"\n" +
                $") else (\n" +
                $"    echo self-update ok %DATE% %TIME% >> \"%TEMP%\\eltabex-selfupdate.log\"\n" +
                $")\n" +
                $"rmdir /S /Q \"{stagingDir}\" 2>NUL\n" +
                $"del \"%~f0\"\n" +
                $"exit /b 0\n" +
                $":giveup\n" +
                $"echo timed out waiting for PID {selfPid} >> \"%TEMP%\\eltabex-selfupdate.log\"\n" +
                $"del \"%~f0\"\n" +
                $"exit /b 1\n";

            // Overwrites any earlier script at the same temp path. Through %~f0, the script
            // deletes itself on both the success and the timeout path.
            File.WriteAllText(updateScriptPath, script);

            // /V:ON enables delayed expansion, which the script needs so that !TRIES! sees the
            // incremented count inside the parenthesized block; %TRIES% would be expanded only
            // once, when the block is read.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/V:ON /C \"" + updateScriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The started process is not awaited or kept, so it can outlive this one.
            Process.Start(psi);
            Console.WriteLine("  Self-update script started (applies after this process exits)");
        }

        /// <summary>
        /// Uses the executing assembly's location, so the search starts where the exe sits rather
        /// than from the working directory.
        /// </summary>
        static string GetCurrentDirectory()
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(assemblyPath);
        }

        static string GetJalviDexDirectory(string currentDir)
        {
            string testDir = Environment.GetEnvironmentVariable("JALVIDEX_DIR");
            // A non-blank JALVIDEX_DIR switches to test mode here and in
            // DownloadAndApplyUpdateAsync, which then skips stopping the service and processes.
            if (!string.IsNullOrWhiteSpace(testDir))
            {
                // Test mode: operate on this directory directly instead of walking up.
                Directory.CreateDirectory(testDir);
                return testDir;
            }

            var di = new DirectoryInfo(currentDir);
            // An exact, case-sensitive match on the folder name: for an exe under
            // ...\JalviDex\AppUpdate, the loop stops one level up. Passing the drive root gives a
            // null parent and a null result.
            while (di != null && di.Name != "JalviDex")
                di = di.Parent;

            return di?.FullName;
        }

        /// <summary>
        /// Reads each component's file version from the manifest shared with InstallLayout. All is
        /// keyed by process name, so a repeated name keeps the last version read, and the switch
        /// also copies known names into their named fields.
        /// </summary>
        static ComponentVersions GetComponentVersions(string jalviDexDir)
        {
            var versions = new ComponentVersions();

            // Shared component manifest.
            foreach (var comp in InstallLayout.Components)
            {
                string versionFile = Path.Combine(jalviDexDir, comp.folder, comp.exeName);
                string version = GetFileVersion(versionFile);
                versions.All[comp.procName] = version;

                switch (comp.procName)
                {
                    case "CysaRia": versions.CysaRia = version; break;
                    case "JalviDexManager": versions.JalviDexManager = version; break;
                    case "QuadeDor": versions.QuadeDor = version; break;
                    case "AppUpdater": versions.AppUpdater = version; break;
                    case "Chat": versions.Chat = version; break;
                }
            }

            return versions;
        }

        static string GetFileVersion(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    // FileVersion is the raw version string from the file's resource and may not
                    // be parseable; GetComparableInstalledVersion skips such values.
                    return versionInfo.FileVersion ?? "0.0.0.0";
                }
                Console.WriteLine($"File not found: {filePath}");
                return "0.0.0.0";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting version for {filePath}: {ex.Message}");
                return "0.0.0.0";
            }
        }

        static void DisplayVersions(ComponentVersions versions)
        {
            Console.WriteLine("\nCurrent Component Versions:");
            foreach (var kv in versions.All)
            {
                Console.WriteLine($"  {kv.Key,-18} {kv.Value}");
            }
            // Shows the same baseline that CheckAndApplyUpdatesAsync compares against.
            Console.WriteLine("  --> comparing against server using LOWEST: " + GetComparableInstalledVersion(versions));
        }

        /// <summary>
        /// The lowest parseable installed version across components, used as
        /// the comparison baseline against the server. Missing components count
        /// as 0.0.0.0; if nothing parses, 0.0.0.0 is returned.
        /// </summary>
        static string GetComparableInstalledVersion(ComponentVersions versions)
        {
            var candidates = new List<Version>();
            foreach (var v in versions.All.Values)
            {
                if (Version.TryParse(v, out var parsed))
                    candidates.Add(parsed);
            }
            if (candidates.Count == 0) return "0.0.0.0";

            var lowest = candidates[0];
            foreach (var v in candidates)
                if (v < lowest) lowest = v;
            return lowest.ToString();
        }

        /// <summary>
        /// The return value tells the caller whether to start the service again later. It is true
        /// after this call stopped the service or waited out a pending stop, and false when the
        /// service was already stopped or is not installed. After three failed attempts, net stop
        /// is the last try, and its exit code decides.
        /// </summary>
        static bool StopQuadeDor()
        {
            const int maxAttempts = 3;

            for (int round = 1; round <= maxAttempts; round++)
            {
                try
                {
                    using (var sc = new ServiceController(SERVICE_NAME))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            Console.WriteLine("QuadeDor is already stopped.");
                            return false;
                        }

                        // WaitForStatus throws on timeout; that lands in the retry catch below, so
                        // a slow stop gets another round.
                        if (sc.Status == ServiceControllerStatus.StopPending)
                        {
                            Console.WriteLine("QuadeDor is stopping, waiting...");
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_TIMEOUT_SECONDS));
                            Console.WriteLine("QuadeDor stopped.");
                            return true;
                        }

                        // StartPending is stopped too, so a service in the middle of starting is
                        // not left running over its files.
                        if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                        {
                            Console.WriteLine($"Stopping {SERVICE_NAME} (attempt {round}/{maxAttempts})...");
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_TIMEOUT_SECONDS));
                            Console.WriteLine("QuadeDor stopped successfully.");
                            return true;
                        }

                        Console.WriteLine($"{SERVICE_NAME} status: {sc.Status}");
                        // Reached for other states such as Paused; since those differ from Stopped
                        // this returns true, and the caller restarts the service afterwards.
                        return sc.Status != ServiceControllerStatus.Stopped;
                    }
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("was not found"))
                {
                    // Matches the ServiceController error for an unknown service; this counts as
                    // nothing to stop, not as a failure.
                    Console.WriteLine("QuadeDor is not installed.");
                    return false;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error stopping service (attempt {round}): {ex.Message}");
                    // Three seconds between attempts; after the last one the method goes straight
                    // to net stop.
                    if (round < maxAttempts)
                    {
                        Thread.Sleep(3000);
                    }
                }
            }

            // Fallback: try net stop which works even if ServiceController has issues
            Console.WriteLine("Attempting to stop service using net stop command...");
            return RunCommand("net", $"stop \"{SERVICE_NAME}\"");
        }

        /// <summary>
        /// Enumerate-and-kill, repeated until NO instances of the named process
        /// remain (or 3 rounds), so no survivor keeps its files locked while
        /// they are copied. Returns false if any instance survives.
        /// </summary>
        static bool KillProcesses(string processName)
        {
            // Each round enumerates afresh, kills every instance and then waits 1.5 seconds, so
            // instances started during one round are caught by the next.
            const int maxRounds = 3;
            for (int round = 1; round <= maxRounds; round++)
            {
                Process[] procs;
                // If enumeration fails, the name cannot be checked, so this reports failure and
                // the caller aborts the update.
                try { procs = Process.GetProcessesByName(processName); }
                catch (Exception ex) { Console.WriteLine($"  Error enumerating {processName}: {ex.Message}"); return false; }

                if (procs.Length == 0)
                {
                    if (round == 1) Console.WriteLine($"No {processName} processes running.");
                    else Console.WriteLine($"  {processName}: all instances confirmed gone.");
                    return true;
                }

                Console.WriteLine($"  {processName}: {procs.Length} instance(s) (round {round}/{maxRounds})");
                foreach (var p in procs)
                {
                    int pid = -1, session = -1;
                    // Id or SessionId can throw for a process that has already exited; -1 marks
                    // them as unknown, and a pid of -1 also skips the taskkill fallback below.
                    try { pid = p.Id; session = p.SessionId; } catch { }
                    try
                    {
                        p.Kill();
                        // Waits up to five seconds per instance; a timeout is not an error,
                        // because the next round re-enumerates.
                        p.WaitForExit(5000);
                        Console.WriteLine($"    killed pid {pid} (session {session})");
                    }
                    catch (Exception ex)
                    {
                        // Kill() requires PROCESS_TERMINATE — a child running under a
                        // different user context can deny it. taskkill can still
                        // end it; the round loop re-checks either way.
                        Console.WriteLine($"    Kill() failed for pid {pid}: {ex.Message} — trying taskkill");
                        // /F forces termination, and /T also ends the process's child tree.
                        if (pid > 0) RunCommand("taskkill", $"/F /T /PID {pid}");
                    }
                    finally { try { p.Dispose(); } catch { } }
                }
                Thread.Sleep(1500);
            }

            try
            {
                // Final check after three rounds; if this enumeration throws, the method falls
                // through to true.
                var survivors = Process.GetProcessesByName(processName);
                if (survivors.Length > 0)
                {
                    Console.WriteLine($"  WARNING: {survivors.Length} {processName} instance(s) SURVIVED — " +
                        "its files are locked and would be reverted after copy");
                    foreach (var p in survivors) { try { p.Dispose(); } catch { } }
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Streams the file through SHA-256 and formats each byte as two lowercase hex digits,
        /// giving 64 characters.
        /// </summary>
        static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static void RelaunchCysaRiaForActiveUsers()
        {
            try
            {
                // The service relaunches CysaRia on its own; this only
                // reports that it will happen.
                Console.WriteLine("Service health check will relaunch CysaRia within ~5 seconds.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in RelaunchCysaRiaForActiveUsers: {ex.Message}");
            }
        }

        /// <summary>
        /// Up to three attempts with five seconds between failures, then net start as a fallback. A
        /// Running service returns at once, a pending start is awaited, and a pending stop is
        /// awaited before Start is called.
        /// </summary>
        static void StartQuadeDor()
        {
            const int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using (var sc = new ServiceController(SERVICE_NAME))
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            Console.WriteLine("QuadeDor is already running.");
                            return;
                        }

                        if (sc.Status == ServiceControllerStatus.StartPending)
                        {
                            Console.WriteLine("QuadeDor is starting, waiting...");
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_TIMEOUT_SECONDS));
                            Console.WriteLine("QuadeDor started.");
                            return;
                        }

                        // Start is not issued while a stop is pending, so this waits for Stopped
                        // first and then falls through to Start.
                        if (sc.Status == ServiceControllerStatus.StopPending)
                        {
                            Console.WriteLine("QuadeDor is stopping, waiting...");
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_TIMEOUT_SECONDS));
                        }

                        // Reached from Stopped, after a completed stop, or from any other state; a
                        // timeout in the wait below counts as a failed attempt.
                        Console.WriteLine($"Starting {SERVICE_NAME} (attempt {attempt}/{maxAttempts})...");
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_TIMEOUT_SECONDS));
                        Console.WriteLine("QuadeDor started successfully.");
                        return;
                    }
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("was not found"))
                {
                    Console.WriteLine("QuadeDor is not installed. Cannot start.");
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error starting service (attempt {attempt}): {ex.Message}");
                    if (attempt < maxAttempts)
                    {
                        // Five seconds between failed attempts; the last failure goes straight to
                        // net start.
                        Thread.Sleep(5000);
                    }
                }
            }

            // Fallback: try net start which works even if ServiceController had issues
            Console.WriteLine("Attempting to start service using net start command...");
            // RunCommand's 30-second limit applies, and any nonzero exit code is reported as a
            // failed start.
            if (RunCommand("net", $"start \"{SERVICE_NAME}\""))
            {
                Console.WriteLine("QuadeDor started via net start.");
            }
            else
            {
                Console.WriteLine("WARNING: Failed to start QuadeDor. It may need to be started manually.");
            }
        }

        /// <summary>
        /// Runs a tool hidden and reports success as exit code 0. Output and error are redirected
        /// and read asynchronously, so a tool that writes a lot cannot block on a full pipe; the
        /// text is discarded. If the tool is still running after 30 seconds, reading ExitCode
        /// throws, and the catch turns that into false.
        /// </summary>
        static bool RunCommand(string fileName, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(psi))
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit(30000);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running command '{fileName} {arguments}': {ex.Message}");
                return false;
            }
        }
    }
}

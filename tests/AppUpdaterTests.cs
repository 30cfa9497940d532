using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using AppUpdater;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AppUpdaterTests
    {
        private static readonly string[] PackageFolders = { "QuadeDor", "CysaRia", "JalviDexManager", "ChatApp", "AppUpdater" };

        private static (string zip, string sha256) BuildPackage(TestEnv env)
        {
            foreach (string folder in PackageFolders)
                env.File(Path.Combine("pkg", folder, folder + ".payload"), folder);
            string zip = Path.Combine(env.Dir, "update.zip");
            ZipFile.CreateFromDirectory(Path.Combine(env.Dir, "pkg"), zip);
            using (var sha = SHA256.Create())
                return (zip, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLowerInvariant());
        }

        private static string RunUpdater(TestEnv env, string checksum, out Backend.BackendServer backend)
        {
            backend = env.Backend("{\"update\":{\"version\":\"9.0.0.0\",\"package\":\"update.zip\",\"checksum\":\"" + checksum + "\"}}");
            return env.Run("AppUpdater.exe", "", ("JALVIDEX_DIR", Path.Combine(env.Dir, "install")), ("JALVIDEX_BASE_URL", backend.BaseUrl));
        }

        [Fact]
        public void UpdateRunInstallsEachComponentAndReportsVersions()
        {
            using (var env = new TestEnv())
            {
                var (_, sha) = BuildPackage(env);
                // The device id as the service publishes it at its start (SmartyService.PersistSharedDeviceId).
                string deviceId = WindowsNetworking.ComputerIdentifier.GetUniqueComputerId();
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\3Eyes")) key.SetValue("device_id", deviceId);
                string output = RunUpdater(env, sha, out var backend);

                Assert.Contains("Update completed successfully!", output);
                string install = Path.Combine(env.Dir, "install");
                Assert.True(File.Exists(Path.Combine(install, "Service", "QuadeDor.payload")));
                Assert.True(File.Exists(Path.Combine(install, "CysaRia", "CysaRia.payload")));
                Assert.True(File.Exists(Path.Combine(install, "Manager", "JalviDexManager.payload")));
                Assert.True(File.Exists(Path.Combine(install, "Chat", "ChatApp.payload")));
                Assert.Contains("update_appupdater.bat", File.ReadAllText(Path.Combine(env.State, "cmd_calls.log")));

                var report = JObject.Parse((string)backend.Recorded("/api/ReportChildStatusProblem").Single()["body"]);
                Assert.Equal("update_complete", (string)report["problemType"]);
                Assert.Equal(deviceId, (string)report["deviceId"]);
                Assert.StartsWith("<versions reporter=\"AppUpdater\"", (string)report["versionsXml"]);
                Assert.Equal("AppUpdater", (string)JObject.Parse((string)report["healthJson"])["reporter"]);
            }
        }

        [Theory]
        [InlineData("0000000000000000000000000000000000000000000000000000000000000000", "CHECKSUM MISMATCH")]
        [InlineData("", "Server did not provide a checksum")]
        public void WrongOrMissingChecksumAbortsWithNothingCopiedAndNothingReported(string checksum, string message)
        {
            using (var env = new TestEnv())
            {
                BuildPackage(env);
                string output = RunUpdater(env, checksum, out var backend);

                Assert.Contains(message, output);
                Assert.DoesNotContain("Update completed successfully!", output);
                Assert.False(Directory.Exists(Path.Combine(env.Dir, "install", "Service")));
                Assert.Empty(backend.Recorded("/api/ReportChildStatusProblem"));
            }
        }

        [Fact]
        public void FileThatCannotBeReplacedKeepsItsOldVersionAndTheUpdateIsReportedFailed()
        {
            using (var env = new TestEnv())
            {
                var (_, sha) = BuildPackage(env);
                string installed = env.File(Path.Combine("install", "CysaRia", "CysaRia.payload"), "old");
                env.File(Path.Combine("install", "CysaRia", "CysaRia.payload.bak", "in-the-way"), "x");
                string output = RunUpdater(env, sha, out var backend);

                Assert.Contains("Error applying update", output);
                Assert.DoesNotContain("Update completed successfully!", output);
                Assert.Equal("old", File.ReadAllText(installed));
                var report = JObject.Parse((string)backend.Recorded("/api/ReportChildStatusProblem").Single()["body"]);
                Assert.Equal("update_failed", (string)report["problemType"]);
            }
        }

        private static object CallProgram(string method, params object[] args) =>
            typeof(ComponentVersions).Assembly.GetType("AppUpdater.Program")
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void LowestInstalledVersionIsComparedAndMissingComponentCountsAsZero()
        {
            using (var env = new TestEnv())
            {
                // Each exe of the build carries file version 1.0.0.0.
                string versioned = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppUpdater.exe");
                foreach (var c in InstallLayout.Components.Skip(1))
                    File.Copy(versioned, env.File(Path.Combine("install", c.folder, c.exeName)));

                var versions = (ComponentVersions)CallProgram("GetComponentVersions", Path.Combine(env.Dir, "install"));
                Assert.Equal(new[] { "QuadeDor", "CysaRia", "JalviDexManager", "AppUpdater", "Chat" }, versions.All.Keys);
                Assert.Equal("0.0.0.0", versions.QuadeDor);
                Assert.Equal("1.0.0.0", versions.Chat);
                Assert.Equal("0.0.0.0", CallProgram("GetComparableInstalledVersion", versions));

                versions.All["QuadeDor"] = "3.1.0.0";
                Assert.Equal("1.0.0.0", CallProgram("GetComparableInstalledVersion", versions));
            }
        }

        [Fact]
        public void LegacyFoldersAreRemovedAndCurrentFoldersStay()
        {
            using (var env = new TestEnv())
            {
                foreach (string folder in new[] { "QuadeDor", "JalviDexManager", "AppUpdater", "Service", "Chat" })
                    env.File(Path.Combine(folder, "file.txt"), "x");

                InstallLayout.CleanupLegacyPhantomDirs(env.Dir, null);

                Assert.Equal(new[] { "Chat", "Service", "state" },
                    Directory.GetDirectories(env.Dir).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void VersionsXmlAndHealthJsonCarryEachComponent()
        {
            using (var env = new TestEnv())
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppUpdater.exe"), env.File(Path.Combine("CysaRia", "CysaRia.exe")));
                string[] folders = InstallLayout.Components.Select(c => c.folder).ToArray();

                var xml = XElement.Parse(ComponentVersionInfo.GetVersionXml("Test", env.Dir));
                Assert.Equal(folders, xml.Elements("component").Select(e => (string)e.Attribute("name")));
                var child = xml.Elements("component").Single(e => (string)e.Attribute("name") == "CysaRia");
                Assert.Equal("1.0.0.0", (string)child.Attribute("version"));
                Assert.Equal("true", (string)child.Attribute("installed"));

                var json = JObject.Parse(ComponentVersionInfo.GetHealthJson("Test", env.Dir));
                Assert.Equal(folders, json["components"].Select(c => (string)c["name"]));
                Assert.Equal("not-installed", (string)json["components"][0]["version"]);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using WindowsNetworking;
using Xunit;

namespace Tests
{
    /// <summary>Tests that change process-wide state (environment, console user) run one at a time.</summary>
    [CollectionDefinition("process state", DisableParallelization = true)]
    public class ConsoleCollection { }

    [Collection("process state")]
    public class WindowsNetworkingTests
    {
        [Fact]
        public void DetectorRaisesLoginThenLogoutAsTheConsoleUserComesAndGoes()
        {
            using (var env = new TestEnv())
            using (var detector = new ActiveUserDetector())
            {
                Environment.SetEnvironmentVariable("WINHOST_STATE", env.State);
                var events = new List<string>();
                detector.UserLoggedIn += u => { lock (events) events.Add("in:" + u); };
                detector.UserLoggedOut += u => { lock (events) events.Add("out:" + u); };

                env.File("state/console_user", "alice\n");
                detector.StartMonitoring(100);
                Assert.Equal(new[] { "in:alice" }, events);

                File.Delete(Path.Combine(env.State, "console_user"));
                for (int i = 0; i < 50 && events.Count < 2; i++) Thread.Sleep(100);
                lock (events) Assert.Equal(new[] { "in:alice", "out:alice" }, events);
            }
        }

        [Fact]
        public void ComputerIdIsStableAndComesFromThisMachine()
        {
            string id = ComputerIdentifier.GetUniqueComputerId();
            string placeholders = (string)typeof(ComputerIdentifier).GetMethod("CreateSha256Hash", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "UNKNOWN_CPU|UNKNOWN_UUID|UNKNOWN_MB|UNKNOWN_BIOS" });

            Assert.Equal(id, ComputerIdentifier.GetUniqueComputerId());
            Assert.NotEqual(placeholders, id);
        }
    }
}

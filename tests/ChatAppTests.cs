using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ChatApp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("process state")]
    public class ChatAppTests
    {
        private const string Data = "{\"devices\":{\"dev1\":{\"parents\":[{\"id\":\"p1\",\"name\":\"Mum\",\"isPrimary\":true}]}}}";

        private static ChatService Service(Backend.BackendServer backend)
        {
            Environment.SetEnvironmentVariable("CHATAPP_API_BASE", backend.BaseUrl);
            return new ChatService("kid", "dev1");
        }

        [Fact]
        public void ParentMessageComesBackFromAPollWithItsSender()
        {
            using (var env = new TestEnv())
            {
                var backend = env.Backend(Data);
                SharedClientsTests.Post(backend.BaseUrl + "/parent/chat", "{\"deviceId\":\"dev1\",\"username\":\"kid\",\"text\":\"Dinner!\",\"senderName\":\"Mum\",\"senderParentId\":\"p1\"}");

                var poll = Service(backend).PollAsync(0, CancellationToken.None).Result;

                var message = poll.Messages.Single();
                Assert.Equal(("Dinner!", "Mum", true), (message.Text, message.SenderName, message.IsFromParent));
                Assert.Equal("Mum", poll.Parents.Single().Name);
            }
        }

        [Fact]
        public void SentMessageGetsTheServerIdAndIsInTheNextPollAndReadMarksReachTheServer()
        {
            using (var env = new TestEnv())
            {
                var backend = env.Backend(Data);
                var service = Service(backend);
                SharedClientsTests.Post(backend.BaseUrl + "/parent/chat", "{\"deviceId\":\"dev1\",\"username\":\"kid\",\"text\":\"Hi\"}");

                var sent = service.SendAsync("Can I play?", CancellationToken.None).Result;
                Assert.Equal(2, sent.Id);

                var poll = service.PollAsync(1, CancellationToken.None).Result;
                Assert.Equal(new[] { "Can I play?" }, poll.Messages.Select(m => m.Text));
                Assert.Equal(2, poll.Receipts.Single().Id);

                Assert.True(service.MarkReadAsync(new long[] { 1, 0 }, DateTime.UtcNow, CancellationToken.None).Result);
                var marked = JObject.Parse((string)backend.Recorded("/api/MarkChatMessagesRead").Single()["body"]);
                Assert.Equal(new long[] { 1 }, marked["messageIds"].Select(i => (long)i));
                Assert.NotNull((string)backend.Data["chat"]["dev1/kid"][0]["readAt"]);
            }
        }

        [Fact]
        public void StoreSavesAndLoadsMessagesInOrder()
        {
            using (var env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", env.Dir);
                var store = new MessageStore();
                store.Save(new[] { new ChatMessage { Id = 5, Text = "b" }, new ChatMessage { Id = 0, Text = "unsent" }, new ChatMessage { Id = 3, Text = "a" } });

                var loaded = new MessageStore().Load();

                Assert.Equal(new[] { "a", "b", "unsent" }, loaded.Select(m => m.Text));
                Assert.Equal(5, store.HighestId(loaded));
            }
        }

        [Fact]
        public void DeviceIdComesFromProxyConfigSkippingThePlaceholderThenDeviceIdFileThenComputerId()
        {
            using (var env = new TestEnv())
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", env.Dir);
                string proxyConfig = env.File("eltaBex/proxy_config.json", "{\"device_id\":\"from-proxy\"}");
                using (var global = TestEnv.WindowsFile(@"C:\ProgramData\3Eyes\device_id.json", "{\"device_id\":\"from-global\"}"))
                {
                    Assert.Equal("from-proxy", DeviceIdResolver.Resolve(out _));

                    File.WriteAllText(proxyConfig, "{\"device_id\":\"device001\"}");
                    Assert.Equal("from-global", DeviceIdResolver.Resolve(out _));

                    global.Dispose();
                    Assert.Equal(ComputerIdentifier.GetUniqueComputerId(), DeviceIdResolver.Resolve(out string source));
                    Assert.Equal("ComputerIdentifier (WMI)", source);
                }
            }
        }
    }
}

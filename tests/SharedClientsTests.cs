using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using JalviDexManager;
using JalviDexWebsite.Models;
using WindowsNetworking;
using Xunit;
using ZetaIpc.Runtime.Client;
using ZetaIpc.Runtime.Server;

namespace Tests
{
    public class SharedClientsTests
    {
        internal static void Post(string url, string json)
        {
            using (var http = new HttpClient())
                http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        internal static T WaitFor<T>(BlockingCollection<T> items, int seconds = 10)
        {
            Assert.True(items.TryTake(out T item, TimeSpan.FromSeconds(seconds)), "nothing arrived in time");
            return item;
        }

        [Fact]
        public void SseEventArrivesWithTypeIdAndDataAndTheClientReconnectsAfterADrop()
        {
            using (var env = new TestEnv())
            {
                var backend = env.Backend("{}");
                var events = new BlockingCollection<SseEvent>();
                var opened = new BlockingCollection<string>();
                using (var client = new ServerSentEventsClient(backend.BaseUrl + "/api/notifications/sse-direct?userId=kid&deviceId=dev1", TimeSpan.FromMinutes(30)))
                {
                    client.EventReceived += (s, e) => events.Add(e.Event);
                    client.ConnectionOpened += (s, m) => opened.Add(m);
                    client.StartAsync().Wait();
                    WaitFor(opened);

                    Post(backend.BaseUrl + "/parent/sse?deviceId=dev1", "{\"event\":\"update\",\"id\":\"7\",\"data\":\"<m>\\n<action>settings_update</action></m>\"}");
                    var first = WaitFor(events);
                    Assert.Equal(("update", "7", "<m>\n<action>settings_update</action></m>"), (first.EventType, first.Id, first.Data));

                    Post(backend.BaseUrl + "/parent/sse-drop?deviceId=dev1", "{}");
                    WaitFor(opened);
                    Post(backend.BaseUrl + "/parent/sse?deviceId=dev1", "{\"event\":\"update\",\"id\":\"8\",\"data\":\"after\"}");
                    Assert.Equal("after", WaitFor(events).Data);
                    client.StopAsync().Wait();
                }
            }
        }

        [Fact]
        public void UsersSavedByOneManagerReachAnother()
        {
            using (var env = new TestEnv())
            {
                string file = env.File("shared_users.json");
                var received = new BlockingCollection<List<User>>();
                using (var writer = new SharedUserManager(file))
                using (var reader = new SharedUserManager(file))
                {
                    reader.UsersUpdated += users => received.Add(users);
                    var saved = new List<User> { new User { UserId = Guid.NewGuid(), Username = "kid", Role = "child" } };

                    Assert.True(writer.SaveUsersAsync(saved).Result);

                    var users = WaitFor(received);
                    Assert.Equal(saved[0].UserId, users.Single().UserId);
                    Assert.Equal("kid", users.Single().Username);
                }
            }
        }

        [Fact]
        public void IpcRequestReachesTheServerAndItsResponseComesBack()
        {
            int port = TestEnv.FreePort();
            var server = new IpcServer();
            server.ReceivedRequest += (s, e) => { e.Response = "got " + e.Request; e.Handled = true; };
            server.Start(port);
            try
            {
                var client = new IpcClient();
                client.Initialize(port, 0, (Encoding)null);
                Assert.Equal("got showApp", client.Send("showApp"));
            }
            finally { server.Stop(); }
        }
    }
}

/*
 * xUnit tests drive OpcClient and OpcUaHelper against an in-process PlcServer. Each test class
 * derives from PlcFixture, which starts a server on its own port with counter, run and speeds
 * preset. The fixture builds clients that push every OnItemNotification into a shared queue, and
 * on Dispose it disposes those clients and then stops the server. Tests poll with WaitFor instead
 * of fixed waits and count queued notifications by name and value, checking that subscriptions,
 * reconnects and disposal report each change the expected number of times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Com.TcPLC_UA;
using Opc.Ua;
using Xunit;

namespace Com.TcPLC_UA.Tests
{
    public abstract class PlcFixture : IDisposable
    {
        protected readonly PlcServer Server;
        protected readonly ConcurrentQueue<ItemNotificationEntity> Notified = new ConcurrentQueue<ItemNotificationEntity>();
        private readonly List<OpcClient> clients = new List<OpcClient>();

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh server and queue.
        /// The registry of running servers is keyed by URL, and test classes run in parallel, so
        /// each class needs its own port, or one class's Stop would remove another's server.
        /// </summary>
        protected PlcFixture(int port)
        {
            // 空闲线程让重连任务立即开始，两次 ReConnectServer 的竞争才可见
            ThreadPool.SetMinThreads(16, 16);
            Server = new PlcServer("opc.tcp://localhost:" + port);
            Server.Set("ns=4;s=MAIN.counter", (short)1);
            Server.Set("ns=4;s=MAIN.run", true);
            Server.Set("ns=4;s=MAIN.speeds", new[] { 1.5, 2.5 });
            Server.Start();
        }

        protected OpcClient Client(string user = null, string password = null, Dictionary<string, string> items = null)
        {
            var client = new OpcClient(new ConnectParam { Url = Server.Url, UserName = user, Password = password, SubscribeItems = items });
            client.PublishingInterval = 50;
            // Notifications arrive on timer threads, which is why Notified is a ConcurrentQueue.
            client.OnItemNotification += Notified.Enqueue;
            clients.Add(client);
            return client;
        }

        protected OpcClient Connected(Dictionary<string, string> items = null)
        {
            OpcClient client = Client(items: items);
            client.ConnectServer();
            Assert.True(WaitFor(() => client.Connect));
            return client;
        }

        /// <summary>
        /// The match uses Equals on the boxed value, so the type counts: the counter holds an
        /// Int16, so Count("counter", 1) with an int literal gives 0, while Count("counter",
        /// (short)1) matches.
        /// </summary>
        protected int Count(string name, object value) => Notified.Count(n => n.Name == name && n.Value.WrappedValue.Value.Equals(value));

        /// <summary>
        /// Checks the condition every 50 ms and gives up once the limit has passed without a final
        /// check; the default of 5000 ms allows about a hundred polls.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            clients.ForEach(c => c.Dispose());
            Server.Stop();
        }
    }

    public class ConnectTests : PlcFixture
    {
        public ConnectTests() : base(48401) { }

        [Fact]
        public void AnonymousConnectStoresTheApplicationCertificate()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removing certificates with this subject first means any certificate found afterwards
            // was made by this connect.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=UA Client 1500", false));
            Connected();
            X509Certificate2[] made = store.Certificates.Cast<X509Certificate2>()
                .Where(c => c.Subject == "CN=UA Client 1500").ToArray();
            Assert.Contains(made, c => c.HasPrivateKey);
            // sha256RSA traces through CreateCertificate's choice: a hashSizeInBits above 160 and
            // at most 256, for example 256, selects SHA256.
            Assert.All(made, c => Assert.Equal("sha256RSA", c.SignatureAlgorithm.FriendlyName));
        }

        [Fact]
        public void OnlyAKnownUserLogsIn()
        {
            Server.AddUser("operator", "secret");
            OpcClient client = Client("operator", "secret");
            client.ConnectServer();
            Assert.True(WaitFor(() => client.Connect));
            // Assert.Throws demands the exact type, so the BadUserAccessDenied raised by
            // OpenSession for the wrong password must reach the caller as a plain Exception whose
            // message also names the server URL.
            var ex = Assert.Throws<Exception>(() => Client("operator", "wrong").ConnectServer());
            Assert.Contains(Server.Url, ex.Message);
            Assert.Contains("BadUserAccessDenied", ex.Message);
        }

        [Fact]
        public void NoServerThrowsTheDiscoveryError()
        {
            var ex = Assert.Throws<Exception>(() => new OpcClient(new ConnectParam { Url = "opc.tcp://localhost:48499" }).ConnectServer());
            Assert.Contains("获取OPC UA 服务：opc.tcp://localhost:48499 结点异常", ex.Message);
        }
    }

    public class SubscribeTests : PlcFixture
    {
        public SubscribeTests() : base(48402) { }

        [Fact]
        public void ChangesReachOnItemNotificationUnderTheirKey()
        {
            // "lost" names a node the server lacks, so Sample gives null and that item never
            // notifies; the expected three notifications are counter 1, run true and counter 7.
            Connected(new Dictionary<string, string> { ["counter"] = "ns=4;s=MAIN.counter", ["run"] = "ns=4;s=MAIN.run", ["lost"] = "ns=4;s=MAIN.none" });
            Assert.True(WaitFor(() => Count("counter", (short)1) == 1 && Count("run", true) == 1));
            Server.Set("ns=4;s=MAIN.counter", (short)7);
            Assert.True(WaitFor(() => Count("counter", (short)7) == 1));
            // 300 ms spans six 50 ms publishing intervals, long enough for a repeated notification
            // to show up in the count.
            Thread.Sleep(300);
            Assert.Equal(3, Notified.Count);
        }
    }

    public class ReadWriteTests : PlcFixture
    {
        public ReadWriteTests() : base(48403) { }

        [Fact]
        public void ReadsAndWritesTypedValues()
        {
            OpcClient client = Connected();
            Assert.True(OpcUaHelper.DataValueConvert<bool>(client.ReadValue("ns=4;s=MAIN.run")));
            Assert.Equal(new[] { 1.5, 2.5 }, OpcUaHelper.DataValueConvertToArray<double>(client.ReadValue("ns=4;s=MAIN.speeds")));
            client.WriteValue("ns=4;s=MAIN.counter", (short)42);
            Assert.Equal((short)42, OpcUaHelper.DataValueConvert<short>(client.ReadValue("ns=4;s=MAIN.counter")));
            // 43 is an Int32 literal written to an Int16 node, so the write is refused.
            var ex = Assert.Throws<Exception>(() => client.WriteValue("ns=4;s=MAIN.counter", 43));
            Assert.Contains("BadTypeMismatch", ex.Message);
        }

        [Fact]
        public void RefusesWithoutConnectionOrOfTheWrongRank()
        {
            Assert.Equal("与OPC服务连接失败", Assert.Throws<Exception>(() => Client().ReadValue("ns=4;s=MAIN.run")).Message);
            // DataValueConvert is expected to refuse an array, and DataValueConvertToArray a
            // scalar.
            Assert.Throws<Exception>(() => OpcUaHelper.DataValueConvert<double[]>(new DataValue(new Variant(new[] { 1.5 }))));
            Assert.Throws<Exception>(() => OpcUaHelper.DataValueConvertToArray<bool>(new DataValue(new Variant(true))));
        }
    }

    public class ReconnectTests : PlcFixture
    {
        public ReconnectTests() : base(48404) { }

        private readonly Dictionary<string, string> counter = new Dictionary<string, string> { ["counter"] = "ns=4;s=MAIN.counter" };

        [Fact]
        public void ReconnectsByItselfAfterTheServerRestarts()
        {
            OpcClient client = Connected(counter);
            // Stop clears the server's sessions, and Start registers the same object again, so the
            // client's old session id is no longer known; the next keep-alive reports
            // BadSessionIdInvalid, and the test expects Connect to drop and then come back without
            // any call.
            Server.Stop();
            Server.Start();
            Assert.True(WaitFor(() => !client.Connect));
            Assert.True(WaitFor(() => client.Connect && !client.IsReConnect, 25000));
            // This value is set after the reconnect, so it can only arrive if the subscription was
            // recreated on the new session.
            Server.Set("ns=4;s=MAIN.counter", (short)5);
            Assert.True(WaitFor(() => Count("counter", (short)5) == 1));
        }

        [Fact]
        public void KeepsRetryingWhileTheServerIsDown()
        {
            OpcClient client = Connected(counter);
            Server.Stop();
            client.ReConnectServer();
            Assert.True(WaitFor(() => !client.Connect && client.IsReConnect));
            Thread.Sleep(500);
            Server.Start();
            Assert.True(WaitFor(() => client.Connect && !client.IsReConnect, 25000));
        }

        [Fact]
        public void TwoReconnectCallsLeaveOneSession()
        {
            OpcClient client = Connected(counter);
            Assert.True(WaitFor(() => Count("counter", (short)1) == 1));
            // Each new session's subscription sends the current value again, because its items
            // start with no last value, so after round i the counter must have reported (short)1
            // at least i times; for example, the first round, with i = 2, needs two.
            for (int i = 2; i < 7; i++)
            {
                client.ReConnectServer();
                client.ReConnectServer();
                Assert.True(WaitFor(() => Count("counter", (short)1) >= i && client.Connect && !client.IsReConnect));
            }
            Server.Set("ns=4;s=MAIN.counter", (short)6);
            Assert.True(WaitFor(() => Count("counter", (short)6) > 0));
            Thread.Sleep(300);
            // Subscriptions of closed sessions stop publishing once the server no longer knows
            // their session id, so exactly one notification shows that the double calls left only
            // one live session.
            Assert.Equal(1, Count("counter", (short)6));
        }

        [Fact]
        public void DisposeEndsTheSession()
        {
            OpcClient client = Connected(counter);
            client.Dispose();
            Assert.False(client.Connect);
            Server.Set("ns=4;s=MAIN.counter", (short)8);
            Thread.Sleep(300);
            Assert.Equal(0, Count("counter", (short)8));
            // A second Dispose and a Disconnect after Dispose must not throw, since any exception
            // fails the test.
            client.Dispose();
            client.Disconnect();
        }
    }
}

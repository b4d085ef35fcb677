// Stand-in for the OPC UA .NET SDK's client (namespace Opc.Ua.Client): sessions and subscriptions on a PlcServer in this process.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Opc.Ua.Client
{
    public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);

    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(StatusCode status) { Status = status; }
        public StatusCode Status { get; }
    }

    public class Session : IDisposable
    {
        internal readonly PlcServer Server;
        internal readonly Guid Id;
        private readonly Timer keepAlive;
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        private Session(PlcServer server, Guid id)
        {
            Server = server;
            Id = id;
            // Keep-alive here runs on a fixed schedule, first after 500 ms and then every 1000 ms,
            // and only asks whether the server still knows this session id; the SDK takes its
            // period from KeepAliveInterval and reads the server state over the channel.
            keepAlive = new Timer(_ => KeepAlive?.Invoke(this,
                new KeepAliveEventArgs(server.Knows(id) ? StatusCodes.Good : StatusCodes.BadSessionIdInvalid)), null, 500, 1000);
        }

        public event KeepAliveEventHandler KeepAlive;
        public Subscription DefaultSubscription { get; } = new Subscription { PublishingEnabled = true };
        public bool Disposed { get; private set; }

        /// <summary>
        /// configuration, updateBeforeConnect, sessionName, sessionTimeout and preferredLocales are
        /// ignored here, and the server is looked up by URL in this process instead of over a
        /// network connection.
        /// </summary>
        public static Session Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales)
        {
            PlcServer server = PlcServer.Find(endpoint.Description.EndpointUrl);
            return new Session(server, server.OpenSession(identity, endpoint.Description.SecurityMode));
        }

        public void AddSubscription(Subscription subscription)
        {
            subscription.Session = this;
            lock (subscriptions) subscriptions.Add(subscription);
        }

        public DataValue ReadValue(NodeId nodeId) => Server.Read(Id, nodeId);

        public void Write(object requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            foreach (WriteValue write in nodesToWrite) results.Add(Server.Write(Id, write));
        }

        public void Close(int timeout) => Server.CloseSession(Id);

        public void Dispose()
        {
            Disposed = true;
            keepAlive.Dispose();
            lock (subscriptions) subscriptions.ForEach(s => s.Delete(true));
        }
    }

    public class Subscription
    {
        private readonly List<MonitoredItem> items = new List<MonitoredItem>();
        private Timer timer;

        public Subscription() { }
        public Subscription(Subscription template)
        {
            PublishingEnabled = template.PublishingEnabled;
            PublishingInterval = template.PublishingInterval;
        }

        public bool PublishingEnabled { get; set; }
        public int PublishingInterval { get; set; } = 1000;
        internal Session Session { get; set; }

        public void Create()
        {
            Session.Server.Check(Session.Id);
            timer = new Timer(_ => Publish(), null, PublishingInterval, PublishingInterval);
        }

        public void AddItem(MonitoredItem item) { lock (items) items.Add(item); }

        public void ApplyChanges() { lock (items) items.ForEach(i => i.Created = true); }

        public void Delete(bool silent) => timer?.Dispose();

        private void Publish()
        {
            if (!Monitor.TryEnter(items)) return;
            try
            {
                if (PublishingEnabled && Session.Server.Knows(Session.Id))
                    items.ForEach(i => i.Publish(Session.Server.Sample(i.StartNodeId)));
            }
            finally { Monitor.Exit(items); }
        }
    }

    public class MonitoredItem
    {
        private DataValue last;
        public string DisplayName { get; set; }
        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public int SamplingInterval { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
        internal bool Created { get; set; }
        public event MonitoredItemNotificationEventHandler Notification;

        internal void Publish(DataValue value)
        {
            // SamplingInterval, QueueSize and DiscardOldest play no part here; a change is any new
            // DataValue object, checked by reference.
            if (!Created || MonitoringMode != MonitoringMode.Reporting || value == null || value == last) return;
            last = value;
            Notification?.Invoke(this, new MonitoredItemNotificationEventArgs { NotificationValue = new MonitoredItemNotification { Value = value } });
        }
    }

    public class MonitoredItemNotificationEventArgs : EventArgs
    {
        public object NotificationValue { get; set; }
    }

    public class MonitoredItemNotification
    {
        public DataValue Value { get; set; }
    }
}

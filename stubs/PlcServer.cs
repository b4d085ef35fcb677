// Stand-in for the PLC's OPC UA server: reached by its URL inside this process, with an endpoint without security for anonymous users and a secured one.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public class PlcServer
    {
        private static readonly Dictionary<string, PlcServer> Running = new Dictionary<string, PlcServer>();
        /// <summary>
        /// Values are keyed by the exact text of the node id and have no address space behind them,
        /// so a read must spell the id just as Set did.
        /// </summary>
        private readonly Dictionary<string, DataValue> values = new Dictionary<string, DataValue>();
        private readonly Dictionary<string, string> users = new Dictionary<string, string>();
        private readonly HashSet<Guid> sessions = new HashSet<Guid>();

        public PlcServer(string url) { Url = new Uri(url).ToString(); }
        public string Url { get; }

        public void Start() { lock (Running) Running[Url] = this; }

        public void Stop()
        {
            lock (Running) Running.Remove(Url);
            lock (this) sessions.Clear();
        }

        public void AddUser(string userName, string password) { lock (this) users[userName] = password; }

        public void Set(string nodeId, object value) { lock (this) values[nodeId] = Stamp(new Variant(value)); }

        internal static PlcServer Find(string url)
        {
            lock (Running)
                return Running.TryGetValue(new Uri(url).ToString(), out PlcServer server) ? server
                    : throw new ServiceResultException(StatusCodes.BadNotConnected, "no server at " + url);
        }

        internal Guid OpenSession(UserIdentity identity, MessageSecurityMode securityMode)
        {
            lock (this)
            {
                if (securityMode == MessageSecurityMode.None && (identity.UserName != null || identity.Password != null))
                    throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected);
                if (users.Count > 0 && (identity.UserName == null || !users.TryGetValue(identity.UserName, out string password) || password != identity.Password))
                    throw new ServiceResultException(StatusCodes.BadUserAccessDenied);
                Guid id = Guid.NewGuid();
                sessions.Add(id);
                return id;
            }
        }

        internal bool Knows(Guid session)
        {
            lock (Running) if (!Running.TryGetValue(Url, out PlcServer server) || server != this) return false;
            lock (this) return sessions.Contains(session);
        }

        internal void Check(Guid session)
        {
            if (!Knows(session)) throw new ServiceResultException(StatusCodes.BadSessionIdInvalid);
        }

        internal void CloseSession(Guid session) { lock (this) sessions.Remove(session); }

        internal DataValue Sample(NodeId nodeId)
        {
            lock (this) return values.TryGetValue(nodeId.ToString(), out DataValue value) ? value : null;
        }

        internal DataValue Read(Guid session, NodeId nodeId)
        {
            Check(session);
            return Sample(nodeId) ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, nodeId.ToString());
        }

        internal StatusCode Write(Guid session, WriteValue write)
        {
            Check(session);
            lock (this)
            {
                if (!values.TryGetValue(write.NodeId.ToString(), out DataValue old)) return StatusCodes.BadNodeIdUnknown;
                TypeInfo have = old.WrappedValue.TypeInfo, got = write.Value.WrappedValue.TypeInfo;
                if (have.BuiltInType != got.BuiltInType || have.ValueRank != got.ValueRank) return StatusCodes.BadTypeMismatch;
                values[write.NodeId.ToString()] = Stamp(write.Value.WrappedValue);
                return StatusCodes.Good;
            }
        }

        private static DataValue Stamp(Variant value)
        {
            DateTime now = DateTime.UtcNow;
            return new DataValue(value) { StatusCode = StatusCodes.Good, SourceTimestamp = now, ServerTimestamp = now };
        }
    }
}

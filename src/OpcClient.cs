/*
 * Wraps one OPC UA session that is opened on demand. ConnectServer finds the server's endpoints,
 * opens a session, creates one subscription and adds a monitored item for each SubscribeItems
 * entry. Each data change is passed on through OnItemNotification, with the entry's key as Name.
 * Keep-alive callbacks keep the Connect flag current, and after a bad status (at most once per 15
 * seconds) they start a background task that disconnects and reconnects until it succeeds or the
 * client is disposed. ReadValue and WriteValue use the current session and refuse to run while
 * Connect reads false. PublishingInterval and ConnectTimeOut are only read inside ConnectServer,
 * so set them before calling it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using System.Diagnostics;
using Opc.Ua;
using Opc.Ua.Client;

namespace Com.TcPLC_UA
{
    /// <summary>
    /// opc通知委托
    /// </summary>
    /// <param name="entity">opc值变化通知信息，从entity.Name可以判断是哪个监听通道通知发送</param>
    public delegate void ItemNotificationDelegate(ItemNotificationEntity entity);

    /// <summary>
    /// OPC UA客户端通道
    /// </summary>
    public class OpcClient : IDisposable
    {
        //Session连接状态
        private bool connect = false;
        /// <summary>
        /// The one subscription of the current session. Subscribe replaces it on every
        /// ConnectServer and Disconnect sets it to null.
        /// </summary>
        private Subscription subscription = null;

        /// <summary>
        /// Replaced on every ConnectServer. Disconnect closes it and sets it to null, which makes
        /// Connect read false.
        /// </summary>
        private Session mySession;

        /// <summary>
        /// Starts at construction time, so a bad keep-alive within 15 seconds of construction only
        /// clears the flag and starts no reconnect.
        /// </summary>
        private DateTime _lastReConnectTime = DateTime.Now;
        /// <summary>
        /// Set true when a reconnect task starts. Only a successful ConnectServer sets it back to
        /// false.
        /// </summary>
        private bool isReconnect = false;
        private ConnectParam _conParam;
        /// <summary>
        /// Guards against a second reconnect task starting. It is set before StartNew and cleared
        /// when the task ends.
        /// </summary>
        private bool _isReconnecting = false;
        private readonly object _reconnectLock = new object();
        /// <summary>
        /// In milliseconds. It is copied into the subscription when Subscribe runs, so 100 means a
        /// publish every 0.1 s.
        /// </summary>
        private int publishingInterval = 100;
        private uint _connectTimeOut = 10000;//连接OPC超时时间
        #region Properties
        /// <summary>
        /// 设置订阅间隔，此属性必须在订阅连接前设置（默认0.1s）
        /// </summary>
        public int PublishingInterval { set { publishingInterval = value; } }
        /// <summary>
        /// 设置连接超时时间，此属性必须在连接前设置（默认10s）
        /// </summary>
        public uint ConnectTimeOut { set { _connectTimeOut = value; } }
        /// <summary>
        /// 连接状态
        /// </summary>
        public bool Connect
        {
            // A null session always reads as disconnected. Otherwise the value is set true by a
            // successful ConnectServer and then follows whatever the last keep-alive reported.
            get
            {
                if (mySession == null)
                    return false;
                else
                {
                    return connect;
                }
            }
        }
        /// <summary>
        /// 是否在执行重新连接
        /// </summary>
        public bool IsReConnect { get { return isReconnect; } }
        #endregion
        #region Events
        /// <summary>
        /// Raised from Notification_MonitoredItem for every data-change notification. Nothing is
        /// raised while it has no handlers.
        /// </summary>
        public event ItemNotificationDelegate OnItemNotification;
        #endregion
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="conParam">连接参数</param>
        public OpcClient(ConnectParam conParam)
        {
            // The parameter object is kept by reference, so edits made to it before a connect or
            // reconnect apply to that connection.
            this._conParam = conParam;
        }
        /// <summary>
        /// 重新连接
        /// </summary>
        public void ReConnectServer()
        {
            // The lock makes check-and-set one step, so two bad keep-alives close together cannot
            // both start a task.
            lock (_reconnectLock)
            {
                if (_isReconnecting)
                    return;
                _isReconnecting = true;
            }
            Task.Factory.StartNew(() =>
            {
                isReconnect = true;
                try
                {
                    // 服务仍不可达时会话已置空，不会再有心跳触发重连，所以每15秒重试，直到成功或被释放
                    while (!disposedValue)
                    {
                        try
                        {
                            // Closing first drops the old session and subscription, including one
                            // left behind by a ConnectServer that failed after creating its
                            // session. When mySession is already null this does nothing.
                            Disconnect();
                            ConnectServer();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Trace.Write("重新连接OPC UA 服务异常，原因：" + ex.Message, "error");
                            Thread.Sleep(15000);
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, so a later keep-alive can start a new reconnect however
                    // this task ended.
                    _isReconnecting = false;
                }
            });
        }
        /// <summary>
        /// 连接服务器
        /// </summary>
        public void ConnectServer()
        {
            // This line sits outside the try blocks, so a null or malformed Url throws the Uri
            // exception without the wrapping message.
            Uri myTargetURL = new Uri(this._conParam.Url);
            EndpointDescription myEndpoint = null;
            // A user login is sent when either the name or the password is non-empty.
            bool userLogin = !string.IsNullOrEmpty(_conParam.UserName) || !string.IsNullOrEmpty(_conParam.Password);
            try
            {
                //获取服务器节点
                using (DiscoveryClient client = DiscoveryClient.Create(myTargetURL))
                {
                    EndpointDescriptionCollection endpoints = client.GetEndpoints(null);
                    // The first endpoint the server advertises is used, but with a user name or password
                    // the most secure one is, so the credentials do not go out over an unsecured channel.
                    // An empty list throws here and surfaces as the wrapped discovery exception.
                    myEndpoint = endpoints[0];
                    if (userLogin)
                    {
                        foreach (EndpointDescription item in endpoints)
                        {
                            // Only a strictly higher level replaces the current pick. For levels
                            // 1, 3, 3 the first endpoint with level 3 is kept.
                            if (item.SecurityLevel > myEndpoint.SecurityLevel)
                                myEndpoint = item;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The new exception carries only the inner message, not the inner exception.
                throw new Exception("获取OPC UA 服务：" + this._conParam.Url + " 结点异常，原因：" + ex.Message);
            }

            try
            {
                //创建一个OPC UA 应用程序
                ApplicationConfiguration myClientConfiguration = OpcUaHelper.CreateClientConfiguration();
                EndpointConfiguration configuration = EndpointConfiguration.Create(myClientConfiguration);
                ConfiguredEndpoint endpoint = new ConfiguredEndpoint(null, myEndpoint, configuration);
                BindingFactory myBindingFactory = BindingFactory.Create(myClientConfiguration, ServiceMessageContext.GlobalContext);
                string mySessionName = "MySession";
                //接入身份认证方式，如密码或用户名
                UserIdentity identity;
                // Anonymous identity is used only when both the name and the password are null or empty.
                if (userLogin)
                {
                    identity = new UserIdentity(_conParam.UserName, _conParam.Password);
                }
                else
                {
                    identity = new UserIdentity();
                }
                //检查应用证书的状态
                myClientConfiguration.CertificateValidator.Update(myClientConfiguration);

                //创建会话连接
                mySession = Session.Create(myClientConfiguration, endpoint, true, mySessionName, _connectTimeOut, identity, null);
                //为会话添加状态改变事件通知方法
                mySession.KeepAlive += Notification_KeepAlive;
                //创建一个订阅
                Subscribe();
                //添加想要订阅的节点
                AddMonitoredItems();

                // Reached only after the subscription and every item were added. If
                // AddMonitoredItems throws, mySession is already set but this flag is not changed
                // here.
                connect = true;
                isReconnect = false;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("连接OPC UA 服务：{0} 异常，原因：{1}", this._conParam.Url, ex.Message));
            }
        }
        #region Subscribe

        /// <summary>
        /// 创建订阅
        /// </summary>
        private void Subscribe()
        {
            // Starts from the session's default subscription settings, then overrides publishing.
            subscription = new Subscription(mySession.DefaultSubscription);
            //订阅状态
            subscription.PublishingEnabled = true;
            //订阅间隔时间
            subscription.PublishingInterval = publishingInterval;

            mySession.AddSubscription(subscription);
            try
            {
                // A failure here is only traced, and ConnectServer goes on to add the items.
                subscription.Create();
            }
            catch (Exception ex)
            {
                Trace.Write(string.Format("OPC UA 订阅服务异常，原因：{0}", ex.Message), "error");
            }


        }
        /// <summary>
        /// OPC状态改变时触发
        /// </summary>
        /// <param name="session">触发者</param>
        /// <param name="e">触发的事件参数</param>
        private void Notification_KeepAlive(Session session, KeepAliveEventArgs e)
        {
            try
            {
                // Keep-alives from a session that has been replaced are ignored, so they cannot
                // change the flag that belongs to the current session.
                if (!object.ReferenceEquals(session, mySession)) return;
                //表目的状态
                if (!ServiceResult.IsGood(e.Status))
                {
                    connect = false;
                    // Example: a bad status 10 s after the last reconnect only clears the flag,
                    // while one 16 s after it starts a reconnect and resets the timer.
                    if ((DateTime.Now.Subtract(_lastReConnectTime).TotalSeconds) > 15)
                    {
                        _lastReConnectTime = System.DateTime.Now;
                        ReConnectServer();
                    }
                }
                else
                {
                    connect = true;
                }
            }
            catch (Exception ex)
            {
                Trace.Write("OPC UA 服务心跳检测异常，原因：" + ex.Message, "error");
                connect = false;
            }
        }
        /// <summary>
        /// 监听OPC UA服务变量值改变时触发
        /// </summary>
        /// <param name="monitoredItem">监听通道</param>
        /// <param name="e">触发的事件参数</param>
        private void Notification_MonitoredItem(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {
            // Notifications of any other kind, such as events, are ignored.
            MonitoredItemNotification notification = e.NotificationValue as MonitoredItemNotification;

            if (notification == null) { return; }
            if (OnItemNotification != null)
                OnItemNotification(new ItemNotificationEntity() { Name = monitoredItem.DisplayName, Value = notification.Value });
        }
        /// <summary>
        /// 添加监听通道
        /// </summary>
        private void AddMonitoredItems()
        {
            // With no entries the subscription stays empty and ApplyChanges is not called.
            if (_conParam.SubscribeItems == null || _conParam.SubscribeItems.Count == 0)
                return;
            foreach (var item in _conParam.SubscribeItems)
            {
                // The string value, for example "ns=6;s=tag", becomes the NodeId. A 1 ms sampling
                // interval is requested, and a queue of 1 with DiscardOldest keeps only the newest
                // value between publishes.
                var it = new MonitoredItem() {
                    DisplayName = item.Key,
                    StartNodeId = item.Value,
                    AttributeId = Attributes.Value,
                    MonitoringMode = MonitoringMode.Reporting,
                    SamplingInterval = 1,
                    QueueSize = 1,
                    DiscardOldest = true,
                };
               
                it.Notification += Notification_MonitoredItem;
                try
                {
                    subscription.AddItem(it);
                }
                catch (Exception ex)
                {
                    // One failing item ends the loop before ApplyChanges, so no item reaches the
                    // server. ConnectServer wraps this exception again.
                    throw new Exception(string.Format("添加订阅Item项：{0}异常，{1}", it, ex.Message));
                }
            }
            // Items added above exist only on the client until this call sends them all to the
            // server in one step.
            subscription.ApplyChanges();
        }

        #endregion
        /// <summary>
        /// 关闭与OPC Server的连接
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // A session that is already disposed is skipped, and both fields keep their
                // values.
                if (mySession != null && !mySession.Disposed)
                {
                    try
                    {
                        // Errors while deleting the subscription are swallowed so that the session
                        // still gets closed.
                        subscription.Delete(true);
                    }
                    catch { }
                    // Waits up to 10000 ms for the server to close the session.
                    mySession.Close(10000);
                    mySession.Dispose();
                    mySession = null;
                    subscription = null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("OPC UA 服务关闭异常，原因：{0}", ex.Message));
            }
        }

        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="nodeId">opcUa的节点id</param>
        /// <returns></returns>
        public DataValue ReadValue(string nodeId)
        {
            // This check relies on ConnectServer and the last keep-alive.
            if (!this.Connect)
                throw new Exception("与OPC服务连接失败");
            // The string is converted to a NodeId, for example "ns=6;s=tag".
            return mySession.ReadValue(nodeId);
        }
        public void WriteValue<T>(string nodeId, T data)
        {
            if (!this.Connect)
                throw new Exception("与OPC服务连接失败");
            try
            {
                //创建WriteValue对象，用于连接写入
                WriteValueCollection myWriteCollection = new WriteValueCollection();
                //创建StatusCode对象，用于存储写入过程返回的状态
                StatusCodeCollection myStatusCodeCollection = new StatusCodeCollection();
                //创建DiagnosticInfo对象，用于捕获可能发生的异常信息
                DiagnosticInfoCollection myDiagnosticInfoCollection = new DiagnosticInfoCollection();
                // The Variant is built from the runtime value of T, so the server receives that
                // type as it is.
                DataValue myDataValue = new DataValue(new Variant(data));
                WriteValue myWriteValue = new WriteValue();
                myWriteValue.Value = myDataValue;
                myWriteValue.NodeId = nodeId;
                myWriteValue.AttributeId = Attributes.Value;
                myWriteCollection.Add(myWriteValue);
                // A single write with no request header. There is one status entry for each
                // WriteValue, here just one.
                mySession.Write(null, myWriteCollection, out myStatusCodeCollection, out myDiagnosticInfoCollection);
                foreach (var status in myStatusCodeCollection)
                {
                    // Any status other than Good is thrown as an exception with the status text.
                    if (status.Code != StatusCodes.Good)
                        throw new Exception(status.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #region IDisposable Support
        /// <summary>
        /// The reconnect loop also reads this flag. Once it is set, the loop stops at its next
        /// check, which can be up to 15 s later while the loop sleeps.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing. If Disconnect throws, the flag stays false and a
            // later call tries again.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        // 添加此代码以正确实现可处置模式。
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
        }
        #endregion

    }
}

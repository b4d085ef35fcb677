using System.Collections.Generic;

namespace Com.TcPLC_UA
{
    /// <summary>
    /// OPC UA 连接参数
    /// </summary>
    public class ConnectParam
    {
        /// <summary>
        /// opc ua 通信URL
        /// 例："opc.tcp://127.0.0.1:4840"
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 用于安全策略的用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 用于安全策略的密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 需要订阅的tag点
        /// key：节点名
        /// value：ns=6;s=tag名
        /// </summary>
        public Dictionary<string, string> SubscribeItems { get; set; }
    }
}

namespace Com.TcPLC_UA
{
    /// <summary>
    /// OPC UA 通知信息
    /// </summary>
    public class ItemNotificationEntity
    {
        /// <summary>
        /// 变量名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 变量值
        /// </summary>
        public Opc.Ua.DataValue Value { get; set; }
    }
}

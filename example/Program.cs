/*
 * Starts an in-process PlcServer holding four values and one user, connects an OpcClient that
 * subscribes to run and counter, and polls Connect until the session is up. It then reads a double
 * and an int array, writes the counter, changes run on the server so a notification is printed,
 * and shows that an int written to the short counter throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Com.TcPLC_UA;
using Opc.Ua;

// stubs/ 中的替代服务器充当 PLC
var plc = new PlcServer("opc.tcp://localhost:48400");
plc.Set("ns=4;s=MAIN.run", false);
plc.Set("ns=4;s=MAIN.counter", (short)0);
plc.Set("ns=4;s=MAIN.temperature", 21.5);
plc.Set("ns=4;s=MAIN.positions", new[] { 10, 20, 30 });
plc.AddUser("operator", "secret");
plc.Start();

var client = new OpcClient(new ConnectParam
{
    Url = "opc.tcp://localhost:48400",
    UserName = "operator",
    Password = "secret",
    SubscribeItems = new Dictionary<string, string> { ["run"] = "ns=4;s=MAIN.run", ["counter"] = "ns=4;s=MAIN.counter" },
});
client.PublishingInterval = 200;
client.OnItemNotification += entity => Console.WriteLine("notified {0} = {1}", entity.Name, entity.Value);

client.ConnectServer();
while (!client.Connect)
{
    Thread.Sleep(100);
}
Thread.Sleep(500); // 等第一次发布送来订阅项的当前值
Console.WriteLine("temperature = {0}", OpcUaHelper.DataValueConvert<double>(client.ReadValue("ns=4;s=MAIN.temperature")));
Console.WriteLine("positions = {0}", string.Join(", ", OpcUaHelper.DataValueConvertToArray<int>(client.ReadValue("ns=4;s=MAIN.positions"))));

client.WriteValue("ns=4;s=MAIN.counter", (short)5);
plc.Set("ns=4;s=MAIN.run", true);
Thread.Sleep(1000);
try
{
    // The literal 6 is an Int32 while the node holds an Int16, so the server answers
    // BadTypeMismatch.
    client.WriteValue("ns=4;s=MAIN.counter", 6);
}
catch (Exception ex)
{
    Console.WriteLine("write of an int to a short: {0}", ex.Message);
}

client.Dispose();
plc.Stop();

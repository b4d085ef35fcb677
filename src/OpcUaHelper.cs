/*
 * Builds the client application configuration used by ConnectServer and casts DataValue contents
 * to a scalar or a one-dimensional array. CreateClientConfiguration points the application
 * certificate and the trust lists at Windows current-user stores. When no certificate with a
 * private key is found, it creates a self-signed one that covers the host's IPv4 addresses and
 * host name. It then sets transport and session limits and validates the result.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using Opc.Ua;
using System.Net;
using Opc.Ua.Client;

namespace Com.TcPLC_UA
{
    public class OpcUaHelper
    {
        /// <summary>
        /// ValueRank -1 means a scalar. The cast is a plain unboxing, so T must be the exact stored
        /// type: an Int16 value read as int throws InvalidCastException.
        /// </summary>
        public static T DataValueConvert<T>(DataValue value)
        {
            if (value.WrappedValue.TypeInfo.ValueRank != -1) throw new Exception("该DataValue不是值类型");
            return (T)value.WrappedValue.Value;
        }
        /// <summary>
        /// ValueRank 1 means a one-dimensional array. A stored double[] read as float[] throws
        /// InvalidCastException.
        /// </summary>
        public static T[] DataValueConvertToArray<T>(DataValue value)
        {
            if (value.WrappedValue.TypeInfo.ValueRank != 1) throw new Exception("该DataValue不是数组类型");
            return (T[])value.WrappedValue.Value;
        }
        internal static ApplicationConfiguration CreateClientConfiguration()
        {
            //创建一个OPC UA应用程序
            ApplicationConfiguration myClientConfiguration = new ApplicationConfiguration();
            myClientConfiguration.ApplicationName = "UA Client 1500";
            myClientConfiguration.ApplicationType = ApplicationType.Client;
            myClientConfiguration.ApplicationUri = "urn:MyClient";
            myClientConfiguration.ProductUri = "SiemensAG.IndustryOnlineSupport";

            #region myClientConfiguration.SecurityConfiguration 默认不加
            myClientConfiguration.SecurityConfiguration = new SecurityConfiguration();
            //配置该客户端的应用程序证书，如果没有证书，则自动创建一个
            myClientConfiguration.SecurityConfiguration.ApplicationCertificate = new CertificateIdentifier();
            myClientConfiguration.SecurityConfiguration.ApplicationCertificate.StoreType = @"Windows";
            myClientConfiguration.SecurityConfiguration.ApplicationCertificate.StorePath = @"CurrentUser\My";
            // The subject equals the application name, so Find and CreateCertificate refer to the
            // same certificate.
            myClientConfiguration.SecurityConfiguration.ApplicationCertificate.SubjectName = myClientConfiguration.ApplicationName;
            #endregion

            #region myClientConfiguration.SecurityConfiguration 默认不加
            //配置信任发行者证书列表
            myClientConfiguration.SecurityConfiguration.TrustedIssuerCertificates.StoreType = @"Windows";
            myClientConfiguration.SecurityConfiguration.TrustedIssuerCertificates.StorePath = @"CurrentUser\Root";
            //配置信任的证书列表
            myClientConfiguration.SecurityConfiguration.TrustedPeerCertificates.StoreType = @"Windows";
            myClientConfiguration.SecurityConfiguration.TrustedPeerCertificates.StorePath = @"CurrentUser\Root";
            #endregion

            //取出该应用程序证书，如果没有则创建
            if (myClientConfiguration.SecurityConfiguration.ApplicationCertificate.Find(true) == null)
            {
                //获取本机IP地址及Dns
                List<string> ipAndDns = GetLocalIpAddressAndDns();
                // A 2048-bit key, valid for 24 months, with a 256-bit hash.
                ushort keySize = 2048;
                ushort lifetimeInMonths = 24;
                ushort hashSizeInBits = 256;

                CertificateFactory.CreateCertificate(myClientConfiguration.SecurityConfiguration.ApplicationCertificate.StoreType, myClientConfiguration.SecurityConfiguration.ApplicationCertificate.StorePath, myClientConfiguration.ApplicationUri, myClientConfiguration.ApplicationName, null, ipAndDns, keySize, lifetimeInMonths, hashSizeInBits);
            }

            //配置传输协议信息
            myClientConfiguration.TransportQuotas = new TransportQuotas();
            // 360000 ms is six minutes, the same value as the default session timeout below.
            myClientConfiguration.TransportQuotas.OperationTimeout = 360000; // ms
            // 67108864 bytes is 64 MiB for strings. 16777216 bytes is 16 MiB for byte strings.
            myClientConfiguration.TransportQuotas.MaxStringLength = 67108864;
            myClientConfiguration.TransportQuotas.MaxByteStringLength = 16777216;
            //配置客户端信息
            myClientConfiguration.ClientConfiguration = new ClientConfiguration();
            myClientConfiguration.ClientConfiguration.DefaultSessionTimeout = 360000; // ms
                                                                                      //生成配置设置的实例
            myClientConfiguration.Validate(ApplicationType.Client);
            return myClientConfiguration;
        }

        private static List<string> GetLocalIpAddressAndDns()
        {
            List<string> list = new List<string>();
            IPAddress[] ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (var item in ip)
            {
                // Only IPv4 addresses are kept. On a host with none, the exception below stops
                // certificate creation and so ConnectServer.
                if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    list.Add(item.ToString());
                }
            }
            if (list.Count == 0)
            {
                throw new Exception("Local IP Address Not Found!");
            }
            // The host name always comes after the IP addresses, so the certificate lists both.
            list.Add(Dns.GetHostName());
            return list;
        }
    }
}

// Stand-in for the OPC UA .NET SDK's core types (namespace Opc.Ua): the members that src/ calls, and what the stand-in server needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadSessionIdInvalid = 0x80250000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadNotConnected = 0x808A0000;
    }

    public struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public uint Code { get; }
        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public override string ToString()
        {
            uint code = Code;
            return typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null) == code)?.Name ?? $"0x{code:X8}";
        }
    }

    public static class ServiceResult
    {
        public static bool IsGood(StatusCode status) => (status.Code & 0xC0000000) == 0;
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(StatusCode status, string message = null)
            : base(message == null ? status.ToString() : status + ": " + message) { }
    }

    public static class Attributes
    {
        public const uint Value = 13;
    }

    public enum MonitoringMode { Disabled, Sampling, Reporting }

    public enum BuiltInType { Null = 0, Boolean = 1, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Float = 10, Double = 11, String = 12 }

    public class TypeInfo
    {
        /// <summary>
        /// Only these eight CLR types map to a BuiltInType here, and any other type, such as long
        /// or byte, gives Null; the SDK's TypeInfo also covers SByte, Byte, Int64, UInt64 and more.
        /// </summary>
        static readonly Dictionary<Type, BuiltInType> Types = new Dictionary<Type, BuiltInType>
        {
            [typeof(bool)] = BuiltInType.Boolean, [typeof(short)] = BuiltInType.Int16, [typeof(ushort)] = BuiltInType.UInt16,
            [typeof(int)] = BuiltInType.Int32, [typeof(uint)] = BuiltInType.UInt32, [typeof(float)] = BuiltInType.Float,
            [typeof(double)] = BuiltInType.Double, [typeof(string)] = BuiltInType.String,
        };
        public BuiltInType BuiltInType { get; private set; }
        public int ValueRank { get; private set; }

        internal static TypeInfo Construct(object value)
        {
            Type type = value?.GetType();
            int rank = type != null && type.IsArray ? type.GetArrayRank() : -1;
            if (rank > 0) type = type.GetElementType();
            return new TypeInfo { BuiltInType = type != null && Types.TryGetValue(type, out var t) ? t : BuiltInType.Null, ValueRank = rank };
        }
    }

    public struct Variant
    {
        public Variant(object value) { Value = value; TypeInfo = TypeInfo.Construct(value); }
        public object Value { get; }
        public TypeInfo TypeInfo { get; }
    }

    public class DataValue
    {
        public DataValue(Variant value) { WrappedValue = value; }
        public Variant WrappedValue { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public override string ToString() => WrappedValue.Value?.ToString();
    }

    /// <summary>
    /// The text is kept exactly as given, and equality is not overridden; the SDK parses a string
    /// such as "ns=4;s=..." into a namespace index and an identifier, whereas here two spellings of
    /// one node stay different.
    /// </summary>
    public class NodeId
    {
        private readonly string text;
        public NodeId(string text) { this.text = text; }
        public static implicit operator NodeId(string text) => new NodeId(text);
        public override string ToString() => text;
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; }
    }

    public class WriteValueCollection : List<WriteValue> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class DiagnosticInfoCollection : List<object> { }

    public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public byte SecurityLevel { get; set; }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    public class DiscoveryClient : IDisposable
    {
        private readonly Uri url;
        private DiscoveryClient(Uri url) { this.url = url; }
        public static DiscoveryClient Create(Uri url) => new DiscoveryClient(url);

        /// <summary>
        /// profileUris is ignored, and the same two endpoints come back for any registered server;
        /// the SDK asks the server which endpoints it offers.
        /// </summary>
        public EndpointDescriptionCollection GetEndpoints(IList<string> profileUris)
        {
            PlcServer server = PlcServer.Find(url.ToString());
            return new EndpointDescriptionCollection
            {
                new EndpointDescription { EndpointUrl = server.Url, SecurityMode = MessageSecurityMode.None, SecurityLevel = 0 },
                new EndpointDescription { EndpointUrl = server.Url, SecurityMode = MessageSecurityMode.SignAndEncrypt, SecurityLevel = 3 },
            };
        }

        public void Dispose() { }
    }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }
        public static EndpointConfiguration Create(ApplicationConfiguration configuration) =>
            new EndpointConfiguration { OperationTimeout = configuration.TransportQuotas.OperationTimeout };
    }

    public class ConfiguredEndpoint
    {
        /// <summary>
        /// The collection argument is dropped, and only the description and configuration are kept.
        /// </summary>
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
            Configuration = configuration;
        }
        public EndpointDescription Description { get; }
        public EndpointConfiguration Configuration { get; }
    }

    public class ServiceMessageContext
    {
        public static ServiceMessageContext GlobalContext { get; } = new ServiceMessageContext();
    }

    public class BindingFactory
    {
        public static BindingFactory Create(ApplicationConfiguration configuration, ServiceMessageContext context) => new BindingFactory();
    }

    public class UserIdentity
    {
        public UserIdentity() { }
        public UserIdentity(string userName, string password) { UserName = userName; Password = password; }
        public string UserName { get; }
        public string Password { get; }
    }

    public enum ApplicationType { Server, Client, ClientAndServer }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; } = new CertificateValidator();

        public void Validate(ApplicationType applicationType)
        {
            if (string.IsNullOrEmpty(ApplicationName) || SecurityConfiguration == null
                || (applicationType != ApplicationType.Server && ClientConfiguration == null))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "incomplete " + applicationType + " configuration");
        }
    }

    public class CertificateValidator
    {
        public CertificateTrustList TrustedIssuers { get; private set; }
        public CertificateTrustList TrustedPeers { get; private set; }

        /// <summary>
        /// Only the two trust list settings are copied here; the SDK's validator also loads the
        /// trusted certificates from those lists.
        /// </summary>
        public void Update(ApplicationConfiguration configuration)
        {
            TrustedIssuers = configuration.SecurityConfiguration.TrustedIssuerCertificates;
            TrustedPeers = configuration.SecurityConfiguration.TrustedPeerCertificates;
        }
    }

    public class TransportQuotas
    {
        public int OperationTimeout { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxByteStringLength { get; set; }
    }

    public class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; } = new CertificateTrustList();
        public CertificateTrustList TrustedPeerCertificates { get; set; } = new CertificateTrustList();
    }

    public class CertificateTrustList
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    public class CertificateIdentifier
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }

        public X509Certificate2 Find(bool needPrivateKey)
        {
            using X509Store store = CertificateFactory.OpenStore(StoreType, StorePath);
            return store.Certificates.FirstOrDefault(c => (c.HasPrivateKey || !needPrivateKey)
                && (c.Subject == SubjectName || c.Subject == "CN=" + SubjectName));
        }
    }

    public static class CertificateFactory
    {
        internal static X509Store OpenStore(string storeType, string storePath)
        {
            // Only the Windows store type is handled, and any other type throws; the SDK also
            // supports Directory stores. storePath is read as location, a backslash and then the
            // store name, for example CurrentUser\My.
            if (storeType != "Windows") throw new NotSupportedException("certificate store type " + storeType);
            string[] parts = storePath.Split('\\');
            var store = new X509Store(parts[1], Enum.Parse<StoreLocation>(parts[0]));
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        public static X509Certificate2 CreateCertificate(string storeType, string storePath, string applicationUri, string applicationName,
            string subjectName, IList<string> domainNames, ushort keySize, ushort lifetimeInMonths, ushort hashSizeInBits)
        {
            using RSA key = RSA.Create(keySize);
            HashAlgorithmName hash = hashSizeInBits > 384 ? HashAlgorithmName.SHA512 : hashSizeInBits > 256 ? HashAlgorithmName.SHA384
                : hashSizeInBits > 160 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            var request = new CertificateRequest(subjectName ?? "CN=" + applicationName, key, hash, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddUri(new Uri(applicationUri));
            foreach (string name in domainNames ?? new List<string>())
            {
                if (IPAddress.TryParse(name, out IPAddress ip)) names.AddIpAddress(ip); else names.AddDnsName(name);
            }
            request.CertificateExtensions.Add(names.Build());
            DateTimeOffset now = DateTimeOffset.UtcNow.AddDays(-1);
            using X509Certificate2 made = request.CreateSelfSigned(now, now.AddMonths(lifetimeInMonths));
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            using X509Store store = OpenStore(storeType, storePath);
            store.Add(certificate);
            return certificate;
        }
    }
}

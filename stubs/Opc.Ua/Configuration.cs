// Stand-in for the application configuration and security types of Opc.Ua (OPC Foundation UA .NET
// Standard, not served here), written from their caller (src/Routes/OT/OpcUaAdapter.cs). The OPC UA
// stack and its PKI are not rebuilt: these hold the settings, and no certificate is made or checked.
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    public enum ApplicationType
    {
        Server,
        Client,
        ClientAndServer,
        DiscoveryServer
    }

    public enum MessageSecurityMode
    {
        Invalid,
        None,
        Sign,
        SignAndEncrypt
    }

    public enum UserTokenType
    {
        Anonymous,
        UserName,
        Certificate,
        IssuedToken
    }

    /// <summary>The security policy URIs of the OPC UA specification.</summary>
    public static class SecurityPolicies
    {
        private const string BaseUri = "http://opcfoundation.org/UA/SecurityPolicy#";
        public const string None = BaseUri + "None";
        public const string Basic128Rsa15 = BaseUri + "Basic128Rsa15";
        public const string Basic256 = BaseUri + "Basic256";
        public const string Basic256Sha256 = BaseUri + "Basic256Sha256";
        public const string Aes128_Sha256_RsaOaep = BaseUri + "Aes128_Sha256_RsaOaep";
        public const string Aes256_Sha256_RsaPss = BaseUri + "Aes256_Sha256_RsaPss";
    }

    public static class CertificateStoreType
    {
        public const string Directory = "Directory";
    }

    public class CertificateStoreIdentifier
    {
        public string StoreType { get; set; } = "";
        public string StorePath { get; set; } = "";
    }

    public class CertificateTrustList : CertificateStoreIdentifier { }

    public class CertificateIdentifier : CertificateStoreIdentifier
    {
        public string SubjectName { get; set; } = "";
        public X509Certificate2? Certificate { get; set; }
    }

    public class SecurityConfiguration
    {
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool SuppressNonceValidationErrors { get; set; }
        public CertificateIdentifier? ApplicationCertificate { get; set; }
        public CertificateTrustList? TrustedIssuerCertificates { get; set; }
        public CertificateTrustList? TrustedPeerCertificates { get; set; }
        public CertificateStoreIdentifier? RejectedCertificateStore { get; set; }
    }

    public class TransportConfigurationCollection { }

    public class TransportQuotas
    {
        public int OperationTimeout { get; set; }
    }

    public class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
    }

    public class CertificateValidationEventArgs : EventArgs
    {
        public bool Accept { get; set; }
        public ServiceResult? Error { get; set; }
    }

    public delegate void CertificateValidationEventHandler(object sender, CertificateValidationEventArgs e);

    /// <summary>Raises CertificateValidation for an untrusted certificate; this stand-in sees none.</summary>
    public class CertificateValidator
    {
        public event CertificateValidationEventHandler? CertificateValidation;
    }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; } = "";
        public string ApplicationUri { get; set; } = "";
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration? SecurityConfiguration { get; set; }
        public TransportConfigurationCollection? TransportConfigurations { get; set; }
        public TransportQuotas? TransportQuotas { get; set; }
        public ClientConfiguration? ClientConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; } = new();

        /// <summary>Checks that the settings needed for the application type are present.</summary>
        public Task ValidateAsync(ApplicationType applicationType)
        {
            if (string.IsNullOrEmpty(ApplicationName))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "ApplicationName must be set.");
            if (SecurityConfiguration == null)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "SecurityConfiguration must be set.");
            if (applicationType is ApplicationType.Client or ApplicationType.ClientAndServer && ClientConfiguration == null)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "ClientConfiguration must be set for a client.");
            return Task.CompletedTask;
        }
    }

    public class ApplicationDescription
    {
        public string ApplicationUri { get; set; } = "";
        public ApplicationType ApplicationType { get; set; }
    }

    public class UserTokenPolicy
    {
        public UserTokenType TokenType { get; set; }

        public UserTokenPolicy(UserTokenType tokenType)
        {
            TokenType = tokenType;
        }
    }

    public class UserTokenPolicyCollection : List<UserTokenPolicy>
    {
        public UserTokenPolicyCollection() { }
        public UserTokenPolicyCollection(IEnumerable<UserTokenPolicy> policies) : base(policies) { }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; } = "";
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; } = "";
        public ApplicationDescription? Server { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; } = new();
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }

        public static EndpointConfiguration Create() => new EndpointConfiguration();

        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) =>
            new EndpointConfiguration { OperationTimeout = applicationConfiguration.TransportQuotas?.OperationTimeout ?? 0 };
    }

    public class ConfiguredEndpointCollection { }

    public class ConfiguredEndpoint
    {
        public EndpointDescription Description { get; }
        public EndpointConfiguration Configuration { get; }

        public ConfiguredEndpoint(ConfiguredEndpointCollection? collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
            Configuration = configuration;
        }
    }

    public class AnonymousIdentityToken { }

    public interface IUserIdentity
    {
        UserTokenType TokenType { get; }
    }

    public class UserIdentity : IUserIdentity
    {
        public UserTokenType TokenType { get; }

        public UserIdentity(AnonymousIdentityToken token)
        {
            TokenType = UserTokenType.Anonymous;
        }

        public UserIdentity(string username, string password)
        {
            TokenType = UserTokenType.UserName;
        }

        public UserIdentity(X509Certificate2? certificate)
        {
            TokenType = UserTokenType.Certificate;
        }
    }
}

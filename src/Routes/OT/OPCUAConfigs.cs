/*
 * Holds the OPC UA authentication modes, message security levels and security policies.
 */
namespace TalroTix.Routes.OT;

public enum OpcUaAuthMode
{
    Anonymous,
    UserPassword,
    Certificate
}

public enum OpcUaMessageSecurity
{
    None,
    Sign,
    SignAndEncrypt
}

public enum OpcUaSecurityPolicy
{
    None,
    Basic128Rsa15,
    Basic256,
    Basic256Sha256,
    Aes128_Sha256_RsaOaep,
    Aes256_Sha256_RsaPss
}

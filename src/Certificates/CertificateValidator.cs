using System.Security.Cryptography.X509Certificates;

namespace TalroTix.Certificates
{
    /// <summary>
    /// Client certificate checks for the TLS listeners. Not finished yet (the start issue): the
    /// members are declared and throw NotImplementedException.
    /// </summary>
    public static class CertificateValidator
    {
        public static void LoadTrustedCertificates(string path) => throw new NotImplementedException();
        public static void LoadUntrustedCertificates(string path) => throw new NotImplementedException();
        public static void LoadRootCACertificate(string path) => throw new NotImplementedException();
        public static Task<bool> ValidateClientCertificateAsync(X509Certificate2 certificate, CertificateValidationOptions options) => throw new NotImplementedException();
    }

    /// <summary>
    /// What ValidateClientCertificateAsync checks, set fluently.
    /// </summary>
    public class CertificateValidationOptions
    {
        public bool ClientCheck { get; private set; }
        public bool ChainValidation { get; private set; }
        public string OfflineRevocationListPath { get; private set; }

        public CertificateValidationOptions WithClientCheck(bool check)
        {
            ClientCheck = check;
            return this;
        }

        public CertificateValidationOptions WithChainValidation(bool validate)
        {
            ChainValidation = validate;
            return this;
        }

        public CertificateValidationOptions WithOfflineRevocationList(string path)
        {
            OfflineRevocationListPath = path;
            return this;
        }
    }
}

using System.Security.Cryptography.X509Certificates;
using TalroTix.Routes.Base.Certificates;
using Serilog;

namespace TalroTix.Certificates
{
    /// <summary>
    /// Client certificate checks for the TLS listeners. Each path names a certificate file or a
    /// certificate store folder (read through CertificateStoreService). A client certificate is
    /// refused when it is out of its validity period, listed as untrusted or revoked by an offline
    /// revocation list (.crl); it is accepted when it is one of the trusted certificates or, with
    /// chain validation, when its chain ends at a root CA.
    /// </summary>
    public static class CertificateValidator
    {
        private static List<X509Certificate2> _trusted = new List<X509Certificate2>();
        private static List<X509Certificate2> _untrusted = new List<X509Certificate2>();
        private static List<X509Certificate2> _rootCAs = new List<X509Certificate2>();

        public static void LoadTrustedCertificates(string path) => _trusted = LoadCertificates(path, CertStoreId.Trusted);
        public static void LoadUntrustedCertificates(string path) => _untrusted = LoadCertificates(path, CertStoreId.Rejected);
        public static void LoadRootCACertificate(string path) => _rootCAs = LoadCertificates(path, CertStoreId.Issuer);

        public static async Task<bool> ValidateClientCertificateAsync(X509Certificate2 certificate, CertificateValidationOptions options)
        {
            if (!options.ClientCheck)
                return true;
            if (certificate == null)
                return false;

            var now = DateTime.Now;
            if (now < certificate.NotBefore || now > certificate.NotAfter)
            {
                Log.Warning("Client certificate {Subject} is outside its validity period.", certificate.Subject);
                return false;
            }

            if (_untrusted.Any(c => c.Thumbprint == certificate.Thumbprint))
            {
                Log.Warning("Client certificate {Subject} is untrusted.", certificate.Subject);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(options.OfflineRevocationListPath) && await IsRevokedAsync(certificate, options.OfflineRevocationListPath))
            {
                Log.Warning("Client certificate {Subject} is revoked.", certificate.Subject);
                return false;
            }

            if (_trusted.Any(c => c.Thumbprint == certificate.Thumbprint))
                return true;

            if (!options.ChainValidation)
            {
                Log.Warning("Client certificate {Subject} is not a trusted certificate.", certificate.Subject);
                return false;
            }

            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.AddRange(_rootCAs.ToArray());
            chain.ChainPolicy.ExtraStore.AddRange(_trusted.ToArray());
            if (chain.Build(certificate))
                return true;

            Log.Warning("Client certificate {Subject} has no valid chain to a root CA: {Status}", certificate.Subject,
                string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
            return false;
        }

        /// <summary>
        /// True when a revocation list in the file or folder lists the certificate's serial number.
        /// </summary>
        private static async Task<bool> IsRevokedAsync(X509Certificate2 certificate, string path)
        {
            IEnumerable<string> files = File.Exists(path) ? (path.EndsWith(".crl", StringComparison.OrdinalIgnoreCase) ? new[] { path } : Array.Empty<string>())
                : Directory.Exists(path) ? Directory.EnumerateFiles(path, "*.crl") : Array.Empty<string>();

            foreach (string file in files)
            {
                try
                {
                    byte[] data = await File.ReadAllBytesAsync(file);
                    string text = System.Text.Encoding.ASCII.GetString(data);
                    var revocationList = text.Contains("-----BEGIN X509 CRL-----")
                        ? CertificateRevocationListBuilder.LoadPem(text, out _)
                        : CertificateRevocationListBuilder.Load(data, out _);
                    if (revocationList.RemoveEntry(certificate.SerialNumberBytes.Span))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Revocation list {File} could not be read.", file);
                }
            }

            return false;
        }

        private static List<X509Certificate2> LoadCertificates(string path, CertStoreId storeId)
        {
            var certificates = new List<X509Certificate2>();
            if (string.IsNullOrWhiteSpace(path))
                return certificates;

            try
            {
                if (Directory.Exists(path))
                {
                    var store = new CertStoreInfo { Id = storeId, Path = path, ReadOnly = true };
                    foreach (var info in CertificateStoreService.List(store))
                    {
                        var export = CertificateStoreService.Export(store, info.Thumbprint, "der");
                        certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(export.Base64)));
                    }
                }
                else if (File.Exists(path))
                {
                    // A single revocation list file may stand where the untrusted folder would.
                    if (!path.EndsWith(".crl", StringComparison.OrdinalIgnoreCase))
                        certificates.Add(X509CertificateLoader.LoadCertificateFromFile(path));
                }
                else
                {
                    Log.Warning("Certificate path {Path} does not exist.", path);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Certificates at {Path} could not be loaded.", path);
            }

            Log.Information("Loaded {Count} {Store} certificate(s) from {Path}.", certificates.Count, CertStoreIds.ToWire(storeId), path);
            return certificates;
        }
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

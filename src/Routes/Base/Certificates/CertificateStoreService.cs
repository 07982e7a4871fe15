using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Filesystem-backed certificate store management shared by every route that exposes
/// certificates. A store is a root folder holding a two-level tree:
/// <code>
/// &lt;store&gt;/
/// ├── certs/      public certificates (.der / .cer / .crt / .pem)
/// └── private/    private keys — only the Own store holds them (.pfx)
/// </code>
/// Certificates are loaded through <see cref="X509CertificateLoader"/>.
/// </summary>
public static class CertificateStoreService
{
    /// <summary>Object identifier of the X.509 <em>subjectAltName</em> extension (RFC 5280).</summary>
    private const string SubjectAltNameOid = "2.5.29.17";

    /// <summary>
    /// Lists all certificates contained in the store's public folder. Duplicates across
    /// the direct and <c>certs</c> folders are removed by thumbprint. Files that cannot
    /// be parsed are skipped.
    /// </summary>
    public static List<CertificateInfo> List(CertStoreInfo store)
    {
        // Thumbprints are hex strings whose case can differ between sources, so lookups ignore
        // case.
        Dictionary<string, CertificateInfo> byThumbprint = new(StringComparer.OrdinalIgnoreCase);
        foreach (string file in EnumerateCertFiles(store.Path))
        {
            CertificateInfo? info = TryReadCertificate(file, store.Id);
            // Files with an empty thumbprint cannot be addressed by Inspect, Delete or Export, so
            // they are left out of the list.
            if (info is null || string.IsNullOrEmpty(info.Thumbprint))
            {
                continue;
            }

            // The certs folder is enumerated before the store root, so when the same certificate
            // sits in both, the copy under certs is the one listed.
            if (!byThumbprint.ContainsKey(info.Thumbprint))
            {
                byThumbprint[info.Thumbprint] = info;
            }
        }

        // The order follows the enumeration order; no sort is applied.
        return byThumbprint.Values.ToList();
    }

    /// <summary>
    /// Inspects one certificate of the store, resolved by SHA-1 thumbprint.
    /// </summary>
    public static CertificateInfo? Inspect(CertStoreInfo store, string thumbprint)
    {
        (string file, CertificateInfo info)? found = FindFile(store, thumbprint);
        return found?.info;
    }

    /// <summary>
    /// Moves a certificate file from one store to another (used by the "Trust it"
    /// action). The certificate's public part moves to the target's <c>certs</c>
    /// folder; a matching private key, if any, stays put. Returns the certificate at
    /// its new location.
    /// </summary>
    /// <exception cref="FileNotFoundException">
    /// Thrown when no certificate with that thumbprint exists in the source store.
    /// </exception>
    public static CertificateInfo Move(CertStoreInfo from, CertStoreInfo to, string thumbprint)
    {
        (string sourceFile, CertificateInfo info)? found = FindFile(from, thumbprint)
            ?? throw new FileNotFoundException(
                $"Certificate {thumbprint} not found in store '{CertStoreIds.ToWire(from.Id)}'.");

        string targetDir = CertsDir(to.Path);
        Directory.CreateDirectory(targetDir);

        string fileName = Path.GetFileName(found.Value.sourceFile);
        string targetFile = Path.Combine(targetDir, fileName);
        // File.Move throws when the target exists, so an existing file of the same name in the
        // target certs folder is replaced.
        if (File.Exists(targetFile))
        {
            File.Delete(targetFile);
        }

        // Moving and then returning the already-read info avoids parsing the file again; only the
        // store and file name are changed on it.
        File.Move(found.Value.sourceFile, targetFile);

        CertificateInfo moved = found.Value.info;
        moved.Store = CertStoreIds.ToWire(to.Id);
        moved.FileName = fileName;
        return moved;
    }

    /// <summary>
    /// Deletes a certificate file. Deleting the public part of an Own-store
    /// certificate also removes its matching private key file, if any. I/O errors are
    /// surfaced to the caller.
    /// </summary>
    /// <exception cref="FileNotFoundException">
    /// Thrown when no certificate with that thumbprint exists in the store.
    /// </exception>
    public static void Delete(CertStoreInfo store, string thumbprint)
    {
        (string file, CertificateInfo info)? found = FindFile(store, thumbprint);
        if (found is null)
        {
            throw new FileNotFoundException(
                $"Certificate {thumbprint} not found in store '{CertStoreIds.ToWire(store.Id)}'.");
        }

        // The public file is removed before the private keys, so a failure while deleting keys can
        // leave keys behind with no certificate.
        File.Delete(found.Value.file);

        // Only the Own store keeps a private folder, so other stores skip the key cleanup.
        if (store.Id == CertStoreId.Own)
        {
            DeleteMatchingPrivateKeys(store.Path, thumbprint);
        }
    }

    /// <summary>
    /// Exports a certificate's public part as DER or PEM.
    /// </summary>
    public static CertExport Export(CertStoreInfo store, string thumbprint, string format)
    {
        (string file, _) = FindFile(store, thumbprint)
            ?? throw new FileNotFoundException(
                $"Certificate {thumbprint} not found in store '{CertStoreIds.ToWire(store.Id)}'.");

        using X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(file);
        string baseName = MakeFileBase(cert);

        // Any format other than "pem", including null or an unknown value, falls back to DER.
        if (string.Equals(format, "pem", StringComparison.OrdinalIgnoreCase))
        {
            string pem = cert.ExportCertificatePem();
            return new CertExport
            {
                Format = "pem",
                Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(pem)),
                FileName = baseName + ".pem"
            };
        }

        byte[] der = cert.Export(X509ContentType.Cert);
        return new CertExport
        {
            Format = "der",
            Base64 = Convert.ToBase64String(der),
            FileName = baseName + ".der"
        };
    }

    /// <summary>
    /// Imports a certificate (DER, PEM or PKCS#12) into a writable store: the public
    /// part lands in the store's <c>certs</c> folder, and when the source carries a
    /// private key into the Own store it is written verbatim (PKCS#12) to the
    /// <c>private</c> folder. Returns the imported certificate's metadata.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the destination store is read-only.
    /// </exception>
    public static CertificateInfo Import(CertStoreInfo store, byte[] data, string format, string? password)
    {
        if (store.ReadOnly)
        {
            throw new InvalidOperationException(
                $"Store '{CertStoreIds.ToWire(store.Id)}' does not accept imports.");
        }

        // A null format is treated as empty and so takes the DER/CER path in the default branch.
        string normalized = (format ?? "").ToLowerInvariant();
        X509Certificate2 cert;
        bool hasPrivateKey = false;

        switch (normalized)
        {
            case "pfx":
            case "p12":
                cert = X509CertificateLoader.LoadPkcs12(
                    data,
                    string.IsNullOrEmpty(password) ? null : password,
                    X509KeyStorageFlags.Exportable);
                // PKCS#12 input is assumed to carry a key; the loader output is not checked with
                // HasPrivateKey.
                hasPrivateKey = true;
                break;
            case "pem":
                cert = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(data));
                break;
            default:
                cert = X509CertificateLoader.LoadCertificate(data);
                break;
        }

        using (cert)
        {
            string certsDir = CertsDir(store.Path);
            Directory.CreateDirectory(certsDir);

            string baseName = MakeFileBase(cert);
            // The public part is always stored as DER, whatever the input format, and a re-import
            // of the same certificate overwrites the earlier file because the name contains the
            // thumbprint.
            string certFileName = baseName + ".der";
            byte[] der = cert.Export(X509ContentType.Cert);
            File.WriteAllBytes(Path.Combine(certsDir, certFileName), der);

            if (store.Id == CertStoreId.Own && hasPrivateKey)
            {
                string privateDir = Path.Combine(store.Path, "private");
                Directory.CreateDirectory(privateDir);
                // The original PKCS#12 bytes are written unchanged, keeping their password; the
                // private file's base name matches the public one so DeleteMatchingPrivateKeys can
                // find it by thumbprint.
                File.WriteAllBytes(Path.Combine(privateDir, baseName + ".pfx"), data);
            }

            CertificateInfo info = BuildInfo(cert, store.Id, certFileName);

            // The import still succeeds without a key; the caller sees only a warning.
            if (store.Id == CertStoreId.Own && !hasPrivateKey)
            {
                info.Warning =
                    "Public certificate imported without a private key; secure connections "
                    + "will fail until a PKCS#12 (.pfx/.p12) with the key is imported.";
            }

            return info;
        }
    }

    // --- Internals --------------------------------------------------------------

    private static string CertsDir(string storePath) => Path.Combine(storePath, "certs");

    /// <summary>Yields certificate files from both the direct store folder and its certs folder.</summary>
    private static IEnumerable<string> EnumerateCertFiles(string storePath)
    {
        if (string.IsNullOrEmpty(storePath))
        {
            yield break;
        }

        // certs comes first so its copies win the de-duplication in List and are found first by
        // FindFile.
        string[] folders = { CertsDir(storePath), storePath };
        foreach (string folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(folder))
            {
                // The extension is lowered so ".CER" and ".cer" both match; .pfx files are never
                // enumerated, so private keys are never listed.
                if (CertExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                {
                    yield return file;
                }
            }
        }
    }

    private static readonly string[] CertExtensions = { ".der", ".cer", ".crt", ".pem" };

    private static (string file, CertificateInfo info)? FindFile(CertStoreInfo store, string thumbprint)
    {
        // A blank thumbprint never matches, so every caller treats it as "not found".
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        // Each file is parsed until a match is found, so a lookup costs up to one certificate load
        // per file.
        foreach (string file in EnumerateCertFiles(store.Path))
        {
            CertificateInfo? info = TryReadCertificate(file, store.Id);
            if (info is not null && info.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return (file, info);
            }
        }

        return null;
    }

    /// <summary>Reads a certificate file, returning null when the file is not parseable.</summary>
    private static CertificateInfo? TryReadCertificate(string file, CertStoreId storeId)
    {
        try
        {
            using X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(file);
            return BuildInfo(cert, storeId, Path.GetFileName(file));
        }
        catch
        {
            return null;
        }
    }

    private static CertificateInfo BuildInfo(X509Certificate2 cert, CertStoreId storeId, string fileName)
    {
        DateTime notBefore = cert.NotBefore.ToUniversalTime();
        DateTime notAfter = cert.NotAfter.ToUniversalTime();
        return new CertificateInfo
        {
            Thumbprint = cert.Thumbprint ?? "",
            Subject = cert.Subject,
            Issuer = cert.Issuer,
            CommonName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "",
            SanUris = ExtractSanUris(cert),
            NotBefore = notBefore,
            NotAfter = notAfter,
            IsExpired = DateTime.UtcNow > notAfter,
            SelfSigned = string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal),
            Store = CertStoreIds.ToWire(storeId),
            FileName = fileName
        };
    }

    /// <summary>
    /// Extracts the URI entries of the certificate's <em>subjectAltName</em> extension.
    /// </summary>
    private static List<string> ExtractSanUris(X509Certificate2 cert)
    {
        List<string> uris = new List<string>();
        X509Extension? ext = cert.Extensions[SubjectAltNameOid];
        if (ext is null)
        {
            return uris;
        }

        try
        {
            AsnReader reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
            AsnReader seq = reader.ReadSequence();
            Asn1Tag uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
            while (seq.HasData)
            {
                Asn1Tag tag = seq.PeekTag();
                // GeneralName URI is [6] IA5String; other name kinds are skipped whole so reading
                // can continue.
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6)
                {
                    uris.Add(seq.ReadCharacterString(UniversalTagNumber.IA5String, uriTag));
                }
                else
                {
                    seq.ReadEncodedValue();
                }
            }
        }
        catch
        {
            // Malformed SAN — report the certificate without URIs
        }

        return uris;
    }

    /// <summary>
    /// Builds a sanitized, collision-resistant file base name: common name + thumbprint.
    /// </summary>
    private static string MakeFileBase(X509Certificate2 cert)
    {
        string cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (string.IsNullOrWhiteSpace(cn))
        {
            cn = "certificate";
        }

        // Example: CN "a/b" with thumbprint AB12 gives "a_b [AB12]", where "/" is replaced on
        // platforms that treat it as invalid.
        return Sanitize(cn) + " [" + cert.Thumbprint + "]";
    }

    private static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder builder = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            builder.Append(invalid.Contains(c) ? '_' : c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Deletes private keys in the Own store whose file name carries the thumbprint.
    /// </summary>
    private static void DeleteMatchingPrivateKeys(string ownStorePath, string thumbprint)
    {
        string privateDir = Path.Combine(ownStorePath, "private");
        if (!Directory.Exists(privateDir))
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(privateDir))
        {
            // This is a substring match, so any file in private whose name contains the thumbprint
            // is removed, whatever its extension.
            if (Path.GetFileName(file).Contains(thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
            }
        }
    }
}

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// One certificate file as shown in the dashboard. Every field here is public certificate data -
/// thumbprints, names, validity. No private key material ever reaches this type.
/// </summary>
public sealed class CertificateInfo
{
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string CommonName { get; set; } = "";

    /// <summary>Subject Alternative Name URIs.</summary>
    public List<string> SanUris { get; set; } = new();

    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// Stored, not derived from NotAfter, so set it together with the dates.
    /// </summary>
    public bool IsExpired { get; set; }
    public bool SelfSigned { get; set; }

    /// <summary>Lowercase store id - <see cref="CertStoreIds.ToWire"/>.</summary>
    public string Store { get; set; } = "";
    public string FileName { get; set; } = "";

    /// <summary>
    /// The only nullable string here; the others default to empty.
    /// </summary>
    public string? Warning { get; set; }
}

/// <summary>A certificate rendered for download.</summary>
public sealed class CertExport
{
    /// <summary>PEM or DER</summary>
    public string Format { get; set; } = "";
    /// <summary>
    /// The certificate encoded in the given Format, as base64 text for download.
    /// </summary>
    public string Base64 { get; set; } = "";
    public string FileName { get; set; } = "";
}

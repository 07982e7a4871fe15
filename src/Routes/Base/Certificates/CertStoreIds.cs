namespace TalroTix.Routes.Base.Certificates;

/// <summary>Wire-format conversion and parsing for certificate store ids.</summary>
public static class CertStoreIds
{
    /// <summary>
    /// Lowercase enum member name, the form used in CertificateInfo.Store.
    /// </summary>
    public static string ToWire(CertStoreId id) => id.ToString().ToLowerInvariant();

    public static bool TryParse(string? value, out CertStoreId id)
        => Enum.TryParse(value, ignoreCase: true, out id);
}

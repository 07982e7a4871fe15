namespace TalroTix.Routes.Base.Certificates;

/// <summary>A certificate store the broker knows about, as returned to the dashboard.</summary>
public sealed class CertStoreInfo
{
    public CertStoreId Id { get; set; }
    /// <summary>
    /// Strings default to empty, so unset fields are never null.
    /// </summary>
    public string DisplayName { get; set; } = "";
    public string Path { get; set; } = "";
    public bool ReadOnly { get; set; }
}

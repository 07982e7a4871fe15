namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Identifier of a certificate store held by a route.
/// Every route keeps its own collection of stores.
/// </summary>
public enum CertStoreId
{
    /// <summary>Own store: the route's own certificate and private key.</summary>
    Own = 0,

    /// <summary>Trusted store: certificates the route trusts when connecting.</summary>
    Trusted = 1,

    /// <summary>Rejected store: certificates offered by untrusted servers, pending review.</summary>
    Rejected = 2,

    /// <summary>Issuer store: intermediate CA certificates.</summary>
    Issuer = 3
}

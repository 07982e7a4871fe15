#nullable enable

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// What changed when the route asks for a redial — decides how much work the redial
/// itself must do.
/// </summary>
public enum CertificateChangeKind
{
    /// <summary>The trust store changed; identity unmoved.</summary>
    TrustStore,

    /// <summary>The route's own certificate / private key changed: re-resolve identity.</summary>
    OwnCertificate
}

/// <summary>
/// Contract for client routes that manage certificate stores. Lets generic
/// certificate management drive any such route through one API instead of
/// per-protocol duplication.
/// </summary>
public interface ICertificateManagedRoute
{
    /// <summary>The certificate stores this route exposes.</summary>
    IReadOnlyList<CertStoreInfo> GetCertificateStores();

    /// <summary>
    /// Requests a reconnect so changed certificates take effect (after "Trust it"
    /// and certificate import).
    /// </summary>
    Task RequestReconnectAsync(
        CertificateChangeKind changeKind = CertificateChangeKind.TrustStore,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The thumbprints of the certificates the route currently uses for secure
    /// connections — the set published (retained) under
    /// <c>$SYS/Calrorel/Routes/&lt;route&gt;/Certificates</c>.
    /// </summary>
    IReadOnlyList<string> GetActiveCertificateThumbprints();
}

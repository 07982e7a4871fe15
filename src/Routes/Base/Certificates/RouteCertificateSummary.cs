using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Builds the <c>RouteCertificateSummaryV1</c> payload published under
/// <c>$SYS/Calrorel/Routes/&lt;route&gt;/Certificates</c>.
/// </summary>
public static class RouteCertificateSummary
{
    /// <summary>
    /// Renders the summary as the JSON payload the route publishes: camelCase field
    /// names, route name and availability, configured stores, pending certificates
    /// and the thumbprints actively used for secure connections.
    /// </summary>
    public static string BuildPayloadJson(
        string routeName,
        IReadOnlyList<CertStoreInfo> stores,
        IReadOnlyList<CertificateInfo> pending,
        IReadOnlyList<string> activeThumbprints)
    {
        // Null inputs become empty arrays so the payload always has stores, pending and active as
        // arrays and never null.
        stores ??= Array.Empty<CertStoreInfo>();
        pending ??= Array.Empty<CertificateInfo>();
        activeThumbprints ??= Array.Empty<string>();

        var payload = new
        {
            route = routeName,
            available = true,
            stores = stores.Select(s => new
            {
                id = CertStoreIds.ToWire(s.Id),
                label = s.DisplayName,
                readOnly = s.ReadOnly
            }),
            pendingCount = pending.Count,
            pending = pending.Select(c => new
            {
                thumbprint = c.Thumbprint,
                subject = c.Subject,
                commonName = c.CommonName,
                notAfter = c.NotAfter,
                expired = c.IsExpired
            }),
            active = activeThumbprints.ToArray()
        };

        // The camelCase resolver keeps the wire names stable even though the anonymous property
        // names here are already lower case.
        return JsonConvert.SerializeObject(payload, Formatting.None, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }
}

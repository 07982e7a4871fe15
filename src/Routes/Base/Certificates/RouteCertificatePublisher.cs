using System;
using System.Linq;
using TalroTix.Station;
using Newtonsoft.Json;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Publishes a route's certificate summary (<c>RouteCertificateSummaryV1</c>) under
/// <c>$SYS/Calrorel/Routes/&lt;route&gt;/Certificates</c> as an ordinary retained
/// broker message.
/// </summary>
public static class RouteCertificatePublisher
{
    /// <summary>Topic of a route's certificate summary.</summary>
    public static string TopicForRoute(string routeName) =>
        "$SYS/Calrorel/Routes/" + routeName + "/Certificates";

    /// <summary>
    /// Builds the summary payload (<c>RouteCertificateSummaryV1</c>) for a certificate
    /// route. The pending list is read from the rejected store.
    /// </summary>
    public static string BuildPayload(string routeName, ICertificateManagedRoute certRoute)
    {
        System.Collections.Generic.IReadOnlyList<CertStoreInfo> stores = certRoute.GetCertificateStores();
        // Without a Rejected store the pending list is empty rather than an error.
        CertStoreInfo? rejected = stores.FirstOrDefault(s => s.Id == CertStoreId.Rejected);
        System.Collections.Generic.List<CertificateInfo> rejectedCerts = rejected != null
            ? CertificateStoreService.List(rejected)
            : new System.Collections.Generic.List<CertificateInfo>();

        // Active thumbprints are passed through as given by the route; they are not checked
        // against the stores.
        System.Collections.Generic.IReadOnlyList<string> active = certRoute.GetActiveCertificateThumbprints();

        return RouteCertificateSummary.BuildPayloadJson(routeName, stores, rejectedCerts, active);
    }

    /// <summary>
    /// Publishes (or refreshes) the certificate summary for a route. Failures are
    /// logged and never propagate to the caller.
    /// </summary>
    public static void PublishSummary(string routeName, ICertificateManagedRoute certRoute)
    {
        try
        {
            string payload = BuildPayload(routeName, certRoute);
            string topic = TopicForRoute(routeName);

            // Retained so late subscribers receive the current summary.
            StationRuntime.SendPublishOfTopic(
                topic,
                payload,
                "RouteCertificatePublisher",
                0,
                true);
        }
        catch (Exception ex)
        {
            // The logging task is not awaited; any exception, including one from the route
            // callbacks, ends here.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RouteCertificatePublisher",
                "PublishSummary",
                $"Failed to publish certificate summary for route '{routeName}': {ex.Message}");
        }
    }

}

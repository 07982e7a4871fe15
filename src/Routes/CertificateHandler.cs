/*
 * Turns one certificate command string into a single-line JSON reply. RouteCertificates decodes
 * the argument, reads requestId, op and route, finds the named monitored route, fetches its store
 * list and dispatches on op to a Handle method. Each handler reads its own fields through the
 * Require helpers, which throw ArgumentException, and the outer catch turns any such throw into a
 * failure reply. Trust always asks the route to reconnect; delete and import do so for the
 * trusted, issuer and own stores; all three then publish a fresh summary. Every reply is built by
 * Ok or Fail, so each one echoes requestId, op and route.
 */
using TalroTix.Routes.Base;
using TalroTix.Routes.Base.Certificates;

namespace TalroTix.Routes;

/// <summary>
/// Handles certificate store commands for routes: decodes a <c>cert64:&lt;base64(utf8 json)&gt;</c> payload,
/// resolves a route that implements <see cref="ICertificateManagedRoute"/>, and services store operations
/// (stores/list/inspect/trust/delete/export/import). Mutating ops trigger
/// RequestReconnectAsync so the route applies the change.
/// </summary>
public static class CertificateHandler
{
    /// <summary>
    /// Matched ignoring case, so "CERT64:" is stripped as well; the constant's length decides how
    /// many characters are cut.
    /// </summary>
    private const string Cert64Prefix = "cert64:";

    /// <summary>
    /// Also applies to the data objects returned by CertificateStoreService, so their properties
    /// reach the wire camel-cased.
    /// </summary>
    private static readonly Newtonsoft.Json.JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
    };

    /// <summary>
    /// Handle a certificate command. The wire argument is
    /// <c>cert64:&lt;base64(utf8 json)&gt;</c> or raw JSON; JSON is rooted at
    /// <c>{ "requestId": "...", "op": "...", "route": "...", ... }</c>. The reply is single-line JSON.
    /// </summary>
    public static Commands.CommandResult RouteCertificates(string argument)
    {
        // These start empty rather than null, so a failure raised before parsing finishes still
        // echoes all three fields as empty strings.
        var requestId = "";
        var op = "";
        var route = "";

        try
        {
            // Bad base64, bad UTF-8 handling or malformed JSON all throw here and fall through to
            // the catch below.
            var json = DecodeArgument(argument);
            var req = Newtonsoft.Json.Linq.JObject.Parse(json);

            requestId = (string?)req["requestId"] ?? "";
            // Normalised so " List " and "LIST" both dispatch to "list". Route is not trimmed or
            // lower-cased, though the lookup ignores case.
            op = ((string?)req["op"] ?? "").Trim().ToLowerInvariant();
            route = (string?)req["route"] ?? "";

            if (string.IsNullOrWhiteSpace(route))
                return Fail(requestId, op, route, "Route name is required.");

            // A route that exists but does not implement ICertificateManagedRoute gets the same
            // message as a missing one.
            if (!TryGetCertRoute(route, out var certRoute))
                return Fail(requestId, op, route, $"Route '{route}' not found or does not support certificate management.");

            var stores = certRoute.GetCertificateStores();
            // Checked before dispatch, so even "stores" and unknown ops fail on a route that
            // exposes no store.
            if (stores.Count == 0)
                return Fail(requestId, op, route, $"Route '{route}' has no managed certificate store. Set PKI_DIR on the route.");

            return op switch
            {
                "stores" => Ok(requestId, op, route, StoresToData(stores)),
                "list" => HandleList(requestId, op, route, stores, req),
                "inspect" => HandleInspect(requestId, op, route, stores, req),
                "trust" => HandleTrust(requestId, op, route, certRoute, stores, req),
                "delete" => HandleDelete(requestId, op, route, certRoute, stores, req),
                "export" => HandleExport(requestId, op, route, stores, req),
                "import" => HandleImport(requestId, op, route, certRoute, stores, req),
                _ => Fail(requestId, op, route, $"Unknown certificate op '{op}'. Expected stores/list/inspect/trust/delete/export/import."),
            };
        }
        catch (Exception ex)
        {
            // Catches ArgumentException from the Require helpers and exceptions from
            // CertificateStoreService alike. Only the exception message reaches the reply.
            return Fail(requestId, op, route, $"Certificate command error: {ex.Message}");
        }
    }

    private static Commands.CommandResult HandleList(string requestId, string op, string route,
        IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var store = RequireStore(stores, req);
        return Ok(requestId, op, route, CertificateStoreService.List(store));
    }

    private static Commands.CommandResult HandleInspect(string requestId, string op, string route,
        IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var store = RequireStore(stores, req);
        var thumbprint = RequireThumbprint(req);
        var info = CertificateStoreService.Inspect(store, thumbprint);
        // A null from Inspect means no match in that store. The message names the store by its
        // wire id.
        return info != null ? Ok(requestId, op, route, info) : Fail(requestId, op, route, $"Certificate {thumbprint} not found in '{CertStoreIds.ToWire(store.Id)}'.");
    }

    private static Commands.CommandResult HandleTrust(string requestId, string op, string route,
        ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        // Trust only moves certificates from the rejected store to the trusted store. If either
        // store is absent on the route, RequireStoreById throws and nothing is moved.
        var rejected = RequireStoreById(stores, CertStoreId.Rejected);
        var trusted = RequireStoreById(stores, CertStoreId.Trusted);
        var thumbprint = RequireThumbprint(req);

        // If Move throws, no reconnect is requested and no summary is published.
        var info = CertificateStoreService.Move(rejected, trusted, thumbprint);
        RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);

        // This runs as soon as the reconnect has been requested, not after it completes, because
        // RequestCertificateChange does not await the task.
        RouteCertificatePublisher.PublishSummary(route, certRoute);
        return Ok(requestId, op, route, info, "Certificate trusted; route reconnecting to apply.");
    }

    private static Commands.CommandResult HandleDelete(string requestId, string op, string route,
        ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var store = RequireStore(stores, req);
        var thumbprint = RequireThumbprint(req);
        CertificateStoreService.Delete(store, thumbprint);

        // Deleting from the rejected store requests no reconnect; it only refreshes the published
        // summary.
        if (store.Id is CertStoreId.Trusted or CertStoreId.Issuer)
            RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);
        else if (store.Id == CertStoreId.Own)
            RequestCertificateChange(certRoute, CertificateChangeKind.OwnCertificate);

        RouteCertificatePublisher.PublishSummary(route, certRoute);
        return Ok(requestId, op, route, new { thumbprint, store = CertStoreIds.ToWire(store.Id) }, "Certificate deleted.");
    }

    private static Commands.CommandResult HandleExport(string requestId, string op, string route,
        IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var store = RequireStore(stores, req);
        var thumbprint = RequireThumbprint(req);
        // A missing format defaults to "der". The lower-cased value is passed to Export without
        // further checks here.
        var format = ((string?)req["format"] ?? "der").Trim().ToLowerInvariant();

        var export = CertificateStoreService.Export(store, thumbprint, format);
        return Ok(requestId, op, route, export);
    }

    private static Commands.CommandResult HandleImport(string requestId, string op, string route,
        ICertificateManagedRoute certRoute, IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var store = RequireStore(stores, req);
        // Unlike export, a missing format stays empty and is handed to Import as is.
        var format = ((string?)req["format"] ?? "").Trim().ToLowerInvariant();
        var dataB64 = (string?)req["dataB64"] ?? "";
        if (string.IsNullOrWhiteSpace(dataB64))
            return Fail(requestId, op, route, "dataB64 (base64 certificate bytes) is required for import.");

        byte[] data;
        // Spaces become '+' before decoding, because Convert.FromBase64String skips whitespace and
        // a space standing for '+' would otherwise drop a character. Decode failures are answered
        // here instead of reaching the outer catch.
        try { data = Convert.FromBase64String(dataB64.Replace(' ', '+')); }
        catch { return Fail(requestId, op, route, "dataB64 is not valid base64."); }

        // Stays null when the request has no password.
        var password = (string?)req["password"];
        var info = CertificateStoreService.Import(store, data, format, password);

        // Same store-to-change mapping as delete: trusted and issuer affect the trust store, own
        // affects the own certificate, and rejected requests nothing.
        if (store.Id is CertStoreId.Trusted or CertStoreId.Issuer)
            RequestCertificateChange(certRoute, CertificateChangeKind.TrustStore);
        else if (store.Id == CertStoreId.Own)
            RequestCertificateChange(certRoute, CertificateChangeKind.OwnCertificate);

        RouteCertificatePublisher.PublishSummary(route, certRoute);

        // For example, an own-store import with warning W reads "Certificate imported. W Route
        // reloading to apply the new application-instance certificate."; a rejected-store import
        // gets no suffix.
        var message = "Certificate imported.";
        if (!string.IsNullOrEmpty(info.Warning)) message += $" {info.Warning}";
        if (store.Id == CertStoreId.Own)
            message += " Route reloading to apply the new application-instance certificate.";
        else if (store.Id is CertStoreId.Trusted or CertStoreId.Issuer)
            message += " Route reconnecting to apply.";

        return Ok(requestId, op, route, info, message);
    }

    // ---------- shared helpers ----------

    private static void RequestCertificateChange(ICertificateManagedRoute certRoute, CertificateChangeKind changeKind)
    {
        // The returned task is discarded, so the caller replies without waiting, and this method
        // never observes the outcome of the reconnect.
        _ = certRoute.RequestReconnectAsync(changeKind);
    }

    private static bool TryGetCertRoute(string routeName, out ICertificateManagedRoute certRoute)
    {
        certRoute = null;
        // Route names match ignoring case, and the first matching entry wins.
        var routeEntry = RouteHandler.MonitoredRoutes.FirstOrDefault(kv => kv.Key.Equals(routeName, StringComparison.OrdinalIgnoreCase));
        if (routeEntry.Value is ICertificateManagedRoute cmr) { certRoute = cmr; return true; }
        return false;
    }

    private static CertStoreInfo RequireStore(IReadOnlyList<CertStoreInfo> stores, Newtonsoft.Json.Linq.JObject req)
    {
        var wire = (string?)req["store"] ?? "";
        // A missing store becomes "" and fails TryParse, giving the same error as an unknown name.
        if (!CertStoreIds.TryParse(wire, out var id))
            throw new ArgumentException($"Invalid or missing 'store' (got '{wire}'). Expected own/trusted/rejected/issuer.");
        return RequireStoreById(stores, id);
    }

    private static CertStoreInfo RequireStoreById(IReadOnlyList<CertStoreInfo> stores, CertStoreId id)
    {
        // If several stores share an id, only the first is used.
        var store = stores.FirstOrDefault(s => s.Id == id);
        if (store == null)
            throw new ArgumentException($"Store '{CertStoreIds.ToWire(id)}' is not available on this route.");
        return store;
    }

    private static string RequireThumbprint(Newtonsoft.Json.Linq.JObject req)
    {
        // Only trimmed. Case and separators reach the store service as given.
        var t = ((string?)req["thumbprint"] ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t)) throw new ArgumentException("'thumbprint' is required.");
        return t;
    }

    private static string DecodeArgument(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
            throw new ArgumentException("Empty certificate command payload.");

        // Accepts three forms: a cert64: prefix followed by base64, raw JSON starting with '{'
        // returned unchanged, or bare base64 without the prefix, which also falls through to
        // decoding.
        var trimmed = argument.Trim();
        if (trimmed.StartsWith(Cert64Prefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(Cert64Prefix.Length);
        else if (trimmed.StartsWith("{"))
            return trimmed;

        // Same space-to-'+' step as import, so whitespace skipping by the decoder cannot shift the
        // bytes.
        trimmed = trimmed.Replace(' ', '+');
        var bytes = Convert.FromBase64String(trimmed);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static object StoresToData(IReadOnlyList<CertStoreInfo> stores) =>
        stores.Select(s => new
        {
            store = CertStoreIds.ToWire(s.Id),
            displayName = s.DisplayName,
            readOnly = s.ReadOnly,
            path = s.Path,
        }).ToList();

    /// <summary>
    /// Message holds the whole JSON reply. Data is serialized under "data", and message defaults to
    /// empty.
    /// </summary>
    private static Commands.CommandResult Ok(string requestId, string op, string route, object data, string message = "") =>
        new()
        {
            Success = true,
            Message = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                requestId,
                op,
                success = true,
                route,
                message,
                data,
            }, Newtonsoft.Json.Formatting.None, JsonSettings),
        };

    /// <summary>
    /// Failure replies carry no data property, only the echo fields and the message.
    /// </summary>
    private static Commands.CommandResult Fail(string requestId, string op, string route, string message) =>
        new()
        {
            Success = false,
            Message = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                requestId,
                op,
                success = false,
                route,
                message,
            }, Newtonsoft.Json.Formatting.None, JsonSettings),
        };
}

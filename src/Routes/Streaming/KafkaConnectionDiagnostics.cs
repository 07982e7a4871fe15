/*
 * Turns Kafka client errors into one-line operator messages. IsOperationalIssue separates
 * missing-topic errors, matched by reason text or error code, from connection failures, and
 * FormatTopicUnavailable words the missing-topic case. FormatFailure, also reached through
 * FormatForLog, adds at most one cause hint, chosen by the first matching substring of the error.
 * When metadata is supplied, it then compares the advertised broker ports with the bootstrap port.
 * Ports are read from the bootstrap address after its last colon and from host:port fragments in
 * the error text.
 */
using System.Text.RegularExpressions;
using Confluent.Kafka;

namespace TalroTix.Routes.Streaming;

/// <summary>
/// Maps raw librdkafka / Confluent.Kafka errors to actionable text for operators:
/// what address we use, what the advertised metadata implies, and what to change.
/// </summary>
internal static class KafkaConnectionDiagnostics
{
    private static readonly Regex HostPortPattern = new(
        @"(?:[a-zA-Z0-9._-]+):(\d{2,5})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when the error is a missing/deleted topic or partition.</summary>
    public static bool IsOperationalIssue(Error? error)
    {
        if (error is null) return false;
        // True if either the reason text or the code marks a missing topic. A null error is never
        // operational.
        return IsOperationalIssue(error.Reason) || IsOperationalErrorCode(error.Code);
    }

    /// <summary>True for topic-level issues described in the error text.</summary>
    public static bool IsOperationalIssue(string? reason)
    {
        // All tests are case-insensitive substring checks, so the upper-case code name appearing
        // in free text also matches.
        if (string.IsNullOrWhiteSpace(reason)) return false;
        return reason.Contains("Unknown topic or partition", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("Unknown topic", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("Subscribed topic not available", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("UNKNOWN_TOPIC_OR_PARTITION", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOperationalErrorCode(ErrorCode code)
    {
        return code switch
        {
            ErrorCode.UnknownTopicOrPart => true,
            ErrorCode.Local_UnknownTopic => true,
            ErrorCode.UnknownTopicId => true,
            _ => false
        };
    }

    /// <summary>Connected to the cluster but the subscribed topic list doesn't exist.</summary>
    public static string FormatTopicUnavailable(
        KafkaConfig? config,
        IReadOnlyList<string>? topics,
        string? rawError)
    {
        // A null config or null address gives "(not set)". A blank address trims to an empty
        // string instead.
        var bootstrap = config?.BrokerAddress?.Trim() ?? "(not set)";
        // Names differing only in case are listed once, keeping the first spelling.
        var topicList = topics is { Count: > 0 }
            ? string.Join(", ", topics.Distinct(StringComparer.OrdinalIgnoreCase))
            : "(consume topics from route configuration)";
        var error = string.IsNullOrWhiteSpace(rawError) ? "Topic not available." : rawError.Trim();

        return $"Connected to Kafka at {bootstrap}, but consume topic(s) are not available: {topicList}. " +
               $"({error}) Create the topic(s) on the cluster (e.g. kafka-topics --create) and the route will turn green.";
    }

    /// <summary>
    /// Builds a single message with root cause when possible and operator guidance.
    /// Metadata (if present) is used to compare advertised broker endpoints with BROKER_ADDRESS.
    /// </summary>
    /// <param name="metadata">Cluster metadata on success; pass <c>null</c> on API failures.</param>
    /// <param name="context">Short label, e.g. "metadata-probe".</param>
    public static string FormatFailure(
        KafkaConfig? config,
        string? rawError,
        Metadata? metadata = null,
        string? context = null)
    {
        var bootstrap = config?.BrokerAddress?.Trim() ?? "(not set)";
        var error = string.IsNullOrWhiteSpace(rawError) ? "Unknown error." : rawError.Trim();
        var bootstrapPort = TryParsePort(bootstrap);
        // Materialised once because DescribeConnectionRefused enumerates it more than once.
        var errorPorts = ExtractPorts(error).ToList();

        var sb = new System.Text.StringBuilder();
        // The result has the shape "[context] error — hint — endpoint hint", with each part left
        // out when absent.
        if (!string.IsNullOrWhiteSpace(context))
            sb.Append('[').Append(context).Append("] ");
        sb.Append(error);

        // Branches are tried in order and only the first match adds a hint. An error mentioning
        // both "Connection refused" and "timed out" gets only the refused hint, and an error
        // matching none gets no cause hint.
        if (error.Contains("Failed to resolve", StringComparison.OrdinalIgnoreCase)
            || error.Contains("nodename nor servname", StringComparison.OrdinalIgnoreCase)
            || error.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase))
        {
            AppendHint(sb, DescribeDnsFailure(bootstrap));
        }
        else if (error.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
        {
            AppendHint(sb, DescribeConnectionRefused(bootstrap, bootstrapPort, errorPorts, error));
        }
        else if (error.Contains("Disconnected while requesting ApiVersion", StringComparison.OrdinalIgnoreCase)
                 || error.Contains("api.version.request", StringComparison.OrdinalIgnoreCase))
        {
            // A blank or missing protocol is shown as PLAINTEXT in the hint.
            var security = config?.SecurityProtocol?.Trim();
            if (string.IsNullOrWhiteSpace(security))
                security = "PLAINTEXT";
            AppendHint(sb,
                "Kafka closed the connection during the API version handshake. " +
                "Often SECURITY_PROTOCOL does not match the listener (PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL), " +
                "or the target is not a Kafka broker. " +
                $"Confirm SECURITY_PROTOCOL is '{security}' and that {bootstrap} points at a matching Kafka listener.");
        }
        else if (error.Contains("SASL authentication failed", StringComparison.OrdinalIgnoreCase)
                 || error.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase)
                 || (error.Contains("SASL", StringComparison.OrdinalIgnoreCase)
                     && error.Contains("failed", StringComparison.OrdinalIgnoreCase)
                     && !error.Contains("timed out", StringComparison.OrdinalIgnoreCase)))
        {
            // Reached by either explicit phrase, or by any text containing both SASL and failed
            // unless it also says timed out. That last case falls to the timeout branch below.
            AppendHint(sb,
                "SASL authentication failed. Verify SASL_MECHANISM, SASL_USERNAME, and SASL_PASSWORD " +
                "match the broker listener. For managed clusters use SECURITY_PROTOCOL SASL_SSL with " +
                "SCRAM-SHA-512 or SCRAM-SHA-256.");
        }
        else if (error.Contains("brokers are down", StringComparison.OrdinalIgnoreCase)
                 || error.Contains("All broker connections are down", StringComparison.OrdinalIgnoreCase))
        {
            AppendHint(sb,
                $"No broker accepted a connection at bootstrap {bootstrap}. " +
                "Verify the cluster is running, the address is correct, and the broker process is reachable from this host.");
        }
        else if (error.Contains("Timed out", StringComparison.OrdinalIgnoreCase)
                 || error.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            AppendHint(sb,
                $"No timely response from {bootstrap}. The cluster may still be starting, a firewall may be blocking traffic, " +
                "or metadata may advertise endpoints that are not reachable from where Calrorel runs.");
        }

        // Added whenever metadata lists at least one broker, regardless of which branch above
        // matched.
        if (metadata is not null && metadata.Brokers.Count > 0)
            AppendHint(sb, DescribeMetadataEndpoints(bootstrap, bootstrapPort, metadata));

        return sb.ToString();
    }

    /// <summary>Single-line text for logging failures.</summary>
    public static string FormatForLog(KafkaConfig? config, Error? error, string? context = null)
    {
        // The code is appended unless it is ErrorCode.Unknown: reason X with code
        // UnknownTopicOrPart becomes "X (code: UnknownTopicOrPart)". No metadata is passed, so log
        // lines never carry the endpoint comparison.
        var reason = error?.Reason ?? "Unknown Kafka error.";
        if (error is not null && error.Code != ErrorCode.Unknown)
            reason = $"{reason} (code: {error.Code})";

        return FormatFailure(config, reason, null, context);
    }

    private static void AppendHint(System.Text.StringBuilder sb, string? hint)
    {
        // Blank hints, including a null from DescribeMetadataEndpoints, add no separator.
        if (string.IsNullOrWhiteSpace(hint)) return;
        sb.Append(" — ").Append(hint);
    }

    private static string DescribeDnsFailure(string bootstrap) =>
        "Bootstrap hostname in BROKER_ADDRESS (" + bootstrap + ") cannot be resolved from this host. " +
        "Use a hostname or IP that Calrorel can reach (often the client-facing listener, not an internal-only broker name).";

    private static string DescribeConnectionRefused(
        string bootstrap,
        int? bootstrapPort,
        IReadOnlyList<int> errorPorts,
        string reason)
    {
        // Error ports other than the bootstrap port take priority. With bootstrap localhost:9092,
        // error ports 9092 and 29092 give the redirect message naming 29092, only 9092 gives the
        // nothing-listening message, and no port gives the plain refusal line.
        var isCoordinator = reason.Contains("GroupCoordinator", StringComparison.OrdinalIgnoreCase);
        var bootstrapInMessage = bootstrapPort.HasValue && errorPorts.Any(p => p == bootstrapPort.Value);
        // Without a bootstrap port, every error port counts as other.
        var otherPorts = errorPorts
            .Where(p => !bootstrapPort.HasValue || p != bootstrapPort.Value)
            .Distinct()
            .ToList();

        if (otherPorts.Count > 0)
        {
            var portList = string.Join(", ", otherPorts);
            // GroupCoordinator in the text only changes the wording, not the choice of message.
            var coordinatorNote = isCoordinator
                ? "group coordinator "
                : "broker ";
            return
                $"Bootstrap is {bootstrap}, but Kafka redirected the client to {coordinatorNote}" +
                $"port(s) {portList} where nothing accepted the connection. " +
                "This usually means advertised.listeners (or equivalent) exposes an address or port that clients cannot use " +
                "from this network. Align BROKER_ADDRESS with a listener clients can reach, or fix broker advertised endpoints.";
        }

        if (bootstrapInMessage)
        {
            return
                "Nothing is accepting TCP connections at " + bootstrap + ". " +
                "Confirm the broker is running and BROKER_ADDRESS uses the correct host and port for this deployment.";
        }

        return "TCP connection refused while reaching Kafka via " + bootstrap + ".";
    }

    private static string? DescribeMetadataEndpoints(string bootstrap, int? bootstrapPort, Metadata metadata)
    {
        // Brokers with a blank host are shown as ":port".
        var advertised = metadata.Brokers
            .Select(b => string.IsNullOrWhiteSpace(b.Host) ? $":{b.Port}" : $"{b.Host}:{b.Port}")
            .Distinct()
            .ToList();

        if (advertised.Count == 0)
            return null;

        var list = string.Join(", ", advertised);

        // Without a bootstrap port no comparison is possible, so only the list is returned.
        if (!bootstrapPort.HasValue)
            return "Brokers returned in metadata: " + list + ".";

        // Compares ports only, not hosts. Bootstrap localhost:9092 with broker kafka:9092 returns
        // null, while kafka:29092 is reported as mismatched.
        var mismatched = metadata.Brokers
            .Where(b => b.Port != bootstrapPort.Value)
            .Select(b => $"{b.Host}:{b.Port}")
            .Distinct()
            .ToList();

        if (mismatched.Count == 0)
            return null;

        return
            $"Metadata advertises {list} while bootstrap is {bootstrap}. " +
            "Clients must be able to open connections to every advertised broker endpoint; check listener configuration for: " +
            string.Join(", ", mismatched) + ".";
    }

    private static int? TryParsePort(string bootstrapServers)
    {
        if (string.IsNullOrWhiteSpace(bootstrapServers))
            return null;

        // Uses the last colon, so "a:9092,b:9093" yields 9093. "host", "host:" and non-numeric
        // text after the colon all yield null.
        var lastColon = bootstrapServers.LastIndexOf(':');
        if (lastColon < 0 || lastColon >= bootstrapServers.Length - 1)
            return null;

        return int.TryParse(bootstrapServers.AsSpan(lastColon + 1), out var port) ? port : null;
    }

    private static IEnumerable<int> ExtractPorts(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        // Ports are yielded lazily in the order they appear, duplicates included;
        // DescribeConnectionRefused removes repeats itself.
        foreach (Match match in HostPortPattern.Matches(text))
        {
            if (int.TryParse(match.Groups[1].Value, out var port))
                yield return port;
        }
    }
}

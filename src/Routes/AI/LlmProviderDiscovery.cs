/*
 * Builds a status report for four LLM backends and publishes it. DiscoverProviders resolves an
 * Ollama base URL and three API keys from its argument, the secret store or the environment. It
 * then calls the four Probe methods one after another. Each probe catches its own exceptions and
 * returns its own JObject, so one failing backend does not stop the others. The entries go under
 * providers with a UTC timestamp, are serialized once as indented JSON, published to the station
 * topic and returned as the command message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Routes.AI;

/// <summary>
/// LLM Provider Discovery — Probes available LLM backends (Ollama, OpenAI-compatible,
/// Anthropic, Mistral) and returns provider status + model inventory.
///
/// Published to $SYS/Calrorel/AI/Providers. Uses short timeouts so a
/// probe does not block for long.
///
/// Providers probed (independently):
///   1. Ollama        — local (configurable via OLLAMA_HOST env var)
///   2. OpenAI        — via OPENAI_API_KEY env var
///   3. Mistral       — via MISTRAL_API_KEY env var
///   4. Anthropic     — via ANTHROPIC_API_KEY env var
///
/// Payload shape:
///   { timestamp, providers: { ollama, openai, mistral, anthropic } }
///   each: { reachable, error?, base_url?, model_count?, models? }
/// </summary>
public static class LlmProviderDiscovery
{
    /// <summary>
    /// Applied to each HttpClient as its whole-request timeout; because the probes run one after
    /// another, four endpoints that all time out can hold the call for about 4 × 8 = 32 seconds
    /// before it publishes.
    /// </summary>
    private const int TimeoutSeconds = 8;

    public static CommandResult DiscoverProviders(string argument)
    {
        var result = new CommandResult();

        string? ollamaUrl = null;
        string? openaiKey = null, mistralKey = null, anthropicKey = null;

        // An empty or whitespace argument skips parsing, leaving all four values null so each
        // falls through to the secret store and environment below.
        if (!string.IsNullOrWhiteSpace(argument))
        {
            try
            {
                // Anything that is not a JSON object, including valid JSON such as an array, makes
                // JObject.Parse throw and is taken as an Ollama URL in the catch. A key absent
                // from the object stays null and falls back below. A key present as an empty
                // string is not null, so ??= keeps it: "openaiKey": "" disables the OpenAI probe
                // even when a secret is set.
                var p = JObject.Parse(argument);
                ollamaUrl    = p["ollamaUrl"]?.ToString();
                openaiKey    = p["openaiKey"]?.ToString();
                mistralKey   = p["mistralKey"]?.ToString();
                anthropicKey = p["anthropicKey"]?.ToString();
            }
            catch
            {
                // Plain string argument — treat as Ollama URL
                ollamaUrl = argument.Trim();
            }
        }

        // A value from the argument wins, then the secret store, then the environment variable
        // (both return "" for an unset name, which counts as unset). A missing key becomes the
        // empty string, which the probes report as "not configured" without making a request.
        static string? Set(string value) => string.IsNullOrEmpty(value) ? null : value;
        // The localhost default applies only when all three sources are empty or null. An explicit
        // "" from the argument is kept, and new Uri then fails inside ProbeOllama, so the entry
        // reports that exception.
        ollamaUrl    ??= Set(EnvManager.GetSecret("OLLAMA_HOST"))       ?? Set(EnvManager.GetEnv("OLLAMA_HOST"))       ?? "http://localhost:11434";
        openaiKey    ??= Set(EnvManager.GetSecret("OPENAI_API_KEY"))    ?? Set(EnvManager.GetEnv("OPENAI_API_KEY"))    ?? "";
        mistralKey   ??= Set(EnvManager.GetSecret("MISTRAL_API_KEY"))   ?? Set(EnvManager.GetEnv("MISTRAL_API_KEY"))   ?? "";
        anthropicKey ??= Set(EnvManager.GetSecret("ANTHROPIC_API_KEY")) ?? Set(EnvManager.GetEnv("ANTHROPIC_API_KEY")) ?? "";

        // Probes block in this fixed order; since each catches its own exceptions, all four
        // entries are produced.
        var ollama    = ProbeOllama(ollamaUrl);
        var openai    = ProbeOpenAI(openaiKey);
        var mistral   = ProbeMistral(mistralKey);
        var anthropic = ProbeAnthropic(anthropicKey);

        var providers = new JObject
        {
            ["ollama"]    = ollama,
            ["openai"]    = openai,
            ["mistral"]   = mistral,
            ["anthropic"] = anthropic
        };

        // UTC with millisecond precision and a literal Z suffix, independent of the host's time
        // zone.
        var payload = new JObject
        {
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["providers"] = providers
        };

        // Serialized once, so the published payload and the returned message are the same text.
        var payloadStr = payload.ToString(Newtonsoft.Json.Formatting.Indented);

        StationRuntime.SendPublishOfTopic(
            "$SYS/Calrorel/AI/Providers",
            payloadStr,
            "LlmProviderDiscovery",
            0,
            true);

        // Success is set whatever the probes found; unreachable backends show only through
        // reachable and error inside the payload.
        result.Success = true;
        result.Message = payloadStr;
        return result;
    }

    /// <summary>
    /// Unlike the keyed probes, it has no configuration check and always sends a request. It reads
    /// the name of each item in the models array of the /api/tags reply.
    /// </summary>
    private static JObject ProbeOllama(string baseUrl)
    {
        var entry = new JObject { ["base_url"] = baseUrl };

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            var response = http.GetAsync("/api/tags").GetAwaiter().GetResult();

            // A non-success status returns early with only the numeric code, e.g. "HTTP 404",
            // leaving model_count and models unset.
            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"] = $"HTTP {(int)response.StatusCode}";
                return entry;
            }

            var body  = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var tags  = JObject.Parse(body);
            // If models is missing or not an array, names is empty and the probe still reports
            // reachable with model_count 0. Items without a name are dropped, and the rest are
            // sorted with the default string comparer.
            var models = tags["models"] as JArray;
            var names  = models?
                .Select(m => m["name"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n)
                .ToList() ?? new List<string?>();

            entry["reachable"]   = true;
            entry["model_count"] = names.Count;
            entry["models"]      = JArray.FromObject(names!);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            // A timeout, refused connection or unparsable body all mark the backend unreachable;
            // the inner exception's message is used when there is one, otherwise the outer
            // message.
            entry["error"]     = ex.InnerException?.Message ?? ex.Message;
        }

        return entry;
    }

    /// <summary>
    /// Checks the key before any network call. On success it lists the id of each item in the data
    /// array of /v1/models, the same shape ProbeMistral and ProbeAnthropic read.
    /// </summary>
    private static JObject ProbeOpenAI(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.openai.com" };

        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"]     = "API key not configured — set OPENAI_API_KEY secret or env var";
            return entry;
        }

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("https://api.openai.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            // A rejected key comes back as a non-success status handled below, not as an
            // exception.
            http.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
            var response = http.GetAsync("/v1/models").GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"]     = $"HTTP {(int)response.StatusCode}";
                return entry;
            }

            var body   = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var data   = JObject.Parse(body);
            var models = data["data"] as JArray;
            var names  = models?
                .Select(m => m["id"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n)
                .ToList() ?? new List<string?>();

            entry["reachable"]   = true;
            entry["model_count"] = names.Count;
            entry["models"]      = JArray.FromObject(names!);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"]     = ex.InnerException?.Message ?? ex.Message;
        }

        return entry;
    }

    /// <summary>
    /// Same flow as ProbeOpenAI against the Mistral host, with its own not-configured message.
    /// </summary>
    private static JObject ProbeMistral(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.mistral.ai" };

        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"]     = "API key not configured — set MISTRAL_API_KEY secret or env var";
            return entry;
        }

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("https://api.mistral.ai"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            http.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
            var response = http.GetAsync("/v1/models").GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"]     = $"HTTP {(int)response.StatusCode}";
                return entry;
            }

            var body   = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var data   = JObject.Parse(body);
            var models = data["data"] as JArray;
            var names  = models?
                .Select(m => m["id"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n)
                .ToList() ?? new List<string?>();

            entry["reachable"]   = true;
            entry["model_count"] = names.Count;
            entry["models"]      = JArray.FromObject(names!);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"]     = ex.InnerException?.Message ?? ex.Message;
        }

        return entry;
    }

    private static JObject ProbeAnthropic(string apiKey)
    {
        var entry = new JObject { ["base_url"] = "https://api.anthropic.com" };

        if (string.IsNullOrEmpty(apiKey))
        {
            entry["reachable"] = false;
            entry["error"]     = "API key not configured — set ANTHROPIC_API_KEY secret or env var";
            return entry;
        }

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("https://api.anthropic.com"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            // This API takes the key in x-api-key rather than a Bearer Authorization header, and
            // the anthropic-version header is sent with it.
            http.DefaultRequestHeaders.Add("x-api-key", apiKey);
            http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            var response = http.GetAsync("/v1/models").GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                entry["reachable"] = false;
                entry["error"]     = $"HTTP {(int)response.StatusCode}";
                return entry;
            }

            var body   = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var data   = JObject.Parse(body);
            var models = data["data"] as JArray;
            var names  = models?
                .Select(m => m["id"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n)
                .ToList() ?? new List<string?>();

            entry["reachable"]   = true;
            entry["model_count"] = names.Count;
            entry["models"]      = JArray.FromObject(names!);
        }
        catch (Exception ex)
        {
            entry["reachable"] = false;
            entry["error"]     = ex.InnerException?.Message ?? ex.Message;
        }

        return entry;
    }
}

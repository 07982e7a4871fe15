using TalroTix.Routes.Base;
using TalroTix.Station;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// An AI agent route that uses an LLM with the broker's MCP tools
    /// for natural language automation.
    /// </summary>
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {

        // ==================== IMAGE HELPERS ====================

        /// <summary>
        /// True when the underlying LLM provider requires safe function names
        /// (no dots). Most OpenAI-compatible providers (LM Studio, OpenAI, Mistral,
        /// vLLM) reject dotted names like "file.read_text" once a tools array is
        /// present. Ollama accepts dots natively.
        /// </summary>
        private bool ProviderRequiresSafeNames =>
            !_config.Provider.Equals("ollama", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Convert dotted tool names to safe form for strict providers.
        /// "file.read_text" → "file__read_text"
        /// </summary>
        private static string SanitizeToolName(string name) => name.Replace(".", "__");

        /// <summary>
        /// Restore dotted form from a sanitized response name.
        /// "file__read_text" → "file.read_text"
        /// Used on the inbound path so downstream tool routing (which splits on '.')
        /// still resolves correctly after a strict provider returned the safe form.
        /// </summary>
        private static string RestoreToolName(string name) => name.Replace("__", ".");

        /// <summary>
        /// Truncate large JSON tool results so they don't blow up the LLM context.
        /// Keeps the first maxChars, adds a notice that data is truncated.
        /// For JSON arrays, keeps first 20 items and adds "truncated" metadata.
        /// </summary>
        private static string TruncateLargeResult(string result, int maxChars)
        {
            // Try to extract JSON array and truncate to first N items
            try
            {
                // A result that is not valid JSON throws here. The catch below then moves on to
                // plain character truncation.
                var json = JToken.Parse(result);

                if (json is JObject obj)
                {
                    // Only a "result" or "rows" array with at least one item is sampled, and
                    // "result" is checked first. Any other object shape goes to the length check
                    // at the bottom.
                    if (obj["result"] is JArray arrResult && arrResult.Count > 0)
                    {
                        return SampleJsonArray(obj, "result", arrResult, maxChars);
                    }
                    if (obj["rows"] is JArray arrRows && arrRows.Count > 0)
                    {
                        return SampleJsonArray(obj, "rows", arrRows, maxChars);
                    }
                }

                // Any non-empty array is always wrapped, even when it is short. Three records come
                // back as an object with _truncated set to true, _total_records 3 and _sample_size
                // 3.
                if (json is JArray arr && arr.Count > 0)
                {
                    var sampleSize = Math.Min(20, arr.Count);
                    var sample = new JArray(arr.Take(sampleSize));
                    return new JObject
                    {
                        { "_truncated", true },
                        { "_total_records", arr.Count },
                        { "_sample_size", sampleSize },
                        { "_message", $"Data too large ({arr.Count} records). Showing first {sampleSize}. For full analysis, use broker.run_python to read from the MQTT topic directly." },
                        { "sample", sample }
                    }.ToString(Formatting.None);
                }
            }
            catch { }

            // A null result is returned unchanged. JToken.Parse(null) throws, and that exception
            // is swallowed above.
            if (result == null || result.Length <= maxChars)
                return result;

            // Fallback: plain text truncation with notice
            return result.Substring(0, maxChars) + $"\n\n[TRUNCATED — original was {result.Length} chars. Data is too large to process directly. Use broker.run_python to analyze this data. The full data is available on the MQTT topic.]";
        }

        /// <summary>
        /// Shared helper for safe object truncation methods.
        /// Builds a valid JSON structure containing sampled items.
        /// </summary>
        private static string SampleJsonArray(JObject container, string fieldName, JArray array, int maxChars)
        {
            var sampleSize = Math.Min(20, array.Count);
            var sample = new JArray(array.Take(sampleSize));

            // This changes the parsed container in place. Because it was freshly parsed from the
            // string, the caller's original text is not affected.
            container[fieldName] = sample;
            container["_truncated"] = true;
            container["_total_records"] = array.Count;
            container["_sample_size"] = sampleSize;
            container["_message"] = $"Data truncated: {array.Count} total records, showing first {sampleSize}. For full statistical analysis, use broker.run_python.";

            var jsonStr = container.ToString(Formatting.None);

            // Enforce final character limit, if the larger metadata breaks it
            if (jsonStr.Length > maxChars)
            {
                // A hard cut here can split the JSON in the middle of a token, so the output may
                // no longer parse. It is capped at maxChars all the same.
                return jsonStr.Substring(0, maxChars);
            }

            return jsonStr;
        }

        /// <summary>
        /// Detect if a string is a base64 image data URL or raw base64 image.
        /// Supports data URL format: data:image/png;base64,iVBOR...
        /// </summary>
        private static bool IsImageData(string? data, out string? mediaType, out string? rawBase64)
        {
            // data URL format
            if (data != null && data.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                var semicolon = data.IndexOf(';');
                var comma = data.IndexOf(',');
                // Index 5 is just past "data:". The check requires a ';' after the media type and
                // a ',' after that. For "data:image/png;base64,AAA" this gives semicolon 14 and
                // mediaType "image/png".
                if (semicolon > 5 && comma > semicolon)
                {
                    mediaType = data.Substring(5, semicolon - 5); // e.g. "image/png"
                    rawBase64 = data.Substring(comma + 1);
                    return true;
                }
            }

            mediaType = null;
            rawBase64 = null;
            return false;
        }

        /// <summary>
        /// Detect if a string is a base64 PDF data URL.
        /// Supports: data:application/pdf;base64,JVBERi0x...
        /// </summary>
        private static bool IsPdfData(string? data, out string? rawBase64)
        {
            if (data != null && data.StartsWith("data:application/pdf", StringComparison.OrdinalIgnoreCase))
            {
                var comma = data.IndexOf(',');
                // Only the comma is needed here. Everything after the first ',' is taken as the
                // base64 body, whatever parameters come before it.
                if (comma > 0)
                {
                    rawBase64 = data.Substring(comma + 1);
                    return true;
                }
            }
            rawBase64 = null;
            return false;
        }

        /// <summary>
        /// Extract text from a base64-encoded PDF using PdfPig.
        /// Caps at maxPages to prevent massive context usage.
        /// </summary>
        private static string ExtractPdfText(string base64Pdf, int maxPages = 50)
        {
            // Convert.FromBase64String throws FormatException on bad input. BuildPdfMessage
            // catches this and returns a text notice instead.
            var bytes = Convert.FromBase64String(base64Pdf);
            using var stream = new MemoryStream(bytes);
            using var doc = PdfDocument.Open(stream);
            var sb = new StringBuilder();
            // PdfPig pages are numbered from 1, so the loop runs from 1 to pageCount inclusive. A
            // 60-page PDF with maxPages 50 prints pages 1 to 50 and then "10 more pages".
            var pageCount = Math.Min(doc.NumberOfPages, maxPages);

            for (var i = 1; i <= pageCount; i++)
            {
                var page = doc.GetPage(i);
                sb.AppendLine($"--- Page {i} ---");
                sb.AppendLine(page.Text);
            }

            if (doc.NumberOfPages > maxPages)
                sb.AppendLine($"[...truncated, {doc.NumberOfPages - maxPages} more pages]");

            return sb.ToString();
        }

        /// <summary>
        /// Convert messages for provider compatibility. Detects image data in content
        /// (from tool_image or image-containing text messages) and converts to the
        /// provider's vision format.
        ///
        /// Image data from tool results is injected as a paired user message
        /// so the model can immediately act on it in the same round.
        /// </summary>
        private List<object> ConvertMessagesForProvider(List<object> messages)
        {
            var provider = _config.Provider.ToLowerInvariant();
            var result = new List<object>();
            // Collect pending image/PDF attachments from tool results to inject after the current tool message
            var pendingAttachments = new List<object>();

            for (int i = 0; i < messages.Count; i++)
            {
                var msg = messages[i];
                // Every message is normalized to a JObject so that anonymous objects, dictionaries
                // and JTokens can all be read in the same way.
                var jo = JObject.FromObject(msg);
                var role = jo["role"]?.ToString() ?? "";
                var contentToken = jo["content"];
                // Content that is already an array, such as earlier converted vision content, is
                // not a string. It skips every check and is passed through.
                var content = contentToken != null && contentToken.Type == JTokenType.String ? contentToken.ToString() : null;

                // Flush any pending attachments from a previous tool message
                // as a user message BEFORE the next non-tool message continues
                if (role != "tool" && pendingAttachments.Count > 0)
                {
                    result.AddRange(pendingAttachments);
                    pendingAttachments.Clear();
                }

                // Check if content is raw image data — convert to vision format
                string? mediaType, rawBase64;
                if (content != null && IsImageData(content, out mediaType, out rawBase64))
                {
                    result.Add(BuildImageMessage(provider, role, "", content, mediaType!, rawBase64!));
                    continue;
                }

                // Check if content is raw PDF data — hard limit on size
                string? rawPdfBase64;
                if (content != null && IsPdfData(content, out rawPdfBase64))
                {
                    // MaxPdfBase64Chars limits the base64 length, not the decoded size. Base64 is
                    // about 4/3 of the raw byte count.
                    if (rawPdfBase64!.Length > MaxPdfBase64Chars)
                    {
                        result.Add(new { role, content = "[PDF rejected: exceeds 10 MB size limit. Please provide a smaller document.]" });
                        continue;
                    }
                    result.Add(BuildPdfMessage(provider, role, "", rawPdfBase64));
                    continue;
                }

                // Check if content contains an image JSON block (user sends image with text)
                // Format: {"text": "describe this", "image": "data:image/png;base64,..."}
                if (content != null && content.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        var payload = JObject.Parse(content);
                        var text = payload["text"]?.ToString() ?? "";
                        var image = payload["image"]?.ToString();

                        if (image != null && IsImageData(image, out mediaType, out rawBase64))
                        {
                            result.Add(BuildImageMessage(provider, role, text, image, mediaType!, rawBase64!));
                            continue;
                        }

                        // Check for PDF in the same format
                        var pdf = payload["pdf"]?.ToString();
                        if (pdf != null && IsPdfData(pdf, out rawPdfBase64))
                        {
                            if (rawPdfBase64!.Length > MaxPdfBase64Chars)
                            {
                                result.Add(new { role, content = text + "\n\n[PDF rejected: exceeds 10 MB size limit. Please provide a smaller document.]" });
                                continue;
                            }
                            result.Add(BuildPdfMessage(provider, role, text, rawPdfBase64));
                            continue;
                        }
                    }
                    catch { } // Not valid JSON, treat as plain text
                }

                // Check tool messages for image data in tool_image (result.image) or tool_pdf (result.pdf).
                // The tool message is kept as is; the image/PDF is queued as a paired attachment message.
                if (role == "tool" && content != null)
                {
                    try
                    {
                        var payload = JObject.Parse(content);
                        // The image is looked for in "result" first, then in "payload". A JSON
                        // object in "result" turns into its text form and will not match the data
                        // URL prefix.
                        var data = payload["result"]?.ToString() ?? payload["payload"]?.ToString();

                        if (data != null && IsImageData(data, out mediaType, out rawBase64))
                        {
                            // The tool message is kept unchanged so its tool_call_id still pairs
                            // with the assistant call. The image travels separately as a user
                            // message.
                            result.Add(msg);
                            // Queue as user message — model will see both tool result and image together
                            pendingAttachments.Add(BuildImageMessage(provider, "user",
                                "Here is the image from the tool result. Analyze it.",
                                data, mediaType!, rawBase64!));
                            continue;
                        }

                        if (data != null && IsPdfData(data, out rawPdfBase64))
                        {
                            result.Add(msg);
                            // A tool PDF over the limit is dropped without any notice. The tool
                            // message itself is still sent.
                            if (rawPdfBase64!.Length <= MaxPdfBase64Chars)
                            {
                                pendingAttachments.Add(BuildPdfMessage(provider, "user",
                                    "Here is the PDF document from the tool result. Analyze it.",
                                    rawPdfBase64));
                            }
                            continue;
                        }
                    }
                    catch { } // Not valid JSON
                }

                // Default: pass message through unchanged
                result.Add(msg);
            }

            // Flush any remaining attachments
            if (pendingAttachments.Count > 0)
                result.AddRange(pendingAttachments);

            return result;
        }

        /// <summary>
        /// Build a provider-specific image message.
        /// </summary>
        private static object BuildImageMessage(string provider, string role, string text, string dataUrl, string mediaType, string rawBase64)
        {
            if (string.IsNullOrEmpty(text)) text = "Describe what you see in this image.";

            switch (provider)
            {
                case "openai":
                case "mistral":
                    // OpenAI format: content array with type:text and type:image_url
                    // Tool role doesn't support arrays — convert tool images to user messages
                    var roleToUse = (role == "tool") ? "user" : role;
                    return new {
                        role = roleToUse,
                        content = new object[] {
                            new { type = "text", text },
                            new { type = "image_url", image_url = new { url = dataUrl, detail = "auto" } }
                        }
                    };

                case "anthropic":
                    // Anthropic format: content array with type:image and type:text
                    var anthRole = (role == "tool") ? "user" : role;
                    return new {
                        role = anthRole,
                        content = new object[] {
                            new { type = "image", source = new { type = "base64", media_type = mediaType, data = rawBase64 } },
                            new { type = "text", text }
                        }
                    };

                case "ollama":
                default:
                    // Ollama /api/chat format: content string + separate images array
                    var ollamaRole = (role == "tool") ? "user" : role;
                    // Ollama takes base64 without the "data:" prefix in a separate images array,
                    // with plain string content.
                    return new { role = ollamaRole, content = text, images = new[] { rawBase64 } };
            }
        }

        /// <summary>
        /// Build a provider-specific PDF document message.
        /// Anthropic supports native PDF. Other providers get text extracted via PdfPig.
        /// </summary>
        private object BuildPdfMessage(string provider, string role, string text, string rawBase64)
        {
            if (string.IsNullOrEmpty(text)) text = "Analyze this PDF document.";

            // Only Anthropic gets the PDF bytes. Every other provider gets PdfPig text, so scanned
            // or image-only pages give little or no text.
            if (provider == "anthropic")
            {
                // Anthropic supports native PDF document blocks
                var pdfRole = (role == "tool") ? "user" : role;
                return new {
                    role = pdfRole,
                    content = new object[] {
                        new { type = "document", source = new { type = "base64", media_type = "application/pdf", data = rawBase64 } },
                        new { type = "text", text }
                    }
                };
            }

            // All other providers: extract text via PdfPig (best for machine-readable PDFs)
            try
            {
                var pdfText = ExtractPdfText(rawBase64, maxPages: 50);
                var pdfel = (role == "tool") ? "user" : role;
                return new { role = pdfel, content = text + "\n\n--- Extracted PDF Content ---\n" + pdfText };
            }
            catch (Exception ex)
            {
                var fallback = (role == "tool") ? "user" : role;
                return new { role = fallback, content = text + "\n\n[PDF text extraction failed: " + ex.Message + ". The PDF was provided but could not be parsed.]" };
            }
        }

        /// <summary>
        /// Build the conversation thread endpoint based on provider.
        /// </summary>
        private string GetChatEndpoint()
        {
            // Only the provider decides the path. Any provider name that is not recognized uses
            // the Ollama /api/chat path.
            return _config.Provider.ToLowerInvariant() switch
            {
                "openai" => "/v1/chat/completions",
                "mistral" => "/v1/chat/completions",
                "anthropic" => "/v1/messages",
                _ => "/api/chat" // Ollama
            };
        }

        /// <summary>
        /// Call the LLM with tools definition for function calling.
        /// Returns the response as JObject.
        /// Supports provider switching (ollama, openai, anthropic, mistral).
        /// </summary>
        private async Task<JObject> CallLlmWithTools(List<object> messages, List<object> tools, CancellationToken cancellationToken = default)
        {
            var provider = _config.Provider.ToLowerInvariant();

            // Convert messages for vision/multimodal providers
            messages = ConvertMessagesForProvider(messages);

            // Non-Ollama providers reject dotted tool names; sanitize on the way out.
            // The response path (ExtractToolCalls) restores the dotted form so
            // downstream tool routing keeps working unchanged.
            if (ProviderRequiresSafeNames && tools.Count > 0)
            {
                var safeTools = new List<object>();
                foreach (var t in tools)
                {
                    var jt = JObject.FromObject(t);
                    var fn = jt["function"]?["name"];
                    // Only the outgoing copy is renamed. The caller's toolsData list keeps its
                    // dotted names, because each item is rebuilt with JObject.FromObject.
                    if (fn != null) jt["function"]["name"] = SanitizeToolName(fn.ToString());
                    safeTools.Add(jt);
                }
                tools = safeTools;
            }

            object payload;

            // Build payload based on provider format
            if (provider == "anthropic")
            {
                // Anthropic format - uses "messages" array with "role", "content", "system" separate
                var systemContent = (string?)null;
                var anthropicMessages = new List<object>();
                foreach (var msg in messages)
                {
                    var m = JObject.FromObject(msg);
                    var role = m["role"]?.ToString();
                    // Anthropic takes the system prompt as a top-level field, not as a message. If
                    // there are several system messages, the last one wins.
                    if (role == "system") systemContent = m["content"]?.ToString();
                    else anthropicMessages.Add(msg);
                }

                var anthropicTools = tools
                    .Select(t => { var f = JObject.FromObject(t)["function"]; return f == null ? null : new { name = f["name"]?.ToString(), description = f["description"]?.ToString(), input_schema = f["parameters"] }; })
                    .Where(t => t != null)
                    .ToList();

                var apiPayload = new Dictionary<string, object>
                {
                    { "model", _config.Model },
                    { "messages", anthropicMessages },
                    { "max_tokens", _config.MaxTokens },
                    { "system", systemContent ?? "" },
                    { "tools", anthropicTools }
                };
                // Temperature is added only when it is set, so the provider default applies
                // otherwise.
                if (_config.Temperature.HasValue)
                    apiPayload["temperature"] = _config.Temperature.Value;

                payload = apiPayload;
            }
            else if (provider == "openai")
            {
                // OpenAI format — tools array
                payload = new {
                    model = _config.Model,
                    messages,
                    tools = tools.Count > 0 ? tools : null,
                    temperature = _config.Temperature,
                    max_tokens = _config.MaxTokens,
                    stream = false
                };
            }
            else if (provider == "mistral")
            {
                // Mistral format — OpenAI-compatible
                payload = new {
                    model = _config.Model,
                    messages,
                    tools = tools.Count > 0 ? tools : null,
                    temperature = _config.Temperature,
                    max_tokens = _config.MaxTokens,
                    stream = false
                };
            }
            else
            {
                // Ollama format (default) — /api/chat
                payload = new {
                    model = _config.Model,
                    messages,
                    tools,
                    stream = false,
                    options = new { temperature = _config.Temperature }
                };
            }

            // NullValueHandling.Ignore leaves out null fields. That drops "tools" when the list is
            // empty and "temperature" when it is unset, for OpenAI and Mistral.
            var json = JsonConvert.SerializeObject(payload, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var endpoint = GetChatEndpoint();

            LogDebug("CallLlmWithTools", $"POST {endpoint} — requestSize={json.Length} chars, tools={tools.Count}, provider={provider}");

            if (_config.Debug)
            {
                var logBody = json.Length > 2000 ? json.Substring(0, 2000) + $"... [{json.Length - 2000} more chars]" : json;
                LogDebug("CallLlmWithTools", $"REQUEST BODY: {logBody}");
            }

            // The endpoint is relative, so _httpClient must already have a BaseAddress for the
            // provider.
            var response = await _httpClient.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                LogDebug("CallLlmWithTools", $"LLM ERROR {(int)response.StatusCode}: {errorBody}");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "AgentRoute", "CallLlmWithTools", $"LLM API error {(int)response.StatusCode} from {_config.Provider}: {errorBody}");
                // Non-success statuses are thrown here after logging. ExecuteTaskAsync catches
                // this and ends the task.
                throw new HttpRequestException($"LLM API returned {(int)response.StatusCode}: {errorBody}");
            }

            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            LogDebug("CallLlmWithTools", $"RESPONSE: status=200, size={responseJson.Length} chars");

            if (_config.Debug)
            {
                var logResp = responseJson.Length > 2000 ? responseJson.Substring(0, 2000) + $"... [{responseJson.Length - 2000} more chars]" : responseJson;
                LogDebug("CallLlmWithTools", $"RESPONSE BODY: {logResp}");
            }

            // This can be null for a "null" body. The null-forgiving operator passes it on
            // unchecked.
            var result = JsonConvert.DeserializeObject<JObject>(responseJson);
            return result!;
        }

        private object ExtractAssistantMessage(JObject response)
        {
            var provider = _config.Provider.ToLowerInvariant();

            if (provider == "openai" || provider == "mistral")
            {
                // OpenAI format: choices[0].message
                var choicesToken = response["choices"]?[0]?["message"];
                // If "choices" is missing, the whole response is returned, so the caller reads a
                // top-level "content" field.
                return choicesToken ?? (object)response;
            }

            if (provider == "anthropic")
            {
                // Anthropic format: content array
                var content = response;
                return new { role = content["role"]?.ToString() ?? "assistant", content = content["content"]?.ToString() ?? "" };
            }

            // Ollama format: message object
            return response["message"] ?? (object)response;
        }

        private string ExtractFinalAnswer(JObject response)
        {
            var provider = _config.Provider.ToLowerInvariant();

            if (provider == "anthropic")
            {
                // Anthropic content array
                var content = response["content"] as JArray;
                if (content == null) return "";
                // Only "text" blocks are joined, so any tool_use blocks in the same reply are left
                // out.
                var textBlocks = content
                    .Where(b => b["type"]?.ToString() == "text")
                    .Select(b => b["text"]?.ToString() ?? "");
                return string.Join("\n", textBlocks);
            }

            if (provider == "openai" || provider == "mistral")
            {
                return response["choices"]?[0]?["message"]?["content"]?.ToString() ?? "";
            }

            // Ollama format
            return response["message"]?["content"]?.ToString() ?? "";
        }

        private List<ToolCall>? ExtractToolCalls(JObject response)
        {
            try
            {
                // Extract tool_calls from the response and convert to typed objects
                JToken? tc;

                var provider = _config.Provider.ToLowerInvariant();
                if (provider == "anthropic")
                {
                    // Anthropic: content array with type "tool_use" blocks
                    var contentArray = response["content"] as JArray;
                if (contentArray == null) return null;
                var toolUseBlocks = contentArray.Where(b => b["type"]?.ToString() == "tool_use").ToList();
                if (toolUseBlocks.Count == 0) return null;
                var antCalls = new List<ToolCall>();
                foreach (var block in toolUseBlocks)
                {
                    var name = block["name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    var input = block["input"];
                    var argsStr = input != null && input.Type != JTokenType.Null
                        ? input.ToString(Formatting.None)
                        : "{}";
                    antCalls.Add(new ToolCall
                    {
                        Id = block["id"]?.ToString() ?? Guid.NewGuid().ToString("N"),
                        Type = "function",
                        Function = new FunctionCall { Name = name, Arguments = argsStr }
                    });
                }
                if (antCalls.Count == 0) return null;
                // This is the same dotted-name restoration as the non-Anthropic path. It is needed
                // because the Anthropic branch returns early and never reaches the shared code
                // below.
                if (ProviderRequiresSafeNames)
                    foreach (var c in antCalls) c.Function.Name = RestoreToolName(c.Function.Name);
                return antCalls;
                }
                else if (provider == "openai" || provider == "mistral")
                {
                    tc = response["choices"]?[0]?["message"]?["tool_calls"];
                }
                else
                {
                    // Ollama — matches Playwrite MCP path exactly.
                    tc = response["message"]?["tool_calls"];
                }

                // A missing or null tool_calls field means this is a text-only reply, not an
                // error.
                if (tc == null || tc.Type == JTokenType.Null) return null;

                var calls = new List<ToolCall>();
                foreach (var t in tc)
                {
                    var fn = t["function"];
                    if (fn == null) continue;

                    var name = fn["name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;

                    var argsToken = fn["arguments"];
                    // OpenAI sends arguments as a JSON string, while Ollama sends an object. Both
                    // are turned into one compact string, and missing arguments become "{}".
                    var argsStr = argsToken == null || argsToken.Type == JTokenType.Null 
                        ? "{}" 
                        : argsToken.Type == JTokenType.String 
                            ? argsToken.ToString() 
                            : argsToken.ToString(Formatting.None);

                    calls.Add(new ToolCall
                    {
                        Id = t["id"]?.ToString() ?? Guid.NewGuid().ToString("N"),
                        Type = t["type"]?.ToString() ?? "function",
                        Function = new FunctionCall
                        {
                            Name = name,
                            Arguments = argsStr
                        }
                    });
                }

                if (calls.Count == 0) return null;

                // Restore dotted form on the inbound path so the rest of the agent
                // (which routes by splitting on '.') keeps working regardless of
                // whether the provider returned the sanitized form.
                if (ProviderRequiresSafeNames)
                {
                    // The provider saw names sanitized with "__" on the way out, so they are
                    // turned back into dotted form here. Routing in ExecuteTaskAsync splits on the
                    // first '.' to find the route, so "file__read_text" becomes "file.read_text"
                    // and goes to route "file", tool "read_text". Any "__" inside a tool name also
                    // becomes a '.'.
                    foreach (var c in calls) c.Function.Name = RestoreToolName(c.Function.Name);
                }

                return calls;
            }
            catch (Exception ex)
            {
                // Parsing failures are logged and treated as "no tool calls". The step then ends
                // the task through the content checks in ExecuteTaskAsync.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "AgentRoute", "ExtractToolCalls", $"Error extracting tool calls: {ex.Message}");
                return null;
            }
        }
    }
}

// Stand-in for an LLM service (an Ollama server or an OpenAI-style provider such as OpenAI or
// Mistral), which can't be had here. It is a small HTTP server on loopback that speaks the request
// and reply shapes the station sends: Ollama's GET /api/tags, POST /api/chat and /api/generate, and
// the OpenAI-style GET /v1/models and POST /v1/chat/completions. It has no model: it answers from
// the request. When tools are offered and no tool result follows the last user message, it calls
// one tool (the one whose name the user message names, else the first) with arguments taken from
// the user message ("name=value" or "name: value" pairs, or a JSON object in the text); otherwise it
// answers with text built from the messages (the question, the tool results, earlier questions and
// attached images or documents), so the station's tool loop runs. Routes point at it with their
// BASE_URL setting. A test starts it with Start(port) and ends it with Stop().

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calrorel.Stubs
{
    /// <summary>One request the stand-in received.</summary>
    public record LlmServiceRequest(string Method, string Path, string Body, string? Authorization);

    public class LlmService
    {
        private HttpListener? _listener;
        private Task? _loop;

        /// <summary>The model names listed by /api/tags and /v1/models.</summary>
        public string[] Models { get; }

        /// <summary>Every request received, in order.</summary>
        public ConcurrentQueue<LlmServiceRequest> Requests { get; } = new();

        /// <summary>Milliseconds each chat or generate answer waits before it is sent.</summary>
        public int DelayMs { get; set; }

        /// <summary>http://127.0.0.1:port once started.</summary>
        public string BaseUrl { get; private set; } = "";

        public LlmService(params string[] models)
        {
            Models = models.Length > 0 ? models : new[] { "stand-in" };
        }

        public void Start(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            var listener = _listener;
            _loop = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch { break; }
                    _ = Task.Run(() => HandleAsync(context));
                }
            });
        }

        public void Stop()
        {
            try { _listener?.Stop(); _listener?.Close(); } catch { }
            try { _loop?.Wait(2000); } catch { }
            _listener = null;
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                var method = context.Request.HttpMethod;
                var path = context.Request.Url?.AbsolutePath ?? "/";
                Requests.Enqueue(new LlmServiceRequest(method, path, body, context.Request.Headers["Authorization"]));

                JsonNode? reply = (method, path) switch
                {
                    ("GET", "/api/tags") => new JsonObject
                    {
                        ["models"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject { ["name"] = m, ["model"] = m }).ToArray())
                    },
                    ("GET", "/v1/models") => new JsonObject
                    {
                        ["object"] = "list",
                        ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model", ["owned_by"] = "stand-in" }).ToArray())
                    },
                    ("POST", "/api/chat") => await AnswerAsync(body, openAi: false),
                    ("POST", "/v1/chat/completions") => await AnswerAsync(body, openAi: true),
                    ("POST", "/api/generate") => await GenerateAsync(body),
                    _ => null
                };

                if (reply == null)
                {
                    await WriteAsync(context, 404, new JsonObject { ["error"] = $"{method} {path} is not served by the stand-in" });
                    return;
                }
                await WriteAsync(context, 200, reply);
            }
            catch (Exception ex)
            {
                try { await WriteAsync(context, 400, new JsonObject { ["error"] = ex.Message }); } catch { }
            }
        }

        private static async Task WriteAsync(HttpListenerContext context, int status, JsonNode reply)
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        private async Task<JsonNode> GenerateAsync(string body)
        {
            var request = JsonNode.Parse(body)!;
            var prompt = request["prompt"]?.ToString() ?? "";
            if (DelayMs > 0) await Task.Delay(DelayMs);
            var answer = $"Stand-in answer to: {prompt}";
            return new JsonObject
            {
                ["model"] = request["model"]?.ToString() ?? Models[0],
                ["created_at"] = DateTime.UtcNow.ToString("o"),
                ["response"] = answer,
                ["done"] = true,
                ["prompt_eval_count"] = Tokens(prompt),
                ["eval_count"] = Tokens(answer)
            };
        }

        private async Task<JsonNode> AnswerAsync(string body, bool openAi)
        {
            var request = JsonNode.Parse(body)!;
            var model = request["model"]?.ToString() ?? Models[0];
            var messages = request["messages"] as JsonArray ?? new JsonArray();
            var tools = (request["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();

            var lastUser = -1;
            for (var i = 0; i < messages.Count; i++)
                if (messages[i]?["role"]?.ToString() == "user") lastUser = i;
            var userText = lastUser >= 0 ? TextOf(messages[lastUser]!["content"]) : "";
            var toolResults = messages.Skip(lastUser + 1)
                .Where(m => m?["role"]?.ToString() == "tool")
                .Select(m => TextOf(m!["content"]))
                .ToList();
            var promptTokens = Tokens(body);

            if (DelayMs > 0) await Task.Delay(DelayMs);

            if (tools.Count > 0 && toolResults.Count == 0)
            {
                var tool = PickTool(tools, userText);
                var name = tool["function"]?["name"]?.ToString() ?? "";
                var arguments = ArgumentsFor(tool["function"]?["parameters"], userText);
                var callId = "call_" + Guid.NewGuid().ToString("N")[..12];
                if (openAi)
                {
                    return OpenAiReply(model, new JsonObject
                    {
                        ["role"] = "assistant",
                        ["content"] = null,
                        ["tool_calls"] = new JsonArray(new JsonObject
                        {
                            ["id"] = callId,
                            ["type"] = "function",
                            ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments.ToJsonString() }
                        })
                    }, "tool_calls", promptTokens, 10);
                }
                return OllamaReply(model, new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = "",
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments }
                    })
                }, promptTokens, 10);
            }

            var answer = BuildAnswer(messages, lastUser, userText, toolResults);
            var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
            return openAi
                ? OpenAiReply(model, message, "stop", promptTokens, Tokens(answer))
                : OllamaReply(model, message, promptTokens, Tokens(answer));
        }

        private static JsonNode OllamaReply(string model, JsonObject message, int promptTokens, int completionTokens) => new JsonObject
        {
            ["model"] = model,
            ["created_at"] = DateTime.UtcNow.ToString("o"),
            ["message"] = message,
            ["done"] = true,
            ["done_reason"] = "stop",
            ["prompt_eval_count"] = promptTokens,
            ["eval_count"] = completionTokens
        };

        private static JsonNode OpenAiReply(string model, JsonObject message, string finishReason, int promptTokens, int completionTokens) => new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finishReason }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens
            }
        };

        private static string BuildAnswer(JsonArray messages, int lastUser, string userText, List<string> toolResults)
        {
            var lines = new List<string> { $"Stand-in answer to: {userText}" };
            foreach (var result in toolResults)
                lines.Add($"Tool result: {(result.Length > 2000 ? result[..2000] + "..." : result)}");
            var earlier = messages.Take(Math.Max(lastUser, 0))
                .Where(m => m?["role"]?.ToString() == "user")
                .Select(m => TextOf(m!["content"]))
                .ToList();
            if (earlier.Count > 0)
                lines.Add($"Earlier questions: {string.Join(" | ", earlier)}");
            if (lastUser >= 0)
            {
                var (images, documents) = Attachments(messages[lastUser]!);
                if (images + documents > 0)
                    lines.Add($"Attachments: {images} image(s), {documents} document(s)");
            }
            return string.Join("\n", lines);
        }

        /// <summary>Images and documents of a message: Ollama's "images" list, OpenAI's image_url
        /// parts, and image/document blocks.</summary>
        private static (int images, int documents) Attachments(JsonNode message)
        {
            var images = (message["images"] as JsonArray)?.Count ?? 0;
            var documents = 0;
            if (message["content"] is JsonArray parts)
            {
                foreach (var part in parts)
                {
                    var type = part?["type"]?.ToString();
                    if (type is "image_url" or "image") images++;
                    else if (type is "document" or "file") documents++;
                }
            }
            return (images, documents);
        }

        /// <summary>The text of a content that is a string or a list of parts.</summary>
        private static string TextOf(JsonNode? content)
        {
            if (content is JsonArray parts)
                return string.Join("\n", parts.Where(p => p?["type"]?.ToString() == "text").Select(p => p!["text"]?.ToString() ?? ""));
            if (content is JsonValue value && value.TryGetValue<string>(out var text))
                return text;
            return content?.ToJsonString() ?? "";
        }

        /// <summary>The tool named in the text (as given, or with "__" read as "."); the longest
        /// name wins. Without one, the first tool.</summary>
        private static JsonObject PickTool(List<JsonObject> tools, string text)
        {
            return tools
                .Select(t => (tool: t, name: t["function"]?["name"]?.ToString() ?? ""))
                .Where(t => t.name.Length > 0 && (text.Contains(t.name, StringComparison.OrdinalIgnoreCase)
                    || text.Contains(t.name.Replace("__", "."), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(t => t.name.Length)
                .Select(t => t.tool)
                .FirstOrDefault() ?? tools[0];
        }

        /// <summary>
        /// Arguments for a tool's parameter schema from the user text: a JSON object in the text
        /// gives its members; else each parameter takes "name=value" or "name: value" (quoted or up
        /// to the next blank). A required parameter with no value takes the whole text (a string),
        /// the first number in it, false, a list holding the text, or an empty object.
        /// </summary>
        private static JsonObject ArgumentsFor(JsonNode? parameters, string text)
        {
            var arguments = new JsonObject();
            var properties = parameters?["properties"] as JsonObject;
            var required = (parameters?["required"] as JsonArray)?.Select(r => r?.ToString()).ToHashSet() ?? new HashSet<string?>();

            JsonObject? embedded = null;
            var open = text.IndexOf('{');
            var close = text.LastIndexOf('}');
            if (open >= 0 && close > open)
            {
                try { embedded = JsonNode.Parse(text[open..(close + 1)]) as JsonObject; } catch (JsonException) { }
            }
            if (embedded != null && (properties == null || embedded.Any(kv => properties.ContainsKey(kv.Key))))
            {
                foreach (var kv in embedded)
                    arguments[kv.Key] = kv.Value?.DeepClone();
                return arguments;
            }
            if (properties == null) return arguments;

            foreach (var (name, schema) in properties)
            {
                var type = schema?["type"]?.ToString() ?? "string";
                var match = Regex.Match(text, $@"(?<![\w.]){Regex.Escape(name)}\s*[=:]\s*(?:""([^""]*)""|'([^']*)'|([^\s,;]+))");
                if (match.Success)
                {
                    var raw = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                    arguments[name] = Convert(raw, type);
                }
                else if (required.Contains(name))
                {
                    var number = Regex.Match(text, @"-?\d+(\.\d+)?");
                    arguments[name] = type switch
                    {
                        "integer" => number.Success ? (JsonNode)(long)double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
                        "number" => number.Success ? double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
                        "boolean" => false,
                        "array" => new JsonArray(JsonValue.Create(text)),
                        "object" => new JsonObject(),
                        _ => text
                    };
                }
            }
            return arguments;
        }

        private static JsonNode? Convert(string raw, string type)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            switch (type)
            {
                case "integer" when long.TryParse(raw, System.Globalization.NumberStyles.Integer, invariant, out var l): return l;
                case "number" when double.TryParse(raw, System.Globalization.NumberStyles.Float, invariant, out var d): return d;
                case "boolean" when bool.TryParse(raw, out var b): return b;
                case "array": return new JsonArray(raw.Split(',').Select(v => (JsonNode?)JsonValue.Create(v.Trim())).ToArray());
                case "object":
                    try { return JsonNode.Parse(raw); } catch (JsonException) { return new JsonObject(); }
                default: return raw;
            }
        }

        private static int Tokens(string text) => Math.Max(1, text.Length / 4);
    }
}

// Stand-in for an OpenSearch server, which can't be had here. It is a small HTTP server on loopback
// that keeps indexed documents in memory and answers the calls the station's OpenSearch route makes:
// PUT /<index>/_doc/<id> (index a document), POST /<index>/_search and POST /_search with a
// "query" of match_all, match, term or range, and "size", and GET /_cluster/health. With a user and
// password it asks for HTTP Basic credentials as OpenSearch's security plugin does. A test starts it
// with Start(port) and ends it with Stop().

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Calrorel.Stubs
{
    public class OpenSearchServer
    {
        private HttpListener? _listener;
        private readonly string? _credentials;

        /// <summary>Indexed documents by index name, then by id.</summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> Indices { get; } = new();

        public OpenSearchServer(string? username = null, string? password = null)
        {
            if (username != null)
                _credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    try { await Answer(context); } catch { context.Response.Abort(); }
                }
            });
        }

        public void Stop() => _listener?.Close();

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            if (_credentials != null && request.Headers["Authorization"] != "Basic " + _credentials)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"OpenSearch Security\"");
                await Reply(context, 401, new JsonObject { ["error"] = "Unauthorized" });
                return;
            }

            string body = await new StreamReader(request.InputStream).ReadToEndAsync();
            var parts = request.Url!.AbsolutePath.Trim('/').Split('/');

            if (request.HttpMethod == "GET" && parts is ["_cluster", "health"])
            {
                await Reply(context, 200, new JsonObject { ["cluster_name"] = "stand-in", ["status"] = "green", ["number_of_nodes"] = 1 });
            }
            else if (request.HttpMethod == "PUT" && parts.Length == 3 && parts[1] == "_doc")
            {
                var document = JsonNode.Parse(body)!.AsObject();
                bool created = Indices.GetOrAdd(parts[0], _ => new()).TryAdd(parts[2], document);
                if (!created) Indices[parts[0]][parts[2]] = document;
                await Reply(context, created ? 201 : 200, new JsonObject
                {
                    ["_index"] = parts[0], ["_id"] = parts[2], ["result"] = created ? "created" : "updated",
                    ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 }
                });
            }
            else if (request.HttpMethod == "POST" && parts[^1] == "_search" && parts.Length <= 2)
            {
                var search = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body)!.AsObject();
                var indices = parts.Length == 2 ? Indices.Where(i => i.Key == parts[0]) : Indices;
                var hits = indices
                    .SelectMany(i => i.Value.Select(d => (Index: i.Key, Id: d.Key, Source: d.Value)))
                    .Where(d => Matches(search["query"] as JsonObject, d.Source))
                    .Take(search["size"]?.GetValue<int>() ?? 10)
                    .Select(d => (JsonNode)new JsonObject { ["_index"] = d.Index, ["_id"] = d.Id, ["_source"] = d.Source.DeepClone() })
                    .ToArray();
                await Reply(context, 200, new JsonObject
                {
                    ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = hits.Length }, ["hits"] = new JsonArray(hits) }
                });
            }
            else
            {
                await Reply(context, 404, new JsonObject { ["error"] = $"no handler for {request.HttpMethod} {request.Url.AbsolutePath}" });
            }
        }

        /// <summary>match_all (or no query), match and term (equal text), range (gt, gte, lt, lte on numbers).</summary>
        private static bool Matches(JsonObject? query, JsonObject document)
        {
            if (query == null || query.ContainsKey("match_all")) return true;
            foreach (var (kind, clause) in query)
            {
                foreach (var (field, condition) in clause!.AsObject())
                {
                    var value = document[field];
                    if (kind is "match" or "term")
                    {
                        var wanted = condition is JsonObject o ? o["query"] ?? o["value"] : condition;
                        if (value?.ToString() != wanted?.ToString()) return false;
                    }
                    else if (kind == "range")
                    {
                        if (value == null) return false;
                        double number = double.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        foreach (var (op, limit) in condition!.AsObject())
                        {
                            double bound = limit!.GetValue<double>();
                            bool ok = op switch { "gt" => number > bound, "gte" => number >= bound, "lt" => number < bound, "lte" => number <= bound, _ => true };
                            if (!ok) return false;
                        }
                    }
                }
            }
            return true;
        }

        private static async Task Reply(HttpListenerContext context, int status, JsonObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}

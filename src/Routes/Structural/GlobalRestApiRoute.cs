/*
 * Connects named event mappings to outgoing REST calls and, optionally, to endpoints on an
 * embedded REST server. Events are registered through AddEvent, which fills in a structured
 * request config from the event's parameters when it has none, and turns server-side mappings into
 * endpoints. A topic trigger enters through TriggerAsync, which builds a parameter dictionary and
 * hands it to ExecuteEventAsync. That method builds a RestApiRequest, either from the structured
 * config or by parsing the event's Query JSON, sends it through the client, and publishes the
 * response on the mapped destination topic. StartAsync and StopAsync start and stop only the
 * server, and the static GetRestApiConfig reads the route's REST_API_CONFIG settings into a
 * RestApiConfig.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static TalroTix.Station.Logger;
using HttpMethod = System.Net.Http.HttpMethod;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// Holds one server and one client, both built from the same RestApiConfig, plus the list of
    /// events this route can run by name.
    /// </summary>
    public class GlobalRestApiRoute : IEventBasedRoute, ITriggerableRoute
    {
        /// <summary>
        /// The shared settings. EnableServer is read in AddEvent, StartAsync and StopAsync, and
        /// DefaultHeaders is read on every structured request.
        /// </summary>
        private readonly RestApiConfig _config;
        private readonly string _routeName;
        private readonly RestApiServer _server;
        private readonly RestApiClient _client;
        /// <summary>
        /// Makes StartAsync and StopAsync return early when called twice in a row. It changes only
        /// after the server call succeeds.
        /// </summary>
        private bool _isRunning = false;

        public string Name => _routeName;
        /// <summary>
        /// This instance is passed to the server in the constructor, so the server reports through
        /// this route's Status.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20);
        /// <summary>
        /// Events are kept in the order they were added. Every lookup by name takes the first
        /// match, so a later event with a duplicate name is never found by ExecuteEventAsync or
        /// RemoveEvent.
        /// </summary>
        private readonly List<DatabaseEvent> _events = new List<DatabaseEvent>();
        /// <summary>
        /// Keyed as "METHOD:/path". Adding a second mapping with the same method and path replaces
        /// the first entry here.
        /// </summary>
        private readonly ConcurrentDictionary<string, RestApiEndpoint> _endpoints = new ConcurrentDictionary<string, RestApiEndpoint>();

        /// <summary>
        /// Only builds the server and client. Nothing listens until StartAsync is called.
        /// </summary>
        public GlobalRestApiRoute(RestApiConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;

            _server = new RestApiServer(config, routeName, Status);
            _client = new RestApiClient(config);
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // An existing structured config is kept. Otherwise one is built from Parameters, which
            // can return null, and then ExecuteEventAsync falls back to parsing the event's Query.
            dbEvent.RestApiConfig ??= CreateRestApiEventConfigFromSettings(dbEvent);
            _events.Add(dbEvent);

            // A METHOD mapping that no topic or schedule fires is an endpoint of the server: a
            // request to it publishes on DESTINATION_TOPIC and waits for REPLY_TOPIC when set.
            if (_config.EnableServer && dbEvent.RestApiConfig != null && string.IsNullOrEmpty(dbEvent.SourceTopic) && dbEvent.Type != EventType.Scheduled)
            {
                // TrimStart removes every leading slash before one is added back, so "orders" and
                // "//orders" both become "/orders". The method is upper-cased to match
                // TransformMethod's form. reply_timeout defaults to "30", and a non-numeric value
                // makes int.Parse throw after the event is already in _events.
                var endpoint = new RestApiEndpoint
                {
                    Path = "/" + dbEvent.RestApiConfig.Endpoint.TrimStart('/'),
                    Method = dbEvent.RestApiConfig.Method.ToUpper(),
                    DestinationTopic = dbEvent.DestinationTopic,
                    ReplyTopic = dbEvent.Parameters.GetValueOrDefault("reply_topic"),
                    ReplyTimeout = int.Parse(dbEvent.Parameters.GetValueOrDefault("reply_timeout", "30")),
                    ResponseAction = dbEvent.Parameters.GetValueOrDefault("response_action"),
                    AuthMode = dbEvent.Parameters.GetValueOrDefault("auth_mode"),
                    EventName = dbEvent.Name
                };
                // For example, method "post" with endpoint "orders" gives the key "POST:/orders".
                _endpoints[$"{endpoint.Method}:{endpoint.Path}"] = endpoint;
                // The endpoint is registered as soon as the event is added. Starting the server is
                // left to StartAsync.
                _server.RegisterEndpoint(endpoint);
            }
        }

        /// <summary>
        /// Returns the _events list itself, so callers see later additions and removals.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events;
        }

        /// <summary>
        /// Removes only the first event with this name. _endpoints and any endpoint already
        /// registered with the server are left unchanged. Both outcomes are logged, and the call
        /// blocks until the log write finishes.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            var eventToRemove = _events.FirstOrDefault(e => e.Name == eventName);
            if (eventToRemove != null)
            {
                _events.Remove(eventToRemove);
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "GlobalRestApiRoute",
                    "RemoveEvent",
                    $"Event '{eventName}' removed from route '{_routeName}'"
                ).Wait();
            }
            else
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    "RemoveEvent",
                    $"Event '{eventName}' not found in route '{_routeName}'"
                ).Wait();
            }
        }

        /// <summary>
        /// When EnableServer is false, this only sets the flag and logs. If the server fails to
        /// start, _isRunning stays false so a later call can retry, and the exception is logged and
        /// rethrown.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            try
            {
                if (_config.EnableServer)
                {
                    await _server.StartAsync();
                }

                _isRunning = true;

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "GlobalRestApiRoute",
                    "Start",
                    $"Global REST API route '{_routeName}' started successfully"
                );
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    "Start",
                    $"Failed to start Global REST API route '{_routeName}': {ex.Message}"
                );
                throw;
            }
        }

        /// <summary>
        /// Mirrors StartAsync. If stopping the server throws, _isRunning stays true so StopAsync
        /// can be called again, and the exception is logged and rethrown.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            try
            {
                if (_config.EnableServer)
                {
                    await _server.StopAsync();
                }

                _isRunning = false;

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "GlobalRestApiRoute",
                    "Stop",
                    $"Global REST API route '{_routeName}' stopped successfully"
                );
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    "Stop",
                    $"Failed to stop Global REST API route '{_routeName}': {ex.Message}"
                );
                throw;
            }
        }

        /// <summary>
        /// Every failure in lookup, request building, sending or publishing is logged and
        /// swallowed, so callers, TriggerAsync included, never see an exception from here. An
        /// unknown event name only logs a warning.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            try
            {
                var dbEvent = _events.FirstOrDefault(e => e.Name == eventName);
                if (dbEvent == null)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "GlobalRestApiRoute",
                        "ExecuteEvent",
                        $"Event '{eventName}' not found in route '{_routeName}'"
                    );
                    return;
                }

                RestApiRequest restRequest;

                // Check if event has structured RestApiConfig from LOT file
                if (dbEvent.RestApiConfig != null)
                {
                    restRequest = CreateRestApiRequestFromConfig(dbEvent.RestApiConfig, parameters);
                }
                else
                {
                    // Fallback to original string parsing
                    restRequest = ParseRestApiRequest(dbEvent.Query, parameters);
                }

                // The response object is used as-is in the published message. Nothing here
                // inspects its status.
                var response = await _client.SendRequestAsync(restRequest);

                // Without a destination topic, the response is sent but discarded.
                if(!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Maps the topic that fired the trigger onto the destination pattern. When
                    // parameters is null or has no source_topic, an empty string is passed.
                    string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards( dbEvent.SourceTopic, dbEvent.DestinationTopic, parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "");
                    // Anonymous-type members take their source names, so the route name appears in
                    // the JSON under the key "_routeName", next to eventName, response and
                    // timestamp.
                    var msgData = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        eventName,
                        _routeName,
                        response,
                        timestamp = DateTime.UtcNow
                    });
                    // The sender tag is built from the route name, so a route named "billing"
                    // publishes as "rest_api_billing".
                    StationRuntime.SendPublishOfTopic(mappedTopic, msgData, $"rest_api_{_routeName}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    "ExecuteEvent",
                    $"Failed to execute event '{eventName}' in route '{_routeName}': {ex.Message}"
                );
            }
        }

        /// <summary>
        /// mappingName selects the event to run. The payload and topic are exposed under several
        /// aliases so templates can refer to either name.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // Convert trigger to event execution with topic-related parameters
                var parameters = new Dictionary<string, object>
                {
                    // Payload aliases
                    ["value.json"] = payload,
                    ["payload.json"] = payload,
                    ["payload"] = payload,

                    // Topic aliases
                    ["source_topic"] = topic,
                    ["topic"] = topic,

                    // Timestamp aliases
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timestamp.iso"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timestamp.utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["timestamp.unix"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                    ["timestamp.unix_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
                };

                // ExecuteEventAsync already logs its own failures, so this catch only sees errors
                // from building the dictionary.
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    "Trigger",
                    $"Failed to trigger event '{mappingName}' in route '{_routeName}': {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Reads method, endpoint, body, content_type and headers from the event's flat string
        /// parameters. It returns null when Parameters is null or empty, or when method or endpoint
        /// is missing or empty, so the caller then uses Query parsing instead.
        /// </summary>
        private RestApiEventConfig CreateRestApiEventConfigFromSettings(DatabaseEvent dbEvent)
        {
            try
            {
                // Check if event has RestApiConfig data in Parameters
                if (dbEvent.Parameters == null || !dbEvent.Parameters.Any())
                {
                    return null;
                }

                var config = new RestApiEventConfig();

                // Extract method
                if (dbEvent.Parameters.ContainsKey("method"))
                {
                    config.Method = dbEvent.Parameters["method"];
                }

                // Extract endpoint
                if (dbEvent.Parameters.ContainsKey("endpoint"))
                {
                    config.Endpoint = dbEvent.Parameters["endpoint"];
                }

                // Extract body
                if (dbEvent.Parameters.ContainsKey("body"))
                {
                    config.Body = dbEvent.Parameters["body"];
                }

                // Extract content type
                if (dbEvent.Parameters.ContainsKey("content_type"))
                {
                    config.ContentType = dbEvent.Parameters["content_type"];
                }

                // Extract headers - stored as list of key-value pairs
                if (dbEvent.Parameters.ContainsKey("headers"))
                {
                    try
                    {
                        // headers holds a flat JSON array of alternating names and values. A JSON
                        // null gives a null list, whose Count throws and is caught below.
                        var headersList = JsonConvert.DeserializeObject<List<string>>(dbEvent.Parameters["headers"]);
                        config.Headers = new Dictionary<string, string>();
                        // Pairs are read two at a time, and an odd trailing name is dropped. For
                        // example, ["Accept","text/plain","X-Id"] gives only Accept=text/plain.
                        for (int i = 0; i < headersList.Count; i += 2)
                        {
                            if (i + 1 < headersList.Count)
                            {
                                config.Headers[headersList[i]] = headersList[i + 1];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad headers value only logs a warning. The method still returns the
                        // config if method and endpoint are present.
                        Logger.LogEventAsync(
                            Level.Warning,
                            Outcome.Fail,
                            "GlobalRestApiRoute",
                            "CreateRestApiEventConfigFromSettings",
                            $"Failed to parse headers for event '{dbEvent.Name}': {ex.Message}"
                        ).Wait();
                    }
                }

                // Only return config if we have at least method and endpoint
                if (string.IsNullOrEmpty(config.Method) || string.IsNullOrEmpty(config.Endpoint))
                {
                    return null;
                }

                return config;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and returns null, which sends the event down the
                // Query parsing path.
                Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    "GlobalRestApiRoute",
                    "CreateRestApiEventConfigFromSettings",
                    $"Failed to create config from settings for event '{dbEvent.Name}': {ex.Message}"
                ).Wait();
                return null;
            }
        }

        /// <summary>
        /// Headers are layered: the route's DefaultHeaders come first, then the event's own headers
        /// override them by key. If DefaultHeaders has Accept=text/plain and the event sets
        /// Accept=application/json, the request sends application/json. Any exception is wrapped
        /// with a prefix, and ExecuteEventAsync logs it.
        /// </summary>
        private RestApiRequest CreateRestApiRequestFromConfig(RestApiEventConfig config, Dictionary<string, object> parameters)
        {
            try
            {
                var request = new RestApiRequest
                {
                    Method = TransformMethod(config.Method),
                    Endpoint = TransformEndpoint(config.Endpoint, parameters),
                    ContentType = TransformContentType(config.ContentType)
                };

                // Start with default headers and replace parameters in default headers too
                request.Headers = new Dictionary<string, string>(_config.DefaultHeaders);

                // Replace parameters in default headers
                var resolvedDefaultHeaders = new Dictionary<string, string>();
                // Placeholders in default header values are resolved per request, so a default
                // header can carry trigger values such as the topic.
                foreach (var header in request.Headers)
                {
                    var resolvedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                    resolvedDefaultHeaders[header.Key] = resolvedValue;
                }

                // Apply default headers first (with resolved parameters)
                request.Headers = resolvedDefaultHeaders;

                // Then override with event-specific headers (with parameter replacement)
                foreach (var header in config.Headers)
                {
                    var resolvedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                    request.Headers[header.Key] = resolvedValue;
                }

                // Handle body/content with parameter replacement
                if (!string.IsNullOrEmpty(config.Body))
                {
                    // With an empty or null Body, Content stays unset, so the request is sent
                    // without a body.
                    request.Content = ParameterReplacer.ReplaceParameters(config.Body, parameters);
                }

                return request;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create REST API request from config: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Query is a JSON object with the optional keys method, endpoint, content_type, headers
        /// and content, which default to GET, empty and application/json. An empty endpoint is
        /// rejected by TransformEndpoint. Every failure is wrapped in one exception with a prefix.
        /// </summary>
        private RestApiRequest ParseRestApiRequest(string query, Dictionary<string, object> parameters)
        {
            try
            {
                // With Newtonsoft, nested JSON objects come back as JObject and strings as string.
                // TransformHeaders and TransformContent rely on this to tell the shapes apart.
                var requestData = JsonConvert.DeserializeObject<Dictionary<string, object>>(CleanQueryString(query));

                var request = new RestApiRequest
                {
                    Method = TransformMethod(requestData.GetValueOrDefault("method", "GET").ToString()),
                    Endpoint = TransformEndpoint(requestData.GetValueOrDefault("endpoint", "").ToString(), parameters),
                    ContentType = TransformContentType(requestData.GetValueOrDefault("content_type", "application/json").ToString()),
                    Headers = TransformHeaders(requestData, parameters),
                    Content = TransformContent(requestData, parameters)
                };

                return request;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse REST API request: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Accepts near-JSON. It trims the text, strips one pair of wrapping single quotes, and if
        /// the text still does not parse, swaps all single quotes for double quotes and quotes bare
        /// keys. For example, {method:'GET'} becomes {"method":"GET"}. Keys that are already
        /// quoted, as in {"a":1}, parse on the first try and are returned unchanged.
        /// </summary>
        private string CleanQueryString(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new Exception("Query cannot be null or empty");

            // Remove any wrapping quotes if present
            query = query.Trim();
            if (query.StartsWith("'") && query.EndsWith("'"))
            {
                query = query.Substring(1, query.Length - 2);
            }

            // Handle both single and double quotes in JSON
            try
            {
                // First try to parse as-is
                JsonConvert.DeserializeObject(query);
                return query;
            }
            catch
            {
                // If that fails, try converting single quotes to double quotes
                query = query.Replace("'", "\"");

                // Handle unquoted property names (simple cases)
                query = Regex.Replace(query, @"(\w+):", @"""$1"":");

                try
                {
                    JsonConvert.DeserializeObject(query);
                    return query;
                }
                catch
                {
                    // Both attempts failed, so a single generic message is thrown and
                    // ParseRestApiRequest wraps it.
                    throw new Exception("Invalid JSON format in query");
                }
            }
        }

        /// <summary>
        /// A blank value gives GET. Other values are trimmed and upper-cased, then checked against
        /// seven methods, so " patch " becomes "PATCH" and "FETCH" throws.
        /// </summary>
        private string TransformMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method))
                return "GET";

            var normalizedMethod = method.Trim().ToUpper();
            var validMethods = new[] { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" };

            if (!validMethods.Contains(normalizedMethod))
                throw new Exception($"Invalid HTTP method: {method}. Valid methods are: {string.Join(", ", validMethods)}");

            return normalizedMethod;
        }

        /// <summary>
        /// A blank value throws. Otherwise one leading slash is added when missing, before
        /// placeholders are replaced, so "status" becomes "/status" whatever values are
        /// substituted.
        /// </summary>
        private string TransformEndpoint(string endpoint, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new Exception("Endpoint cannot be null or empty");

            // Ensure endpoint starts with '/'
            var normalizedEndpoint = endpoint.Trim();
            if (!normalizedEndpoint.StartsWith("/"))
                normalizedEndpoint = "/" + normalizedEndpoint;

            // Replace parameters in endpoint path
            normalizedEndpoint = ParameterReplacer.ReplaceParameters(normalizedEndpoint, parameters);

            return normalizedEndpoint;
        }

        /// <summary>
        /// A blank value returns the literal application/json, not
        /// RestApiConfig.DefaultContentType. Other values are trimmed and lower-cased, so
        /// "Application/JSON" becomes "application/json". Unlisted types are still returned after a
        /// warning.
        /// </summary>
        private string TransformContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return "application/json";

            var normalizedContentType = contentType.Trim().ToLower();
            var validContentTypes = new[] {
            "application/json",
            "application/xml",
            "text/plain",
            "text/html",
            "application/x-www-form-urlencoded",
            "multipart/form-data"
        };

            // Allow any content type but log warning for unsupported ones
            if (!validContentTypes.Contains(normalizedContentType))
            {
                Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Success,
                    "GlobalRestApiRoute",
                    "TransformContentType",
                    $"Non-standard content type: {contentType}"
                ).Wait();
            }

            return normalizedContentType;
        }

        /// <summary>
        /// Accepts headers either as a JSON object or as a string that holds a JSON object. An
        /// invalid name is logged in the object form but dropped silently in the string form. If
        /// parsing fails partway, the headers collected so far are returned.
        /// </summary>
        private Dictionary<string, string> TransformHeaders(Dictionary<string, object> requestData, Dictionary<string, object> parameters)
        {
            var headers = new Dictionary<string, string>();

            if (requestData.ContainsKey("headers"))
            {
                try
                {
                    if (requestData["headers"] is JObject headersObj)
                    {
                        foreach (var header in headersObj.ToObject<Dictionary<string, object>>())
                        {
                            var key = header.Key.Trim();
                            var value = header.Value?.ToString() ?? "";
                            // Apply parameter replacement to header values
                            value = ParameterReplacer.ReplaceParameters(value, parameters);
                            if (IsValidHeaderName(key))
                            {
                                headers[key] = value;
                            }
                            else
                            {
                                Logger.LogEventAsync(
                                    Level.Warning,
                                    Outcome.Success,
                                    "GlobalRestApiRoute",
                                    "TransformHeaders",
                                    $"Invalid header name: {key}"
                                ).Wait();
                            }
                        }
                    }
                    else if (requestData["headers"] is string headersString)
                    {
                        // Handle legacy string format
                        var headersDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(headersString);
                        foreach (var header in headersDict)
                        {
                            var key = header.Key.Trim();
                            var value = ParameterReplacer.ReplaceParameters(header.Value?.ToString() ?? "", parameters);
                            if (IsValidHeaderName(key))
                            {
                                headers[key] = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Level.Warning,
                        Outcome.Fail,
                        "GlobalRestApiRoute",
                        "TransformHeaders",
                        $"Failed to parse headers: {ex.Message}"
                    ).Wait();
                }
            }

            return headers;
        }

        /// <summary>
        /// A missing content key gives null, so no body is sent. A string is used directly, an
        /// object or array is written out with JToken.ToString, which indents it, and any other
        /// value is serialized. For example, 42 becomes "42" and a JSON null becomes "null". A
        /// failure returns null after a warning.
        /// </summary>
        private string TransformContent(Dictionary<string, object> requestData, Dictionary<string, object> parameters)
        {
            if (!requestData.ContainsKey("content"))
                return null;

            try
            {
                var content = requestData["content"];

                // Apply parameter replacement to content
                if (content is string contentString)
                {
                    return ParameterReplacer.ReplaceParameters(contentString, parameters);
                }

                if (content is JObject || content is JArray)
                {
                    var contentJson = content.ToString();
                    return ParameterReplacer.ReplaceParameters(contentJson, parameters);
                }

                var contentStr = JsonConvert.SerializeObject(content);
                return ParameterReplacer.ReplaceParameters(contentStr, parameters);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    "GlobalRestApiRoute",
                    "TransformContent",
                    $"Failed to transform content: {ex.Message}"
                ).Wait();
                return null;
            }
        }

        /// <summary>
        /// Only letters, digits, hyphens and underscores pass. "X-Api-Key" is accepted, while "X
        /// Key" and "Content.Type" are rejected.
        /// </summary>
        private bool IsValidHeaderName(string headerName)
        {
            if (string.IsNullOrWhiteSpace(headerName))
                return false;

            // HTTP header names should not contain control characters, spaces, or special chars
            // Allow common characters: letters, digits, hyphens, underscores
            var pattern = @"^[A-Za-z0-9\-_]+$";
            return Regex.IsMatch(headerName, pattern);
        }

        /// <summary>
        /// Uses the first config whose type matches REST_API_CONFIG in any letter case, and throws
        /// when none exists. Missing settings take the fallback strings shown. A present value that
        /// int.Parse or bool.Parse cannot read throws and is not caught. bool.Parse accepts "true"
        /// or "False" in any case, but not "1" or "yes".
        /// </summary>
        public static RestApiConfig GetRestApiConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null)
                throw new Exception($"REST_API_CONFIG not found in route {route.Name}");

            var restConfig = new RestApiConfig
            {
                BaseAddress = config.Settings.GetValueOrDefault("BASE_ADDRESS"),
                ServerPort = int.Parse(config.Settings.GetValueOrDefault("SERVER_PORT", "8080")),
                EnableServer = bool.Parse(config.Settings.GetValueOrDefault("ENABLE_SERVER", "true")),
                EnableClient = bool.Parse(config.Settings.GetValueOrDefault("ENABLE_CLIENT", "true")),
                UseSsl = bool.Parse(config.Settings.GetValueOrDefault("USE_SSL", "false")),
                ClientCertificatePath = config.Settings.GetValueOrDefault("CLIENT_CERTIFICATE_PATH"),
                ClientCertificatePassword = config.Settings.GetValueOrDefault("CLIENT_CERTIFICATE_PASSWORD"),
                Username = config.Settings.GetValueOrDefault("USERNAME"),
                Password = config.Settings.GetValueOrDefault("PASSWORD"),
                DefaultContentType = config.Settings.GetValueOrDefault("DEFAULT_CONTENT_TYPE", "application/json"),
                EnableCors = bool.Parse(config.Settings.GetValueOrDefault("ENABLE_CORS", "true")),
                CorsOrigins = config.Settings.GetValueOrDefault("CORS_ORIGINS", "*"),
                RequestTimeout = int.Parse(config.Settings.GetValueOrDefault("REQUEST_TIMEOUT", "30")),
                MaxRequestBodySize = int.Parse(config.Settings.GetValueOrDefault("MAX_REQUEST_BODY_SIZE", "1048576")),
                AuthMode = config.Settings.GetValueOrDefault("AUTH_MODE"),
                AuthHeader = config.Settings.GetValueOrDefault("AUTH_HEADER"),
                AuthSecret = config.Settings.GetValueOrDefault("AUTH_SECRET"),
                EnableOAuth = bool.Parse(config.Settings.GetValueOrDefault("ENABLE_OAUTH", "false")),
                JwtSecret = config.Settings.GetValueOrDefault("JWT_SECRET"),
                JwtIssuer = config.Settings.GetValueOrDefault("JWT_ISSUER"),
                JwtAudience = config.Settings.GetValueOrDefault("JWT_AUDIENCE"),
                JwtExpiry = int.Parse(config.Settings.GetValueOrDefault("JWT_EXPIRY", "3600")),
                JwksUrl = config.Settings.GetValueOrDefault("JWKS_URL"),
                OAuthClients = config.Settings.GetValueOrDefault("OAUTH_CLIENTS")
            };

            // Parse default headers
            if (config.Settings.ContainsKey("DEFAULT_HEADERS"))
            {
                // DEFAULT_HEADERS uses the same flat name/value array as event headers, and an odd
                // trailing name is ignored. A value that cannot be parsed is logged, and the
                // config is still returned without those headers.
                try
                {
                    var headersList = JsonConvert.DeserializeObject<List<string>>(config.Settings["DEFAULT_HEADERS"]);
                    for (int i = 0; i < headersList.Count; i += 2)
                    {
                        if (i + 1 < headersList.Count)
                        {
                            restConfig.DefaultHeaders[headersList[i]] = headersList[i + 1];
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Level.Warning,
                        Outcome.Fail,
                        "RestApiConfig",
                        "ParseDefaultHeaders",
                        $"Failed to parse DEFAULT_HEADERS in route {route.Name}: {ex.Message}"
                    ).Wait();
                }
            }

            return restConfig;
        }
    }

    /// <summary>
    /// The default in each initializer matches the fallback string that GetRestApiConfig uses, so a
    /// config built directly behaves like one read from empty settings.
    /// </summary>
    public class RestApiConfig
    {
        public string BaseAddress { get; set; }
        public int ServerPort { get; set; } = 8080;
        public bool EnableServer { get; set; } = true;
        public bool EnableClient { get; set; } = true;
        public bool UseSsl { get; set; }
        public string ClientCertificatePath { get; set; }
        public string ClientCertificatePassword { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DefaultContentType { get; set; } = "application/json";
        public bool EnableCors { get; set; } = true;
        public string CorsOrigins { get; set; } = "*";
        public int RequestTimeout { get; set; } = 30;
        public int MaxRequestBodySize { get; set; } = 1048576;
        /// <summary>
        /// Starts as an empty dictionary, which GetRestApiConfig fills.
        /// CreateRestApiRequestFromConfig copies it for every request instead of changing it.
        /// </summary>
        public Dictionary<string, string> DefaultHeaders { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// The route-level setting read from AUTH_MODE. Each endpoint also stores its own auth_mode
        /// value from the event parameters, separately from this one.
        /// </summary>
        public string AuthMode { get; set; }
        public string AuthHeader { get; set; }
        public string AuthSecret { get; set; }
        public bool EnableOAuth { get; set; }
        public string JwtSecret { get; set; }
        public string JwtIssuer { get; set; }
        public string JwtAudience { get; set; }
        /// <summary>
        /// Lifetime of issued tokens in seconds.
        /// </summary>
        public int JwtExpiry { get; set; } = 3600;
        public string JwksUrl { get; set; }
        /// <summary>
        /// JSON array of the OAuth clients allowed to get tokens.
        /// </summary>
        public string OAuthClients { get; set; }
    }
}

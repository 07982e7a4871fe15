/*
 * Connects the route framework to an HTTP service through one HttpClient built from a
 * RESTApiConfig, which GetRESTApiConfig can assemble from route settings. StoreAsync posts a JSON
 * object with a timestamp added and throws on failure. QueryAsync sends a request described as
 * JSON (method, endpoint, headers, body) and always returns a string: either the response body or
 * an error envelope. Named events are run by ExecuteEventAsync, either from TriggerAsync with
 * message data or from timers created by StartAsync and AddEvent; each run builds a request, sends
 * it through QueryAsync and publishes the result to a mapped topic. A chain of regex helpers
 * rewrites the relaxed CLEAN: notation into strict JSON before it is parsed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.LOT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes
{
    /// <summary>
    /// Per-instance state has four parts. The HTTP client and config are fixed at construction. The
    /// event table and the timer table are both keyed by event name. A running flag decides whether
    /// newly added events start their schedules at once.
    /// </summary>
    public class RESTApiClient : IStorableRoute, IQueryableRoute, IEventBasedRoute, ITriggerableRoute
    {
        private readonly HttpClient _httpClient;
        private readonly RESTApiConfig _config;
        /// <summary>
        /// Maps event name to definition. AddEvent ignores a second event with the same name, and
        /// ExecuteEventAsync looks events up by exactly the key stored here.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();
        /// <summary>
        /// Holds one timer per scheduled event name. StartScheduledEvent fills it and StopAsync or
        /// RemoveEvent empties it. Timers are only created while the route is running.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Keeps StartAsync and StopAsync from acting twice, and tells AddEvent whether to start a
        /// new event's schedule immediately.
        /// </summary>
        private bool _isRunning = false;
        public string Name { get; }

        /// <summary>
        /// A null config throws ArgumentNullException, and an empty or malformed BaseUrl throws
        /// ArgumentException, so a constructed client always has a BaseAddress for relative
        /// endpoints. RequestTimeout is read as seconds; a value of zero or below makes the
        /// HttpClient Timeout setter throw ArgumentOutOfRangeException, which is not wrapped here.
        /// </summary>
        public RESTApiClient(RESTApiConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name;

            // Validate config before creating HttpClient
            if (string.IsNullOrEmpty(_config.BaseUrl))
            {
                throw new ArgumentException($"BaseUrl is required for REST API route '{name}'");
            }

            // Configure HttpClientHandler for authentication and SSL settings
            var handler = new HttpClientHandler();
            
            // Configure SSL/TLS settings
            if (_config.IgnoreCertificateErrors)
            {
                // When IgnoreCertificateErrors is set, every server certificate is accepted
                // whatever its chain or name errors. Otherwise the handler's default validation
                // applies.
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // Set up Basic Authentication if credentials are provided
            if (!string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
            {
                // Credentials are used only when both username and password are non-empty.
                // PreAuthenticate makes requests after the first challenge carry the Authorization
                // header up front.
                handler.Credentials = new System.Net.NetworkCredential(_config.Username, _config.Password);
                handler.PreAuthenticate = true;
            }

            // Initialize HttpClient with configuration and handler
            try
            {
                // Later endpoints resolve against this BaseAddress by standard URI rules. A base
                // path ending in a slash keeps its last segment, and one without it loses it: base
                // /api with endpoint items gives /items, while base /api/ gives /api/items.
                _httpClient = new HttpClient(handler)
                {
                    BaseAddress = new Uri(_config.BaseUrl),
                    Timeout = TimeSpan.FromSeconds(_config.RequestTimeout)
                };
            }
            catch (UriFormatException uriEx)
            {
                throw new ArgumentException($"Invalid BaseUrl '{_config.BaseUrl}' for REST API route '{name}': {uriEx.Message}", uriEx);
            }

            // Add default headers
            foreach (var header in _config.DefaultHeaders)
            {
                // DefaultRequestHeaders.Add validates header names and throws for content headers
                // such as Content-Type. The content type of bodies comes from DefaultContentType
                // instead.
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            // DefaultContentType does two jobs: it is the Accept header sent with every request,
            // and the media type of bodies built by StoreAsync and QueryAsync.
            if (!string.IsNullOrEmpty(_config.DefaultContentType))
            {
                _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(_config.DefaultContentType));
            }
        }

        /// <summary>
        /// Blocks the calling thread until StoreAsync finishes. GetAwaiter().GetResult() rethrows
        /// the original exception rather than an AggregateException.
        /// </summary>
        public void Store(string endpoint, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            StoreAsync(endpoint, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// POSTs one JSON object to an endpoint relative to BaseAddress. Any failure is logged and
        /// then thrown, unlike QueryAsync, which reports failures in its return value. The payload
        /// must parse to a JSON object; an array or a plain value makes
        /// DeserializeObject&lt;JObject&gt; throw.
        /// </summary>
        public async Task StoreAsync(string endpoint, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            try
            {
                // Handle clean JSON format (from new approach)
                string jsonPayload = payload;
                // A CLEAN: prefix marks relaxed notation that must be converted before Newtonsoft
                // can parse it; other payloads are parsed as they are.
                if (payload.StartsWith("CLEAN:"))
                {
                    jsonPayload = ConvertCleanJsonToProperJson(payload);
                }

                // Convert payload based on content type and destination table
                var jsonObject = JsonConvert.DeserializeObject<JObject>(jsonPayload);

                // The fields check for a timestamp column ignores case, but the JObject key check
                // below is case-sensitive. So a payload holding Timestamp with no matching field
                // still gets a lower-case timestamp added.
                var hasTimestamp = fields?.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)) ?? false;
                
                // Example: payload {"temp": 21} with fields null gains a timestamp set to the
                // current UTC time, in ISO-8601 form with milliseconds and a Z suffix. A payload
                // that already has timestamp is sent unchanged.
                if (!hasTimestamp && !jsonObject.ContainsKey("timestamp"))
                {
                    jsonObject["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                }

                // The object is re-serialized compactly, so the original payload's formatting is
                // not kept.
                var content = new StringContent(JsonConvert.SerializeObject(jsonObject), Encoding.UTF8, _config.DefaultContentType);

                var response = await _httpClient.PostAsync(endpoint, content);
                // A non-2xx response raises HttpRequestException here; the catch below logs it and
                // rethrows it to the caller.
                response.EnsureSuccessStatusCode();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "StoreAsync", $"Successfully posted data to endpoint '{endpoint}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "StoreAsync", $"Error posting data to REST API for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends one request described by a JSON object with optional method, endpoint, headers and
        /// body (or content) keys. Request failures never escape: the result is the raw response
        /// body on success, or otherwise a serialized envelope with success false. The endpoint
        /// argument is used only when queryJson has no endpoint key, and it is what the catch-block
        /// envelopes report.
        /// </summary>
        public async Task<string> QueryAsync(string endpoint, string queryJson)
        {
            string responseContent = null;
            
            try
            {

                // Query is always clean JSON with SELECT PATH: {...} format
                var queryObject = JsonConvert.DeserializeObject<JObject>(queryJson);
                // A missing method means GET, and a missing endpoint falls back to the argument.
                // An empty queryJson deserializes to null, and the resulting
                // NullReferenceException ends in the generic error envelope.
                var method = queryObject.GetValue("method")?.ToString() ?? "GET";
                var targetEndpoint = queryObject.GetValue("endpoint")?.ToString() ?? endpoint;
                var headers = queryObject.GetValue("headers") as JObject;
                // body wins over content when both are present. A body given as a JSON object or
                // array turns into its indented JSON text through ToString, while a string body is
                // used verbatim.
                var body = queryObject.GetValue("body")?.ToString() ?? queryObject.GetValue("content")?.ToString();

                // Handle clean JSON format for body (from new approach)
                string bodyContent = body;
                // A body string may itself be in CLEAN: notation; it is converted separately from
                // the outer query.
                if (!string.IsNullOrEmpty(bodyContent) && bodyContent.StartsWith("CLEAN:"))
                {
                    bodyContent = ConvertCleanJsonToProperJson(bodyContent);
                }


                // Create request message
                var request = new HttpRequestMessage();
                // Method names are matched case-insensitively through ToUpper. Anything
                // unrecognised, such as HEAD, is sent as GET.
                request.Method = method.ToUpper() switch
                {
                    "GET" => HttpMethod.Get,
                    "POST" => HttpMethod.Post,
                    "PUT" => HttpMethod.Put,
                    "DELETE" => HttpMethod.Delete,
                    "PATCH" => HttpMethod.Patch,
                    _ => HttpMethod.Get
                };
                
                // An absolute URL in the query overrides the base entirely, and an empty endpoint
                // requests the base address itself.
                request.RequestUri = new Uri(_httpClient.BaseAddress, targetEndpoint);

                // Separate content headers from request headers
                var contentHeaders = new Dictionary<string, string>();
                // Content-Type and Content-Length are kept apart because
                // HttpRequestMessage.Headers throws for content headers; those can only be set on
                // the content object.
                var requestHeaders = new Dictionary<string, string>();
                
                // Add headers from structured query
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        var headerName = header.Key;
                        // Values come from JToken.ToString, so a non-string value such as a number
                        // is sent as its text form.
                        var headerValue = header.Value.ToString();
                        
                        // Separate content headers from request headers
                        if (headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) || 
                            headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            contentHeaders[headerName] = headerValue;
                        }
                        else
                        {
                            requestHeaders[headerName] = headerValue;
                        }
                    }
                }
                
                // Add request headers to request
                foreach (var header in requestHeaders)
                {
                    // Headers.Add validates the name and value. An invalid entry throws, so no
                    // request is sent and the caller gets the generic error envelope.
                    request.Headers.Add(header.Key, header.Value);
                }

                // Add body content for non-GET requests
                if (!string.IsNullOrEmpty(bodyContent))
                {
                    // Only POST, PUT and PATCH carry a body; for GET and DELETE any body in the
                    // query is dropped.
                    if (request.Method == HttpMethod.Post || request.Method == HttpMethod.Put || request.Method == HttpMethod.Patch)
                    {
                        // Example: headers {"Content-Type": "text/plain"} with a POST body send
                        // that body as text/plain in UTF-8. Without that header the configured
                        // DefaultContentType is used. The lookup matches the name exactly as
                        // written, so content-type in lower case is not found.
                        var contentType = contentHeaders.GetValueOrDefault("Content-Type", _config.DefaultContentType);
                        request.Content = new StringContent(bodyContent, Encoding.UTF8, contentType);
                    }
                }

                // Execute request
                var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that error responses can carry the
                // server's text in the envelope.
                responseContent = await response.Content.ReadAsStringAsync();

                // Return the response content for both success and error cases
                if (response.IsSuccessStatusCode)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "QueryAsync", $"Successfully queried endpoint '{targetEndpoint}' for route '{Name}'");
                    return responseContent;
                }
                else
                {
                    // Return structured error response
                    var errorResponse = new
                    {
                        success = false,
                        statusCode = (int)response.StatusCode,
                        reasonPhrase = response.StatusCode.ToString(),
                        content = responseContent,
                        endpoint = targetEndpoint,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };
                    
                    // Example: a 404 reply gives
                    // {"success":false,"statusCode":404,"reasonPhrase":"NotFound",...}.
                    // reasonPhrase holds the HttpStatusCode name, not the server's reason text,
                    // and this timestamp has no milliseconds.
                    var errorJson = JsonConvert.SerializeObject(errorResponse);
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "QueryAsync", $"HTTP error {response.StatusCode} for endpoint '{targetEndpoint}' in route '{Name}': {responseContent}");
                    return errorJson;
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Connection failures such as name lookup, refused connections or TLS errors land
                // here with statusCode 0. The endpoint reported is the method argument, not
                // targetEndpoint, so event-driven calls report an empty string.
                var errorResponse = new
                {
                    success = false,
                    statusCode = 0,
                    reasonPhrase = "HttpRequestException",
                    content = httpEx.Message,
                    endpoint = endpoint,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                
                responseContent = JsonConvert.SerializeObject(errorResponse);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "QueryAsync", $"HTTP request error for route '{Name}': {httpEx.Message}");
                return responseContent;
            }
            catch (Exception ex)
            {
                // Any other failure uses the same envelope shape with reasonPhrase Exception. This
                // includes an HttpClient timeout, which surfaces as TaskCanceledException, and an
                // unparseable queryJson.
                var errorResponse = new
                {
                    success = false,
                    statusCode = 0,
                    reasonPhrase = "Exception",
                    content = ex.Message,
                    endpoint = endpoint,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                
                responseContent = JsonConvert.SerializeObject(errorResponse);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "QueryAsync", $"Error querying REST API for route '{Name}': {ex.Message}");
                return responseContent;
            }
        }

        /// <summary>
        /// Adapts a table-style query to QueryAsync. tableName is the endpoint, and whereClause is
        /// either a JSON object whose keys are merged into the request description, or a path
        /// suffix. modelName plays no part. The method is always forced to GET, overwriting any
        /// method in whereClause.
        /// </summary>
        public async Task<string> QueryDataAsync(string modelName, string tableName, string whereClause)
        {
            try
            {
                // For structured queries, tableName contains the endpoint and whereClause contains the JSON
                string endpoint = tableName;
                JObject queryObject = new JObject();
                
                // Try to parse whereClause as JSON (structured query)
                if (!string.IsNullOrEmpty(whereClause))
                {
                    try
                    {
                        // Example: with tableName orders, whereClause active is not JSON, so the
                        // request becomes GET orders/active. whereClause {"headers":{"X-Id":"7"}}
                        // keeps the endpoint orders and adds that header.
                        queryObject = JsonConvert.DeserializeObject<JObject>(whereClause);
                    }
                    catch
                    {
                        // If not JSON, treat as additional endpoint path
                        endpoint = tableName + "/" + whereClause;
                    }
                }
                
                // Ensure the query has the required fields
                queryObject["method"] = "GET";
                queryObject["endpoint"] = endpoint;
                
                var queryJson = JsonConvert.SerializeObject(queryObject);
                // QueryAsync already turns request failures into envelopes. The catch below only
                // sees exceptions from building the query, and it returns an empty object rather
                // than an envelope.
                return await QueryAsync(endpoint, queryJson);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "QueryDataAsync", $"Error querying data for route '{Name}': {ex.Message}");
                return "{}";
            }
        }
        
        
        /// <summary>
        /// Builds a RESTApiConfig from the first route config whose type matches REST_API_CONFIG,
        /// ignoring case. A missing config or base URL throws. Malformed USE_SSL,
        /// IGNORE_CERT_ERRORS or REQUEST_TIMEOUT values make bool.Parse or int.Parse throw
        /// FormatException, while a malformed DEFAULT_HEADERS is only logged.
        /// </summary>
        public static RESTApiConfig GetRESTApiConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
            {
                throw new Exception("REST_API_CONFIG not found in route " + route.Name);
            }

            // Support both BASE_URL and BASE_ADDRESS for compatibility
            var baseUrl = config.Settings.GetValueOrDefault("BASE_URL") ?? 
                         config.Settings.GetValueOrDefault("BASE_ADDRESS");
            
            // BASE_URL takes precedence, and BASE_ADDRESS is read only when BASE_URL is absent or
            // null. An empty BASE_URL is not skipped by ??, so it fails this check even when
            // BASE_ADDRESS is set.
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new Exception("BASE_URL or BASE_ADDRESS is required in REST_API_CONFIG for route " + route.Name);
            }

            // Defaults applied when a key is absent: SSL true, certificate errors not ignored, a
            // 30 second timeout and application/json as content type. bool.Parse accepts true or
            // false in any letter case.
            var restConfig = new RESTApiConfig
            {
                BaseUrl = baseUrl,
                Username = config.Settings.GetValueOrDefault("USERNAME"),
                Password = config.Settings.GetValueOrDefault("PASSWORD"),
                UseSsl = bool.Parse(config.Settings.GetValueOrDefault("USE_SSL", "true")),
                IgnoreCertificateErrors = bool.Parse(config.Settings.GetValueOrDefault("IGNORE_CERT_ERRORS", "false")),
                RequestTimeout = int.Parse(config.Settings.GetValueOrDefault("REQUEST_TIMEOUT", "30")),
                DefaultContentType = config.Settings.GetValueOrDefault("DEFAULT_CONTENT_TYPE", "application/json")
            };

            // Log the configuration for debugging
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "GetRESTApiConfig", 
                $"REST API config loaded for route {route.Name}: BaseUrl={baseUrl}, Timeout={restConfig.RequestTimeout}s").Wait();

            // Handle DEFAULT_HEADERS parsing
            var defaultHeadersJson = config.Settings.GetValueOrDefault("DEFAULT_HEADERS");
            // DEFAULT_HEADERS is read as a JSON object mapping header name to value. If it fails
            // to parse, DefaultHeaders is not assigned here and the route still loads.
            if (!string.IsNullOrEmpty(defaultHeadersJson))
            {
                try
                {
                    var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(defaultHeadersJson);
                    restConfig.DefaultHeaders = headers;
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "GetRESTApiConfig", 
                        $"Failed to parse DEFAULT_HEADERS for route {route.Name}: {ex.Message}").Wait();
                }
            }

            return restConfig;
        }

        // IEventBasedRoute implementation
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // Runs one named event end to end: build the request JSON, choose a handler by HTTP
            // method, send the request and publish the result. Exceptions from these steps are
            // logged and not rethrown, so timer callbacks and TriggerAsync continue.
            try
            {
                // Lookup uses the exact key AddEvent stored; an unknown name is logged and
                // ignored.
                if (!_events.ContainsKey(eventName))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "ExecuteEventAsync", $"Event '{eventName}' not found in route '{Name}'");
                    return;
                }

                var dbEvent = _events[eventName];
                
                // Check if this is structured JSON (new approach) or legacy format
                string query;
                // Events whose parameters carry METHOD or ENDPOINT are built from those
                // parameters. Otherwise the event's Query text is taken as the request description
                // in relaxed notation.
                if (dbEvent.Parameters.ContainsKey("METHOD") || dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    // New structured approach - use the parameters as-is
                    query = BuildStructuredQuery(dbEvent, parameters);
                }
                else
                {
                    // Legacy approach - convert from CLEAN format
                    query = dbEvent.Query;
                    if (parameters != null)
                    {
                        // Substitution happens on the raw text before conversion, so inserted
                        // values are quoted by the same regex rules as the rest of the text.
                        query = ParameterReplacer.ReplaceParameters(query, parameters);
                    }
                    // The converter accepts text with or without the CLEAN: prefix. If conversion
                    // throws it returns {}, which then runs as a GET of the base address.
                    query = ConvertCleanJsonToProperJson(query);
                }
                
                
                // Extract method and endpoint from the structured query
                var queryObject = JsonConvert.DeserializeObject<JObject>(query);
                // A missing method defaults to GET. The switch sends GET to the query handler,
                // POST, PUT and PATCH to the store handler, and DELETE to the custom handler. All
                // three pass the same JSON to QueryAsync; they differ only in logging and in
                // whether a missing destination topic draws a warning.
                var method = queryObject.GetValue("method")?.ToString()?.ToUpper() ?? "GET";
                
                // source_topic is present only when TriggerAsync supplied parameters. Timer runs
                // pass null, so the topic mapper receives an empty actual topic.
                var actualSourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                
                switch (method)
                {
                    case "GET":
                        await ExecuteQueryOperationAsync(query, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    case "POST":
                    case "PUT":
                    case "PATCH":
                        await ExecuteStoreOperationAsync(query, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    case "DELETE":
                        await ExecuteCustomOperationAsync(query, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    default:
                        // Methods outside the five listed, such as HEAD, stop here without sending
                        // anything; QueryAsync called on its own would send them as GET.
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "ExecuteEventAsync", $"Unsupported HTTP method '{method}' for event '{eventName}' in route '{Name}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "ExecuteEventAsync", $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a live view of the event table. Adding or removing events while it is being
        /// enumerated throws InvalidOperationException.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Starts timers for every event already added that has a Schedule. The flag is set before
        /// the loop, so events added afterwards are scheduled by AddEvent. Each timer fires at
        /// once, so scheduled events run immediately on start.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "StartAsync", $"Route '{Name}' is already running");
                return;
            }

            _isRunning = true;

            // Start scheduled events
            var scheduledEvents = _events.Values.Where(e => e.Schedule != null);
            foreach (var evt in scheduledEvents)
            {
                StartScheduledEvent(evt);
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "StartAsync", $"Started REST API route '{Name}'");
        }

        /// <summary>
        /// Disposes every timer and clears the table. Event definitions stay, so a later StartAsync
        /// recreates the timers. A callback already in progress is not waited for and may finish
        /// after this returns.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "StopAsync", $"Route '{Name}' is not running");
                return;
            }

            _isRunning = false;

            // Stop scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            _scheduledTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "StopAsync", $"Stopped REST API route '{Name}'");
        }

        /// <summary>
        /// Registers an event by name. A duplicate name is logged and the existing definition is
        /// kept. Each log call is waited on synchronously, so this method blocks until logging
        /// completes.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (_events.ContainsKey(dbEvent.Name))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "AddEvent", $"Event '{dbEvent.Name}' already exists in route '{Name}'").Wait();
                return;
            }

            _events[dbEvent.Name] = dbEvent;

            // Start scheduling if route is running
            if (_isRunning && dbEvent.Schedule != null)
            {
                // Only done while running; otherwise StartAsync schedules the event later. The
                // timer fires at once, so the event runs right after being added.
                StartScheduledEvent(dbEvent);
            }

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "AddEvent", $"Added event '{dbEvent.Name}' to route '{Name}'").Wait();
        }

        /// <summary>
        /// Disposes the event's timer before dropping the definition, so no new ticks start for it.
        /// A tick already in progress that looks up the name afterwards only logs that the event is
        /// not found.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "RemoveEvent", $"Event '{eventName}' not found in route '{Name}'").Wait();
                return;
            }

            // Stop scheduled timer if exists
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer.Dispose();
            }

            _events.Remove(eventName);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "RemoveEvent", $"Removed event '{eventName}' from route '{Name}'").Wait();
        }

        
        /// <summary>
        /// Handles POST, PUT and PATCH events. The query is sent through QueryAsync with an empty
        /// fallback endpoint, so the target must come from the query's endpoint key or the request
        /// goes to the base address. The result is published only when a destination topic is set,
        /// and nothing is logged otherwise.
        /// </summary>
        private async Task ExecuteStoreOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Parse structured query to extract endpoint and body
                var queryObject = JsonConvert.DeserializeObject<JObject>(query);
                var endpoint = queryObject.GetValue("endpoint")?.ToString();
                var bodyContent = queryObject.GetValue("body")?.ToString();
                
                // Execute store operation
                var result = await QueryAsync("", query);
                
                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    // TopicMapper receives the event's source pattern, its destination pattern and
                    // the topic the message actually arrived on. Its result is the topic that gets
                    // published to.
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    // The result may be the response body or QueryAsync's error envelope, and both
                    // are published; envelopes are recognisable by success false and a statusCode
                    // field.
                    await PublishToTopic(mappedDestinationTopic, result);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                        "RESTApiClient", "ExecuteStoreOperationAsync", $"Published result to destination topic '{mappedDestinationTopic}' for route '{Name}'");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "ExecuteStoreOperationAsync", $"Error executing store operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET events along the same send-and-publish path as the store handler. A missing
        /// destination topic is logged as a warning here, because the fetched data is then not
        /// delivered anywhere.
        /// </summary>
        private async Task ExecuteQueryOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Execute the structured query
                var result = await QueryAsync("", query);
                
                // Publish result back to message broker if destination topic is specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                        "RESTApiClient", "ExecuteQueryOperationAsync", $"Published result to destination topic '{mappedDestinationTopic}' for route '{Name}'");
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "ExecuteQueryOperationAsync", $"No destination topic specified in event for route '{Name}', result not published");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "ExecuteQueryOperationAsync", $"Error executing query operation in route '{Name}': {ex.Message}");
            }
        }

        
        /// <summary>
        /// Handles DELETE events through the same QueryAsync call. The result is published only
        /// when a destination topic is set.
        /// </summary>
        private async Task ExecuteCustomOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Query has already been converted to proper JSON by the caller
                var request = query;
                
                // Execute the request
                var result = await QueryAsync("", request);
                
                // Publish result if destination topic is specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                        "RESTApiClient", "ExecuteCustomOperationAsync", $"Published result to destination topic '{mappedDestinationTopic}' for route '{Name}'");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "ExecuteCustomOperationAsync", $"Error executing custom operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Assembles an event's request JSON from its METHOD, ENDPOINT, HEADERS and BODY
        /// parameters, substituting trigger parameters into each when they are given. The output
        /// keys (method, endpoint, headers, body) match what QueryAsync reads. Any unexpected
        /// exception yields {}, which downstream becomes a GET of the base address.
        /// </summary>
        private string BuildStructuredQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters)
        {
            try
            {
                var structuredQuery = new JObject();
                
                // Add method (required)
                if (dbEvent.Parameters.ContainsKey("METHOD"))
                {
                    var method = dbEvent.Parameters["METHOD"];
                    if (parameters != null)
                    {
                        method = ParameterReplacer.ReplaceParameters(method, parameters);
                    }
                    // METHOD and ENDPOINT may each be absent; the key is then left out and
                    // QueryAsync's defaults apply, GET and the base address.
                    structuredQuery["method"] = method;
                }
                
                // Add endpoint (required)
                if (dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    var endpoint = dbEvent.Parameters["ENDPOINT"];
                    if (parameters != null)
                    {
                        endpoint = ParameterReplacer.ReplaceParameters(endpoint, parameters);
                    }
                    structuredQuery["endpoint"] = endpoint;
                }
                
                // Add headers (optional)
                var headers = new Dictionary<string, string>(_config.DefaultHeaders);
                
                // Apply parameter replacement to default headers
                if (parameters != null)
                {
                    // Configured default header values are copied and then substituted, so
                    // placeholders in them are filled per call without changing the dictionary
                    // held in _config.
                    var updatedHeaders = new Dictionary<string, string>();
                    foreach (var header in headers)
                    {
                        var replacedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                        updatedHeaders[header.Key] = replacedValue;
                    }
                    headers = updatedHeaders;
                }
                
                if (dbEvent.Parameters.ContainsKey("HEADERS"))
                {
                    try
                    {
                        // HEADERS must be a JSON object of strings. Its entries override defaults
                        // whose name matches exactly, including letter case. A parse failure is
                        // logged, and the defaults are used alone.
                        var customHeaders = JsonConvert.DeserializeObject<Dictionary<string, string>>(dbEvent.Parameters["HEADERS"]);
                        
                        // Apply parameter replacement to custom headers
                        if (parameters != null)
                        {
                            var updatedCustomHeaders = new Dictionary<string, string>();
                            foreach (var header in customHeaders)
                            {
                                var replacedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                                updatedCustomHeaders[header.Key] = replacedValue;
                            }
                            customHeaders = updatedCustomHeaders;
                        }
                        
                        foreach (var header in customHeaders)
                        {
                            headers[header.Key] = header.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "BuildStructuredQuery", $"Failed to parse HEADERS for event '{dbEvent.Name}': {ex.Message}").Wait();
                    }
                }
                
                // When no headers remain, the headers key is left out entirely.
                if (headers.Count > 0)
                {
                    structuredQuery["headers"] = JObject.FromObject(headers);
                }
                
                // Add body (optional)
                if (dbEvent.Parameters.ContainsKey("BODY"))
                {
                    var body = dbEvent.Parameters["BODY"];
                    if (parameters != null)
                    {
                        body = ParameterReplacer.ReplaceParameters(body, parameters);
                    }
                    
                    try
                    {
                        // Try to parse as JSON if it looks like JSON
                        var jsonBody = JsonConvert.DeserializeObject(body);
                        // Example: BODY {"id": 5} is stored as a nested object, and BODY hello,
                        // which is not JSON, as the string hello. An empty BODY deserializes to
                        // null, so JToken.FromObject throws; the catch then stores an empty
                        // string, which QueryAsync treats as no body.
                        structuredQuery["body"] = JToken.FromObject(jsonBody);
                    }
                    catch
                    {
                        // If not JSON, treat as string
                        structuredQuery["body"] = body;
                    }
                }
                
                return JsonConvert.SerializeObject(structuredQuery);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "BuildStructuredQuery", $"Error building structured query for event '{dbEvent.Name}': {ex.Message}").Wait();
                return "{}";
            }
        }

        /// <summary>
        /// Turns relaxed notation (unquoted property names, single-quoted or bare-word values) into
        /// strict JSON in three regex passes, then checks that the result parses as a JSON object.
        /// Empty input gives {}. If the check fails, a simpler two-pass conversion of the stripped
        /// text is returned without a second check, and any other exception gives {}.
        /// </summary>
        private string ConvertCleanJsonToProperJson(string cleanJson)
        {
            if (string.IsNullOrEmpty(cleanJson))
                return "{}";

            try
            {
                // Handle clean JSON format from CLEAN: prefix - be very careful with this
                if (cleanJson.StartsWith("CLEAN:"))
                {
                    // Six characters is the length of the CLEAN: prefix; whitespace left around
                    // the remaining text is trimmed.
                    cleanJson = cleanJson.Substring(6).Trim();
                }
                
                // This is critical - ensure we're working with the exact JSON structure
                // Do NOT modify the JSON structure, only add quotes around property names and string values
                
                var result = cleanJson;
                
                // Step 1: Add quotes around property names (preserve everything else)
                result = AddQuotesToPropertyNames(result);
                
                // Step 2: Add quotes around string values (preserve arrays, objects, and booleans)
                result = QuoteStringValues(result);
                
                // Step 3: Handle nested structures carefully - do not disrupt arrays or objects
                result = ProcessNestedStructures(result);
                
                // Validate the result
                try
                {
                    // Example: {name: 'pump', state: on, ids: [a, 2]} becomes {"name": "pump",
                    // "state": "on", "ids": ["a", 2]} after the three passes, and that parses.
                    JsonConvert.DeserializeObject<JObject>(result);
                }
                catch (JsonReaderException ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RESTApiClient", "ConvertCleanJsonToProperJson", 
                        $"JSON validation failed: {ex.Message}. Result: {result}").Wait();
                    
                    // Try fallback approach - minimal processing
                    result = FallbackConversion(cleanJson);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "ConvertCleanJsonToProperJson", 
                    $"Error converting clean JSON in route '{Name}': {ex.Message}").Wait();
                return "{}";
            }
        }
        
        /// <summary>
        /// Quotes a word followed directly by a colon when it stands at the start or after { or a
        /// comma, with any whitespace between. Example: {id: 5, name: x} gives {"id": 5, "name":
        /// x}. A word preceded by other characters, such as the key part of my-key:, is not
        /// matched.
        /// </summary>
        private string AddQuotesToPropertyNames(string input)
        {
            // Add quotes around property names (before colon)
            return System.Text.RegularExpressions.Regex.Replace(input, @"(?<=(?:^|[{,])\s*)(\w+):", @"""$1"":");
        }
        
        /// <summary>
        /// Quotes values that sit right after a colon and end at a comma, } or ]. The first pass
        /// turns : 'a b' into : "a b", and an empty '' is not matched because at least one
        /// character is required. The second pass quotes bare words of two or more characters that
        /// start with a letter and use letters, digits, slash, hyphen, underscore or dot: : v1.2
        /// becomes : "v1.2", while : x and : 42 stay as they are.
        /// </summary>
        private string QuoteStringValues(string input)
        {
            // First, handle single-quoted strings
            var result = System.Text.RegularExpressions.Regex.Replace(input, @":\s*'([^']+)'(?=\s*,|\s*[}\]])", @": ""$1""");
            
            // Then handle unquoted string values (but be more selective)
            result = System.Text.RegularExpressions.Regex.Replace(result, @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.]+)(?=\s*,|\s*[}\]])", match =>
            {
                // The replacement always writes a colon, one space and the quoted word, so the
                // original spacing after the colon is normalised.
                var value = match.Groups[1].Value;
                
                // Skip if it's already an object or array (starts with { or [)
                if (value.StartsWith("{") && value.EndsWith("}"))
                    return match.Value;
                
                // Skip if it's a boolean, null or number
                if (value == "true" || value == "false" || value == "null")
                    return match.Value;
                
                // true, false and null keep their literal form, and any word that double.TryParse
                // accepts is left bare as well.
                if (double.TryParse(value, out _))
                    return match.Value;
                
                // Quote it as a string
                return $": \"{value}\"";
            });
            
            return result;
        }
        
        /// <summary>
        /// Rewrites bracketed lists first and then braced values after a colon. The array pattern
        /// ends each match at the first ], so its content never includes a closing bracket. Each
        /// element is kept if already valid JSON, re-quoted if single-quoted, recursed into if
        /// braced, and double-quoted otherwise. Example: [a, 'b', 3, true] becomes ["a", "b", 3,
        /// true].
        /// </summary>
        private string ProcessNestedStructures(string input)
        {
            // Process array notation - handle complex nested structures
            var result = System.Text.RegularExpressions.Regex.Replace(input, @"\[([^\]]*)\]", match =>
            {
                var arrayContent = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(arrayContent))
                    return "[]";
                
                // Split by comma, but be careful with nested structures
                var elements = SplitArrayElements(arrayContent);
                var processedElements = new List<string>();
                
                foreach (var element in elements)
                {
                    var trimmed = element.Trim();
                    // Recursing into a braced element only reapplies the array and colon-brace
                    // rewrites; property names inside it were already quoted by the earlier pass.
                    if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
                    {
                        // Recursively process nested objects
                        var processedObject = ProcessNestedStructures(trimmed);
                        processedElements.Add(processedObject);
                    }
                    else if (trimmed.StartsWith("'") && trimmed.EndsWith("'"))
                    {
                        // Example: 'x' becomes "x"; the inner text is copied without escaping.
                        processedElements.Add($"\"{trimmed.Substring(1, trimmed.Length - 2)}\"");
                    }
                    else if (trimmed.StartsWith("\"") || trimmed == "true" || trimmed == "false" || trimmed == "null" || double.TryParse(trimmed, out _))
                    {
                        // Already a valid JSON value, keep it
                        processedElements.Add(trimmed);
                    }
                    else
                    {
                        // It's a value, quote it
                        processedElements.Add($"\"{trimmed}\"");
                    }
                }
                
                // Elements are rejoined with a comma and one space, so original spacing inside the
                // brackets is not kept.
                return $"[{string.Join(", ", processedElements)}]";
            });
            
            // Process object notation - handle nested objects in objects
            result = System.Text.RegularExpressions.Regex.Replace(result, @":\s*\{([^}]+)\}", match =>
            {
                // The colon-brace pattern stops at the first }, so with nested objects only the
                // text up to the first closing brace is reprocessed. The rebuilt value keeps its
                // braces and reduces the gap after the colon to one space.
                var objectContent = match.Groups[1].Value;
                var processedInnerContent = ProcessNestedStructures(objectContent);
                return $": {{{processedInnerContent}}}";
            });
            
            return result;
        }
        
        /// <summary>
        /// Splits on commas that lie outside quotes, braces and brackets, trims each piece and
        /// drops blank ones. The quote state ends only on the same character that opened it, so a
        /// single quote inside double quotes stays text. Example: 1, {a: 2, b: 3}, 'x,y' gives 1,
        /// {a: 2, b: 3} and 'x,y'.
        /// </summary>
        private List<string> SplitArrayElements(string arrayContent)
        {
            var elements = new List<string>();
            var current = "";
            var braceDepth = 0;
            var bracketDepth = 0;
            var inQuotes = false;
            var quoteChar = '\0';
            
            for (int i = 0; i < arrayContent.Length; i++)
            {
                var c = arrayContent[i];
                
                if (!inQuotes)
                {
                    if (c == '\'' || c == '"')
                    {
                        inQuotes = true;
                        quoteChar = c;
                    }
                    else if (c == '{')
                        braceDepth++;
                    else if (c == '}')
                        braceDepth--;
                    else if (c == '[')
                        bracketDepth++;
                    else if (c == ']')
                        bracketDepth--;
                }
                else
                {
                    if (c == quoteChar)
                    {
                        inQuotes = false;
                        quoteChar = '\0';
                    }
                }
                
                // A separating comma belongs to neither element. A trailing or doubled comma
                // produces a blank piece, which is dropped.
                if (c == ',' && braceDepth == 0 && bracketDepth == 0 && !inQuotes)
                {
                    if (!string.IsNullOrWhiteSpace(current))
                        elements.Add(current.Trim());
                    current = "";
                }
                else
                {
                    current += c;
                }
            }
            
            if (!string.IsNullOrWhiteSpace(current))
                elements.Add(current.Trim());
            
            return elements;
        }
        
        /// <summary>
        /// Applies only the property-name and single-quote rewrites. The name pattern here has no
        /// position check, so any word followed by a colon is quoted. Bare-word values stay
        /// unquoted.
        /// </summary>
        private string FallbackConversion(string cleanJson)
        {
            // Fallback: minimal processing that just adds quotes without complex structure handling
            var result = System.Text.RegularExpressions.Regex.Replace(cleanJson, @"(\w+):", @"""$1"":");
            return System.Text.RegularExpressions.Regex.Replace(result, @":\s*'([^']+)'(?=\s*,|\s*[}\]])", @": ""$1""");
        }

        /// <summary>
        /// Hands the payload to StationRuntime.SendPublishOfTopic with this class name as the
        /// sender label. Failures are logged and not rethrown, so the calling handler continues to
        /// its own success log.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Send through the station's MQTT broker
                StationRuntime.SendPublishOfTopic(topic, payload, "RESTApiClient", 0, false);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                    "RESTApiClient", "PublishToTopic", $"Published to topic '{topic}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    "RESTApiClient", "PublishToTopic", $"Error publishing to topic '{topic}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a timer that runs the event at once and then every interval. The callback passes
        /// no parameters, so scheduled runs use the event's text without substitution.
        /// </summary>
        private void StartScheduledEvent(DatabaseEvent dbEvent)
        {
            if (string.IsNullOrEmpty(dbEvent.Schedule))
                return;

            // Parse schedule into an interval in seconds
            var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
            
            // The callback is an async lambda, so the timer does not wait for one run to finish
            // before the next tick, and slow requests can overlap.
            var timer = new System.Threading.Timer(async _ =>
            {
                await ExecuteEventAsync(dbEvent.Name);
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));

            _scheduledTimers[dbEvent.Name] = timer;
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RESTApiClient", "StartScheduledEvent", $"Started scheduled event '{dbEvent.Name}' with interval {intervalSeconds}s in route '{Name}'").Wait();
        }

        /// <summary>
        /// Reads schedules written as a number, whitespace, then a unit; unit names ignore case.
        /// Example: 5 minutes gives 300, 2 hr gives 7200 and 1 day gives 86400. Anything else, such
        /// as every 5 min or 10s, falls back to 60.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrEmpty(schedule))
                return 60; // Default 1 minute

            // Split by space and validate format
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 60; // Default 1 minute

            // Try to parse the number part
            if (!int.TryParse(parts[0], out var number))
                return 60; // Default 1 minute

            // Parse the unit part
            var unit = parts[1].ToLower();
            
            // A number of 0 gives a zero period, which the timer treats as run once. Negative
            // results make the timer constructor throw. The multiplication is unchecked, so a day
            // count above 24855 wraps to a negative value.
            return unit switch
            {
                "seconds" or "second" => number,
                "minutes" or "minute" or "min" => number * 60,
                "hours" or "hour" or "hr" => number * 3600,
                "day" or "days" => number * 86400,
                _ => 60 // Default 1 minute for unsupported units
            };
        }
        
        /// <summary>
        /// Releases the HttpClient, which also disposes the handler it was built with, and every
        /// timer.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
            
            // Dispose scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// Entry point for broker messages: mappingName selects the event, and the message is
        /// offered to placeholders under several names. payload, payload.json and value.json all
        /// hold the raw payload; topic and source_topic hold the arrival topic, and
        /// ExecuteEventAsync passes source_topic to the topic mapper. Each timestamp key reads the
        /// clock separately, so their values can differ slightly, and timestamp.utc has no T or
        /// zone marker.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // Prepare parameters with common substitutions for message broker integration
                var parameters = new Dictionary<string, object>
                {
                    // Message payload (most common)
                    ["value.json"] = payload,
                    ["payload.json"] = payload,
                    ["payload"] = payload,
                    
                    // Topic information
                    ["source_topic"] = topic,
                    ["topic"] = topic,
                    
                    // Timestamp information
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timestamp.iso"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timestamp.utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["timestamp.unix"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                    ["timestamp.unix_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
                };

                // Simply call ExecuteEventAsync with the parameters - it will handle parameter replacement
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                // ExecuteEventAsync logs and absorbs its own failures, so this catch is reached
                // only by exceptions that escape it.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RESTApiClient", "Trigger", 
                    $"Failed to trigger event '{mappingName}' in route '{Name}': {ex.Message}");
            }
        }
    }
}

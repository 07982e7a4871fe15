using System.Text.Json;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using System.Collections.Concurrent;
using TalroTix.Station;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// REST API client for HTTP/HTTPS communication with external APIs
    /// Supports all HTTP methods, authentication, headers, and JSON templates
    /// </summary>
    public class RESTApiClient : IStorableRoute, IQueryableRoute, IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        private readonly HttpClient _httpClient;
        private readonly RESTApiConfig _config;
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        private bool _isRunning = false;
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new();

        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(historyMaxItems: 20);

        /// <summary>
        /// Initializes a new REST API client with the specified configuration
        /// </summary>
        /// <param name="config">REST API configuration</param>
        /// <param name="name">Route name for logging and identification</param>
        public RESTApiClient(RESTApiConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name;

            if (string.IsNullOrEmpty(_config.BaseUrl))
            {
                throw new ArgumentException($"BaseUrl is required for REST API route '{name}'");
            }

            // Setup HttpClient with configuration
            var handler = new HttpClientHandler();

            if (_config.IgnoreCertificateErrors)
            {
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // Setup authentication if provided
            if (!string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
            {
                handler.Credentials = new System.Net.NetworkCredential(_config.Username, _config.Password);
                handler.PreAuthenticate = true;
            }

            try
            {
                _httpClient = new HttpClient(handler)
                {
                    BaseAddress = new Uri(_config.BaseUrl),
                    Timeout = TimeSpan.FromSeconds(_config.RequestTimeout)
                };
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException($"Invalid BaseUrl '{_config.BaseUrl}' for REST API route '{name}': {ex.Message}", ex);
            }

            // Add default headers
            foreach (var header in _config.DefaultHeaders)
            {
                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            // Set content type
            if (!string.IsNullOrEmpty(_config.DefaultContentType))
            {
                _httpClient.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(_config.DefaultContentType));
            }
        }

        /// <summary>
        /// Stores data to the REST API endpoint using POST method
        /// Supports CLEAN: prefixed JSON templates and adds a timestamp when needed
        /// </summary>
        /// <param name="endpoint">Target endpoint (relative to base URL)</param>
        /// <param name="payload">JSON payload to send (supports CLEAN: templates)</param>
        /// <param name="fields">Field definitions for context (used for timestamp handling)</param>
        public void Store(string endpoint, string payload, Dictionary<string, ModelField> fields = null)
        {
            StoreAsync(endpoint, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously stores data to the REST API endpoint
        /// </summary>
        /// <param name="endpoint">Target endpoint</param>
        /// <param name="payload">JSON payload to send</param>
        /// <param name="fields">Field definitions for context</param>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task StoreAsync(string endpoint, string payload, Dictionary<string, ModelField> fields = null)
        {
            try
            {
                string processedPayload = payload;

                // Handle CLEAN: JSON templates
                if (payload.StartsWith("CLEAN:"))
                {
                    processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
                }

                // Add timestamp to JSON if fields don't define a timestamp field and the payload has none
                var jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(processedPayload);
                if (fields?.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)) != true
                    && !jsonObject.ContainsKey("timestamp"))
                {
                    jsonObject["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                }

                var content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(jsonObject),
                    System.Text.Encoding.UTF8,
                    _config.DefaultContentType);

                var response = await _httpClient.PostAsync(endpoint, content);

                response.EnsureSuccessStatusCode();

                Status.RecordSuccess();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "RESTApiClient", "StoreAsync",
                    $"Successfully posted data to endpoint '{endpoint}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "StoreAsync",
                    $"Error posting data to REST API for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Queries data from REST API endpoint
        /// </summary>
        /// <param name="endpoint">Target endpoint</param>
        /// <param name="queryJson">Query parameters as JSON</param>
        /// <returns>Query response as string</returns>
        public async Task<string> QueryAsync(string endpoint, string queryJson)
        {
            try
            {
                var queryData = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(queryJson);
                var method = queryData.GetValue("method")?.ToString() ?? "GET";
                var targetEndpoint = queryData.GetValue("endpoint")?.ToString() ?? endpoint;
                var headers = queryData.GetValue("headers") as Newtonsoft.Json.Linq.JObject;

                // Support both Calrorel format (content) and standard format (body)
                var bodyContent = queryData.GetValue("body")?.ToString() ?? queryData.GetValue("content")?.ToString();

                // Check if body content is CLEAN: prefixed
                var processType = bodyContent;
                if (!string.IsNullOrEmpty(processType) && processType.StartsWith("CLEAN:"))
                {
                    processType = ParameterReplacer.ConvertCleanJsonToProperJson(processType);
                }

                // Build the HTTP request
                var request = new HttpRequestMessage();

                // Set method
                request.Method = method.ToUpper() switch
                {
                    "GET" => HttpMethod.Get,
                    "POST" => HttpMethod.Post,
                    "PUT" => HttpMethod.Put,
                    "DELETE" => HttpMethod.Delete,
                    "PATCH" => HttpMethod.Patch,
                    _ => HttpMethod.Get
                };

                // Set endpoint
                request.RequestUri = new Uri(_httpClient.BaseAddress, targetEndpoint);

                // Separate content headers from regular headers
                var contentHeaders = new Dictionary<string, string>();
                var regularHeaders = new Dictionary<string, string>();

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        var headerName = header.Key;
                        var headerValue = header.Value.ToString();

                        // Content-related headers go to content.Headers
                        if (headerName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) ||
                            headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            contentHeaders[headerName] = headerValue;
                        }
                        else
                        {
                            // All other headers go to request.Headers
                            regularHeaders[headerName] = headerValue;
                        }
                    }
                }

                // Add regular headers to request.Headers
                foreach (var header in regularHeaders)
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                // Add body content if present
                if (!string.IsNullOrEmpty(processType))
                {
                    // Only add content for methods that support it
                    if (request.Method == HttpMethod.Post ||
                        request.Method == HttpMethod.Put ||
                        request.Method == HttpMethod.Patch)
                    {
                        // Get content type from contentHeaders or use default
                        var contentType = contentHeaders.GetValueOrDefault("Content-Type", _config.DefaultContentType);

                        request.Content = new StringContent(
                            processType,
                            System.Text.Encoding.UTF8);
                        if (!string.IsNullOrEmpty(contentType))
                        {
                            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                            request.Content.Headers.ContentType.CharSet ??= "utf-8";
                        }
                    }
                }

                // Send request
                var response = await _httpClient.SendAsync(request);

                // Read response content
                var responseContent = await response.Content.ReadAsStringAsync();

                // Return success responses as-is, send error JSON otherwise
                if (response.IsSuccessStatusCode)
                {
                    Status.RecordSuccess();
                    return responseContent;
                }
                else
                {
                    // Return error JSON for unsuccessful responses
                    var errorResponse = new
                    {
                        success = false,
                        status_code = (int)response.StatusCode,
                        status_message = response.StatusCode.ToString(),
                        response_body = responseContent,
                        endpoint = targetEndpoint,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };

                    var errorJson = Newtonsoft.Json.JsonConvert.SerializeObject(errorResponse);
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RESTApiClient", "QueryAsync",
                        $"HTTP error {response.StatusCode} for endpoint '{targetEndpoint}' in route '{Name}': {responseContent}");

                    return errorJson;
                }
            }
            catch (HttpRequestException httpEx)
            {
                Status.RecordError();

                var errorResponse = new
                {
                    success = false,
                    status_code = 0,
                    status_message = "HttpRequestException",
                    response_body = httpEx.Message,
                    endpoint = endpoint,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                var errorJson = Newtonsoft.Json.JsonConvert.SerializeObject(errorResponse);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "QueryAsync",
                    $"HTTP request error for route '{Name}': {httpEx.Message}");

                return errorJson;
            }
            catch (Exception ex)
            {
                Status.RecordError();

                var errorResponse = new
                {
                    success = false,
                    status_code = 0,
                    status_message = "Exception",
                    response_body = ex.Message,
                    endpoint = endpoint,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                var errorJson = Newtonsoft.Json.JsonConvert.SerializeObject(errorResponse);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "QueryAsync",
                    $"Error querying REST API for route '{Name}': {ex.Message}");

                return errorJson;
            }
        }

        /// <summary>
        /// QueryDataAsync method for IQueryableRoute interface compliance
        /// </summary>
        /// <param name="modelName">Model name</param>
        /// <param name="tableName">Endpoint or resource path</param>
        /// <param name="whereClause">Additional parameters or query criteria</param>
        /// <returns>Data response as string</returns>
        public async Task<string> QueryDataAsync(string modelName, string tableName, string whereClause)
        {
            try
            {
                var endpoint = tableName;

                // If whereClause is provided, try to parse it as query parameters
                var queryParams = new Newtonsoft.Json.Linq.JObject();
                if (!string.IsNullOrEmpty(whereClause))
                {
                    try
                    {
                        queryParams = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(whereClause);
                    }
                    catch
                    {
                        // If not JSON, treat as simple endpoint suffix
                        endpoint = $"{tableName}/{whereClause}";
                    }
                }

                // Build query JSON
                queryParams["method"] = "GET";
                queryParams["endpoint"] = endpoint;

                var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                return await QueryAsync(endpoint, queryJson);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "QueryDataAsync",
                    $"Error querying data for route '{Name}': {ex.Message}");
                return "{}";
            }
        }

        /// <summary>
        /// Static method to get REST API configuration from route settings
        /// </summary>
        /// <param name="route">Route provider</param>
        /// <returns>REST API configuration</returns>
        public static RESTApiConfig GetRESTApiConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null)
            {
                throw new Exception($"REST_API_CONFIG not found in route {route.Name}");
            }

            var restConfig = new RESTApiConfig();

            // Required settings - support both BASE_URL and BASE_ADDRESS
            var baseUrl = RouteHandler.GetResolvedSetting(config.Settings, "BASE_URL") ??
                         RouteHandler.GetResolvedSetting(config.Settings, "BASE_ADDRESS");
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new Exception($"BASE_URL or BASE_ADDRESS is required in REST_API_CONFIG for route {route.Name}");
            }

            restConfig.BaseUrl = baseUrl;
            restConfig.Username = RouteHandler.GetResolvedSetting(config.Settings, "USERNAME");
            restConfig.Password = RouteHandler.GetResolvedSetting(config.Settings, "PASSWORD");
            restConfig.UseSsl = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "USE_SSL", "true"));
            restConfig.IgnoreCertificateErrors = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "IGNORE_CERT_ERRORS", "false"));
            restConfig.RequestTimeout = int.Parse(RouteHandler.GetResolvedSetting(config.Settings, "REQUEST_TIMEOUT", "30"));
            restConfig.DefaultContentType = RouteHandler.GetResolvedSetting(config.Settings, "DEFAULT_CONTENT_TYPE", "application/json");

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "GetRESTApiConfig",
                $"REST API config loaded for route {route.Name}: BaseUrl={baseUrl}, Timeout={restConfig.RequestTimeout}s").Wait();

            // Parse default headers from settings
            var headersString = RouteHandler.GetResolvedSetting(config.Settings, "DEFAULT_HEADERS");
            if (!string.IsNullOrEmpty(headersString))
            {
                try
                {
                    var headers = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(headersString);
                    restConfig.DefaultHeaders = headers;
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RESTApiClient", "GetRESTApiConfig",
                        $"Failed to parse DEFAULT_HEADERS for route {route.Name}: {ex.Message}").Wait();
                }
            }

            return restConfig;
        }

        /// <summary>
        /// Executes a named event with optional parameters
        /// </summary>
        /// <param name="eventName">Name of the event</param>
        /// <param name="parameters">Optional parameters for the event</param>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            try
            {
                if (!_events.ContainsKey(eventName))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RESTApiClient", "ExecuteEventAsync",
                        $"Event '{eventName}' not found in route '{Name}'");
                    return;
                }

                var dbEvent = _events[eventName];

                // Build query from parameters
                var queryToExecute = "";

                // Check if this event has the new HTTP parameter format
                if (dbEvent.Parameters.ContainsKey("METHOD") || dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    // Build structured query from parameters
                    queryToExecute = BuildStructuredQuery(dbEvent, parameters);
                }
                else
                {
                    // Legacy format - use Query field directly
                    var rawQuery = dbEvent.Query;
                    if (parameters != null)
                    {
                        rawQuery = ParameterReplacer.ReplaceParameters(rawQuery, parameters);
                    }
                    queryToExecute = ParameterReplacer.ConvertCleanJsonToProperJson(rawQuery);
                }

                var queryData = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(queryToExecute);
                var method = queryData.GetValue("method")?.ToString()?.ToUpper() ?? "GET";
                var actualSourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";

                // Execute HTTP request based on method type
                switch (method)
                {
                    case "GET":
                        await ExecuteQueryOperationAsync(queryToExecute, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    case "POST":
                    case "PUT":
                    case "PATCH":
                        await ExecuteStoreOperationAsync(queryToExecute, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    case "DELETE":
                        await ExecuteCustomOperationAsync(queryToExecute, dbEvent.DestinationTopic, dbEvent.SourceTopic, actualSourceTopic);
                        break;
                    default:
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "RESTApiClient", "ExecuteEventAsync",
                            $"Unsupported HTTP method '{method}' for event '{eventName}' in route '{Name}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "ExecuteEventAsync",
                    $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all registered events for this route
        /// </summary>
        /// <returns>Events dictionary values</returns>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Starts the REST API client and all scheduled events
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "RESTApiClient", "StartAsync",
                    $"Route '{Name}' is already running");
                return;
            }

            _isRunning = true;
            Status.RecordConnected();

            // Start scheduled events
            foreach (var dbEvent in _events.Values.Where(e => e.Schedule != null))
            {
                StartScheduledEvent(dbEvent);
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "StartAsync",
                $"Started REST API route '{Name}'");
        }

        /// <summary>
        /// Stops the REST API client and all scheduled events
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "RESTApiClient", "StopAsync",
                    $"Route '{Name}' is not running");
                return;
            }

            _isRunning = false;

            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            _scheduledTimers.Clear();

            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "StopAsync",
                $"Stopped REST API route '{Name}'");
        }

        /// <summary>
        /// Adds an event to the route (regardless of whether it has a Schedule)
        /// </summary>
        /// <param name="dbEvent">The DatabaseEvent to add</param>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (_events.ContainsKey(dbEvent.Name))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "RESTApiClient", "AddEvent",
                    $"Event '{dbEvent.Name}' already exists in route '{Name}'").Wait();
                return;
            }

            _events[dbEvent.Name] = dbEvent;

            // If route is running and this event has a schedule, start it immediately
            if (_isRunning && dbEvent.Schedule != null)
            {
                StartScheduledEvent(dbEvent);
            }

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "AddEvent",
                $"Added event '{dbEvent.Name}' to route '{Name}'").Wait();
        }

        /// <summary>
        /// Removes an event from the route (works for any event type)
        /// </summary>
        /// <param name="eventName">Name of the event to remove</param>
        public void RemoveEvent(string eventName)
        {
            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "RESTApiClient", "RemoveEvent",
                    $"Event '{eventName}' not found in route '{Name}'").Wait();
                return;
            }

            // Stop scheduled timer if it exists
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer.Dispose();
            }

            _events.Remove(eventName);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "RemoveEvent",
                $"Removed event '{eventName}' from route '{Name}'").Wait();
        }

        // Private helper methods

        private async Task ExecuteStoreOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                var jsonDoc = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(query);
                var endpoint = jsonDoc.GetValue("endpoint")?.ToString();
                var body = jsonDoc.GetValue("body")?.ToString();

                var result = await QueryAsync("", query);

                // Publish to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var publishTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(publishTopic, result);
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "ExecuteStoreOperationAsync",
                    $"Error executing store operation in route '{Name}': {ex.Message}");
            }
        }

        private async Task ExecuteQueryOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                var result = await QueryAsync("", query);

                // Publish to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var publishTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(publishTopic, result);
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RESTApiClient", "ExecuteQueryOperationAsync",
                        $"No destination topic specified in event for route '{Name}', result not published");
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "ExecuteQueryOperationAsync",
                    $"Error executing query operation in route '{Name}': {ex.Message}");
            }
        }

        private async Task ExecuteCustomOperationAsync(string query, string destinationTopic, string sourceTopic, string actualSourceTopic)
        {
            try
            {
                // Query has already been converted to proper JSON by the caller
                var result = await QueryAsync("", query);

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(destinationTopic))
                {
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    await PublishToTopic(mappedDestinationTopic, result);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "RESTApiClient", "ExecuteCustomOperationAsync",
                        $"Published result to destination topic '{mappedDestinationTopic}' for route '{Name}'");
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "ExecuteCustomOperationAsync",
                    $"Error executing custom operation in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Build a structured query from HTTP parameter format with parameter replacement
        /// </summary>
        /// <param name="dbEvent">Database event containing parameters</param>
        /// <param name="parameters">Parameters for replacement</param>
        /// <returns>Structured JSON query string</returns>
        private string BuildStructuredQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters)
        {
            try
            {
                var queryObj = new Newtonsoft.Json.Linq.JObject();

                // Add method
                if (dbEvent.Parameters.ContainsKey("METHOD"))
                {
                    var method = dbEvent.Parameters["METHOD"];
                    // Replace standard parameters if any
                    if (parameters != null)
                    {
                        method = ParameterReplacer.ReplaceParameters(method, parameters);
                    }
                    queryObj["method"] = method;
                }

                // Add endpoint with parameter replacement
                if (dbEvent.Parameters.ContainsKey("ENDPOINT"))
                {
                    var endpoint = dbEvent.Parameters["ENDPOINT"];
                    if (parameters != null)
                    {
                        endpoint = ParameterReplacer.ReplaceParameters(endpoint, parameters);
                    }
                    queryObj["endpoint"] = endpoint;
                }

                // Combine default headers from configuration with event headers with parameter replacement
                var combinedHeaders = new Dictionary<string, string>(_config.DefaultHeaders);

                // Replace parameters in default headers
                if (parameters != null)
                {
                    var replacedDefaultHeaders = new Dictionary<string, string>();
                    foreach (var header in combinedHeaders)
                    {
                        var replacedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                        replacedDefaultHeaders[header.Key] = replacedValue;
                    }
                    combinedHeaders = replacedDefaultHeaders;
                }

                // Add event-specific headers with parameter replacement
                if (dbEvent.Parameters.ContainsKey("HEADERS"))
                {
                    try
                    {
                        var eventHeaders = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(dbEvent.Parameters["HEADERS"]);

                        // Replace parameters in event headers
                        if (parameters != null)
                        {
                            var replacedEventHeaders = new Dictionary<string, string>();
                            foreach (var header in eventHeaders)
                            {
                                var replacedValue = ParameterReplacer.ReplaceParameters(header.Value, parameters);
                                replacedEventHeaders[header.Key] = replacedValue;
                            }
                            eventHeaders = replacedEventHeaders;
                        }

                        // Merge event headers with default headers (event headers override defaults)
                        foreach (var eventHeader in eventHeaders)
                        {
                            combinedHeaders[eventHeader.Key] = eventHeader.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "RESTApiClient", "BuildStructuredQuery",
                            $"Failed to parse HEADERS for event '{dbEvent.Name}': {ex.Message}").Wait();
                    }
                }

                if (combinedHeaders.Count > 0)
                {
                    queryObj["headers"] = Newtonsoft.Json.Linq.JObject.FromObject(combinedHeaders);
                }

                // Add body with parameter replacement
                if (dbEvent.Parameters.ContainsKey("BODY"))
                {
                    var body = dbEvent.Parameters["BODY"];
                    if (parameters != null)
                    {
                        body = ParameterReplacer.ReplaceParameters(body, parameters);
                    }

                    // Try to parse as JSON, if fails treat as string
                    try
                    {
                        var bodyToken = Newtonsoft.Json.Linq.JToken.Parse(body);
                        queryObj["body"] = bodyToken;
                    }
                    catch
                    {
                        queryObj["body"] = body;
                    }
                }

                return Newtonsoft.Json.JsonConvert.SerializeObject(queryObj);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "BuildStructuredQuery",
                    $"Error building structured query for event '{dbEvent.Name}': {ex.Message}").Wait();
                return "{}";
            }
        }

        /// <summary>
        /// Convert CLEAN: JSON format to proper JSON for HTTP requests
        /// Handles templates like: CLEAN: {method: POST, endpoint: device-configuration/device/bnet/{{call}}, body: {'ip': '{{vars[0]}}', 'port': 47808}}
        ///
        /// CONVERSION RULES:
        /// 1. Add quotes around property names: method: -> "method":
        /// 2. Add quotes around string values: POST -> "POST"
        /// 3. Process nested objects (body) to add quotes around their properties
        /// 4. Convert single quotes to double quotes for string values
        ///
        /// EXAMPLE:
        /// Input:  CLEAN: {method: POST, body: {name: John, age: 30}}
        /// Output: { "method": "POST", "body": { "name": "John", "age": 30 } }
        /// </summary>
        /// <param name="cleanJson">The clean JSON string starting with "CLEAN: "</param>
        /// <returns>Proper JSON string with all properties properly quoted</returns>
        private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
        {
            if (string.IsNullOrEmpty(cleanJson))
                return "{}";

            try
            {
                // Remove CLEAN: prefix
                if (cleanJson.StartsWith("CLEAN:"))
                {
                    cleanJson = cleanJson.Substring(6).Trim();
                }

                var properJson = cleanJson;

                // Step 1: Add quotes around property names (everything before a colon)
                properJson = AddQuotesToPropertyNames(properJson);

                // Step 2: Add quotes around string values (but not numbers, booleans, or already quoted strings)
                properJson = QuoteStringValues(properJson);

                // Step 3: Handle nested objects and arrays recursively
                properJson = ProcessNestedStructures(properJson);

                // Step 4: Final validation - ensure it's valid JSON
                try
                {
                    Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(properJson);
                }
                catch (Newtonsoft.Json.JsonReaderException jsonEx)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RESTApiClient", "ConvertCleanJsonToProperJson",
                        $"JSON validation failed: {jsonEx.Message}. Result: {properJson}").Wait();
                    // Return a more conservative conversion
                    properJson = FallbackConversion(cleanJson);
                }

                return properJson;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "ConvertCleanJsonToProperJson",
                    $"Error converting clean JSON in route '{Name}': {ex.Message}").Wait();
                return "{}";
            }
        }

        /// <summary>
        /// Add quotes around property names in JSON
        /// </summary>
        /// <param name="input">JSON string</param>
        /// <returns>JSON with quoted property names</returns>
        private string AddQuotesToPropertyNames(string input)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                input,
                @"(\w+):",
                @"""$1"":"
            );
        }

        /// <summary>
        /// Add quotes around string values that need them
        /// </summary>
        /// <param name="input">JSON string with unquoted values</param>
        /// <returns>JSON with properly quoted string values</returns>
        private string QuoteStringValues(string input)
        {
            // STEP 1: Convert single quotes to double quotes for strings
            // Match patterns like: 'POST', 'GET', 'application'
            var singleQuoteReplaced = System.Text.RegularExpressions.Regex.Replace(
                input,
                @":\s*'([^']+)'(?=\s*,|\s*[}\]])",
                @": ""$1"""
            );

            // STEP 2: Quote unquoted string values
            // Match patterns like: POST, application, value (but not numbers, booleans, or already quoted)
            // Handle field paths like voltage.enum -> "voltage.enum"
            var result = System.Text.RegularExpressions.Regex.Replace(
                singleQuoteReplaced,
                @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.]+)(?=\s*,|\s*[}\]])",
                match =>
                {
                    var value = match.Groups[1].Value;

                    // Don't quote boolean values or null
                    if (value == "true" || value == "false" || value == "null")
                        return match.Value;

                    // Don't quote numeric values
                    if (double.TryParse(value, out _))
                        return match.Value;

                    // Quote everything else as strings
                    return $@": ""{value}""";
                }
            );

            return result;
        }

        /// <summary>
        /// Process nested objects and arrays to ensure proper quoting
        /// </summary>
        /// <param name="input">JSON string with potential nested structures</param>
        /// <returns>JSON with properly nested and quoted structures</returns>
        private string ProcessNestedStructures(string input)
        {
            var result = System.Text.RegularExpressions.Regex.Replace(
                input,
                @"\[([^\]]*)\]",
                match =>
                {
                    var arrayContent = match.Groups[1].Value;

                    // If array is empty, return as-is
                    if (string.IsNullOrWhiteSpace(arrayContent))
                        return "[]";

                    // Split array elements, being careful of nested objects
                    var elements = SplitArrayElements(arrayContent);
                    var processedElements = new List<string>();

                    foreach (var element in elements)
                    {
                        var trimmedElement = element.Trim();

                        // If it's a nested object (starts with { and ends with })
                        if (trimmedElement.StartsWith("{") && trimmedElement.EndsWith("}"))
                        {
                            // Recursively process the nested object
                            var processedNested = ProcessNestedStructures(trimmedElement);
                            processedElements.Add(processedNested);
                        }
                        // If it's a string value (single quotes)
                        else if (trimmedElement.StartsWith("'") && trimmedElement.EndsWith("'"))
                        {
                            // Convert to double quotes
                            processedElements.Add($"\"{trimmedElement.Substring(1, trimmedElement.Length - 2)}\"");
                        }
                        // Otherwise, treat as string literal and add quotes
                        else
                        {
                            processedElements.Add($"\"{trimmedElement}\"");
                        }
                    }

                    return "[" + string.Join(", ", processedElements) + "]";
                }
            );

            // Also handle nested objects directly
            result = System.Text.RegularExpressions.Regex.Replace(
                result,
                @":\s*\{([^}]+)\}",
                match =>
                {
                    var objectContent = match.Groups[1].Value;
                    // Recursively process nested structures within the object
                    var processedContent = ProcessNestedStructures(objectContent);
                    return $": {{{processedContent}}}";
                }
            );

            return result;
        }

        /// <summary>
        /// Split array elements while preserving nested structures
        /// </summary>
        /// <param name="arrayContent">Array content without brackets</param>
        /// <returns>List of individual array elements</returns>
        private List<string> SplitArrayElements(string arrayContent)
        {
            var elements = new List<string>();
            var current = "";
            var braceDepth = 0;
            var bracketDepth = 0;
            var inString = false;
            char stringChar = '\0';

            for (int i = 0; i < arrayContent.Length; i++)
            {
                char c = arrayContent[i];

                if (!inString)
                {
                    if (c == '\'' || c == '"')
                    {
                        inString = true;
                        stringChar = c;
                    }
                    else if (c == '{')
                    {
                        braceDepth++;
                    }
                    else if (c == '}')
                    {
                        braceDepth--;
                    }
                    else if (c == '[')
                    {
                        bracketDepth++;
                    }
                    else if (c == ']')
                    {
                        bracketDepth--;
                    }
                }
                else if (c == stringChar)
                {
                    inString = false;
                    stringChar = '\0';
                }

                if (c == ',' && braceDepth == 0 && bracketDepth == 0 && !inString)
                {
                    if (!string.IsNullOrWhiteSpace(current))
                    {
                        elements.Add(current.Trim());
                    }
                    current = "";
                }
                else
                {
                    current += c;
                }
            }

            if (!string.IsNullOrWhiteSpace(current))
            {
                elements.Add(current.Trim());
            }

            return elements;
        }

        /// <summary>
        /// Fallback conversion method for when the main conversion fails
        /// </summary>
        /// <param name="cleanJson">Original clean JSON</param>
        /// <returns>More conservative JSON conversion</returns>
        private string FallbackConversion(string cleanJson)
        {
            // Conservative approach - just add quotes around property names and single quote strings
            var result = System.Text.RegularExpressions.Regex.Replace(
                cleanJson,
                @"(\w+):",
                @"""$1"":"
            );

            result = System.Text.RegularExpressions.Regex.Replace(
                result,
                @":\s*'([^']+)'(?=\s*,|\s*[}\]])",
                @": ""$1"""
            );

            return result;
        }

        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "RESTApiClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "PublishToTopic",
                    $"Error publishing to topic '{topic}' in route '{Name}': {ex.Message}");
            }
        }

        private void StartScheduledEvent(DatabaseEvent dbEvent)
        {
            if (string.IsNullOrEmpty(dbEvent.Schedule))
                return;

            // Convert schedule like "30 seconds" to seconds
            var intervalMs = ParseScheduleToSeconds(dbEvent.Schedule);

            var timer = new System.Threading.Timer(
                async _ => await ExecuteEventAsync(dbEvent.Name),
                null,
                TimeSpan.Zero,
                TimeSpan.FromSeconds(intervalMs));

            _scheduledTimers[dbEvent.Name] = timer;

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "RESTApiClient", "StartScheduledEvent",
                $"Started scheduled event '{dbEvent.Name}' with interval {intervalMs}s in route '{Name}'").Wait();
        }

        private int ParseScheduleToSeconds(string schedule)
        {
            // Parse schedule strings like "30 seconds", "5 minutes", "1 hour"
            if (string.IsNullOrEmpty(schedule))
                return 60; // Default 1 minute

            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 60; // Default 1 minute

            var value = int.Parse(parts[0]);
            var unit = parts[1].ToLower();

            return unit switch
            {
                "seconds" or "second" => value,
                "minutes" or "minute" or "min" => value * 60,
                "hours" or "hour" or "hr" => value * 3600,
                "day" or "days" => value * 86400,
                _ => 60
            };
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
        }

        // ITriggerableRoute implementation
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // Create standard parameters using the parameter replacer
                var parameters = Routes.Base.ParameterReplacer.CreateStandardParameters(payload, topic);

                // Use the existing ExecuteEventAsync method to execute the event
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RESTApiClient", "Trigger",
                    $"Failed to trigger event '{mappingName}' in route '{Name}': {ex.Message}");
            }
        }
    }
}

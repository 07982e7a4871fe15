/*
 * Connects a route to an OpenSearch cluster over its REST API, both to store JSON documents and to
 * run searches, and also runs named database events that may publish their results to station
 * topics. Documents are written by a PUT to index/_doc/<new GUID>. Searches are cut down to query,
 * sort and size, sent as a POST to _search, and answered with a JSON array holding the _source of
 * each hit. Events are registered with AddEvent; ExecuteEventAsync then substitutes parameters,
 * picks an index write or a search from the query text, and forwards the result through the topic
 * mapper. StartAsync arms a timer for each scheduled event, StopAsync disposes them, and the
 * shared RouteStatus records connects, successes and errors.
 */
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.LOT;

namespace TalroTix.Routes.DB;

/// <summary>
/// Connection settings for one OpenSearch route, normally built by
/// OpenSearchClient.GetOpenSearchConfig from the route's OPENSEARCH_CONFIG entry.
/// </summary>
public class OpenSearchConfig
{
    public string BaseUrl { get; set; }
    public string IndexName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool UseSsl { get; set; } = true;
    public bool IgnoreCertificateErrors { get; set; }
}

public class OpenSearchClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
{
    /// <summary>
    /// Created once per client with its own handler, so the certificate and credential choices made
    /// in the constructor apply to every request this route sends.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly OpenSearchConfig _config;
    /// <summary>
    /// Guards StartAsync and StopAsync, so a second start doesn't create duplicate timers and a
    /// second stop returns at once.
    /// </summary>
    private bool _isRunning = false;
    
    /// <summary>
    /// Used in log and exception messages to identify the route.
    /// </summary>
    public string Name { get; }
    public RouteStatus Status { get; } = new RouteStatus(20);
    
    /// <summary>
    /// Registered events keyed by their Name; adding an event with an existing name replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    /// <summary>
    /// One timer per scheduled event, keyed by event name, so that RemoveEvent and StopAsync can
    /// find and dispose them.
    /// </summary>
    private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();

    public OpenSearchClient(OpenSearchConfig config, string name)
    {
        _config = config;
        this.Name = name;
        
        var handler = new HttpClientHandler();
        // When set, every server certificate is accepted whatever its validation errors.
        if (_config.IgnoreCertificateErrors)
        {
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
        }
        
        // Set up authentication if credentials are provided
        if (!string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
        {
            // Credentials are only set when both the user name and the password are non-empty.
            // PreAuthenticate sends them on later requests without waiting for a new challenge
            // each time.
            handler.Credentials = new System.Net.NetworkCredential(_config.Username, _config.Password);
            handler.PreAuthenticate = true;
        }
        
        // Relative URLs built below, such as index/_doc/id or _search, resolve against this
        // address by the standard Uri rules, so a path inside BaseUrl is kept only when it ends
        // with a slash.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(_config.BaseUrl)
        };
    }

    public void Store(string targetName, string payload, Dictionary<string,TalroTix.LOT.ModelProvider.ModelField> fields = null)
    {
        // Blocks the calling thread until the write finishes; a failed request surfaces as an
        // AggregateException wrapping the underlying exception.
        IndexDocumentAsync(targetName, payload, fields).Wait();
    }
    
    public Task StoreAsync(string targetName, string payload, Dictionary<string, TalroTix.LOT.ModelProvider.ModelField> fields = null)
    {
        return IndexDocumentAsync(targetName, payload, fields);
    }

    /// <summary>
    /// Each call stores a new document under a fresh GUID, so sending the same payload twice yields
    /// two documents. The payload must be a JSON object, since it is parsed as a JObject before the
    /// timestamp is added.
    /// </summary>
    public async Task IndexDocumentAsync(string indexName, string jsonPayload, Dictionary<string, TalroTix.LOT.ModelProvider.ModelField> fields = null)
    {
        var uniqueId = Guid.NewGuid().ToString();
        var payloadObject = JsonConvert.DeserializeObject<JObject>(jsonPayload);
        
        // Add timestamp if not already present in fields
        bool hasTimestampField = fields?.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)) == true;
        // A timestamp is added only when the fields map has no timestamp key in any letter case
        // and the payload has no key spelled exactly timestamp. JObject.ContainsKey is case
        // sensitive, so a payload with only "Timestamp" still gets a second, lower-case field.
        if (!hasTimestampField && !payloadObject.ContainsKey("timestamp"))
        {
            // Current UTC time in ISO 8601 form with milliseconds and a literal Z suffix.
            payloadObject["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }
        
        var updatedPayload = JsonConvert.SerializeObject(payloadObject);
        // The index name is lower-cased here but not run through SanitizeIndexName, as the event
        // path does.
        var url = $"{indexName.ToLower()}/_doc/{uniqueId}";
        
        var content = new StringContent(updatedPayload, Encoding.UTF8, "application/json");
        var response = await _httpClient.PutAsync(url, content);
        
        // A non-success status throws HttpRequestException before RecordSuccess runs, and this
        // method records no error itself, so failures are left to the caller.
        response.EnsureSuccessStatusCode();
        Status.RecordSuccess();
    }

    public async Task IndexDocumentAsync<T>(string indexName, T obj, Dictionary<string, TalroTix.LOT.ModelProvider.ModelField> fields = null)
    {
        // Serializes with Json.NET default settings, then reuses the string overload, so the
        // object must serialize to a JSON object.
        var jsonPayload = JsonConvert.SerializeObject(obj);
        await IndexDocumentAsync(indexName, jsonPayload, fields);
    }

    /// <summary>
    /// Returns a JSON array of the _source objects of the hits. It returns "[]" both when there are
    /// no hits and on any failure, so an empty array alone doesn't show whether the search ran.
    /// </summary>
    public async Task<string> QueryAsync(string indexName, string queryJson)
    {
        try
        {
            var queryObj = JsonConvert.DeserializeObject<JObject>(queryJson);
            var searchRequest = new JObject();
            
            // Only query, sort and size are carried over from the caller's JSON, and any other
            // key, such as from or aggs, is dropped. A missing query becomes match_all.
            if (queryObj.ContainsKey("query"))
            {
                searchRequest["query"] = queryObj["query"];
            }
            else
            {
                searchRequest["query"] = new JObject { ["match_all"] = new JObject() };
            }
            
            if (queryObj.ContainsKey("sort"))
            {
                searchRequest["sort"] = queryObj["sort"];
            }
            
            if (queryObj.ContainsKey("size"))
            {
                searchRequest["size"] = queryObj["size"];
            }
            
            var content = new StringContent(JsonConvert.SerializeObject(searchRequest), Encoding.UTF8, "application/json");
            var url = $"{indexName.ToLower()}/_search";
            var response = await _httpClient.PostAsync(url, content);
            
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            
            var result = JsonConvert.DeserializeObject<JObject>(responseContent);
            // For a response such as {"hits":{"hits":[{"_source":{"a":1}},{"_id":"x"}]}} the
            // result is [{"a":1}], since hits without _source are skipped.
            if (result.ContainsKey("hits") && result["hits"] is JObject hits && hits.ContainsKey("hits"))
            {
                var hitsArray = hits["hits"] as JArray;
                if (hitsArray != null)
                {
                    var resultArray = new JArray();
                    foreach (var hit in hitsArray)
                    {
                        if (hit is JObject hitObj && hitObj.ContainsKey("_source"))
                        {
                            resultArray.Add(hitObj["_source"]);
                        }
                    }
                    return JsonConvert.SerializeObject(resultArray);
                }
            }
            
            return "[]";
        }
        catch (Exception e)
        {
            // Errors are logged with the full exception text and swallowed;
            // ExecuteCustomQueryAsync, by contrast, rethrows.
            await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                "OpenSearch Query", "Failure", 
                $"Error querying OpenSearch for route '{Name}': {e.Message}", e.ToString());
            return "[]";
        }
    }

    public static OpenSearchConfig GetOpenSearchConfig(RouteProvider route)
    {
        // The first config whose type matches OPENSEARCH_CONFIG in any letter case is used.
        // Without one the route can't be built, and a plain Exception is thrown.
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"OPENSEARCH_CONFIG not found in route {route.Name}");
            
        // bool.Parse accepts only true or false in any letter case, so any other resolved USE_SSL
        // or IGNORE_CERT_ERRORS text throws FormatException.
        return new OpenSearchConfig
        {
            BaseUrl = RouteHandler.GetResolvedSetting(config.Settings, "BASE_URL"),
            Username = RouteHandler.GetResolvedSetting(config.Settings, "USERNAME"),
            Password = RouteHandler.GetResolvedSetting(config.Settings, "PASSWORD"),
            UseSsl = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "USE_SSL", "true")),
            IgnoreCertificateErrors = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "IGNORE_CERT_ERRORS", "false"))
        };
    }

    // IEventBasedRoute implementation
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
    {
        // An unknown event name throws before the try block, so it is neither counted by
        // RecordError nor logged here.
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new Exception($"Event '{eventName}' not found in OpenSearch route '{Name}'");
        }

        try
        {
            // Use the ParameterReplacer for proper type-aware parameter substitution
            var processedQuery = dbEvent.Query;
            if (parameters != null)
            {
                // Without parameters, the stored query is used as written.
                processedQuery = TalroTix.Routes.Base.ParameterReplacer.ReplaceParameters(processedQuery, parameters);
            }

            // Convert the processed query to proper JSON
            string jsonQuery = ConvertToProperJson(processedQuery);

            // Check if this is an index operation
            if (processedQuery.Contains("index:") && processedQuery.Contains("body:"))
            {
                // Returns a small JSON summary of the write rather than the stored document.
                var result = await ExecuteIndexOperationAsync(jsonQuery);
                
                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destTopic2 = dbEvent.DestinationTopic;
                    string destTopic;
                    
                    // The topic that triggered this event, passed by the caller under
                    // source_topic, is handed to TopicMapper together with the event's source and
                    // destination patterns. Scheduled runs pass no parameters, so it stays empty.
                    string actualTopic = "";
                    if (parameters != null && parameters.TryGetValue("source_topic", out var obj))
                    {
                        actualTopic = obj?.ToString() ?? "";
                    }
                    destTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destTopic2, actualTopic);
                    
                    // Publish failures are logged inside PublishToTopic and not rethrown, so they
                    // don't reach the catch below.
                    await PublishToTopic(destTopic, result);
                }
            }
            else
            {
                // Execute the custom query
                var result = await ExecuteCustomQueryAsync(jsonQuery);
                
                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destTopic2 = dbEvent.DestinationTopic;
                    string destTopic;
                    
                    string actualTopic = "";
                    if (parameters != null && parameters.TryGetValue("source_topic", out var obj))
                    {
                        actualTopic = obj?.ToString() ?? "";
                    }
                    destTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destTopic2, actualTopic);
                    
                    await PublishToTopic(destTopic, result);
                }
            }
        }
        catch (Exception e)
        {
            // Every failure inside the try, from parameter substitution through the search or
            // write, is counted, logged and rethrown to the caller.
            Status.RecordError();
            await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                "OpenSearchClient", "ExecuteEventAsync", 
                $"Failed to execute event '{eventName}' in route '{Name}': {e.Message}");
            throw;
        }
    }


    public IEnumerable<DatabaseEvent> GetEvents()
    {
        // Returns the dictionary's live value collection, not a copy; enumerating it while
        // AddEvent or RemoveEvent changes the dictionary throws InvalidOperationException.
        return _events.Values;
    }

    public async Task StartAsync()
    {
        if (_isRunning) return;
        
        _isRunning = true;
        Status.RecordConnected();
        
        // Start scheduled events
        foreach (var pair in _events)
        {
            var eventName = pair.Key;
            var dbEvent = pair.Value;
            // Only events registered at start are scheduled; events added later with AddEvent get
            // no timer until the route is stopped and started again.
            if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
            {
                // A schedule that doesn't parse gives 0, and the event is left unscheduled without
                // any log entry.
                var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                if (intervalSeconds > 0)
                {
                    // The due time of zero runs each event once right away, then every interval
                    // after that. The timer doesn't wait for a run to finish, so a run longer than
                    // the interval overlaps the next one.
                    var timer = new Timer(async _ =>
                    {
                        try
                        {
                            // Called without parameters, so a scheduled event uses its query as
                            // stored and gets an empty source topic.
                            await ExecuteEventAsync(eventName);
                        }
                        catch (Exception)
                        {
                            // Failures are recorded by ExecuteEventAsync
                        }
                    }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));
                    // Stored by name; together with the _isRunning guard, each event has at most
                    // one timer.
                    _scheduledTimers[eventName] = timer;
                }
            }
        }
        
        await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, 
            "OpenSearchClient", "StartAsync", 
            $"Started event-based OpenSearch route '{Name}'");
    }

    public async Task StopAsync()
    {
        if (!_isRunning) return;
        
        _isRunning = false;
        
        // Stop scheduled events
        foreach (var timer in _scheduledTimers.Values)
        {
            // Disposing stops further callbacks, though a run already in progress carries on to
            // completion.
            timer?.Dispose();
        }
        _scheduledTimers.Clear();
        
        // Subscriptions are cleaned up by RouteEventController
        Status.RecordDisconnected();
        
        await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, 
            "OpenSearchClient", "StopAsync", 
            $"Stopped event-based OpenSearch route '{Name}'");
    }

    // Add event method for configuration-based setup
    public void AddEvent(DatabaseEvent dbEvent)
    {
        // Replaces any event with the same name; a scheduled event added while the route is
        // running gets no timer here.
        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        // The timer is disposed only when the event was registered, so removing an unknown name
        // changes nothing.
        if (_events.Remove(eventName))
        {
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }
    }

    private async Task<string> ExecuteIndexOperationAsync(string query)
    {
        try
        {
            var indexOperation = JsonConvert.DeserializeObject<JObject>(query);
            
            // The parsed text must be a JSON object with both keys; Json.NET also accepts bare
            // property names here.
            if (!indexOperation.ContainsKey("index") || !indexOperation.ContainsKey("body"))
            {
                throw new Exception("Index operation must contain 'index' and 'body' fields");
            }
            
            var indexName = indexOperation["index"].ToString();
            // The body is sent as its own JSON text, as JToken.ToString writes it, in a PUT to
            // index/_doc/<new GUID>.
            var body = indexOperation["body"];
            
            // Sanitize index name for OpenSearch
            var sanitizedIndexName = SanitizeIndexName(indexName);
            var documentId = Guid.NewGuid().ToString();
            var url = $"{sanitizedIndexName}/_doc/{documentId}";
            
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _httpClient.PutAsync(url, content);
            
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            
            var result = JsonConvert.DeserializeObject<JObject>(responseContent);
            // A successful write returns, for example,
            // {"success":true,"documentId":"<guid>","index":"logs","result":"created","shards":{...}},
            // taking result and _shards from the OpenSearch response.
            return JsonConvert.SerializeObject(new { 
                success = true,
                documentId = documentId,
                index = sanitizedIndexName,
                result = result["result"]?.ToString(),
                shards = result["_shards"]
            });
        }
        catch (Exception e)
        {
            await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                "OpenSearchClient", "ExecuteIndexOperationAsync", 
                $"Error executing index operation in route '{Name}': {e.Message}");
            // Logged here and rethrown, so ExecuteEventAsync logs the same failure a second time
            // and counts it with RecordError.
            throw;
        }
    }

    private string SanitizeIndexName(string indexName)
    {
        // Null, empty or whitespace-only names fall back to default_index.
        if (string.IsNullOrWhiteSpace(indexName))
            return "default_index";
        
        // OpenSearch index name rules:
        // - Must be lowercase
        // - Cannot contain spaces, commas, colons, or specific special characters
        // - Cannot start with -, _, or +
        // - Cannot be . or ..
        // - Max 255 bytes
        
        // Replace whitespace and illegal characters with underscores
        var sanitized = System.Text.RegularExpressions.Regex.Replace(indexName, @"[\\\/\?""<>|\s]", "_");
        
        // Replace dashes with underscores
        sanitized = sanitized.Replace("-", "_");
        
        // Remove leading/trailing underscores, dots, dashes and pluses
        sanitized = sanitized.Trim('_', '.', '-', '+');
        
        // A name made only of underscores, dots, dashes or pluses trims to nothing and also
        // becomes default_index.
        if (string.IsNullOrEmpty(sanitized))
            return "default_index";
        
        // If starts with problematic characters, prefix with "index_"
        if (sanitized.StartsWith("-") || sanitized.StartsWith("_") || sanitized.StartsWith("+"))
        {
            sanitized = "index_" + sanitized;
        }
        
        // Ensure max length of 255 bytes
        if (Encoding.UTF8.GetByteCount(sanitized) > 255)
        {
            sanitized = sanitized.Substring(0, 200); // Safe truncation
        }
        
        return sanitized.ToLowerInvariant();
    }

    /// <summary>
    /// Picks a conversion from the raw text. An escaped quote anywhere means the text passes
    /// through untouched, a JSON: or CLEAN: prefix selects special handling, and anything else is
    /// copied.
    /// </summary>
    private string ConvertToProperJson(string userFriendlyJson)
    {
        // If it already has escaped quotes, it's likely already in proper JSON format and should not be processed
        if (userFriendlyJson.Contains("\\\""))
        {
            // This is already proper JSON with escaped quotes, return as-is
            return userFriendlyJson;
        }
        
        // Check for special formatting prefixes and handle them
        if (userFriendlyJson.StartsWith("JSON:"))
        {
            // Handle JSON: prefix - escape the actual JSON content after the prefix
            var jsonContent = userFriendlyJson.Substring(5); // Remove "JSON:" prefix
            // Strips the five-character prefix and escapes every double quote, so JSON:{"a":1}
            // becomes {\"a\":1}.
            return jsonContent.Replace("\"", "\\\"");
        }
        else if (userFriendlyJson.StartsWith("CLEAN:"))
        {
            // Handle CLEAN: prefix - parse and clean format with value quoting
            return ParameterReplacer.ConvertCleanJsonToProperJson(userFriendlyJson);
        }
        else
        {
            // No prefix: keep quotes and existing escape sequences as written
            var result = new System.Text.StringBuilder();
            // Tracks a backslash so that the character after it is copied together with it.
            bool escapeNext = false;
            
            for (int i = 0; i < userFriendlyJson.Length; i++)
            {
                char c = userFriendlyJson[i];
                
                if (escapeNext)
                {
                    result.Append(c);
                    escapeNext = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    escapeNext = true;
                    result.Append(c);
                    continue;
                }
                
                // Both branches append the character, so the result of this loop always equals the
                // input text.
                if (c == '"')
                {
                    result.Append(c);
                }
                else
                {
                    result.Append(c);
                }
            }
            
            return result.ToString();
        }
    }

    private async Task<string> ExecuteCustomQueryAsync(string query)
    {
        try
        {
            // Shaped the same way as in QueryAsync: only query, sort and size are kept, and a
            // missing query becomes match_all.
            var queryObj = JsonConvert.DeserializeObject<JObject>(query);
            var searchRequest = new JObject();
            
            if (queryObj.ContainsKey("query"))
            {
                searchRequest["query"] = queryObj["query"];
            }
            else
            {
                searchRequest["query"] = new JObject { ["match_all"] = new JObject() };
            }
            
            if (queryObj.ContainsKey("sort"))
            {
                searchRequest["sort"] = queryObj["sort"];
            }
            
            if (queryObj.ContainsKey("size"))
            {
                searchRequest["size"] = queryObj["size"];
            }
            
            var content = new StringContent(JsonConvert.SerializeObject(searchRequest), Encoding.UTF8, "application/json");
            // With no index prefix, the search covers every index reachable from the base address.
            var url = $"_search";
            
            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<JObject>(responseContent);
            
            if (result.ContainsKey("hits") && result["hits"] is JObject hits && hits.ContainsKey("hits"))
            {
                var hitsArray = hits["hits"] as JArray;
                if (hitsArray != null)
                {
                    var resultArray = new JArray();
                    foreach (var hit in hitsArray)
                    {
                        if (hit is JObject hitObj && hitObj.ContainsKey("_source"))
                        {
                            resultArray.Add(hitObj["_source"]);
                        }
                    }
                    return JsonConvert.SerializeObject(resultArray);
                }
            }
            
            return "[]";
        }
        catch (Exception e)
        {
            await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                "OpenSearchClient", "ExecuteCustomQueryAsync", 
                $"Error executing custom query in route '{Name}': {e.Message}");
            // Unlike QueryAsync, failures are rethrown, so ExecuteEventAsync also counts them with
            // RecordError.
            throw;
        }
    }

    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            // Use existing StationRuntime.SendPublishOfTopic method (synchronous)
            StationRuntime.SendPublishOfTopic(topic, payload, "OpenSearchClient", 0, false);
        }
        catch (Exception e)
        {
            // Publish errors end here. They are logged but not rethrown, so the event that
            // produced the payload still counts as completed.
            await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                "OpenSearchClient", "PublishToTopic", 
                $"Failed to publish to topic '{topic}': {e.Message}");
        }
    }

    /// <summary>
    /// Reads a schedule of exactly two words, a whole number and a unit, into seconds; anything
    /// else gives 0.
    /// </summary>
    private int ParseScheduleToSeconds(string schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule)) return 0;
        
        // Parse format like "30 seconds", "5 minutes", "1 hour"
        var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "5 minutes" splits into two parts and gives 300, while "5m" or "every 5 minutes" give 0.
        if (parts.Length != 2) return 0;
        
        if (!int.TryParse(parts[0], out int value)) return 0;
        
        // Units match in any letter case, singular or plural, so "1 day" gives 86400. A count of
        // zero or below yields no positive interval, so StartAsync leaves the event unscheduled.
        return parts[1].ToLowerInvariant() switch
        {
            "second" or "seconds" => value,
            "minute" or "minutes" => value * 60,
            "hour" or "hours" => value * 3600,
            "days" or "day" => value * 86400,
            _ => 0
        };
    }

    /// <summary>
    /// DEPRECATED: Use RouteEventController for topic subscription management
    /// These methods are kept for backward compatibility and only log a warning
    /// </summary>
    [Obsolete("Use RouteEventController.RegisterTopicTriggeredRoute instead")]
    public void AddTopicSubscription(string eventName, string topic)
    {
        // Only logs a warning - managed by RouteEventController now
        Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
            "OpenSearchClient", "AddTopicSubscription", 
            $"AddTopicSubscription is deprecated. Use RouteEventController.RegisterTopicTriggeredRoute instead for event '{eventName}' on topic '{topic}'");
    }
    
    /// <summary>
    /// The logging call isn't awaited, so this returns before the warning is written.
    /// </summary>
    [Obsolete("Use RouteEventController.UnregisterRoute instead")]
    public void RemoveTopicSubscription(string eventName)
    {
        // Only logs a warning - managed by RouteEventController now
        Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
            "OpenSearchClient", "RemoveTopicSubscription", 
            $"RemoveTopicSubscription is deprecated. Use RouteEventController.UnregisterRoute instead for event '{eventName}'");
    }
}

// Separate configuration classes
public class RESTApiConfig
{
    public string BaseUrl { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool UseSsl { get; set; } = true;
    public bool IgnoreCertificateErrors { get; set; }
    public int RequestTimeout { get; set; } = 30;
    public string DefaultContentType { get; set; } = "application/json";
    /// <summary>
    /// Starts as an empty dictionary, so headers can be added without a null check.
    /// </summary>
    public Dictionary<string, string> DefaultHeaders { get; set; } = new();
}

/*
 * Connects a route to a MongoDB database and uses it three ways: storing JSON payloads as
 * documents, running find queries described in JSON that come back as a JSON array, and running
 * named events on demand or on interval timers. The store, query and insert paths each call
 * EnsureConnectionAsync first. That method pings the server and rebuilds the client from the saved
 * config when the ping fails, so _client and _database can be replaced under them. Events live in
 * a map keyed by name and filled by AddEvent. StartAsync turns the scheduled ones into timers, and
 * StopAsync and RemoveEvent dispose them. Event results can be published to a mapped topic through
 * the station runtime.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes
{
    /// <summary>
    /// Holds the two values GetMongoConfig reads from a route's MONGODB_CONFIG section; the client
    /// keeps its copy so EnsureConnectionAsync can rebuild the connection later.
    /// </summary>
    public class MongoConfig
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
    }

    public class MongoDBClient : IStorableRoute, IEventBasedRoute
    {
        /// <summary>
        /// Not readonly because EnsureConnectionAsync replaces both _database and _client after a
        /// failed ping; each method reads _database only after that call, so it picks up the new
        /// one.
        /// </summary>
        private IMongoDatabase _database;
        private MongoClient _client;
        private readonly MongoConfig _config;
        /// <summary>
        /// Makes repeated StartAsync or StopAsync calls do nothing; it is set before timers are
        /// created and cleared before they are disposed.
        /// </summary>
        private bool _isRunning;
        
        // Event-based functionality
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Like _events, keyed by event name, so RemoveEvent can dispose one event's timer; only
        /// events that StartAsync scheduled have an entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new();

        public string Name { get; }

        /// <summary>
        /// Connects eagerly: the constructor blocks on a ping, so a bad connection string or an
        /// unreachable server fails construction instead of the first store. Any error is logged
        /// and rethrown wrapped, with the original as the inner exception.
        /// </summary>
        public MongoDBClient(MongoConfig config, string routeName)
        {
            Name = routeName;
            _config = config;

            try
            {
                // Create MongoDB client with connection string
                var settings = MongoClientSettings.FromConnectionString(config.ConnectionString);
                
                // Configure connection settings
                settings.ConnectTimeout = TimeSpan.FromSeconds(30);
                // With these timeouts the constructor's ping can block for up to the 30-second
                // server selection time before it fails.
                settings.ServerSelectionTimeout = TimeSpan.FromSeconds(30);
                settings.SocketTimeout = TimeSpan.FromSeconds(30);
                
                // Configure retry settings for transient failures
                settings.RetryWrites = true;
                
                // Configure connection pool
                settings.MaxConnectionPoolSize = 10;
                // The pool keeps between one and ten connections; EnsureConnectionAsync repeats
                // these same settings, so a change here belongs there too.
                settings.MinConnectionPoolSize = 1;
                
                _client = new MongoClient(settings);
                
                // Get database
                _database = _client.GetDatabase(config.Database);
                
                // Test connection
                TestConnectionAsync().GetAwaiter().GetResult();
                // The logger is waited on with Wait because a constructor can't await.
                Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), "Constructor", $"Successfully connected to MongoDB for route '{Name}'").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), "Constructor", $"Failed to connect to MongoDB for route '{Name}': {ex.Message}").Wait();
                throw new Exception($"Failed to connect to MongoDB for route '{Name}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Blocking wrapper over StoreAsync for the synchronous member; GetResult rethrows
        /// StoreAsync's exception itself rather than an AggregateException.
        /// </summary>
        public void Store(string collectionName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields)
        {
            StoreAsync(collectionName, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Each call first pings the server through EnsureConnectionAsync, so each store costs an
        /// extra round trip. The payload must be a JSON object or BsonDocument.Parse throws; that
        /// error, like an insert failure, is logged and rethrown.
        /// </summary>
        public async Task StoreAsync(string collectionName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields)
        {
            try
            {
                // Ensure connection is active before storing
                await EnsureConnectionAsync();
                
                // GetCollection does not contact the server; a collection that doesn't exist yet
                // is created by the first insert into it.
                var collection = _database.GetCollection<BsonDocument>(collectionName);

                // Parse the JSON payload into a BSON document
                var document = BsonDocument.Parse(payload);

                // Add a timestamp if not already included in the fields
                if ((fields == null || !fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase))) && !document.Contains("timestamp"))
                {
                    // Both the key names in fields and the payload are checked, so a payload that
                    // already has "timestamp" keeps it. Without this step stored messages would
                    // carry no time at all.
                    document.Add("timestamp", DateTime.UtcNow);
                }

                // Insert the document into the MongoDB collection
                await collection.InsertOneAsync(document);

                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), nameof(StoreAsync), $"Successfully stored document in collection '{collectionName}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(StoreAsync), $"Error storing data in MongoDB for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends the ping command to the current _database; on failure it logs and rethrows, and
        /// IsConnectedAsync turns that into false.
        /// </summary>
        public async Task TestConnectionAsync()
        {
            try
            {
                // Ping the database to test the connection
                await _database.RunCommandAsync<BsonDocument>("{ping: 1}");
                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), nameof(TestConnectionAsync), $"MongoDB connection test successful for route '{Name}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(TestConnectionAsync), $"MongoDB connection test failed for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns false instead of throwing; a failed check has already logged an error inside
        /// TestConnectionAsync.
        /// </summary>
        public async Task<bool> IsConnectedAsync()
        {
            try
            {
                await TestConnectionAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reconnects only when the ping fails: it builds a new client with the constructor's
        /// settings and pings again. If the second ping fails, the exception propagates, so the
        /// calling store, query or insert fails too.
        /// </summary>
        private async Task EnsureConnectionAsync()
        {
            if (!await IsConnectedAsync())
            {
                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(MongoDBClient), nameof(EnsureConnectionAsync), $"MongoDB connection lost for route '{Name}'. Attempting to reconnect...");
                
                try
                {
                    // Recreate the client and connection
                    var settings = MongoClientSettings.FromConnectionString(_config.ConnectionString);
                    settings.ConnectTimeout = TimeSpan.FromSeconds(30);
                    settings.ServerSelectionTimeout = TimeSpan.FromSeconds(30);
                    settings.SocketTimeout = TimeSpan.FromSeconds(30);
                    settings.RetryWrites = true;
                    settings.MaxConnectionPoolSize = 10;
                    settings.MinConnectionPoolSize = 1;
                    
                    // Both fields are overwritten before the test ping, so even if it fails the
                    // next call starts from the new client.
                    _client = new MongoClient(settings);
                    _database = _client.GetDatabase(_config.Database);
                    
                    // Test the connection
                    await TestConnectionAsync();
                    await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), nameof(EnsureConnectionAsync), $"Successfully reconnected to MongoDB for route '{Name}'");
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(EnsureConnectionAsync), $"Failed to reconnect to MongoDB for route '{Name}': {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads an object with optional filter, projection, sort and limit keys. Example:
        /// {"filter":{"status":"ok"},"projection":"name, age","sort":"createdAt desc","limit":10}
        /// matches status ok, keeps name and age, sorts createdAt descending and returns at most
        /// 10. Any error, including a null or non-object queryJson, is logged and gives "[]", the
        /// same text as no matches.
        /// </summary>
        public async Task<string> QueryAsync(string collectionName, string queryJson)
        {
            try
            {
                // Ensure connection is active before querying
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);

                // Deserialize the queryJson into a JSON object
                var queryModel = JsonConvert.DeserializeObject<JObject>(queryJson);

                // Initialize filter, projection, and sort documents
                var filter = new BsonDocument();
                // The filter may be a nested object or a JSON string; ToString yields its JSON
                // text either way for BsonDocument.Parse. With no filter the empty document
                // matches every document.
                if (queryModel.ContainsKey("filter") && !string.IsNullOrEmpty(queryModel["filter"].ToString()))
                {
                    filter = BsonDocument.Parse(queryModel["filter"].ToString());
                }

                var projection = new BsonDocument();
                if (queryModel.ContainsKey("projection") && !string.IsNullOrEmpty(queryModel["projection"].ToString()))
                {
                    // Projection is a comma-separated list of names, not JSON: "name, age" becomes
                    // {name: 1, age: 1}; a repeated name just sets the same key again.
                    foreach (var field in queryModel["projection"].ToString().Split(','))
                    {
                        projection[field.Trim()] = 1; // Include the field in the projection
                    }
                }

                var sort = new BsonDocument();
                if (queryModel.ContainsKey("sort") && !string.IsNullOrEmpty(queryModel["sort"].ToString()))
                {
                    // Assuming the sort field format is "fieldName asc" or "fieldName desc"
                    var sortParts = queryModel["sort"].ToString().Split(' ');
                    // Only the first two space-separated words count: "createdAt DESC" gives -1,
                    // "createdAt asc" or any other second word gives 1, and a bare "createdAt"
                    // adds no sort. Only one field is ever sorted on.
                    if (sortParts.Length >= 2)
                    {
                        string fieldName = sortParts[0];
                        int sortOrder = sortParts[1].ToLower() == "desc" ? -1 : 1; // -1 for descending, 1 for ascending
                        sort[fieldName] = sortOrder;
                    }
                }

                int limit = 0;
                // A limit that isn't an integer is ignored; zero or a negative value leaves the
                // query unlimited because of the positive check below.
                if (queryModel.ContainsKey("limit") && int.TryParse(queryModel["limit"].ToString(), out int parsedLimit))
                {
                    limit = parsedLimit;
                }

                // Perform the query on the specified collection
                var query = collection.Find(filter); // Use the filter document

                // Apply projection only if it exists and is not empty
                if (projection.ElementCount > 0)
                {
                    query = query.Project(projection); // Use the projection document
                }

                // Apply sorting only if it exists and is not empty
                if (sort.ElementCount > 0)
                {
                    query = query.Sort(sort); // Use the sort document
                }

                // Apply the limit if it is positive
                if (limit > 0)
                {
                    query = query.Limit(limit);
                }

                var results = await query.ToListAsync();

                // Serialize the results to JSON
                var jsonResults = new JArray();
                foreach (var result in results)
                {
                    // Each BSON document is written with ToJson and reparsed into a JObject, then
                    // the whole array is serialized once, so BSON-specific values keep the form
                    // ToJson gives them.
                    jsonResults.Add(JsonConvert.DeserializeObject<JObject>(result.ToJson()));
                }

                return JsonConvert.SerializeObject(jsonResults);
            }
            catch (Exception ex)
            {
                // Log the error
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDB Query", "Failure", $"Error querying MongoDB for route '{Name}': {ex.Message}", ex.ToString());
                return "[]"; // Return an empty JSON array in case of an error
            }
        }

        /// <summary>
        /// Takes the first config section whose type is MONGODB_CONFIG, ignoring case. A missing
        /// section, or an empty CONNECTION_STRING or DATABASE, throws with the route name in the
        /// message.
        /// </summary>
        public static MongoConfig GetMongoConfig(RouteProvider route)
        {
            // Find the MongoDB configuration section
            var mongoConfigSection = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (mongoConfigSection == null)
            {
                throw new Exception($"MONGODB_CONFIG section is required for MongoDB route '{route.Name}'.");
            }

            var connectionString = mongoConfigSection.Settings.GetValueOrDefault("CONNECTION_STRING");
            var database = mongoConfigSection.Settings.GetValueOrDefault("DATABASE");

            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(database))
            {
                throw new Exception($"'CONNECTION_STRING' and 'DATABASE' are required in MONGODB_CONFIG for route '{route.Name}'.");
            }

            return new MongoConfig 
            { 
                ConnectionString = connectionString, 
                Database = database 
            };
        }

        // IEventBasedRoute implementation
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown event name throws before the try block, so it is not logged here.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in MongoDB route '{Name}'");
            }

            try
            {
                // Replace parameters in query if provided
                var query = dbEvent.Query;
                // Without parameters the stored query runs as it is; scheduled timers always call
                // this way. The branch below treats text containing both a bare collection: and a
                // bare document: as an insert. Fully quoted JSON has a quote before each colon, so
                // it runs as a query instead.
                if (parameters != null)
                {
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // Check if this is an INSERT operation
                if (query.Contains("collection:") && query.Contains("document:"))
                {
                    // This is an insert operation
                    var result = await ExecuteInsertOperationAsync(query);
                    
                    // Publish result to destination topic if configured
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // The topic is mapped from the event's source and destination patterns and
                        // the incoming topic passed as the source_topic parameter, or an empty
                        // string when none was given. The insert summary JSON is what gets
                        // published.
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "");
                        await PublishToTopic(mappedTopic, result);
                    }
                }
                else
                {
                    // Execute the query as regular MongoDB query, on the collection it names
                    string properQuery = query.StartsWith("CLEAN:") ? ConvertCleanJsonToProperJson(query.Substring(6)) : query;
                    // "CLEAN:" is six characters, so Substring(6) drops just the prefix. The
                    // parsed object supplies the collection name, and, passed whole as queryJson,
                    // also the filter, projection, sort and limit. Invalid JSON throws here and is
                    // logged and rethrown below. Errors inside QueryAsync are swallowed, so this
                    // branch then publishes "[]".
                    var result = await QueryAsync(JObject.Parse(properQuery)["collection"]?.ToString(), properQuery);

                    // Publish result to destination topic if configured
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "");
                        await PublishToTopic(mappedTopic, result);
                    }
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(ExecuteEventAsync), $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so it reflects later AddEvent and
        /// RemoveEvent calls.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Only Schedule events whose schedule ParseScheduleToSeconds turns into a positive
        /// interval get a timer; other events run only through direct ExecuteEventAsync calls.
        /// Because a second call returns early, an event added while running gets no timer until
        /// StopAsync and StartAsync are called again.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning) return;
            _isRunning = true;

            // Setup all scheduled events
            foreach (var kvp in _events)
            {
                string eventName = kvp.Key;
                var dbEvent = kvp.Value;
                
                if (dbEvent.Type == DatabaseEventType.Schedule && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    int intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    if (intervalSeconds > 0)
                    {
                        // A due time of zero runs each scheduled event at once. The callback is
                        // async void, so exceptions from ExecuteEventAsync are caught inside it;
                        // runs can also overlap if one takes longer than the interval.
                        var timer = new System.Threading.Timer(
                            async _ => { try { await ExecuteEventAsync(eventName); } catch (Exception) { } },
                            null,
                            TimeSpan.Zero,
                            TimeSpan.FromSeconds(intervalSeconds)
                        );
                        // Event names are unique keys in _events, so each scheduled event gets one
                        // timer.
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), nameof(StartAsync), $"Started event-based MongoDB route '{Name}'");
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;

            // Stop all timers
            foreach (var timer in _scheduledTimers.Values)
            {
                // Disposing stops future callbacks; a callback that is already running finishes on
                // its own.
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(MongoDBClient), nameof(StopAsync), $"Stopped event-based MongoDB route '{Name}'");
        }

        /// <summary>
        /// An event with an existing name replaces the old one. A timer already running for that
        /// name keeps running and executes the new definition, because its callback looks the event
        /// up by name.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The timer is disposed only when the event existed; removing an unknown name does
            // nothing.
            if (_events.Remove(eventName))
            {
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        // Helper methods
        private async Task<string> ExecuteInsertOperationAsync(string query)
        {
            // Parses the query, which may carry the CLEAN: prefix, into an object with collection
            // and document. It inserts the document, adding a UTC timestamp when it has none, and
            // returns a summary JSON with success, collection, insertedId and timestamp. The
            // connection check runs after parsing, so a malformed query fails without a ping.
            try
            {
                // Handle CLEAN: format
                string jsonToParse = query;
                if (query.StartsWith("CLEAN:"))
                {
                    jsonToParse = ConvertCleanJsonToProperJson(query.Substring(6));
                }

                // Parse the query as JSON to extract collection and document
                var queryObj = JsonConvert.DeserializeObject<JObject>(jsonToParse);
                
                if (!queryObj.ContainsKey("collection") || !queryObj.ContainsKey("document"))
                {
                    throw new Exception("Insert operation must contain 'collection' and 'document' fields");
                }

                string collectionName = queryObj["collection"].ToString();
                var document = queryObj["document"];
                
                // Ensure connection is active before insert operation
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                var bsonDocument = BsonDocument.Parse(document.ToString());
                
                // Add timestamp if not present
                if (!bsonDocument.Contains("timestamp"))
                {
                    bsonDocument.Add("timestamp", DateTime.UtcNow);
                }

                // The driver adds a generated _id to a document that has none, which is why
                // insertedId is read back from bsonDocument after the insert.
                await collection.InsertOneAsync(bsonDocument);
                
                // Return JSON response for MQTT message
                var response = new
                {
                    success = true,
                    collection = collectionName,
                    insertedId = bsonDocument.GetValue("_id", null)?.ToString(),
                    timestamp = bsonDocument.GetValue("timestamp", null)?.ToString()
                };
                
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(ExecuteInsertOperationAsync), $"Error executing insert operation in route '{Name}': {ex.Message}");
                throw;
            }
        }

        // Converts the clean format back to proper JSON
        private string ConvertCleanJsonToProperJson(string cleanJson)
        {
            // Quotes four known keys, then runs three regex passes. Example: {collection: logs,
            // document: {"level": warn, "code": 7}} becomes {"collection": "logs", "document":
            // {"level": "warn", "code": 7}}. Numbers, true, false and null stay bare because the
            // value pattern needs a leading letter or underscore.
            try
            {
                // The clean format leaves keys and string values unquoted
                string properJson = cleanJson;
                
                // Quote the known top-level keys
                properJson = properJson.Replace("{collection:", "{\"collection\":");
                // Matches only ", document:" with exactly one space after the comma; other spacing
                // leaves the key unquoted.
                properJson = properJson.Replace(", document:", ", \"document\":");
                properJson = properJson.Replace("{@timestamp:", "{\"@timestamp\":");
                properJson = properJson.Replace(", source_topic:", ", \"source_topic\":");
                
                // Convert all simple values to string format
                var generalValuePattern = @":\s*(?!(?:true|false|null)\b)([a-zA-Z_][a-zA-Z0-9_]*)(?=\s*,|\s*})";
                // Matches a colon, optional spaces and one identifier-like word directly followed
                // by a comma or closing brace; values with spaces, slashes or dots are not matched
                // by this pass.
                properJson = System.Text.RegularExpressions.Regex.Replace(
                    properJson,
                    generalValuePattern,
                    @": ""$1""");
                
                // Quote @timestamp values (they're ISO datetime strings)
                var timestampPattern = @"@timestamp"":\s*([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z)";
                // Wraps an unquoted @timestamp value only when it has this fixed form: date, T,
                // time with three fractional digits, then Z; other formats are left as they are.
                properJson = System.Text.RegularExpressions.Regex.Replace(
                    properJson, 
                    timestampPattern, 
                    @"@timestamp"": ""$1""");
                
                // Quote source_topic values (they're string values)
                var sourceTopicPattern = @"source_topic"":\s*([^,}]+?)(?=,|})";
                // Takes everything after source_topic up to the next comma or closing brace and
                // wraps it in quotes, so a topic such as a/b/c becomes "a/b/c".
                properJson = System.Text.RegularExpressions.Regex.Replace(
                    properJson, 
                    sourceTopicPattern, 
                    @"source_topic"": ""$1""");
                
                // Validate the result is valid JSON
                try
                {
                    // Parsed only as a check; the result is discarded.
                    JsonConvert.DeserializeObject<JObject>(properJson);
                }
                catch (JsonReaderException jsonEx)
                {
                    // When the check fails, the work is redone from the original text with only
                    // the key replacements and the fixed word list below, and that result is
                    // returned as it is.
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(MongoDBClient), nameof(ConvertCleanJsonToProperJson), 
                        $"JSON validation failed: {jsonEx.Message}. Result: {properJson}").Wait();
                    
                    // Final fallback - use simple string replacement that preserves functionality
                    properJson = cleanJson
                        .Replace("{collection:", "{\"collection\":")
                        .Replace(", document:", ", \"document\":")
                        .Replace("{@timestamp:", "{\"@timestamp\":")
                        .Replace(", source_topic:", ", \"source_topic\":");
                    
                    // Handle common values individually
                    var commonValues = new[] { "health_events", "sensor_data", "logs", "restart_events", "users", "analytics" };
                    foreach (var value in commonValues)
                    {
                        // Only the exact text ": word" with one space is quoted, so these words
                        // with other spacing stay bare.
                        properJson = properJson.Replace($": {value}", $": \"{value}\"");
                    }
                }
                
                return properJson;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(ConvertCleanJsonToProperJson), 
                    $"Error converting clean JSON: {ex.Message}").Wait();
                // Any other error returns the input unchanged, and the caller then parses the
                // unconverted text.
                return cleanJson; // Return original if conversion fails
            }
        }

        /// <summary>
        /// An exception from the station runtime is logged and not rethrown, so ExecuteEventAsync
        /// still completes after a failed publish.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(MongoDBClient), 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(MongoDBClient), nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Reads "&lt;number&gt; &lt;unit&gt;", where the unit is second, minute, hour or day,
        /// singular or plural, in any case. "5 minutes" gives 300 and "2 hours" gives 7200. "every
        /// 5 minutes", a non-integer count or an unknown unit gives 0, which StartAsync treats as
        /// no schedule.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;
            if (!int.TryParse(parts[0], out int value)) return 0;
            var unit = parts[1].ToLowerInvariant();
            return unit switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 0
            };
        }
    }
}

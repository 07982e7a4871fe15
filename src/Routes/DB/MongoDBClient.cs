/*
 * Connects one named route to a MongoDB database. It inserts JSON payloads, runs find queries
 * described by a small JSON object, and runs named database events on demand or on fixed-interval
 * timers, publishing each event's result to a station topic. The constructor only builds the
 * client. Every store, query or insert first goes through EnsureConnectionAsync, which pings the
 * server and rebuilds the client when the ping fails. TestConnectionAsync and
 * GetFriendlyErrorMessage turn driver failures into messages naming host, port and database, and
 * Status receives connected, disconnected, reconnecting, success and error records along the way.
 * Events should be added before StartAsync, which creates the timers; StopAsync disposes them.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Station;
using System.Collections.Concurrent;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Connection string and database name for one route. GetMongoConfig fills it from route
    /// settings, and the constructor rejects it when either value is blank.
    /// </summary>
    public class MongoConfig
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
    }

    /// <summary>
    /// _client and _database are reassigned on reconnect, so each operation fetches its collection
    /// from _database only after EnsureConnectionAsync returns.
    /// </summary>
    public class MongoDBClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        private IMongoDatabase _database;
        private MongoClient _client;
        private readonly MongoConfig _config;
        /// <summary>
        /// Makes StartAsync and StopAsync idempotent: a second start creates no duplicate timers
        /// and a second stop does nothing.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Set once the first ping succeeds. While it is false, every EnsureConnectionAsync call
        /// retries the first-connection path under _connectionLock.
        /// </summary>
        private bool _connectionInitialized = false;
        /// <summary>
        /// Events keyed by name. AddEvent overwrites a same-named entry, StartAsync reads this map
        /// to create timers, and ExecuteEventAsync looks events up here on every run.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Timers for scheduled events, keyed by event name, so RemoveEvent can dispose one
        /// matching timer and StopAsync can dispose all of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        /// <summary>
        /// Guards the first connection test so that concurrent first callers wait for a single ping
        /// instead of each sending one.
        /// </summary>
        private readonly object _connectionLock = new();

        public string Name { get; }
        /// <summary>
        /// Shared health record for this route; the connection, store, test and stop paths all
        /// write to it.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20);

        public MongoDBClient(MongoConfig config, string routeName)
        {
            // Name is assigned before validation so that the messages logged by
            // ValidateConfiguration include the route name.
            Name = routeName;
            _config = config;

            try
            {
                // Validate configuration
                ValidateConfiguration(config);
                
                // Configure client settings for better reliability
                var settings = MongoClientSettings.FromConnectionString(config.ConnectionString);
                // Short timeouts make an unreachable server fail within seconds rather than
                // stalling a store or query. EnsureConnectionAsync builds the same settings again
                // on reconnect, so a change here must be repeated there.
                settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                settings.SocketTimeout = TimeSpan.FromSeconds(10);
                settings.RetryWrites = true;
                settings.MaxConnectionPoolSize = 10;
                settings.MinConnectionPoolSize = 1;
                
                _client = new MongoClient(settings);
                _database = _client.GetDatabase(config.Database);
                
                // Don't test connection here - test when first used
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                    "Constructor", $"MongoDB route '{Name}' configured. Connection will be established on first use.").Wait();
            }
            catch (Exception ex)
            {
                // Configuration errors, such as the ArgumentException from ValidateConfiguration,
                // are logged and rethrown, so the constructor never returns a route with a blank
                // connection string or database name.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient), 
                    "Constructor", $"Failed to configure MongoDB route '{Name}': {ex.Message}").Wait();
                throw;
            }
        }
        
        /// <summary>
        /// A blank connection string or database name throws. A connection string that MongoUrl
        /// cannot parse is only logged as a warning, and the constructor goes on to build settings
        /// from it.
        /// </summary>
        private void ValidateConfiguration(MongoConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.ConnectionString))
            {
                throw new ArgumentException("MongoDB connection string cannot be empty");
            }
            
            if (string.IsNullOrWhiteSpace(config.Database))
            {
                throw new ArgumentException("MongoDB database name cannot be empty");
            }

            // Try to parse the connection string to validate it
            try
            {
                var mongoUrl = new MongoUrl(config.ConnectionString);
                // Port 27017 is the MongoDB default; any other port only raises the log level to
                // Warning and is never rejected.
                if (mongoUrl.Server.Port != 27017)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, nameof(MongoDBClient),
                        nameof(ValidateConfiguration), $"Route '{Name}' is using non-standard MongoDB port {mongoUrl.Server.Port} (default is 27017). " +
                        $"Host: {mongoUrl.Server.Host}, Database: {config.Database}").Wait();
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                        nameof(ValidateConfiguration), $"Route '{Name}' configuration validated. Host: {mongoUrl.Server.Host}:{mongoUrl.Server.Port}, Database: {config.Database}").Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(ValidateConfiguration), $"Could not parse connection string for route '{Name}': {ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Blocks the calling thread until StoreAsync finishes, and surfaces its exception to the
        /// caller.
        /// </summary>
        public void Store(string collectionName, string payload, Dictionary<string, ModelField> fields)
        {
            StoreAsync(collectionName, payload, fields).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Inserts one JSON payload as a new document. Every failure, including a payload that is
        /// not valid JSON, records both an error and a disconnect on Status before being rethrown.
        /// </summary>
        public async Task StoreAsync(string collectionName, string payload, Dictionary<string, ModelField> fields)
        {
            try 
            {
                // Ensure connection is established
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);

                // Parse the JSON document
                var document = BsonDocument.Parse(payload);

                // Add timestamp if neither the model nor the document has one
                if (!(fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase))) && !document.Contains("timestamp"))
                {
                    // A timestamp is added only when neither source has one. A model field named
                    // Timestamp suppresses it (the key match ignores case), but the document check
                    // is case-sensitive. So with no such model field, a document holding only
                    // Timestamp still gains a separate timestamp; a null fields map counts as no
                    // model field.
                    document.Add("timestamp", DateTime.UtcNow);
                }

                await collection.InsertOneAsync(document);
                Status.RecordSuccess();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                    nameof(StoreAsync), $"Successfully stored document in collection '{collectionName}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(StoreAsync), $"Error storing data in MongoDB for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends the ping command to the current database. On failure it records a disconnect,
        /// logs, and throws a new exception whose message is the friendly text and whose inner
        /// exception is the driver error.
        /// </summary>
        public async Task TestConnectionAsync()
        {
            try
            {
                // Simple ping to test connection
                await _database.RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1));
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                    nameof(TestConnectionAsync), $"MongoDB connection test successful for route '{Name}'");
            }
            catch (Exception ex)
            {
                // Mark as disconnected immediately on test failure
                Status.RecordDisconnected();
                
                // Get friendly error message that includes host/port/database details
                string friendlyError = GetFriendlyErrorMessage(ex);
                
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(TestConnectionAsync), $"MongoDB connection test failed for route '{Name}': {friendlyError}");
                
                // Throw exception with friendly message
                throw new Exception(friendlyError, ex);
            }
        }
        
        /// <summary>
        /// Builds a readable message from a driver exception by searching ex.ToString(), which also
        /// contains inner exceptions and stack text. The checks run in a fixed order and the first
        /// match wins. If the connection string itself cannot be parsed, the catch returns the
        /// plain exception message with no connection details.
        /// </summary>
        private string GetFriendlyErrorMessage(Exception ex)
        {
            try
            {
                // Parse connection string to extract connection details
                var mongoUrl = new MongoUrl(_config.ConnectionString);
                string serverAddress = $"{mongoUrl.Server.Host}:{mongoUrl.Server.Port}";
                string database = _config.Database;
                
                // Check for common error types and provide helpful messages with connection details
                string exceptionMessage = ex.ToString();
                
                // Hostname patterns are checked first, so a trace that mentions SocketException
                // gets the hostname message even when it also contains Connection refused or a
                // timeout.
                if (exceptionMessage.Contains("No such host is known") || 
                    exceptionMessage.Contains("SocketException") ||
                    exceptionMessage.Contains("Name or service not known"))
                {
                    return $"Cannot resolve hostname '{mongoUrl.Server.Host}'. " +
                           $"âœ— Hostname '{mongoUrl.Server.Host}' does not exist or is unreachable. " +
                           $"âœ“ Check: Is the hostname correct? Is DNS configured? Can you ping '{mongoUrl.Server.Host}'? " +
                           $"Connection: {serverAddress}, Database: {database}";
                }
                
                if (exceptionMessage.Contains("Connection refused") || 
                    exceptionMessage.Contains("actively refused"))
                {
                    return $"Connection refused to {serverAddress}. " +
                           $"âœ— MongoDB server is not running or not accepting connections on port {mongoUrl.Server.Port}. " +
                           $"âœ“ Check: Is MongoDB running? Is it listening on port {mongoUrl.Server.Port}? Check firewall settings. " +
                           $"Database: {database}";
                }
                
                // Matches only the spellings timeout and Timeout; another casing, such as TIMEOUT,
                // falls through to later checks.
                if (exceptionMessage.Contains("timeout") || exceptionMessage.Contains("Timeout"))
                {
                    return $"Connection timeout to {serverAddress}. " +
                           $"âœ— Cannot reach MongoDB server within timeout period. " +
                           $"âœ“ Check: Is MongoDB running? Network connectivity? Firewall blocking port {mongoUrl.Server.Port}? " +
                           $"Database: {database}";
                }
                
                if (exceptionMessage.Contains("Authentication failed") || 
                    exceptionMessage.Contains("auth failed"))
                {
                    return $"Authentication failed for {serverAddress}. " +
                           $"âœ— Invalid username or password. " +
                           $"âœ“ Check: Verify credentials in connection string. User has access to database '{database}'? " +
                           $"Connection: {serverAddress}";
                }
                
                // A FormatException or an invalid message size anywhere in the trace is reported
                // as the port answering with a protocol other than MongoDB's.
                if (exceptionMessage.Contains("size of the message is invalid") ||
                    exceptionMessage.Contains("FormatException"))
                {
                    return $"Invalid response from {serverAddress}. " +
                           $"âœ— Port {mongoUrl.Server.Port} is not a MongoDB server (wrong service or protocol). " +
                           $"âœ“ Check: Is something else running on port {mongoUrl.Server.Port}? MongoDB default port is 27017. " +
                           $"Database: {database}";
                }
                
                if (exceptionMessage.Contains("Network is unreachable") || 
                    exceptionMessage.Contains("No route to host"))
                {
                    return $"Network unreachable to {serverAddress}. " +
                           $"âœ— Cannot reach host '{mongoUrl.Server.Host}' on the network. " +
                           $"âœ“ Check: Network connectivity, routing, VPN connection. " +
                           $"Database: {database}";
                }
                
                // If we can't identify the specific error, at least include connection details
                return $"Connection failed to {serverAddress}, Database: {database}. " +
                       $"Error: {ex.Message}. " +
                       $"âœ“ Check: MongoDB is running, hostname/port are correct, network connectivity is available.";
            }
            catch
            {
                // Fallback to original error if parsing fails
                return ex.Message;
            }
        }

        /// <summary>
        /// Converts the outcome of TestConnectionAsync into a bool. A false result has still
        /// recorded a disconnect and logged an error, so repeated checks against a down server log
        /// one error each.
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
        /// Runs in two stages. On the first call, a double-checked lock runs one blocking ping and
        /// marks the connection initialized; a failure leaves the flag false, so the next call
        /// tries again. Every call, the first included, then pings again through IsConnectedAsync.
        /// Each store, query or insert therefore costs at least one extra round trip, and the first
        /// one costs two.
        /// </summary>
        private async Task EnsureConnectionAsync()
        {
            if (!_connectionInitialized)
            {
                lock (_connectionLock)
                {
                    if (!_connectionInitialized)
                    {
                        try
                        {
                            // await is not allowed inside lock, hence the blocking wait. It
                            // rethrows the friendly exception from TestConnectionAsync, which the
                            // catch below wraps a second time with the route name.
                            TestConnectionAsync().GetAwaiter().GetResult();
                            _connectionInitialized = true;
                            Status.RecordConnected();
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                                nameof(EnsureConnectionAsync), $"Successfully established first connection to MongoDB for route '{Name}'").Wait();
                        }
                        catch (Exception ex)
                        {
                            var friendlyError = GetFriendlyErrorMessage(ex);
                            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                                nameof(EnsureConnectionAsync), $"Failed to establish first connection to MongoDB for route '{Name}'. {friendlyError}").Wait();
                            throw new Exception($"MongoDB connection failed for route '{Name}': {friendlyError}", ex);
                        }
                    }
                }
            }
            
            // Double-check connection is still valid
            if (!await IsConnectedAsync())
            {
                // Reconnecting replaces the client instead of reusing it, with the same settings
                // as the constructor. If the new client's ping fails, the new client stays
                // assigned, a disconnect is recorded and the exception is rethrown.
                Status.RecordReconnecting();
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(EnsureConnectionAsync), $"MongoDB connection lost for route '{Name}'. Attempting to reconnect...");
                try
                {
                    // Recreate client to force new connection
                    var settings = MongoClientSettings.FromConnectionString(_config.ConnectionString);
                    settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                    settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                    settings.SocketTimeout = TimeSpan.FromSeconds(10);
                    settings.RetryWrites = true;
                    settings.MaxConnectionPoolSize = 10;
                    settings.MinConnectionPoolSize = 1;
                    
                    _client = new MongoClient(settings);
                    _database = _client.GetDatabase(_config.Database);
                    
                    // Test the new connection
                    await TestConnectionAsync();
                    Status.RecordConnected();
                    
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                        nameof(EnsureConnectionAsync), $"Successfully reconnected to MongoDB for route '{Name}'");
                }
                catch (Exception ex)
                {
                    Status.RecordDisconnected();
                    var friendlyError = GetFriendlyErrorMessage(ex);
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                        nameof(EnsureConnectionAsync), $"Failed to reconnect to MongoDB for route '{Name}'. {friendlyError}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Any failure, including a connection failure or bad query JSON, is logged and thrown,
        /// so "[]" means no matches.
        /// </summary>
        public async Task<string> QueryAsync(string collectionName, string queryJson)
        {
            try
            {
                // Ensure connection is established
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);

                // Parse the query JSON
                var queryObj = JsonConvert.DeserializeObject<JObject>(queryJson);
                // The query object looks like {"filter":{"status":"open"},"projection":"name,
                // status","sort":"created desc","limit":5}. Every key is optional; an absent or
                // empty key keeps the default of match all, full documents, natural order and no
                // limit.
                var filter = new BsonDocument();
                var projection = new BsonDocument();
                var sort = new BsonDocument();
                var limit = 0;

                // Build filter from query
                if (queryObj.ContainsKey("filter") && !string.IsNullOrEmpty(queryObj["filter"].ToString()))
                {
                    // filter may be a JSON object or a string holding JSON; ToString() yields JSON
                    // text in both cases, which is then parsed as BSON.
                    filter = BsonDocument.Parse(queryObj["filter"].ToString());
                }

                // Build projection
                if (queryObj.ContainsKey("projection") && !string.IsNullOrEmpty(queryObj["projection"].ToString()))
                {
                    // Projection is a comma-separated list of field names, each set to 1 for
                    // inclusion, so "name, status" becomes {name: 1, status: 1}; exclusions cannot
                    // be expressed this way.
                    var projectionFields = queryObj["projection"].ToString().Split(',');
                    foreach (var field in projectionFields)
                    {
                        projection[field.Trim()] = 1;
                    }
                }

                // Build sort
                if (queryObj.ContainsKey("sort") && !string.IsNullOrEmpty(queryObj["sort"].ToString()))
                {
                    // Sort is a field and a direction separated by a space. Only the first field
                    // is used; desc in any case gives -1 and any other second word gives 1. A
                    // value with no second word, such as "created", adds no sort.
                    var sortParts = queryObj["sort"].ToString().Split(' ');
                    if (sortParts.Length >= 2)
                    {
                        var field = sortParts[0];
                        var direction = sortParts[1].ToLower() == "desc" ? -1 : 1;
                        sort[field] = direction;
                    }
                }

                // Build limit
                if (queryObj.ContainsKey("limit") && int.TryParse(queryObj["limit"].ToString(), out int limitValue))
                {
                    // A limit that is not an integer is skipped, and a parsed value of 0 or less
                    // is dropped by the check before Limit, so both mean no limit.
                    limit = limitValue;
                }

                // Execute query
                var findFluent = collection.Find(filter);

                // Project, Sort and Limit are applied only when set, so a query object containing
                // none of the keys returns every document in the collection.
                if (projection.ElementCount > 0)
                {
                    findFluent = findFluent.Project(projection);
                }

                if (sort.ElementCount > 0)
                {
                    findFluent = findFluent.Sort(sort);
                }

                if (limit > 0)
                {
                    findFluent = findFluent.Limit(limit);
                }

                var documents = await findFluent.ToListAsync();

                // Convert to JSON
                var jsonArray = new JArray();
                foreach (var doc in documents)
                {
                    // Each BSON document is written to JSON text by the driver and reparsed with
                    // Json.NET, so the returned array holds whatever form ToJson gives to ObjectId
                    // and date values.
                    jsonArray.Add(JsonConvert.DeserializeObject<JObject>(doc.ToJson()));
                }

                return JsonConvert.SerializeObject(jsonArray);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDB Query", "Failure", $"Error querying MongoDB for route '{Name}': {ex.Message}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads the first route config whose type is MONGODB_CONFIG (any case) and its resolved
        /// CONNECTION_STRING and DATABASE settings. A missing section, or either value null or
        /// empty, throws before any client is built.
        /// </summary>
        public static MongoConfig GetMongoConfig(RouteProvider route)
        {
            var dbConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"MONGODB_CONFIG section is required for MongoDB route '{route.Name}'.");
            
            string connectionStr = RouteHandler.GetResolvedSetting(dbConfig.Settings, "CONNECTION_STRING");
            string database = RouteHandler.GetResolvedSetting(dbConfig.Settings, "DATABASE");
            
            if (string.IsNullOrEmpty(connectionStr) || string.IsNullOrEmpty(database))
                throw new Exception($"'CONNECTION_STRING' and 'DATABASE' are required in MONGODB_CONFIG for route '{route.Name}'.");
            
            return new MongoConfig
            {
                ConnectionString = connectionStr,
                Database = database
            };
        }

        // IEventBasedRoute methods
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // An unknown event name throws here, outside the try, so this method does not log it.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in MongoDB route '{Name}'");
            }

            try
            {
                // Replace query parameters if provided
                string query = dbEvent.Query;
                if (parameters != null)
                {
                    // Parameters are substituted before anything else, so the insert-or-query
                    // decision below sees the substituted text.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // Check if this is an insert operation from storage
                string properQuery = query.StartsWith("CLEAN:") ? ParameterReplacer.ConvertCleanJsonToProperJson(query) : query;
                // Routing is a plain text check on the substituted query. It becomes an insert
                // only when the text contains collection: and document: with the colon directly
                // after the word. A quoted JSON key such as "collection": does not match, so it
                // takes the query path, where the same object supplies collection, filter,
                // projection, sort and limit to QueryAsync.
                var queryObj = query.Contains("collection:") && query.Contains("document:") ? 
                    await ExecuteInsertOperationAsync(query) : 
                    await QueryAsync(JObject.Parse(properQuery)["collection"]?.ToString(), properQuery); // Query operation

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // TopicMapper derives the destination from the event's source pattern, its
                    // destination pattern and the actual topic passed as the source_topic
                    // parameter; scheduled runs pass no parameters, so they map against an empty
                    // source topic.
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopic = dbEvent.DestinationTopic;
                    var actualSourceTopic = parameters?.TryGetValue("source_topic", out var topicObj) == true ? topicObj?.ToString() : "";
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic ?? "");
                    
                    // The payload is the insert summary or the query's JSON array. Publish errors
                    // are logged inside PublishToTopic and do not fail the event.
                    await PublishToTopic(mappedTopic, queryObj);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(ExecuteEventAsync), $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the live value view of the event map, so later AddEvent or RemoveEvent calls
        /// show through it.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Creates one timer per scheduled event whose schedule parses to a positive number of
        /// seconds. Events added while running get no timer until the route is stopped and started
        /// again, because this method returns early while running.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning) return;
            
            _isRunning = true;
            
            // Start scheduled events
            foreach (var kvp in _events)
            {
                var eventName = kvp.Key;
                var dbEvent = kvp.Value;
                
                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    var seconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    if (seconds > 0)
                    {
                        // The timer fires once immediately (due time zero) and then every
                        // interval. It does not wait for the previous async run, so an event
                        // slower than its interval can overlap with itself.
                        var timer = new Timer(async _ =>
                        {
                            try
                            {
                                // Called with no parameters, so the stored query runs without
                                // substitution.
                                await ExecuteEventAsync(eventName);
                            }
                            catch
                            {
                                // Failures are already logged by ExecuteEventAsync
                            }
                        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                nameof(StartAsync), $"Started event-based MongoDB route '{Name}'");
        }

        /// <summary>
        /// Disposes and clears every timer and records a disconnect. The client is kept, and
        /// StoreAsync and QueryAsync do not check the running flag, so both still work after
        /// stopping.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;
            
            _isRunning = false;
            
            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();
            
            Status.RecordDisconnected();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(MongoDBClient),
                nameof(StopAsync), $"Stopped event-based MongoDB route '{Name}'");
        }

        /// <summary>
        /// Replaces any same-named event without touching timers. An existing timer keeps firing
        /// and picks up the replacement on its next tick, because ExecuteEventAsync looks the event
        /// up by name each time.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The timer is disposed only when the event existed. Once the event is removed, a
            // direct ExecuteEventAsync call with this name throws not found.
            if (_events.Remove(eventName))
            {
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        /// <summary>
        /// Insert path for events. It converts CLEAN-prefixed text, then requires top-level
        /// collection and document keys. That check runs before EnsureConnectionAsync, so malformed
        /// input fails without a ping.
        /// </summary>
        private async Task<string> ExecuteInsertOperationAsync(string query)
        {
            try
            {
                // Convert CLEAN JSON to proper JSON
                string properJsonQuery = query;
                if (query.StartsWith("CLEAN:"))
                {
                    properJsonQuery = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                }
                
                var queryObj = JsonConvert.DeserializeObject<JObject>(properJsonQuery);
                
                if (!queryObj.ContainsKey("collection") || !queryObj.ContainsKey("document"))
                {
                    throw new Exception("Insert operation must contain 'collection' and 'document' fields");
                }

                string collectionName = queryObj["collection"].ToString();
                var document = queryObj["document"];
                
                // Ensure connection is established
                await EnsureConnectionAsync();
                
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                var bsonDocument = BsonDocument.Parse(document.ToString());
                
                // Add timestamp if not present
                if (!bsonDocument.Contains("timestamp"))
                {
                    // Unlike StoreAsync, there is no model to consult; only a case-sensitive
                    // timestamp key in the document prevents adding the current UTC time.
                    bsonDocument.Add("timestamp", DateTime.UtcNow);
                }

                await collection.InsertOneAsync(bsonDocument);
                
                // The summary is built after the insert because the driver assigns an _id to a
                // BsonDocument that lacks one. documentId and timestamp are the string forms of
                // the stored values, and GetValue returns null rather than throwing when a key is
                // absent.
                return JsonConvert.SerializeObject(new { 
                    success = true, 
                    collection = collectionName,
                    documentId = bsonDocument.GetValue("_id", null)?.ToString(),
                    timestamp = bsonDocument.GetValue("timestamp", null)?.ToString()
                });
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(ExecuteInsertOperationAsync), $"Error executing insert operation in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// The publish call itself is synchronous; only the error log is awaited, and the method
        /// never rethrows.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(MongoDBClient), 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MongoDBClient),
                    nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parses an integer and a unit into seconds: "5 minutes" gives 300, "2 hours" gives 7200
        /// and "1 day" gives 86400, with singular or plural units in any case. Anything else, such
        /// as "1.5 hours", "every 5 minutes" or "daily", gives 0, and a negative count gives a
        /// negative result; StartAsync schedules neither.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;
            
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;
            
            if (!int.TryParse(parts[0], out int value)) return 0;
            
            return parts[1].ToLowerInvariant() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "day" or "days" => value * 86400,
                _ => 0
            };
        }
    }
}

using System.Collections.Concurrent;
using TalroTix.Models;
using TalroTix.Helpers;
using TalroTix.Python;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;
using TalroTix.Serialization;
using TalroTix.Users;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Reflection;
using Microsoft.VisualBasic.FileIO;
using System.Buffers;
using System.Text.RegularExpressions;

namespace TalroTix.LOT
{
    public class LOTGlobals
    {
        public string Script { get; set; }
        public object EventData { get; set; }
        public string User { get; set; }
        public string Topic { get; set; }
        public string TriggeredTopic { get; set; }
        public Guid Guid { get; set; }
        public string TriggeredTopicSchema { get; set; }
        public string ClientId { get; set; }
        public Dictionary<string, string> TopicSnapshot { get; set; }
        public bool IsTracing { get; set; }
        public List<TracePublishRecord> TracedMessages { get; set; }

        private readonly Dictionary<string, JsonDocument> _executionJsonDocCache = new();
        private readonly Queue<QueuedMessage> _queue = new();
        private readonly object queueLock = new();

        private readonly object _lock = new object();
        private readonly Dictionary<string, QueuedMessage> _latestByTopic = new();

        // Caching System
        private static readonly ConcurrentDictionary<string, string> TopicResolutionCache = new();
        private static readonly ConcurrentDictionary<string, JsonDocument> JsonDocumentCache = new();
        // Granular Topic Cache: Key = $"{JsonHashCode}|{JsonPath}", Value = Extracted String
        // This avoids storing the large JSON string in key while keeping lookup fast
        private static readonly ConcurrentDictionary<string, string> TopicPayloadCache = new();

        // Cache cleanup timer - runs every 10 minutes
        private static readonly Timer CacheCleanupTimer = new Timer(CleanupCache, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

        // Performance Counters
        private static long totalScriptExecutions = 0;
        private static long cacheHits = 0;
        private static long cacheMisses = 0;

        // MCP, LLM, and Agent route support
        private static readonly Dictionary<string, Dictionary<string, Func<string, Task<string>>>> _modelFetchFunctions = new();
        private static readonly char[] Wildcards = new char[] { '+', '#' };


        public LOTGlobals(string script, object eventData, string user, string topic, string triggeredTopic = "",
        string triggeredTopicSchema = "", Guid guid = default, string clientId = "")
        {
            TriggeredTopicSchema = triggeredTopicSchema;
            TriggeredTopic = triggeredTopic;
            Script = script;
            EventData = eventData;
            User = user;
            Topic = topic;
            Guid = guid;
            ClientId = clientId;
            TopicSnapshot = new Dictionary<string, string>();
        }

        /// <summary>
        /// Publishes a binary payload directly to MQTT. Empty payloads are ignored.
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="payload"></param>
        /// <param name="clientId"></param>
        /// <param name="retain"></param>
        /// <param name="qos"></param>
        public void PublishBytesAsync(string topic, byte[] payload, string clientId = "", bool retain = false, int qos = 0)
        {
            // Empty payloads never reach MQTT. This call is not queued and is sent immediately,
            // ahead of anything waiting for Flush.
            if (payload == null || payload.Length == 0)
                return;

            StationRuntime.SendPublishOfTopic(topic, payload, clientId, qos, retain);
        }

        /// <summary>
        /// Store protobuf payload in topic cache without sending over MQTT.
        /// Useful when mixing JSON and protobuf in the same topic publication.
        /// </summary>
        public void StoreTopicPayloadBytesWithoutMqtt(string topic, byte[] payload, string clientId = "")
        {
            if (string.IsNullOrEmpty(topic) || payload == null || payload.Length == 0)
                return;

            // Stores the bytes as if received, without sending over MQTT. A null clientId is
            // passed as "".
            ScriptManager.UpdateTopicPayload(topic.AsSpan(), payload, true, clientId ?? "");
        }

        /// <summary>
        /// Publishes a message to an MQTT topic asynchronously, handling message queuing to avoid deadlock.
        /// This should be used instead of direct ClientSender.PublishAsync calls to prevent deadlocks.
        /// The message is added to the LOTGlobals queue and published during Flush().
        /// </summary>
        /// <param name="topic">Topic to publish to</param>
        /// <param name="payload">Message payload</param>
        /// <param name="clientId">Client ID for publishing (default: empty)</param>
        /// <param name="retain">Retain flag (default: false)</param>
        /// <param name="qos">Quality of Service (default: 0)</param>
        /// <param name="toPublish">Whether to publish to MQTT broker (default: true)</param>
        public void PublishAsync(string topic, string payload, string clientId = "", bool retain = false, int qos = 0, bool toPublish = true)
        {
            // Add message to queue for publishing during Flush to avoid deadlock
            lock (_lock)
            {
                // If we already have this topic in queue, overwrite it with the latest state
                if (_latestByTopic.TryGetValue(topic, out var existing))
                {
                    existing.UpdatePayload(payload);
                    return;
                }

                var msg = new QueuedMessage(topic, payload, clientId, retain, qos, toPublish);
                _queue.Enqueue(msg);
                _latestByTopic[topic] = msg;
            }
        }

        /// <summary>
        /// Flushes all queued MQTT messages by publishing them directly
        /// </summary>
        public void Flush()
        {
            // The queue is copied and cleared under the lock, and the publishing happens outside
            // it. A publish that re-enters PublishAsync then cannot block on this lock.
            Queue<QueuedMessage> toSend;
            lock (_lock)
            {
                toSend = new Queue<QueuedMessage>(_queue);
                _queue.Clear();
                // The per-topic index is cleared together with the queue. A PublishAsync after
                // this point starts a new entry instead of editing a message already being sent.
                _latestByTopic.Clear();
            }

            // Capture trace records before clearing (TracedMessages persists for the calling handler to read)
            if (IsTracing)
            {
                // The list is replaced on every traced Flush. It holds only the messages of this
                // flush, with payloads cut to 256 characters.
                TracedMessages = new List<TracePublishRecord>(toSend.Count);
                foreach (var msg in toSend)
                {
                    TracedMessages.Add(new TracePublishRecord
                    {
                        topic = msg.Topic,
                        payload = ActionTracer.TruncateForTrace(msg.Payload, 256)
                    });
                }
            }

            foreach (var msg in toSend)
            {
                if (msg.toPublish)
                {
                    // An empty payload is dropped for real publishes. The non-publish branch still
                    // stores it, so an empty string can clear the cached value without reaching
                    // MQTT.
                    if (msg.Payload != "")
                        StationRuntime.SendPublishOfTopic(msg.Topic, msg.Payload, msg.ClientId, msg.Qos, msg.Retain);
                }
                else
                {
                    // When toPublish is false, the value only updates the topic store as if it had
                    // arrived, so triggers and later reads see it without broker traffic.
                    var bytePayload = Encoding.UTF8.GetBytes(msg.Payload);
                    // Pass through message for trigger, but don't publish to MQTT
                    var payload = new ReadOnlySpan<byte>(bytePayload);
                    ScriptManager.UpdateTopicPayload(msg.Topic.AsSpan(), payload, true, msg.ClientId);
                }
            }

            // The documents are disposed last, after every message is sent. JSON lookups done
            // during this execution stay valid until the very end.
            foreach (var doc in _executionJsonDocCache.Values)
            {
                doc.Dispose();
            }
            _executionJsonDocCache.Clear();
        }

        /// <summary>
        /// Resolves a wildcard topic that was configured in a model using the actual MQTT topic.
        /// Uses high-performance Span parsing and Caching.
        /// </summary>
        /// <param name="modelTopic">The topic as configured in the model</param>
        /// <param name="triggerPattern">The MQTT trigger pattern  </param>
        /// <param name="actualTriggerTopic">The actual MQTT topic that triggered the script</param>
        /// <returns>The resolved topic for this execution</returns>
        public string ResolveWildcardTopic(string modelTopic, string triggerPattern, string actualTriggerTopic)
        {
            if (string.IsNullOrWhiteSpace(modelTopic))
                return string.Empty;

            if (string.IsNullOrWhiteSpace(triggerPattern))
                return modelTopic;

            if (string.IsNullOrWhiteSpace(actualTriggerTopic))
                return modelTopic;

            // Fast path: No wildcards in model topic
            if (modelTopic.IndexOfAny(Wildcards) == -1)
                return modelTopic;

            // Check Cache
            var cacheKey = $"{modelTopic}|{triggerPattern}|{actualTriggerTopic}";
            if (TopicResolutionCache.TryGetValue(cacheKey, out var cachedResult))
            {
                Interlocked.Increment(ref cacheHits);
                return cachedResult;
            }

            Interlocked.Increment(ref cacheMisses);

            // SLOW PATH: Calculate resolution
            // Note: We use string.Split but cache the result, so this is paid only once per unique topic pattern.
            var modelParts = modelTopic.Split('/');
            var patternParts = triggerPattern.Split('/');
            var actualParts = actualTriggerTopic.Split('/');

            // The values captured from the trigger topic are collected in order, one per "+" and
            // all remaining levels for "#". For example, the pattern "a/#" against "a/b/c" yields
            // [b, c].
            var unresolvedReplacements = new List<string>(patternParts.Length);
            for (int i = 0; i < patternParts.Length; i++)
            {
                var patternPart = patternParts[i];
                if (patternPart == "+")
                {
                    // A "+" beyond the end of the actual topic captures nothing, which shifts
                    // every later replacement by one.
                    if (i < actualParts.Length)
                        unresolvedReplacements.Add(actualParts[i]);
                }
                else if (patternPart == "#")
                {
                    for (int j = i; j < actualParts.Length; j++)
                        unresolvedReplacements.Add(actualParts[j]);
                    break;
                }
            }

            var result = new StringBuilder(modelTopic.Length + 16);
            int replacementIndex = 0;
            for (int i = 0; i < modelParts.Length; i++)
            {
                if (i > 0) result.Append('/');

                // Each "+" in the model consumes the next captured value. A "#" in the model, and
                // any "+" left without a value, is copied literally. For example, model
                // "plant/+/alarm" with pattern "plant/+/temp" and topic "plant/line1/temp" gives
                // "plant/line1/alarm".
                if (modelParts[i] == "+" && replacementIndex < unresolvedReplacements.Count)
                {
                    result.Append(unresolvedReplacements[replacementIndex]);
                    replacementIndex++;
                }
                else
                {
                    result.Append(modelParts[i]);
                }
            }

            var resolvedTopic = result.ToString();

            // Add to cache
            TopicResolutionCache.TryAdd(cacheKey, resolvedTopic);

            return resolvedTopic;
        }

        // Similar to Publish but with the route type in mind instead of publishing
        public void TriggerRoute(string connectionName, string mapping, dynamic payload)
        {
            RouteHandler.Trigger(connectionName, mapping, payload);
        }

        /// <summary>
        /// Store data in the specified table with the specified payload using routes.json configuration
        /// </summary>
        /// <param name="routeName">The name of the route as defined in routes.json</param>
        /// <param name="tableName">The name of the table/collection where data should be stored</param>
        /// <param name="payload">The JSON payload containing the data to store</param>
        public void StoreDataByRoute(string routeName, string tableName, string payload)
        {
            // Call the async version and wait for it to complete
            StoreDataByRouteAsync(routeName, tableName, payload).Wait();
        }

        public Task StoreDataByRouteAsync(string routeName, string tableName, string payload)
        {
            return StoreDataByRouteAsync(routeName, tableName, payload, null);
        }

        /// <summary>
        /// Store data in the specified table with the specified payload and model fields (with types) for proper type conversion
        /// </summary>
        /// <param name="routeName">The name of the route as defined in routes.json</param>
        /// <param name="tableName">The name of the table/collection where data should be stored</param>
        /// <param name="payload">The JSON payload containing the data to store</param>
        /// <param name="modelFields">Optional dictionary of field names to ModelField with type information for persistent type awareness</param>
        public Task StoreDataByRouteAsync(string routeName, string tableName, string payload, Dictionary<string, ModelProvider.ModelField> modelFields)
        {
            // Use RouteHandler to determine the route type and delegate to the appropriate handler
            var routeType = RouteHandler.GetRouteType(routeName);

            // Auto-populate modelFields from Models if not provided
            if (modelFields == null)
            {
                modelFields = GetModelFieldsForRoute(routeName);
            }

            // Handle different route types
            if (routeType.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                // For OpenSearch routes, use RouteHandler's helper method
                return RouteHandler.StoreDataInOpenSearchAsync(routeName, tableName, payload);
            }
            else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase) || routeType.Equals("CRATEDB", StringComparison.OrdinalIgnoreCase))
            {
                // Get the route and cast to FileStorageClient
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    return storableRoute.StoreAsync(tableName, payload, modelFields);
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "StoreDataByRoute", $"Route not found: {routeName}", $"Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }
            }
            else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
            {
                // Get the route and cast to MongoDBClient
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    return storableRoute.StoreAsync(tableName, payload, modelFields);
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "StoreDataByRoute", $"Route not found: {routeName}", $"Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }
            }
            else if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                // Delegate to RouteHandler StoreFromModelAsync method which handles database routes
                try
                {
                    // Only exceptions thrown synchronously are caught here. A failure inside the
                    // returned task goes to the caller.
                    return RouteHandler.StoreFromModelAsync(routeName, tableName, payload, modelFields);
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "StoreDataByRoute", $"Error storing data in {routeType} database: {ex.Message}", $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }
            }
            else if (routeType.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
            {
                // Handle REST API routes - only a RESTApiClient route can store the data
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    // The route must also be a RESTApiClient. Any other storable route with
                    // REST_API type falls through to the not-found log.
                    if (storableRoute is RESTApiClient restApiClient)
                    {
                        return restApiClient.StoreAsync(tableName, payload, modelFields);
                    }
                }

                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "StoreDataByRoute", $"Route not found: {routeName}", $"Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }
            else
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "StoreDataByRoute", $"Unsupported route type for storage: {routeType}", $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }

            // Every failure path completes without error, so the caller only sees the log entry.
            return Task.CompletedTask;
        }

        public async Task<string> FetchDataByRouteAsync(string routeName, string tableName, string whereClause = "", string columns = "*", string orderBy = "", string limit = "")
        {
            // Use RouteHandler to determine the route type and delegate to the appropriate handler
            var routeType = RouteHandler.GetRouteType(routeName);

            // Handle different route types
            if (routeType.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                // For OpenSearch routes
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is OpenSearchClient opensearchClient)
                    {
                        // Convert parameters to a query dictionary
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            queryParams["query"] = whereClause;
                        }
                        if (!string.IsNullOrEmpty(orderBy))
                        {
                            queryParams["sort"] = orderBy;
                        }
                        if (!string.IsNullOrEmpty(limit))
                        {
                            // The limit must be integer text; anything else throws a
                            // FormatException out of this method.
                            queryParams["size"] = int.Parse(limit);
                        }

                        var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        return await opensearchClient.QueryAsync(tableName, queryJson);
                    }
                }
            }
            else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
            {
                // For File Storage routes
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is FileStorageClient fileStorageClient)
                    {
                        // Convert parameters to a query dictionary
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            queryParams["where"] = whereClause;
                        }
                        if (!string.IsNullOrEmpty(columns))
                        {
                            queryParams["columns"] = columns;
                        }
                        if (!string.IsNullOrEmpty(orderBy))
                        {
                            queryParams["orderBy"] = orderBy;
                        }
                        if (!string.IsNullOrEmpty(limit))
                        {
                            queryParams["limit"] = int.Parse(limit);
                        }

                        var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        dynamic result = await fileStorageClient.QueryData(tableName, queryJson);
                        return result.ToString();
                    }
                }
            }
            else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
            {
                // For MongoDB routes
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is MongoDBClient mongoDBClient)
                    {
                        // Convert parameters to a query dictionary
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            queryParams["filter"] = whereClause; // MongoDB uses filter instead of where
                        }
                        if (!string.IsNullOrEmpty(columns))
                        {
                            queryParams["projection"] = columns; // MongoDB uses projection instead of columns
                        }
                        if (!string.IsNullOrEmpty(orderBy))
                        {
                            queryParams["sort"] = orderBy; // MongoDB uses sort instead of orderBy
                        }
                        if (!string.IsNullOrEmpty(limit))
                        {
                            queryParams["limit"] = int.Parse(limit);
                        }

                        var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        return await mongoDBClient.QueryAsync(tableName, queryJson);
                    }
                }
            }
            else if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                // For SQL-based routes (PostgreSQL, MySQL, etc.)
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is SQLClient sqlClient)
                    {
                        // Parse the columns parameter into a list
                        List<string> columnList = string.IsNullOrEmpty(columns) || columns == "*" ? null : columns.Split(',').Select(c => c.Trim()).ToList();

                        return await sqlClient.QueryAsync(tableName, whereClause, columnList);
                    }
                }
            }
            else if (routeType.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
            {
                // For REST API routes
                if (RouteHandler.TryGetQueryableRoute(routeName, out var queryableRoute))
                {
                    if (queryableRoute is RESTApiClient restApiClient)
                    {
                        // Convert parameters to a query dictionary
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            // For REST routes the where argument is used as the endpoint path, and
                            // columns as the Accept header.
                            queryParams["endpoint"] = whereClause; // This can be a specific endpoint path
                        }
                        if (!string.IsNullOrEmpty(columns))
                        {
                            queryParams["headers"] = new Dictionary<string, string>
                            {
                                { "Accept", columns } // Using columns as a fallback for custom headers
                            };
                        }
                        if (!string.IsNullOrEmpty(orderBy))
                        {
                            queryParams["sort"] = orderBy;
                        }
                        if (!string.IsNullOrEmpty(limit))
                        {
                            queryParams["limit"] = int.Parse(limit);
                        }

                        var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                        return await restApiClient.QueryAsync(tableName, queryJson);
                    }
                }
            }
            else
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute", $"Unsupported route type for fetching: {routeType}", $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }

            // Every branch that finds no fitting route returns "[]", the same text as an empty
            // result.
            return "[]"; // Return empty array if no data found or error
        }

        /// <summary>
        /// Synchronous version of FetchDataByRoute that blocks on the route query
        /// </summary>
        /// <param name="routeName">The name of the route as defined in routes.json</param>
        /// <param name="tableName">The name of the table/collection to fetch from</param>
        /// <param name="whereClause">Optional WHERE clause to filter the records</param>
        /// <returns>Data as JSON string, empty JSON array if no data found</returns>
        public string FetchDataByRoute(string routeName, string tableName, string whereClause = "")
        {
            try
            {
                // Use RouteHandler to determine the route type and delegate to the appropriate handler
                var routeType = RouteHandler.GetRouteType(routeName);

                // An unknown route gives an empty type and returns "[]" before any type check.
                if (string.IsNullOrEmpty(routeType))
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute", $"Route '{routeName}' not found", $"Route: {routeName}, Table: {tableName}");
                    return "[]";
                }

                // Handle different route types, waiting on each query result
                if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                    routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
                {
                    // For SQL-based routes, wait on the async QueryAsync
                    if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                    {
                        if (storableRoute is SQLClient sqlClient)
                        {
                            List<string> columnList = null; // No column filtering for sync method
                            // .Result blocks until the query ends, and failures are caught below
                            // as AggregateException.
                            return sqlClient.QueryAsync(tableName, whereClause, columnList).Result;
                        }
                    }
                }
                else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
                {
                    if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                    {
                        if (storableRoute is FileStorageClient fileStorageClient)
                        {
                            // Convert parameters to a query dictionary as expected by QueryData method
                            var queryParams = new Dictionary<string, object>();
                            if (!string.IsNullOrEmpty(whereClause))
                            {
                                queryParams["filter"] = whereClause;
                            }

                            var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                            dynamic result = fileStorageClient.QueryData(tableName, queryJson).Result;
                            return result.ToString();
                        }
                    }
                }
                else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
                {
                    if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                    {
                        if (storableRoute is MongoDBClient mongoDBClient)
                        {
                            // Convert parameters to a query dictionary as expected by QueryAsync method
                            var queryParams = new Dictionary<string, object>();
                            if (!string.IsNullOrEmpty(whereClause))
                            {
                                queryParams["filter"] = whereClause;
                            }

                            var queryJson = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
                            return mongoDBClient.QueryAsync(tableName, queryJson).Result;
                        }
                    }
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FetchDataByRoute", $"Unsupported route type for fetching: {routeType}", $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }

                return "[]"; // Return empty array if no data found or error
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FetchDataByRoute", $"Error in synchronous fetch: {ex.Message}", $"Route: {routeName}, Table: {tableName}");
                return "[]"; // Return empty array on error
            }
        }

        /// <summary>
        /// Fetch data by route with a dynamically built WHERE clause
        /// </summary>
        /// <param name="routeName">The route name</param>
        /// <param name="tableName">The table/collection name</param>
        /// <param name="whereClauseBuilder">A function that builds the WHERE clause</param>
        /// <returns>JSON string with fetched data</returns>
        public string FetchDataByRouteWithDynamicWhere(string routeName, string tableName, Func<string> whereClauseBuilder)
        {
            try
            {
                // Exceptions from the builder and from the fetch are both logged here under the
                // builder message.
                var whereClause = whereClauseBuilder();
                return FetchDataByRoute(routeName, tableName, whereClause);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FetchDataByRouteWithDynamicWhere", $"Error building dynamic WHERE clause: {ex.Message}", $"Route: {routeName}, Table: {tableName}");
                return "[]";
            }
        }

        public async Task<Dictionary<string, object>> GetModelDataAsync(string modelName, string routeName, string whereClause = "")
        {
            try
            {
                // Get the model schema from the loaded models
                var model = ModelHandler.Models.FirstOrDefault(m => m.Name == modelName);
                if (model == null)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetModelData", $"Model '{modelName}' not found", string.Empty);
                    return new Dictionary<string, object>();
                }

                // Fetch the data from the specified route and table
                var queryResult = await FetchDataByRouteAsync(routeName, modelName, whereClause);

                if (string.IsNullOrEmpty(queryResult) || queryResult == "[]")
                {
                    // Return empty object
                    var emptyDict = new Dictionary<string, object>();
                    return emptyDict;
                }

                // Parse the result into a list of dictionaries
                var records = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(queryResult);

                if (records == null || !records.Any())
                {
                    // Return empty object
                    var emptyDict = new Dictionary<string, object>();
                    return emptyDict;
                }

                // Use the first record
                var firstRecord = records[0];

                // Ensure all model fields are present in the result, using default values if missing
                var resultDict = new Dictionary<string, object>();
                foreach (var fieldKvp in model.Fields)
                {
                    if (firstRecord.ContainsKey(fieldKvp.Key))
                    {
                        resultDict[fieldKvp.Key] = firstRecord[fieldKvp.Key];
                    }
                    else
                    {
                        // Set default value based on the field type from the model
                        resultDict[fieldKvp.Key] = GetDefaultValueForType(fieldKvp.Value.SpecificType.Type);
                    }
                }

                return resultDict;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetModelData", $"Error fetching model data: {ex.Message}", $"Model: {modelName}, Route: {routeName}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Types not listed here, including None, default to null.
        /// </summary>
        private object GetDefaultValueForType(ExpressionVarHolder.KeywordType type)
        {
            return type switch
            {
                ExpressionVarHolder.KeywordType.INT => 0,
                ExpressionVarHolder.KeywordType.DOUBLE => 0.0,
                ExpressionVarHolder.KeywordType.BOOL => false,
                ExpressionVarHolder.KeywordType.STRING => "",
                ExpressionVarHolder.KeywordType.ARRAY => new object[0],
                ExpressionVarHolder.KeywordType.OBJECT => new Dictionary<string, object>(),
                ExpressionVarHolder.KeywordType.TIME_STRING => "",
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => 0.0,
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => 0.0,
                _ => null
            };
        }

        public void RegisterModelFetchFunctions(string modelName, Dictionary<string, Func<string, Task<string>>> fetchFunctions)
        {
            lock (_modelFetchFunctions)
            {
                // Registration replaces the model's whole set of functions, not single entries.
                _modelFetchFunctions[modelName] = fetchFunctions;
            }
        }

        public Func<string, Task<string>> GetModelFetchFunction(string modelName, string routeName)
        {
            lock (_modelFetchFunctions)
            {
                if (_modelFetchFunctions.TryGetValue(modelName, out var functions))
                {
                    // Create the function name as Fetch_{modelName}_{routeName}
                    var functionName = $"Fetch_{modelName}_{routeName}";
                    if (functions.TryGetValue(functionName, out var func))
                    {
                        return func;
                    }

                    // If specific function not found, return the first available function for this model
                    return functions.Values.FirstOrDefault();
                }
            }
            return null;
        }

        public Dictionary<string, Func<string, Task<string>>> GetModelFetchFunctions(string modelName)
        {
            lock (_modelFetchFunctions)
            {
                // The stored dictionary itself is returned, so later changes by the caller bypass
                // the lock.
                return _modelFetchFunctions.TryGetValue(modelName, out var functions) ? functions : new Dictionary<string, Func<string, Task<string>>>();
            }
        }

        public List<string> GetAvailableModelFetchFunctions()
        {
            lock (_modelFetchFunctions)
            {
                var functions = new List<string>();
                foreach (var model in _modelFetchFunctions)
                {
                    foreach (var func in model.Value)
                    {
                        functions.Add($"{model.Key}.{func.Key}");
                    }
                }
                return functions;
            }
        }

        public async Task<string> QueryFileStorage(string routeName, string tableName, string query = "")
        {
            try
            {
                // Get the route through RouteHandler
                if (!RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", $"Route not found: {routeName}", string.Empty);
                    // File storage failures return "{}", unlike the fetch helpers, which return
                    // "[]".
                    return "{}";
                }

                // Currently, only FileStorageClient supports file queries
                if (storableRoute is FileStorageClient fileStorageClient)
                {
                    dynamic result = await fileStorageClient.QueryData(tableName, query);
                    return result.ToString();
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", $"Route is not a file storage route: {routeName}", string.Empty);
                    return "{}";
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "QueryFileStorage", $"Error querying file storage: {ex.Message}", string.Empty);
                return "{}";
            }
        }

        /// <summary>
        /// Gets the payload for a specific topic from the queue or from stored topic values
        /// </summary>
        /// <param name="topic">The topic to retrieve the payload for</param>
        /// <param name="silent">Whether to suppress error logging (for existence checks)</param>
        /// <returns>The payload for the topic, or null if not found or topic not subscribed</returns>
        public string GetTopicPayload(string topic, bool silent = false)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return null;

            // First check if the topic is in our queue (most recent values)
            if (_latestByTopic.TryGetValue(topic, out var queuedMsg))
            {
                return queuedMsg.Payload;
            }

            // If not in queue, get from the actual topic values stored (no logging needed - this is normal scenario)
            if (ScriptManager.TryGetTopicPayload(topic, out var cachedPayload))
            {
                return cachedPayload;
            }

            // Check if topic is allowed - use pattern matching for wildcards
            if (!ScriptManager.IsTopicAllowed(topic))
            {
                if (!silent)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "GetTopicPayload - Dynamic Registration", $"Topic '{topic}' pattern not subscribed. Adding to allowed topics for future messages.", "Topic will be subscribed now");
                }

                // Dynamically add this wildcard pattern to allowed topics
                ScriptManager.AddAllowedTopic(topic.AsSpan());

                // Return null for now - the topic will be available when messages arrive
                return null;
            }

            // Topic is allowed but no data yet - return null silently (data will come later)
            // Only log as information, not error, since this is expected behavior
            if (!silent)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail, "GetTopicPayload", $"Topic '{topic}' is subscribed but no data received yet.", "Topic subscribed but empty");
            }

            return null;
        }

        /// <summary>
        /// Gets the payload for a specific topic as a string
        /// </summary>
        /// <param name="topic">The topic to retrieve the payload for</param>
        /// <param name="defaultValue">The default value to return if the topic is not found or is empty (default is empty string)</param>
        /// <param name="silent">Whether to suppress error logging (default is true for backward compatibility)</param>
        /// <returns>The payload for the topic as string, or the default/empty string if not found or not subscribed</returns>
        public string TryGetTopicPayload(string topic, string defaultValue = null, bool silent = true)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return defaultValue ?? string.Empty;

            var payload = GetTopicPayload(topic, silent);
            // The default value also replaces a found payload that is null, but not one that is
            // empty.
            return payload ?? defaultValue ?? string.Empty;
        }

        public object TryGetTopicPayloadAsType(string topic, ExpressionVarHolder.KeywordType type, object defaultValue, string model = "", bool isModel = false)
        {
            // Check if data exists in queue or cache (silent check for existence)
            var payload = GetTopicPayload(topic, true);

            // The payload is read twice, once silently here and once inside GetTopicPayloadAsType,
            // which logs. A value flushed in between can differ.
            if (payload == null)
                return defaultValue;

            // Use the regular method to get the proper type
            return GetTopicPayloadAsType(topic, type, model, isModel);
        }

        /// <summary>
        /// Gets the model fields for a specific route if available
        /// </summary>
        private Dictionary<string, ModelProvider.ModelField> GetModelFieldsForRoute(string routeName)
        {
            try
            {
                // Find a model that uses this route
                var modelWithRoute = ModelHandler.Models.FirstOrDefault(m =>
                    m.StoreClauses.Any(sc => sc.ConnectionName?.Equals(routeName, StringComparison.OrdinalIgnoreCase) == true));

                if (modelWithRoute != null)
                {
                    return modelWithRoute.Fields;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GetModelFieldsForRoute", $"Error getting model fields for route {routeName}: {ex.Message}", string.Empty);
            }

            return null;
        }

        /// <summary>
        /// Performs arithmetic operations on time string values according to their format
        /// </summary>
        /// <param name="originalTimeStr">The original time string value</param>
        /// <param name="numericValue">The numeric value to add/subtract/multiply etc.</param>
        /// <param name="operatorSymbol">The arithmetic operator (+, -, *, /, %)</param>
        /// <param name="format">The time format (ISO, UTC, UNIX, UNIX-MS, or .NET format string)</param>
        /// <returns>The result of the operation as a formatted time string</returns>
        public string PerformTimeStringArithmetic(string originalTimeStr, double numericValue, string operatorSymbol, string format)
        {
            if (string.IsNullOrWhiteSpace(originalTimeStr))
                return originalTimeStr;

            DateTime parsedTime;
            double unixSeconds;

            // Try to parse the original time string according to its format
            try
            {
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        // Every format is parsed as UTC. AssumeUniversal with AdjustToUniversal
                        // keeps the Kind as Utc, so subtracting UnixEpoch gives true seconds.
                        parsedTime = DateTime.ParseExact(originalTimeStr, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "UTC":
                        parsedTime = DateTime.ParseExact(originalTimeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "UNIX":
                        double unixValue = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        // UNIX values may be fractional. For example, "1.5" is 1.5 seconds after
                        // the epoch.
                        parsedTime = UnixEpoch.AddSeconds(unixValue);
                        break;
                    case "UNIX-MS":
                        double unixMsValue = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        parsedTime = UnixEpoch.AddMilliseconds(unixMsValue);
                        break;
                    default:
                        // Assume it's a .NET format string - try to parse with the current format
                        parsedTime = DateTime.ParseExact(originalTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                }
            }
            catch
            {
                // If parsing fails, return the original value
                return originalTimeStr;
            }

            // Convert to UNIX time (seconds) for arithmetic operations
            unixSeconds = (parsedTime - UnixEpoch).TotalSeconds;

            // Perform the requested operation
            switch (operatorSymbol)
            {
                case "+":
                    unixSeconds += numericValue;
                    break;
                case "-":
                    unixSeconds -= numericValue;
                    break;
                case "*":
                    // "*", "/" and "%" act on the absolute seconds since the epoch, not on a
                    // duration. For example, UNIX "100" times 2 gives "200".
                    unixSeconds *= numericValue;
                    break;
                case "/":
                    // Values below 1e-12 in magnitude count as zero, and the input is returned
                    // unchanged.
                    if (Math.Abs(numericValue) < 1e-12) // Avoid division by zero
                        return originalTimeStr;
                    unixSeconds /= numericValue;
                    break;
                case "%":
                    if (Math.Abs(numericValue) < 1e-12) // Avoid division by zero
                        return originalTimeStr;
                    unixSeconds = unixSeconds % numericValue;
                    break;
                default:
                    // Unknown operator, return original
                    return originalTimeStr;
            }

            // Convert back to DateTime
            var result = UnixEpoch.AddSeconds(unixSeconds);

            // Format the result according to the original format
            string formattedResult;
            try
            {
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        formattedResult = result.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                        break;
                    case "UTC":
                        formattedResult = result.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        break;
                    case "UNIX":
                        // The cast to DateTimeOffset keeps the Utc kind, so no local offset is
                        // applied. Seconds are truncated, so UNIX "10" minus 0.5 gives "9".
                        formattedResult = ((DateTimeOffset)result).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                        break;
                    case "UNIX-MS":
                        formattedResult = ((DateTimeOffset)result).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                        break;
                    default:
                        // For custom formats, we try to apply the same format
                        formattedResult = result.ToString(format, CultureInfo.InvariantCulture);
                        break;
                }
            }
            catch
            {
                // If formatting fails, return ISO format
                formattedResult = result.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }

            return formattedResult;
        }

        /// <summary>Cached ThreadStatic random instance — eliminates per-call <c>new Random()</c> allocation.</summary>
        [ThreadStatic] private static Random? t_random;
        /// <summary>
        /// Random is not thread-safe, so each thread lazily gets its own instance.
        /// </summary>
        private static Random ThreadRandom => t_random ??= new Random();

        public int Random_Next_Int(int min, int max)
        {
            // The maximum is made inclusive by adding 1. Random_Next_Int(1, 6) returns 1 to 6.
            return ThreadRandom.Next(min, max + 1);
        }

        public double Random_Next_Double(double min, double max)
        {
            // The result lies in [min, max) because NextDouble never returns 1.0.
            return ThreadRandom.NextDouble() * (max - min) + min;
        }


        /// <summary>
        /// Encodes a string to Base64 (UTF-8), same as used by payload editor. Returns an empty string if input is null, empty or the string "null".
        /// </summary>
        public string EncodeBase64(string? s)
        {
            // This input check is IsNullOrEmpty, so whitespace is encoded; BytesFromBase64 treats
            // whitespace as empty.
            if (string.IsNullOrEmpty(s) || s == "null") return string.Empty;
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Decodes a Base64 string (same encoding as EncodeBase64) to raw bytes for proto serialization.
        /// Use this in model Action scripts when you need "topic/result" as byte[] to serialize with ConvertHttpToProto.
        /// </summary>
        public byte[] BytesFromBase64(string s)
        {
            // Whitespace-only input, the text "null" and invalid Base64 all give an empty array
            // rather than throwing.
            if (string.IsNullOrWhiteSpace(s) || s == "null")
                return Array.Empty<byte>();
            try
            {
                return Convert.FromBase64String(s.Trim());
            }
            catch (FormatException)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Shared RNG for ULID generation — RandomNumberGenerator.Create() is expensive to construct.
        /// GetBytes() on RandomNumberGenerator is thread-safe.
        /// </summary>
        private static readonly System.Security.Cryptography.RandomNumberGenerator SharedRng =
            System.Security.Cryptography.RandomNumberGenerator.Create();

        public string Random_Next_UUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_GUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_ULID()
        {
            // Sortable identifier: timestamp part followed by a random part (no hyphens, uppercase)

            // For the timestamp part, we use the Unix timestamp in milliseconds
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Timestamp as uppercase hex, padded to at least 10 characters
            string timestampEncoded = timestamp.ToString("X").PadLeft(10, '0');

            // Generate 10 random bytes from the shared generator for the random part
            byte[] randomBytes = new byte[10];
            SharedRng.GetBytes(randomBytes);

            // Take the first 16 hex characters of the random bytes
            string randomString = BitConverter.ToString(randomBytes).Replace("-", "").Substring(0, 16); // 16 hex characters

            // Combine timestamp and random part
            string ulid = (timestampEncoded + randomString).ToUpper();

            return ulid;
        }

        public void ConsoleWrite(string toLog)
        {
            Console.WriteLine(toLog);
        }

        /// <summary>
        /// Deconstructs a model into a dictionary of topic → value for publishing.
        /// Uses model schema to correctly handle arrays (zero-indexed), objects (nested dict), and scalars.
        /// </summary>
        public Dictionary<string, object?> GetModel(string modelName, string baseTopic, bool isArray, string fieldName = "")
        {
            var topicObjectValue = new Dictionary<string, object?>();
            var model = ModelHandler.Models.FirstOrDefault(m => m.Name == modelName);
            if (model == null)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "GetModel",
                    $"Model '{modelName}' not found in ModelHandler.", $"Model: {modelName}");
                return topicObjectValue;
            }

            if (isArray)
            {
                var list = new List<Dictionary<string, object?>>();
                int i = 0;
                // Array items are read from consecutive indexes until one index has no non-empty
                // value for any field. Gaps end the list.
                while (true)
                {
                    var currentTopic = $"{baseTopic}/{i}";
                    bool anyValue = false;
                    var item = new Dictionary<string, object?>();
                    foreach (var field in model.Fields)
                    {
                        var fullTopic = currentTopic + "/" + field.Key;
                        var val = GetTopicPayload(fullTopic, true);
                        if (!string.IsNullOrEmpty(val))
                        {
                            item[field.Key] = val;
                            anyValue = true;
                        }
                    }
                    if (!anyValue) break;
                    list.Add(item);
                    i++;
                }
                // Array mode returns a single entry, named fieldName or "Characteristics" when
                // fieldName is empty.
                topicObjectValue[string.IsNullOrEmpty(fieldName) ? "Characteristics" : fieldName] = list;
                return topicObjectValue;
            }

            foreach (var field in model.Fields)
            {
                var topic = baseTopic + "/" + field.Key;
                var val = GetTopicPayload(topic, true);
                var fieldType = field.Value.SpecificType.Type;

                if (fieldType == ExpressionVarHolder.KeywordType.ARRAY)
                {
                    var arrayList = new List<object?>();
                    int i = 0;
                    while (true)
                    {
                        var currentTopic = $"{topic}/{i}";
                        var scalarVal = GetTopicPayload(currentTopic, true);
                        // A nested array stops at the first index whose own topic is empty. Its
                        // sub-fields are only read below an index that has its own value.
                        if (string.IsNullOrEmpty(scalarVal)) break;

                        if (field.Value.Fields == null || field.Value.Fields.Count == 0)
                        {
                            arrayList.Add(scalarVal);
                            i++;
                            continue;
                        }

                        var itemDict = new Dictionary<string, object?>();
                        foreach (var subField in field.Value.Fields)
                        {
                            var subTopic = currentTopic + "/" + subField.Key;
                            var subVal = GetTopicPayload(subTopic, true);
                            if (!string.IsNullOrEmpty(subVal)) itemDict[subField.Key] = subVal;
                        }
                        arrayList.Add(itemDict);
                        i++;
                    }
                    // When fieldName is given, every array field of the model is stored under that
                    // same key, so later arrays replace earlier ones.
                    topicObjectValue[string.IsNullOrEmpty(fieldName) ? field.Key : fieldName] = arrayList;
                }
                else if (field.Value.Fields != null && field.Value.Fields.Count > 0)
                {
                    // An object field is only expanded when the field declares a model name.
                    // Otherwise it is left out of the result.
                    var nestedModelName = field.Value.DeclaredModelName;
                    if (!string.IsNullOrEmpty(nestedModelName))
                    {
                        var nested = GetModel(nestedModelName, topic, false);
                        topicObjectValue[field.Key] = nested;
                    }
                }
                else
                {
                    // Scalars are returned as raw payload strings or null; no type conversion is
                    // done here.
                    topicObjectValue[field.Key] = val;
                }
            }
            return topicObjectValue;
        }

        public object? GetTopicPayloadAsType(string topic, ExpressionVarHolder.KeywordType type, string model, bool isModel)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                PublishError("(null topic)", "Topic parameter was null or empty");
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetTopicPayloadAsType", "Received a null or empty topic.", $"model: {model}");
                return null;
            }

            var payload = GetTopicPayload(topic, false); // Don't suppress logging for error cases
            var context = isModel ? "Model" : "Action";

            if (payload == null)
            {
                // With no declared type, a missing payload is not an error and returns null
                // without logging an error.
                if (type == ExpressionVarHolder.KeywordType.None)
                {
                    return null;
                }
                PublishError(topic, "Payload is null");
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, $"GetTopicPayloadAsType [{context}]", $"Payload is null for topic '{topic}' in {context} '{model}'", "Payload is null");
                return null;
            }

            // Trim whitespace before conversion
            payload = payload.Trim();

            try
            {
                switch (type)
                {
                    case ExpressionVarHolder.KeywordType.DOUBLE:
                    case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                        // This parse uses the invariant culture, so a dot is the decimal separator
                        // whatever the host settings.
                        if (double.TryParse(payload, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleValue))
                        {
                            return doubleValue;
                        }
                        return HandleParseFailure(topic, model, "Cannot convert payload to double", payload);

                    case ExpressionVarHolder.KeywordType.INT:
                        if (int.TryParse(payload, out int intValue))
                        {
                            return intValue;
                        }
                        // Text in decimal form is truncated toward zero. "3.9" gives 3 and "-3.9"
                        // gives -3.
                        if (double.TryParse(payload, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleAsInt))
                        {
                            return (int)doubleAsInt;
                        }
                        return HandleParseFailure(topic, model, $"Cannot convert payload to int: '{payload}'", payload);

                    case ExpressionVarHolder.KeywordType.BOOL:
                        if (bool.TryParse(payload, out bool boolValue))
                        {
                            return boolValue;
                        }
                        // Numeric text counts as true when it is non-zero. "0.0" is false and "2"
                        // is true.
                        if (double.TryParse(payload, out double doubleAsBool))
                        {
                            return doubleAsBool != 0;
                        }
                        return HandleParseFailure(topic, model, "Cannot convert payload to bool", payload);

                    case ExpressionVarHolder.KeywordType.STRING:
                    case ExpressionVarHolder.KeywordType.TIME_STRING:
                        return payload;

                    case ExpressionVarHolder.KeywordType.ARRAY:
                        // ARRAY accepts a JSON object as well, and OBJECT accepts an array. The
                        // result type therefore depends on the payload, not only on the declared
                        // type.
                        try
                        {
                            // Try to parse as array first
                            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(payload);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                // If not array, try to parse as object
                                return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                            }
                            catch (Exception ex2)
                            {
                                PublishError(topic, "Cannot convert payload to array or object");
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"GetTopicPayloadAsType [{context}]", $"Cannot convert payload to array or object for topic '{topic}' in {context} '{model}'", "Payload: {0}, Exception: {1}", payload, ex2.Message);
                                return null;
                            }
                        }

                    case ExpressionVarHolder.KeywordType.OBJECT:
                        try
                        {
                            // Try to parse as object first
                            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                // If not object, try to parse as array
                                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(payload);
                            }
                            catch (Exception ex2)
                            {
                                PublishError(topic, "Cannot convert payload to object or array");
                                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"GetTopicPayloadAsType [{context}]", $"Cannot convert payload to object or array for topic '{topic}' in {context} '{model}'", "Payload: {0}, Exception: {1}", payload, ex2.Message);
                                return null;
                            }
                        }

                    case ExpressionVarHolder.KeywordType.None:
                        // Auto-detect: try double first, then bool, then string
                        if (double.TryParse(payload, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double autoDoubleValue))
                        {
                            return autoDoubleValue;
                        }
                        if (bool.TryParse(payload, out bool autoBoolValue))
                        {
                            return autoBoolValue;
                        }
                        return payload;

                    default:
                        PublishError(topic, "Unknown type");
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"GetTopicPayloadAsType [{context}]", $"Unknown type '{type}' for topic '{topic}' in {context} '{model}'", "Type: {0}", type);
                        return null;
                }
            }
            catch (Exception e)
            {
                // Errors are only reported for typed reads. Auto-detect fails silently with null.
                if (type != ExpressionVarHolder.KeywordType.None)
                {
                    PublishError(topic, "Exception occurred: " + e.Message);
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"GetTopicPayloadAsType [{context}]", $"Exception occurred for topic '{topic}' in {context} '{model}'", "Exception: {0}", e.Message);
                }
                return null;
            }
        }

        private object? HandleParseFailure(string topic, string model, string message, string payload)
        {
            PublishError(topic, message);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "GetTopicPayloadAsType", $"{message} for topic '{topic}' in '{model}'", "Payload: {0}", payload);
            return null; // Return null instead of empty/masked values
        }

        private void PublishError(string topic, string message)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "PublishError",
                $"Error on topic '{topic}'", message);
        }

        public string ApplyReplace(string input, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // A null old value becomes "", and string.Replace throws for an empty old value.
            if (oldValue == null) oldValue = string.Empty;
            if (newValue == null) newValue = string.Empty;
            return input.Replace(oldValue, newValue);
        }

        public string ApplyTrim(string input)
        {
            if (input == null) return input;
            return input.Trim();
        }

        /// <summary>
        /// Cached compiled Regex instances, keyed by pattern.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> CompiledRegexCache = new();

        public string ApplyRegexFilter(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                return input;

            // Use cached Regex instance to avoid recompilation per call
            var regex = CompiledRegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled));
            var matches = regex.Matches(input);
            // No match gives "", not the input. All matches are joined without a separator; for
            // example, "\d" on "a1b2" gives "12".
            if (matches.Count == 0)
                return "";

            var sb = new StringBuilder();
            foreach (Match match in matches)
            {
                sb.Append(match.Value);
            }
            return sb.ToString();
        }

        public string ApplyRegexFirstMatch(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                return input ?? "";

            // Use cached Regex instance to avoid recompilation per call
            var regex = CompiledRegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled));
            var match = regex.Match(input);
            if (!match.Success)
                return "";

            return match.Value;
        }

        private double GetNumericValue(LOTGlobals globals, string variableName)
        {
            var topic = variableName;
            // The snapshot indexer throws when the topic is missing. Only text that does not parse
            // falls back to 0.
            if (double.TryParse(globals.TopicSnapshot[topic], out var result))
                return result;
            return 0;
        }

        /// <summary>
        /// Formats the current timestamp according to the specified format.
        /// </summary>
        /// <param name="format">The timestamp format to use.</param>
        /// <returns>A formatted timestamp string.</returns>
        public string GetFormattedTimestamp(string format)
        {
            var timestamp = DateTime.UtcNow;
            var formatUpper = format.ToUpper();

            switch (formatUpper)
            {
                case "ISO":
                    return timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                case "UTC":
                    // Unlike ISO, this format uses the current culture.
                    return timestamp.ToString("yyyy-MM-dd HH:mm:ss");
                case "UNIX":
                    // Return Unix timestamp as string
                    var unixSeconds = ((DateTimeOffset)timestamp).ToUnixTimeSeconds();
                    return unixSeconds.ToString();
                case "UNIX-MS":
                    // Return Unix timestamp in milliseconds as string
                    var unixMs = ((DateTimeOffset)timestamp).ToUnixTimeMilliseconds();
                    return unixMs.ToString();
                default:
                    // Assume it's a custom format
                    try
                    {
                        return timestamp.ToString(format, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Time Format not properly defined",
                            $"Error in format '{format}'", "");
                        return "";
                    }
            }
        }

        /// <summary>
        /// Formats the current timestamp according to the Unix formats.
        /// </summary>
        /// <param name="format">The timestamp format to use.</param>
        /// <returns>A formatted timestamp string.</returns>
        public double GetFormattedTimestampUNIX(string format)
        {
            var timestamp = DateTime.UtcNow;
            var formatUpper = format.ToUpper();

            switch (formatUpper)
            {
                case "UNIX":
                    // Return Unix timestamp in seconds
                    var unixSeconds = ((DateTimeOffset)timestamp).ToUnixTimeSeconds();
                    return unixSeconds;
                case "UNIX-MS":
                    // Return Unix timestamp in milliseconds
                    var unixMs = ((DateTimeOffset)timestamp).ToUnixTimeMilliseconds();
                    return unixMs;
                default:
                    // Any other format falls back to Unix seconds
                    try
                    {
                        // Any format other than the two UNIX names returns seconds.
                        // ToUnixTimeSeconds does not throw a FormatException.
                        var formattedTimestamp =
                                    ((DateTimeOffset)timestamp).ToUnixTimeSeconds();
                        return formattedTimestamp;
                    }
                    catch (FormatException)
                    {
                        return 0;
                    }
            }
        }

        private static void LogError(string message)
        {
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                nameof(GetJsonKeyValue),
                message,
                null);
        }

        /// <summary>
        /// Periodically cleans up caches to manage memory usage.
        /// </summary>
        private static void CleanupCache(object? state)
        {
            try
            {
                // All shared caches are cleared at once every ten minutes, and the hit and miss
                // counters are logged and reset for each window.
                TopicResolutionCache.Clear();
                JsonDocumentCache.Clear();
                TopicPayloadCache.Clear();

                // Log performance metrics before resetting counters
                long hits = Interlocked.Read(ref cacheHits);
                long misses = Interlocked.Read(ref cacheMisses);
                long totalOps = hits + misses;
                string hitRateStr = totalOps > 0 ? $"{(double)hits / totalOps:P1}" : "n/a";

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "Cache Cleanup",
                    $"Periodic cache cleanup completed. Interval hits: {hits}, misses: {misses}, hit rate: {hitRateStr}",
                    null);

                // Reset per-interval counters so the next log shows a fresh window
                ResetPerformanceCounters();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Cache Cleanup",
                    $"Error during cache cleanup: {ex.Message}",
                    null);
            }
        }

        /// <summary>
        /// Gets the total number of script executions since the last reset.
        /// </summary>
        public static long GetTotalScriptExecutions() => totalScriptExecutions;

        /// <summary>
        /// Gets the number of cache hits since the last reset.
        /// </summary>
        public static long GetCacheHits() => cacheHits;

        /// <summary>
        /// Gets the number of cache misses since the last reset.
        /// </summary>
        public static long GetCacheMisses() => cacheMisses;

        /// <summary>
        /// Gets the cache hit rate as a fraction between 0 and 1.
        /// </summary>
        public static double GetCacheHitRate()
        {
            // The hit rate is 0 when no lookups have been made. For example, 3 hits and 1 miss
            // gives 0.75.
            if (cacheHits + cacheMisses <= 0) return 0;
            return (double)cacheHits / (cacheHits + cacheMisses);
        }

        /// <summary>
        /// Resets the performance counters (useful for testing).
        /// </summary>
        public static void ResetPerformanceCounters()
        {
            Interlocked.Exchange(ref totalScriptExecutions, 0);
            Interlocked.Exchange(ref cacheHits, 0);
            Interlocked.Exchange(ref cacheMisses, 0);
        }

        private const int MaxTopicPayloadCacheEntries = 5000;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void TryCacheJsonResult(string key, string value)
        {
            // Hard cap to prevent unbounded dictionary growth from high-cardinality payloads
            if (TopicPayloadCache.Count < MaxTopicPayloadCacheEntries)
                TopicPayloadCache.TryAdd(key, value);
        }

        // --- Native JSON/Proto Helpers for Maximum Script Performance ---

        /// <summary>
        /// Gets a value from a JSON string using a simple path (e.g. "user.id"), using
        /// the optimized System.Text.Json.JsonDocument library with reference caching.
        /// </summary>
        public string GetJsonKeyValue(string jsonString, string jsonPath)
        {
            try
            {
                // Empty input returns the literal text "null", not a C# null. Callers compare
                // against that string.
                if (string.IsNullOrEmpty(jsonString) || string.IsNullOrEmpty(jsonPath))
                    return "null";

                // Build a compact cache key: {jsonHash}|{jsonLen}|{path}
                // Uses hash + length instead of the full string as key (avoids large dictionary keys)
                string cacheKey = $"{jsonString.GetHashCode():X8}{jsonString.Length:X8}|{jsonPath}";

                // The result cache is static and shared by all executions. The per-instance
                // document cache below is only reached on a miss.
                if (TopicPayloadCache.TryGetValue(cacheKey, out var cachedVal))
                {
                    Interlocked.Increment(ref cacheHits);
                    return cachedVal;
                }
                Interlocked.Increment(ref cacheMisses);

                // Lazily cache the parsed JsonDocument keyed by the raw string for this execution
                if (!_executionJsonDocCache.TryGetValue(jsonString, out var doc))
                {
                    doc = JsonDocument.Parse(jsonString);
                    _executionJsonDocCache[jsonString] = doc;
                }

                var current = doc.RootElement;

                string resultResult;

                // Fast split on dot - avoid splitting if not needed
                if (jsonPath.IndexOf('.') < 0)
                {
                    resultResult = ResolveSingleJsonSegment(current, jsonPath);
                }
                else
                {
                    var segments = jsonPath.Split('.');
                    foreach (var part in segments)
                    {
                        // A JSON null part-way through the path ends the walk with "null". Missing
                        // properties, wrong kinds and out-of-range indexes end it the same way,
                        // and each of these outcomes is cached too.
                        if (current.ValueKind == JsonValueKind.Null)
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }

                        // A segment counts as indexed when it is a bare integer ("items.0") or
                        // carries brackets ("items[0]"). The bare form indexes the current array.
                        // The bracket form first looks up the named property.
                        if (part.Contains("[") || int.TryParse(part, out _))
                        {
                            if (int.TryParse(part, out int arrayIndex))
                            {
                                // A negative index never reaches here as a valid hit for the bare
                                // form. The path "a.-1" parses as -1, which is below the length,
                                // so the indexer decides.
                                if (current.ValueKind != JsonValueKind.Array || arrayIndex >= current.GetArrayLength())
                                {
                                    TryCacheJsonResult(cacheKey, "null");
                                    return "null";
                                }
                                else
                                {
                                    current = current[arrayIndex];
                                    continue;
                                }
                            }
                            else
                            {
                                var arrayParts = part.Split(new[] { '[', ']' });
                                if (arrayParts.Length >= 2 && int.TryParse(arrayParts[1], out arrayIndex))
                                {
                                    var arrayName = arrayParts[0];
                                    if (!current.TryGetProperty(arrayName, out var arrayElement) ||
                                        arrayElement.ValueKind != JsonValueKind.Array ||
                                        arrayIndex >= arrayElement.GetArrayLength())
                                    {
                                        TryCacheJsonResult(cacheKey, "null");
                                        return "null";
                                    }
                                    else
                                    {
                                        current = arrayElement[arrayIndex];
                                        continue;
                                    }
                                }
                            }
                        }

                        if (current.ValueKind != JsonValueKind.Object)
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }

                        if (!current.TryGetProperty(part, out var nextNode))
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }

                        current = nextNode;
                    }

                    // Strings come back unquoted. Numbers keep their raw text, for example "1.50"
                    // stays "1.50". Objects and arrays come back as raw JSON.
                    resultResult = JsonElementToString(current);
                }

                TryCacheJsonResult(cacheKey, resultResult);
                return resultResult;
            }
            catch (JsonException jsonEx)
            {
                LogError($"{nameof(GetJsonKeyValue)}: JSON parsing error: {jsonEx.Message}");
                return "null";
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetJsonKeyValue)}: Unexpected error: {ex.Message}");
                return "null";
            }
        }

        // --- Helpers ---

        private static string ResolveSingleJsonSegment(JsonElement current, string segment)
        {
            if (current.ValueKind == JsonValueKind.Null)
                return "null";

            if (int.TryParse(segment, out int arrayIndex))
            {
                if (current.ValueKind != JsonValueKind.Array || arrayIndex >= current.GetArrayLength())
                    return "null";
                return JsonElementToString(current[arrayIndex]);
            }

            if (segment.Contains("["))
            {
                var arrayParts = segment.Split(new[] { '[', ']' });
                if (arrayParts.Length >= 2 && int.TryParse(arrayParts[1], out arrayIndex))
                {
                    var arrayName = arrayParts[0];
                    if (!current.TryGetProperty(arrayName, out var arrayElement) ||
                        arrayElement.ValueKind != JsonValueKind.Array ||
                        arrayIndex >= arrayElement.GetArrayLength())
                        return "null";
                    return JsonElementToString(arrayElement[arrayIndex]);
                }
            }

            if (current.ValueKind != JsonValueKind.Object)
                return "null";

            if (!current.TryGetProperty(segment, out var nextNode))
                return "null";
            return JsonElementToString(nextNode);
        }

        private static string JsonElementToString(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "null",
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                _ => element.GetRawText() // Objects/Arrays
            };
        }

        // --- Native Type Parsing Helpers ---

        public int SafeParseInt(string s, int defaultVal = 0)
        {
            ReadOnlySpan<char> span = s;
            return int.TryParse(span, out var val) ? val : defaultVal;
        }

        public double SafeParseDouble(string s, double defaultVal = 0.0)
        {
            ReadOnlySpan<char> span = s;
            return double.TryParse(span, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var val) ? val : defaultVal;
        }

        public bool SafeParseBool(string s, bool defaultVal = false)
        {
            return bool.TryParse(s, out var val) ? val : defaultVal;
        }

        // --- Protobuf Storage and Retrieval Helpers ---

        /// <summary>
        /// Checks if a string payload appears to be protobuf data based on basic heuristics
        /// </summary>
        /// <param name="payload">The string payload to check</param>
        /// <returns>True if the payload appears to be protobuf, false otherwise</returns>
        public bool IsProtobuf(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return false;

            // Check if it starts with a character that can begin a JSON value
            char firstChar = payload.TrimStart()[0];
            // Single char checks instead of Contains("[{\"tcf-n") - avoids allocation
            return !(firstChar == '{' || firstChar == '[' || firstChar == '"' ||
                     (firstChar >= '0' && firstChar <= '9') || firstChar == '-' ||
                     firstChar == 't' || firstChar == 'f' || firstChar == 'n');
        }

        /// <summary>
        /// Checks if a string payload appears to be JSON data based on basic heuristics
        /// </summary>
        /// <param name="payload">The string payload to check</param>
        /// <returns>True if the payload appears to be JSON, false otherwise</returns>
        public bool IsJson(string payload)
        {
            // This is the exact negation of IsProtobuf, so empty or null input counts as JSON.
            return !IsProtobuf(payload); // Assuming if it's not protobuf, it's JSON for these purposes
        }

        /// <summary>
        /// Gets the byte array payload for a specific topic from cache
        /// </summary>
        /// <param name="topic">The topic to retrieve the payload for</param>
        /// <returns>The byte[] payload for the topic, or null if not found or topic not subscribed</returns>
        public byte[] GetTopicPayloadBytes(string topic)
        {
            return ScriptManager.GetTopicPayloadBytes(topic);
        }

        /// <summary>
        /// Gets a specific field value from a protobuf payload using the provided model
        /// </summary>
        /// <param name="payloadBytes">The byte array containing protobuf data</param>
        /// <param name="fieldPath">The path to the field (e.g., \"Characteristics.msg\" or \"MsgId\")</param>
        /// <param name="modelName">The name of the model to use for deserialization</param>
        /// <returns>The value of the specified field, or "null" if not found</returns>
        public string GetProtoFieldValue(byte[] payloadBytes, string fieldPath, string modelName)
        {
            try
            {
                if (payloadBytes == null || payloadBytes.Length == 0)
                {
                    return "null";
                }

                if (string.IsNullOrEmpty(fieldPath))
                {
                    return "null";
                }

                // Find the model by name
                ModelProvider? model = null;
                if (!string.IsNullOrEmpty(modelName))
                {
                    var models = TalroTix.Models.ModelHandler.Models;
                    model = models.FirstOrDefault(m => m?.Name == modelName);
                }

                // If model not found by name, try auto-detection
                if (model == null)
                {
                    // Without a usable model name, the model is chosen from the topic that
                    // triggered the script.
                    model = ProtobufService.GetModelForTopic(TriggeredTopic ?? "");
                }

                if (model == null)
                {
                    return "null";
                }

                // Handle nested paths (e.g., \"Characteristics.msg\")
                int firstDotIndex = fieldPath.IndexOf('.');
                // A dot at index 0 is not treated as nesting, so ".x" is looked up as a whole
                // field name.
                if (firstDotIndex > 0)
                {
                    // Split into base field and remaining path
                    string baseFieldName = fieldPath.Substring(0, firstDotIndex);
                    string remainingPath = fieldPath.Substring(firstDotIndex + 1);

                    // Deserialize to get the base field value
                    var fullDeserialized = ProtobufService.DeserializeFromProtobuf(model, payloadBytes);
                    if (!fullDeserialized.TryGetValue(baseFieldName, out object? baseValue) || baseValue == null)
                    {
                        return "null";
                    }

                    // Convert base value to byte array for recursive call
                    byte[]? nestedBytes = null;
                    string? baseString = baseValue.ToString();
                    try
                    {
                        // A null ToString result becomes "", which decodes to zero bytes and ends
                        // as "null" below.
                        nestedBytes = System.Convert.FromBase64String(baseString ?? "");
                    }
                    catch
                    {
                        // Nested messages are expected as Base64; anything else is treated as missing
                    }

                    if (nestedBytes == null || nestedBytes.Length == 0)
                    {
                        return "null";
                    }

                    // The nested message model is named after the field, converted to PascalCase
                    string nestedModelName = SnakeCaseToPascalCase(baseFieldName);

                    // Get the field value with the found model
                    return GetProtoFieldValue(nestedBytes, remainingPath, nestedModelName);
                }
                else
                {

                    // Single-level path (e.g., \"MsgId\")
                    var deserialized = ProtobufService.DeserializeFromProtobuf(model, payloadBytes);

                    if (deserialized.TryGetValue(fieldPath, out object? fieldValue) && fieldValue != null)
                    {
                        return fieldValue.ToString() ?? "null";
                    }
                    else
                    {
                        return "null";
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GetProtoFieldValue: " + ex.Message);
                return "null";
            }
        }

        /// <summary>
        /// Converts a snake_case string to PascalCase (e.g. "col_key" → "ColKey").
        /// Proto3 uses camelCase in JSON; model fields may use snake_case.
        /// </summary>
        private static string SnakeCaseToPascalCase(string snake)
        {
            // Empty pieces from doubled or edge underscores are dropped, so "__a__b" becomes "AB".
            return string.Concat(
                snake.Split('_')
                    .Where(s => s.Length > 0)
                    .Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1)));
        }

        /// <summary>
        /// Gets the field types defined in a model for type identification
        /// </summary>
        /// <param name="modelName">The name of the model</param>
        /// <returns>A dictionary mapping field names to their types</returns>
        public Dictionary<string, ExpressionVarHolder.KeywordType> GetModelFieldTypes(string modelName)
        {
            var models = TalroTix.Models.ModelHandler.Models;
            var model = models.FirstOrDefault(m => m?.Name == modelName);
            if (model == null)
            {
                return new Dictionary<string, ExpressionVarHolder.KeywordType>();
            }

            // Return field names with their types
            return model.Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.SpecificType.Type);
        }

        /// <summary>
        /// Gets a field value from a Base64-serialized protobuf (e.g. from topic/body).
        /// Use with model e.g. modelDbUpdateEvt, path "rQuery.tblName" to get the table name.
        /// </summary>
        /// <param name="base64Payload">Base64-encoded protobuf bytes</param>
        /// <param name="fieldPath">Field path (e.g. "rQuery.tblName", "eventName")</param>
        /// <param name="modelName">Model name (e.g. "modelDbUpdateEvt")</param>
        /// <returns>The field value as string, or "null" if not found</returns>
        public string GetProtoFieldFromBase64(string base64Payload, string fieldPath, string modelName)
        {
            try
            {
                if (string.IsNullOrEmpty(base64Payload) || base64Payload == "null")
                    return "null";
                // Surrounding whitespace is trimmed before decoding. A value of "null" or empty
                // counts as no payload.
                byte[] payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                return GetProtoFieldValue(payloadBytes, fieldPath, modelName);
            }
            catch (FormatException)
            {
                // Not Base64: treat the value as a topic and use its cached bytes
                return GetProtoFieldValue(ScriptManager.GetTopicPayloadBytes(base64Payload), fieldPath, modelName);
            }
            catch (Exception ex)
            {
                LogError("GetProtoFieldFromBase64: " + ex.Message);
                return "null";
            }
        }

        /// <summary>
        /// Publishes raw byte data to MQTT (e.g. proto for DB Manager). Uses binary MQTT transmission.
        /// </summary>
        /// <param name="topic">Target topic</param>
        /// <param name="base64Payload">Base64-encoded bytes to send</param>
        /// <param name="clientId">Client ID for publish</param>
        /// <param name="retain">Retain message</param>
        /// <param name="qos">QoS level</param>
        public void PublishBytesFromBase64Async(string topic, string base64Payload, string clientId = "", bool retain = false, int qos = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(topic) || string.IsNullOrEmpty(base64Payload))
                    return;
                // Invalid Base64 is logged and the publish is skipped.
                byte[] payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                PublishBytesAsync(topic, payloadBytes, clientId, retain, qos);
            }
            catch (Exception ex)
            {
                LogError("PublishBytesFromBase64Async: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the value at a specific position in the topic structure
        /// </summary>
        /// <param name="topic">The topic to parse</param>
        /// <param name="position">The position (1-based) to retrieve (e.g., 1 for first part, 2 for second part)</param>
        /// <returns>The value at the specified position, or empty string if position doesn't exist</returns>
        /// <example>
        /// GetTopicPosition("device/sensor1/temperature", 1) returns "device"
        /// GetTopicPosition("device/sensor1/temperature", 2) returns "sensor1"
        /// GetTopicPosition("device/sensor1/temperature", 3) returns "temperature"
        /// </example>
        public string GetTopicPosition(string topic, int position)
        {
            if (string.IsNullOrEmpty(topic))
            {
                LogError("GetTopicPosition: Topic is null or empty");
                return string.Empty;
            }

            if (position <= 0)
            {
                LogError($"GetTopicPosition: Invalid position {position}. Position must be greater than 0.");
                return string.Empty;
            }

            try
            {
                // Using Span to avoid string allocations
                ReadOnlySpan<char> topicSpan = topic.AsSpan();
                // Positions are 1-based, and empty levels count. In "a//b", position 2 is "".
                int currentPos = 1;
                int start = 0;
                
                for (int i = 0; i < topicSpan.Length; i++)
                {
                    if (topicSpan[i] == '/')
                    {
                        if (currentPos == position)
                        {
                            ReadOnlySpan<char> result = topicSpan.Slice(start, i - start);
                            return result.ToString();
                        }
                        currentPos++;
                        start = i + 1;
                    }
                }

                // Handle the last part of the topic after the last slash
                if (currentPos == position && start < topicSpan.Length)
                {
                    ReadOnlySpan<char> result = topicSpan.Slice(start);
                    return result.ToString();
                }

                // Position is out of range
                LogError($"GetTopicPosition: Position {position} is out of range. Topic has {currentPos} parts.");
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogError($"GetTopicPosition error: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a collection of data from a topic and its subtopics as a JSON array string
        /// </summary>
        /// <param name="baseTopic">Base topic (e.g., "plant/line1/Container/tagReads")</param>
        /// <returns>JSON array string containing the values of all matched subtopics</returns>
        /// <example>
        /// Given topics:
        /// - plant/line1/Container/tagReads/0
        /// - plant/line1/Container/tagReads/1
        /// GetCollectionFromTopic("plant/line1/Container/tagReads") returns: ["value0","value1"]
        /// </example>
        public string GetCollectionFromTopic(string baseTopic)
        {
            if (string.IsNullOrEmpty(baseTopic))
            {
                LogError("GetCollectionFromTopic: Base topic is null or empty");
                return "[]";
            }

            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    using (var writer = new System.Text.Json.Utf8JsonWriter(ms))
                    {
                        writer.WriteStartArray();
                        
                        int index = 0;
                        // The scan stops at the first missing or empty index. With values at /0
                        // and /2 but none at /1, only /0 is returned.
                        while (true)
                        {
                            string topicToCheck = $"{baseTopic}/{index}";
                            string value = GetTopicPayload(topicToCheck, silent: true);
                            
                            if (string.IsNullOrEmpty(value))
                                break;
    
                            try 
                            {
                                // Each value that parses as JSON is embedded as JSON. Anything
                                // else is written as a JSON string, so "42" becomes 42 but "abc"
                                // becomes "abc" in quotes.
                                using var doc = System.Text.Json.JsonDocument.Parse(value);
                                doc.RootElement.WriteTo(writer);
                            }
                            catch 
                            {
                                writer.WriteStringValue(value);
                            }
    
                            index++;
                        }
        
                        writer.WriteEndArray();
                        writer.Flush();
                        
                        // The writer is flushed before the buffer is read, otherwise trailing
                        // bytes would be missing.
                        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GetCollectionFromTopic error: {ex.Message}");
                return "[]";
            }
        }

        /// <summary>
        /// Returns the current snapshot value for the given topic.
        /// </summary>
        /// <param name="topic">The topic to look up</param>
        /// <returns>The topic's value from the snapshot</returns>
        public async Task<string> SubscribeAsync(string topic)
        {
            // The indexer throws when the topic is not in the snapshot. Nothing is awaited, so the
            // method completes synchronously.
            return ScriptManager.GetTopicSnapshot()[topic];
        }

        public bool CheckUserProperty(string propertyName, object expectedValue = null)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return false;

            if (string.IsNullOrWhiteSpace(User))
                return false;

            // User names are matched case-insensitively, and the first match wins.
            var caller = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, User, StringComparison.OrdinalIgnoreCase));
            if (caller == null)
                return false;

            var userType = caller.GetType();
            var prop = GetCachedPropertyInfo(userType, propertyName);
            if (prop == null)
                return false;

            var actualValue = prop.GetValue(caller);

            // If no expectedValue provided, treat truthy bool property as true; otherwise try null-safe comparison
            if (expectedValue == null)
                return actualValue is bool b && b;

            // Null-safe comparison
            if (actualValue == null && expectedValue == null) return true;
            if (actualValue == null || expectedValue == null) return false;

            // Fast path: identical references or equal types
            if (ReferenceEquals(actualValue, expectedValue)) return true;

            // Equal runtime types are compared directly. Mixed types, for example an int property
            // against a long, go through object.Equals, which returns false.
            if (actualValue.GetType() == expectedValue.GetType())
            {
                if (actualValue is bool ab && expectedValue is bool eb) return ab == eb;
                if (actualValue is int ai && expectedValue is int ei) return ai == ei;
                if (actualValue is string s1 && expectedValue is string s2)
                    return string.Equals(s1, s2, StringComparison.Ordinal);
                if (actualValue is double ad && expectedValue is double ed) return ad == ed;
            }

            // Fallback to default object equality
            return object.Equals(actualValue, expectedValue);
        }

        public bool IsUserInGroup(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(User))
                return false;

            var caller = MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, User, StringComparison.OrdinalIgnoreCase));
            if (caller == null || caller.Groups == null)
                return false;

            // Group names are compared case-insensitively.
            return caller.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cache for PropertyInfo objects to avoid repeated reflection lookups.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PropertyInfo?> _propertyInfoCache = new();

        private PropertyInfo GetCachedPropertyInfo(Type userType, string propertyName)
        {
            var cacheKey = userType.FullName + "." + propertyName;
            if (_propertyInfoCache.TryGetValue(cacheKey, out var cachedProp))
                return cachedProp;

            var prop = userType.GetProperty(propertyName);
            // Only found properties are cached, so a missing name is looked up by reflection again
            // on every call.
            if (prop != null)
                _propertyInfoCache.TryAdd(cacheKey, prop);

            return prop;
        }

        public string GetUser()
        {
            return User;
        }

        public string GetClientId()
        {
            return ClientId ?? "";
        }

        public bool CheckTopicRule(string topicRule)
        {
            // This checks the given rule against Topic, not against TriggeredTopic.
            var valid = Helpers.Helpers.IsAllowedTopic(topicRule, Topic);
            return valid;
        }

        /// <summary>
        /// Converts an expression variable holder to double
        /// </summary>
        public double ConvertToDouble(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Check for numeric types first for performance
            if (value is double d) return d;
            // Any non-empty text that does not parse gives 0.0 rather than an error. Only a null
            // value throws.
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            if (value is decimal dec) return (double)dec;
            if (value is short s) return s;
            if (value is byte b) return b;

            // String parsing
            if (value is string str)
            {
                if (str.Length == 0) return 0.0;
                if (double.TryParse(str.AsSpan(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result;
                return 0.0; // Default if parsing fails
            }

            // Fallback for other types
            if (double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fallback))
                return fallback;

            return 0.0;
        }

        /// <summary>
        /// Converts an expression variable holder to int
        /// </summary>
        public int ConvertToInt(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Check for numeric types first for performance
            if (value is int i) return i;
            if (value is short s) return s;
            if (value is byte b) return b;
            // Casting a long, double or decimal discards the fraction and is not range-checked for
            // long or double. For example, 3.9 becomes 3.
            if (value is long l) return (int)l;
            if (value is double d) return (int)d;
            if (value is float f) return (int)f;
            if (value is decimal dec) return (int)dec;

            // String parsing
            if (value is string str)
            {
                if (str.Length == 0) return 0;

                var strSpan = str.AsSpan();

                // Try direct int parsing first (optimized for integer format)
                if (int.TryParse(strSpan, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result;

                // Fallback to double parsing and cast (for numbers in decimal format)
                if (double.TryParse(strSpan, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleResult))
                    return (int)doubleResult;

                return 0; // Default if parsing fails
            }

            // Fallback for other types
            if (int.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fallback))
                return fallback;

            return 0;
        }

        /// <summary>
        /// Converts an expression variable holder to bool
        /// </summary>
        public bool ConvertToBool(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Check for bool type first for performance
            if (value is bool b) return b;

            // String parsing
            if (value is string str)
            {
                if (str.Length == 0) return false;

                var strSpan = str.AsSpan();

                // Handle common boolean string representations (case insensitive)
                if (strSpan.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("1".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("on".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return true;
                if (strSpan.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("0".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase) || 
                    strSpan.Equals("off".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return false;

                // Try standard bool parsing
                if (bool.TryParse(strSpan, out var result))
                    return result;

                // Try numeric parsing (non-zero values are true, zero values are false)
                if (double.TryParse(strSpan, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleResult))
                    return doubleResult != 0;

                return false; // Default if parsing fails
            }

            // Handle numeric types
            if (value is int iVal) return iVal != 0;
            if (value is double d) return d != 0;
            if (value is float f) return f != 0;
            if (value is long l) return l != 0;
            if (value is decimal dec) return dec != 0;

            // Fallback for other types - parse their string form as a bool
            if (bool.TryParse(value.ToString(), out var fallback))
                return fallback;

            return false;
        }

        /// <summary>
        /// Converts an expression variable holder to DateTime
        /// </summary>
        public DateTime ConvertToDateTime(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Check for DateTime type first for performance
            if (value is DateTime dt) return dt;

            // The DateTime of an offset value has Kind Unspecified and drops the offset.
            if (value is DateTimeOffset dto) return dto.DateTime;

            // String parsing
            if (value is string str)
            {
                // Empty or unparseable text gives DateTime.MinValue instead of throwing.
                if (str.Length == 0) return DateTime.MinValue;

                var strSpan = str.AsSpan();

                // Try parsing with common formats first (most efficient with InvariantCulture)
                if (DateTime.TryParseExact(strSpan, "yyyy-MM-ddTHH:mm:ss.fffZ".AsSpan(),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var resultIso))
                    return resultIso;

                if (DateTime.TryParseExact(strSpan, "yyyy-MM-dd HH:mm:ss".AsSpan(),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var resultUtc))
                    return resultUtc;

                // Fall back to general parse
                if (DateTime.TryParse(strSpan, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result))
                    return result;

                return DateTime.MinValue; // Default if parsing fails
            }

            // For other types, convert via ToString and then parse (fallback)
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var fallback))
                return fallback;

            return DateTime.MinValue;
        }

        // Unix epoch used by the time conversion helpers
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts a time string (e.g., ISO, UTC) to UNIX time (double, seconds since epoch).
        /// </summary>
        public double ConvertTimeStringToDouble(string timeString)
        {
            if (string.IsNullOrWhiteSpace(timeString)) return 0.0;

            // Span-based parsing for DateTime - avoid allocations
            var span = timeString.AsSpan();

            // The result is in seconds with fractions. For example, one and a half seconds after
            // the epoch gives 1.5. A value parsed as local time is subtracted without converting
            // to UTC first.
            if (DateTime.TryParseExact(span, "yyyy-MM-ddTHH:mm:ss.fffZ".AsSpan(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtIso))
                return (dtIso - UnixEpoch).TotalSeconds;
            if (DateTime.TryParseExact(span, "yyyy-MM-dd HH:mm:ss".AsSpan(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dtUtc))
                return (dtUtc - UnixEpoch).TotalSeconds;
            if (DateTime.TryParse(span, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dtGen))
                return (dtGen - UnixEpoch).TotalSeconds;

            return 0.0;
        }

        /// <summary>
        /// Converts a time double (UNIX seconds or milliseconds) to DateTime (UTC).
        /// timeType must be "TIME_DOUBLE_SECONDS" or "TIME_DOUBLE_MILISECONDS" (case sensitive).
        /// </summary>
        public DateTime ConvertTimeDoubleToDateTime(double timeDouble, string timeType)
        {
            switch (timeType)
            {
                case "TIME_DOUBLE_SECONDS":
                    return UnixEpoch.AddSeconds(timeDouble);
                case "TIME_DOUBLE_MILISECONDS":
                    return UnixEpoch.AddMilliseconds(timeDouble);
                default:
                    // The type name must match exactly, including its spelling "MILISECONDS". Any
                    // other text throws.
                    throw new InvalidOperationException($"Unsupported time type '{timeType}'.");
            }
        }

        public string ApplySplitCsv(string input, string sep, bool hasHeaders, string baseTopic, string clientId, bool isPublished)
        {
            if (string.IsNullOrEmpty(input))
                return "";

            using (var parser = new TextFieldParser(new StringReader(input)))
            {
                // Quoted fields may contain the separator and line breaks.
                parser.HasFieldsEnclosedInQuotes = true;
                parser.SetDelimiters(sep.ToString());

                string[] headers = null;
                if (hasHeaders && !parser.EndOfData)
                    headers = parser.ReadFields();

                int rowIx = 0;
                while (!parser.EndOfData)
                {
                    var fields = parser.ReadFields();
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // Columns without a header, or beyond the header count, are named by their
                        // 0-based position.
                        string col = (headers != null && i < headers.Length) ? headers[i] : i.ToString();
                        // Build topic once per field instead of 3x "a/b/c"
                        var topicSb = new StringBuilder(baseTopic);
                        // Every "+" in the base topic is replaced by the 0-based row index. For
                        // example, "csv/+" with header "temp" gives "csv/0/temp" for the first
                        // data row.
                        topicSb.Replace("+", rowIx.ToString());
                        topicSb.Append('/').Append(col);
                        var topic = topicSb.ToString();

                        var value = fields[i];

                        // Repeated topics across rows overwrite each other in the queue, because
                        // PublishAsync coalesces by topic.
                        PublishAsync(topic, value, clientId, false, 0, isPublished);
                    }

                    rowIx++;
                }
            }

            

            // The input is returned unchanged. All output goes through the publish queue and takes
            // effect on Flush.
            return input ?? "";
        }

        public bool CompareAsString(object value1, object value2)
        {
            if (value1 == null && value2 == null) return true;
            if (value1 == null || value2 == null) return false;

            // Same reference means equal
            if (ReferenceEquals(value1, value2)) return true;

            // For better performance with common types, handle them specially
            if (value1 is string str1 && value2 is string str2)
                return string.Equals(str1, str2, StringComparison.Ordinal);

            // Check if both have the same type - avoid boxing for value types
            if (value1.GetType() == value2.GetType())
            {
                // For basic value types, compare the values directly
                if (value1 is bool b1 && value2 is bool b2)
                    return b1 == b2;

                if (value1 is int i1 && value2 is int i2)
                    return i1 == i2;

                if (value1 is double d1 && value2 is double d2)
                    return d1 == d2;
            }

            // Convert both values to string representations for comparison
            string strValue1 = ConvertToStringForComparison(value1);
            string strValue2 = ConvertToStringForComparison(value2);

            return string.Equals(strValue1, strValue2, StringComparison.Ordinal);
        }

        private string ConvertToStringForComparison(object value)
        {
            if (value == null) return string.Empty;

            // Check for string first for performance
            if (value is string str) return str;

            // Handle basic types efficiently
            if (value is bool b) return b.ToString().ToLowerInvariant();
            if (value is int i) return i.ToString();
            // G17 keeps full precision, so 0.1 becomes "0.10000000000000001" and only matches text
            // with exactly that form.
            if (value is double d) return d.ToString("G17", CultureInfo.InvariantCulture); // High precision for doubles
            if (value is float f) return f.ToString("G9", CultureInfo.InvariantCulture); // Standard precision for floats
            if (value is long l) return l.ToString();
            if (value is decimal dec) return dec.ToString("G29", CultureInfo.InvariantCulture); // Maximum precision for decimals
            if (value is DateTime dt) return dt.ToString("O", CultureInfo.InvariantCulture); // ISO 8601 format for DateTime

            // For other types, use ToString() which gives the default string representation
            return value.ToString();
        }

        /// <summary>
        /// Gets information about the model that called this route function
        /// </summary>
        private string GetCallingModelInfo(string routeName)
        {
            try
            {
                // Try to identify the calling context from the topics
                var callInfo = new List<string>();

                if (!string.IsNullOrWhiteSpace(Topic))
                {
                    callInfo.Add($"Topic: {Topic}");
                }

                if (!string.IsNullOrWhiteSpace(TriggeredTopic))
                {
                    callInfo.Add($"TriggeredTopic: {TriggeredTopic}");
                }

                // Try to find the model whose base topic matches the current topic
                if (!string.IsNullOrWhiteSpace(Topic))
                {
                    var matchingModel = ModelHandler.Models.FirstOrDefault(m =>
                        !string.IsNullOrWhiteSpace(m.BaseTopic) &&
                        Topic.StartsWith(m.BaseTopic, StringComparison.OrdinalIgnoreCase));

                    if (matchingModel != null)
                    {
                        callInfo.Add($"Model: {matchingModel.Name}");
                    }
                }

                // Also try to find all models that use this route name
                var modelsUsingRoute = ModelHandler.Models.Where(m =>
                    m.StoreClauses.Any(sc =>
                        !string.IsNullOrWhiteSpace(sc.ConnectionName) &&
                        sc.ConnectionName.Equals(routeName, StringComparison.OrdinalIgnoreCase))).ToList();

                if (modelsUsingRoute.Any())
                {
                    var modelNames = string.Join(", ", modelsUsingRoute.Select(m => m.Name));
                    callInfo.Add($"Models using route: {modelNames}");
                }

                // When no context is found, the first 50 characters of the script are returned
                // instead.
                return callInfo.Any() ? string.Join(", ", callInfo) : $"Script: {this.Script?.Substring(0, Math.Min(50, this.Script?.Length ?? 0))}...";
            }
            catch (Exception)
            {
                // If there's an error getting calling context, just return basic info
                return $"Context: {Topic ?? "Unknown"}";
            }
        }

        /// <summary>
        /// Logs an informational message specific to LOT scripts
        /// </summary>
        /// <param name="message">The message to log</param>
        public void LogInfo(string message)
        {
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "LOT Script",
                message,
                null);
        }

        // --- Python Supervisor Helpers ---

        /// <summary>
        /// Call a Python function synchronously from a LOT script.
        /// </summary>
        /// <param name="scriptName">Python script name (relative to MyScripts/Python/)</param>
        /// <param name="functionName">Python function name to invoke</param>
        /// <param name="args">Arguments to pass to the Python function</param>
        /// <returns>Result from the Python function, or null on failure</returns>
        public object? CallPython(string scriptName, string functionName, params object[] args)
        {
            try
            {
                return PythonExecutor.CallFunction(scriptName, functionName, args);
            }
            catch (Exception ex)
            {
                // The exception is unwrapped one level so the log shows the Python error rather
                // than the wrapper.
                var innerException = ex is AggregateException agg ? (agg.InnerException ?? ex) : ex;
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Python Call",
                    $"Python call failed: {scriptName}.{functionName}",
                    innerException.Message);
                return null;
            }
        }

        // --- MCP Tool Helpers ---

        /// <summary>
        /// Calls an MCP tool on a named MCP client route asynchronously.
        /// </summary>
        /// <param name="routeName">Name of the MCP route in routes.json</param>
        /// <param name="toolName">Name of the MCP tool to call</param>
        /// <param name="arguments">Arguments to pass to the tool (optional)</param>
        /// <returns>Tool execution result as JSON string</returns>
        public async Task<string> CallMcpToolAsync(string routeName, string toolName, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // Get the route from RouteHandler
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is Routes.AI.McpClientRoute mcpRoute)
                    {
                        // Convert arguments dictionary to protect against null
                        var toolArgs = arguments ?? new Dictionary<string, object>();
                        var argsDict = new Dictionary<string, object>();

                        foreach (var kvp in toolArgs)
                        {
                            argsDict[kvp.Key] = kvp.Value;
                        }

                        // Call the MCP tool - ExecuteToolAsync returns the result directly
                        var result = await mcpRoute.ExecuteToolAsync(toolName, argsDict);
                        return result;
                    }
                }

                // If route not found or not MCP route, return error
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = $"MCP route '{routeName}' not found or not an MCP route",
                    toolName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                // Route-not-found is logged and also returned as JSON; the caller must check the
                // success field.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallMcpToolAsync",
                    $"MCP route '{routeName}' not found");

                return errorResult;
            }
            catch (Exception ex)
            {
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    toolName,
                    routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallMcpToolAsync",
                    $"Error calling MCP tool '{toolName}' on route '{routeName}': {ex.Message}");

                return errorResult;
            }
        }

        /// <summary>
        /// Synchronous version of CallMcpToolAsync for use in scripts that don't support async builtins.
        /// </summary>
        /// <param name="routeName">Name of the MCP route in routes.json</param>
        /// <param name="toolName">Name of the MCP tool to call</param>
        /// <param name="arguments">Arguments to pass to the tool (optional)</param>
        /// <returns>Tool execution result as JSON string</returns>
        public string CallMcpTool(string routeName, string toolName, Dictionary<string, object>? arguments = null)
        {
            // This blocks until the call ends. Errors are already returned as JSON, so Result
            // rarely throws.
            return CallMcpToolAsync(routeName, toolName, arguments).Result;
        }

        // --- LLM Route Helpers ---

        /// <summary>
        /// Calls an LLM route method asynchronously.
        /// </summary>
        /// <param name="routeName">Name of the LLM route in routes.json</param>
        /// <param name="method">Method to call ("generate", "chat", "clear_history")</param>
        /// <param name="arguments">Arguments for the method (optional)</param>
        /// <returns>LLM response or method result as JSON string</returns>
        public async Task<string> CallLlmAsync(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // Get the route from RouteHandler
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is Routes.AI.OllamaRoute ollamaRoute)
                    {
                        var args = arguments ?? new Dictionary<string, object>();

                        // Method names are matched in lowercase. "generate" never uses history,
                        // while "chat" only does so when use_history is the text "true".
                        switch (method.ToLower())
                        {
                            case "generate":
                                var prompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                                var systemPrompt = args.GetValueOrDefault("system_prompt", null)?.ToString();
                                // Without a session_id, all callers share the "default" session
                                // history.
                                var sessionIdForGenerate = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                                return await ollamaRoute.GenerateResponseAsync(prompt, false, systemPrompt, sessionIdForGenerate);

                            case "chat":
                                var chatPrompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                                var useHistory = args.GetValueOrDefault("use_history", "false")?.ToString()?.ToLower() == "true";
                                var chatSystemPrompt = args.GetValueOrDefault("system_prompt", null)?.ToString();
                                var sessionIdForChat = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                                return await ollamaRoute.GenerateResponseAsync(chatPrompt, useHistory, chatSystemPrompt, sessionIdForChat);

                            case "clear_history":
                                var sessionIdForHistory = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                                ollamaRoute.ClearConversationHistory(sessionIdForHistory);
                                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                                {
                                    success = true,
                                    route = routeName,
                                    session_id = sessionIdForHistory,
                                    method = "conversation_history_cleared",
                                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                                });

                            default:
                                // An unknown method throws here, and the exception is returned
                                // below as an error JSON with success false.
                                throw new Exception($"Unknown LLM method '{method}'. Supported: generate, chat, clear_history");
                        }
                    }
                }

                // If route not found or not LLM route, return error
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = $"LLM route '{routeName}' not found or not an LLM route",
                    method,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallLlmAsync",
                    $"LLM route '{routeName}' not found");

                return errorResult;
            }
            catch (Exception ex)
            {
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method,
                    routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallLlmAsync",
                    $"Error calling LLM method '{method}' on route '{routeName}': {ex.Message}");

                return errorResult;
            }
        }

        /// <summary>
        /// Synchronous version of CallLlmAsync for use in scripts that don't support async builtins.
        /// </summary>
        /// <param name="routeName">Name of the LLM route in routes.json</param>
        /// <param name="method">Method to call ("generate", "chat", "clear_history")</param>
        /// <param name="arguments">Arguments for the method (optional)</param>
        /// <returns>LLM response or method result as JSON string</returns>
        public string CallLlm(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            return CallLlmAsync(routeName, method, arguments).Result;
        }

        // --- AGENT Route Helpers ---

        /// <summary>
        /// Calls an AGENT route method asynchronously.
        /// </summary>
        /// <param name="routeName">Name of the AGENT route in routes.json</param>
        /// <param name="method">Method to call ("execute", "clear_history")</param>
        /// <param name="arguments">Arguments for the method (optional)</param>
        /// <returns>Agent execution result as JSON string</returns>
        public async Task<string> CallAgentAsync(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // Get the route from RouteHandler
                if (RouteHandler.TryGetStorableRoute(routeName, out var storableRoute))
                {
                    if (storableRoute is Routes.AI.AgentRoute agentRoute)
                    {
                        var args = arguments ?? new Dictionary<string, object>();

                        switch (method.ToLower())
                        {
                            case "execute":
                                var task = args.GetValueOrDefault("task", "")?.ToString() ?? "";
                                var sessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                                // Only the exact text "true" in any case enables history. The bool
                                // true also qualifies, because its text is "True".
                                var useHistory = args.GetValueOrDefault("use_history", "false")?.ToString()?.ToLower() == "true";
                                return await agentRoute.ExecuteTaskAsync(task, sessionId, useHistory);

                            case "clear_history":
                                var sessionIdForHistory = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                                agentRoute.ClearConversationHistory(sessionIdForHistory);
                                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                                {
                                    success = true,
                                    route = routeName,
                                    session_id = sessionIdForHistory,
                                    method = "conversation_history_cleared",
                                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                                });

                            default:
                                throw new Exception($"Unknown AGENT method '{method}'. Supported: execute, clear_history");
                        }
                    }
                }

                // If route not found or not AGENT route, return error
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = $"AGENT route '{routeName}' not found or not an AGENT route",
                    method,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallAgentAsync",
                    $"AGENT route '{routeName}' not found");

                return errorResult;
            }
            catch (Exception ex)
            {
                var errorResult = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method,
                    routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallAgentAsync",
                    $"Error calling AGENT method '{method}' on route '{routeName}': {ex.Message}");

                return errorResult;
            }
        }

        /// <summary>
        /// Synchronous version of CallAgentAsync for use in scripts that don't support async builtins.
        /// </summary>
        /// <param name="routeName">Name of the AGENT route in routes.json</param>
        /// <param name="method">Method to call ("execute", "clear_history")</param>
        /// <param name="arguments">Arguments for the method (optional)</param>
        /// <returns>Agent execution result as JSON string</returns>
        public string CallAgent(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            return CallAgentAsync(routeName, method, arguments).Result;
        }

        // --- EnvManager / Secrets Helpers ---

        /// <summary>
        /// Gets a variable from the active profile's .env file.
        /// </summary>
        public string? GetEnv(string name) => Station.EnvManager.GetEnv(name);

        /// <summary>
        /// Sets a variable in the active profile's .env file.
        /// </summary>
        public void SetEnv(string name, string value) => Station.EnvManager.SetEnv(name, value);

        /// <summary>
        /// Deletes a variable from the active profile's .env file.
        /// </summary>
        public void DeleteEnv(string name) => Station.EnvManager.DeleteEnv(name);

        /// <summary>
        /// Gets a variable from the active profile's .env.secret file.
        /// </summary>
        public string? GetSecret(string name) => Station.EnvManager.GetSecret(name);

        /// <summary>
        /// Sets a variable in the active profile's .env.secret file.
        /// </summary>
        public void SetSecret(string name, string value) => Station.EnvManager.SetSecret(name, value);

        /// <summary>
        /// Deletes a variable from the active profile's .env.secret file.
        /// </summary>
        public void DeleteSecret(string name) => Station.EnvManager.DeleteSecret(name);
    }
}

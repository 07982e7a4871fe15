/*
 * Stores JSON rows in Snowflake, runs SQL queries, and drives named database events that can be
 * run on demand or on a timer. Each operation opens its own connection through CreateConnection
 * and disposes it when done, and Status records connects, successes and failures. StoreAsync turns
 * one JSON object's top-level properties into a parameterised INSERT. ExecuteEventAsync looks up
 * an event by name, fills in its parameters, and either reads rows through QueryAsync or runs a
 * non-query, then can publish the JSON result to a mapped topic. Events must be registered with
 * AddEvent before StartAsync, because timers are only created at start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Snowflake.Data.Client;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Configuration for Snowflake connection, parsed from the SNOWFLAKE_CONFIG section of a route.
    /// </summary>
    public class SnowflakeConfig
    {
        public string ConnectionString { get; set; }
        public string Warehouse { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        public string Role { get; set; }
        public int QueryTimeout { get; set; } = 60;
        public int PoolSize { get; set; } = 10;
    }

    public class SnowflakeClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        /// <summary>
        /// Shared by every connection and command; set once in the constructor.
        /// </summary>
        private readonly SnowflakeConfig _config;
        private readonly string _routeName;
        private bool _isRunning = false;
        public string Name => _routeName;
        /// <summary>
        /// Keyed by event name so that RemoveEvent can dispose the timer of the event it removes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        /// <summary>
        /// A plain Dictionary keyed by event name; AddEvent replaces any existing event with the
        /// same name.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();

        public RouteStatus Status { get; } = new RouteStatus(20);

        public SnowflakeClient(SnowflakeConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;
        }

        private SnowflakeDbConnection CreateConnection()
        {
            // Trimming the trailing semicolon keeps the appended segments well formed, e.g.
            // "account=x;" with Warehouse "WH" becomes "account=x;warehouse=WH". Empty optional
            // settings are not appended.
            var connectionString = _config.ConnectionString.TrimEnd(';');
            if (!string.IsNullOrEmpty(_config.Warehouse)) connectionString += $";warehouse={_config.Warehouse}";
            if (!string.IsNullOrEmpty(_config.Database)) connectionString += $";db={_config.Database}";
            if (!string.IsNullOrEmpty(_config.Schema)) connectionString += $";schema={_config.Schema}";
            if (!string.IsNullOrEmpty(_config.Role)) connectionString += $";role={_config.Role}";
            var conn = new SnowflakeDbConnection { ConnectionString = connectionString };
            // Opening here means callers receive a live connection, and a connection failure
            // throws before Status records a connect.
            conn.Open();
            Status.RecordConnected();
            return conn;
        }

        /// <summary>
        /// Column names are placed straight into SQL text, so they are checked instead of
        /// parameterised: the first character must be an ASCII letter or '_', and the rest must be
        /// letters, digits, '_' or '$'. For example "order_id" passes, while "1st" and "a-b" throw
        /// ArgumentException.
        /// </summary>
        private static string ColumnIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name) || !(char.IsAsciiLetter(name[0]) || name[0] == '_'))
                throw new ArgumentException($"Invalid column name '{name}'.");
            foreach (var c in name)
            {
                if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '$')
                    throw new ArgumentException($"Invalid column name '{name}'.");
            }
            return name;
        }

        private static void AddParameter(DbCommand cmd, string value)
        {
            var param = cmd.CreateParameter();
            // Parameters are named by their position ("1", "2", ...) so that each one matches the
            // '?' placeholder at the same position in the INSERT.
            param.ParameterName = (cmd.Parameters.Count + 1).ToString();
            param.DbType = DbType.String;
            // A null value is sent as DBNull so that the column is stored as SQL NULL.
            param.Value = (object)value ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }

        /// <summary>
        /// Synchronous interface method kept for IStorableRoute compatibility.
        /// </summary>
        public void Store(string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            // Blocks the calling thread until the asynchronous insert finishes, and any exception
            // from StoreAsync propagates to the caller.
            StoreAsync(tableName, payload, fields).GetAwaiter().GetResult();
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelProvider.ModelField> fields)
        {
            try
            {
                using var conn = CreateConnection();
                var cmd = conn.CreateCommand();
                cmd.CommandTimeout = _config.QueryTimeout;

                // Throws if the payload is not a JSON object; the catch below then logs, records
                // the failure and rethrows.
                var jsonData = JObject.Parse(payload);

                var columns = new List<string>();
                var values = new List<string>();

                foreach (var prop in jsonData.Properties())
                {
                    columns.Add(ColumnIdentifier(prop.Name));
                    values.Add("?");
                    // Only top-level properties become columns, and each value is sent as its
                    // string form.
                    AddParameter(cmd, prop.Value?.ToString());
                }

                // The key check is case-sensitive, so a property named "Timestamp" does not stop
                // this column from being added.
                if (!jsonData.ContainsKey("timestamp"))
                {
                    columns.Add("timestamp");
                    values.Add("?");
                    AddParameter(cmd, DateTime.UtcNow.ToString("O"));
                }

                // For example, payload {"a":1,"b":"x"} into table T gives "INSERT INTO T (a, b,
                // timestamp) VALUES (?, ?, ?)" with parameters "1", "x" and the current UTC time
                // in round-trip format.
                cmd.CommandText = $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
                await cmd.ExecuteNonQueryAsync();

                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(SnowflakeClient), nameof(StoreAsync), $"Successfully stored row in table '{tableName}' for route '{Name}'");
            }
            catch (Exception ex)
            {
                // A failure marks the route both errored and disconnected before the exception is
                // rethrown to the caller.
                Status.RecordError();
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(SnowflakeClient), nameof(StoreAsync), $"Error storing data in Snowflake for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Executes a SELECT query and returns results as a JSON string.
        /// </summary>
        public async Task<string> QueryAsync(string query)
        {
            try
            {
                using var conn = CreateConnection();
                var cmd = conn.CreateCommand();
                cmd.CommandTimeout = _config.QueryTimeout;
                cmd.CommandText = query;

                using var reader = await cmd.ExecuteReaderAsync();
                var results = new JArray();

                // Each row becomes a JSON object keyed by column name; when two columns share a
                // name, the later one overwrites the earlier. A query with no rows returns "[]".
                while (await reader.ReadAsync())
                {
                    var row = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = JToken.FromObject(reader.GetValue(i));
                    }
                    results.Add(row);
                }

                return results.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // On failure this only logs and rethrows; Status is updated by the caller, as
                // ExecuteEventAsync does.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(SnowflakeClient), nameof(QueryAsync), $"Error querying Snowflake for route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reads the first config section whose type matches SNOWFLAKE_CONFIG, ignoring case. It
        /// throws when that section or its CONNECTION_STRING is missing, and falls back to 60 and
        /// 10 when QUERY_TIMEOUT or POOL_SIZE is absent or not an integer.
        /// </summary>
        public static SnowflakeConfig GetSnowflakeConfig(RouteProvider route)
        {
            var config = route.Configs.Find(c => c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
                throw new Exception($"SNOWFLAKE_CONFIG section is required for Snowflake route '{route.Name}'.");

            var connectionString = RouteHandler.GetResolvedSetting(config.Settings, "CONNECTION_STRING");
            if (string.IsNullOrEmpty(connectionString))
                throw new Exception($"'CONNECTION_STRING' is required in SNOWFLAKE_CONFIG for route '{route.Name}'.");

            return new SnowflakeConfig
            {
                ConnectionString = connectionString,
                Warehouse = RouteHandler.GetResolvedSetting(config.Settings, "WAREHOUSE"),
                Database = RouteHandler.GetResolvedSetting(config.Settings, "DATABASE"),
                Schema = RouteHandler.GetResolvedSetting(config.Settings, "SCHEMA"),
                Role = RouteHandler.GetResolvedSetting(config.Settings, "ROLE"),
                QueryTimeout = int.TryParse(RouteHandler.GetResolvedSetting(config.Settings, "QUERY_TIMEOUT"), out var qt) ? qt : 60,
                PoolSize = int.TryParse(RouteHandler.GetResolvedSetting(config.Settings, "POOL_SIZE"), out var ps) ? ps : 10
            };
        }

        // ---------------------------------------------------------
        // IEventBasedRoute Implementation
        // ---------------------------------------------------------

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // The lookup sits outside the try, so an unknown event name throws without being
            // logged or counted in Status.
            if (!_events.TryGetValue(eventName, out var dbEvent))
                throw new Exception($"Event '{eventName}' not found in Snowflake route '{Name}'");

            try
            {
                string query = dbEvent.Query;
                if (parameters != null)
                    query = ParameterReplacer.ReplaceParameters(query, parameters);

                string resultJson = null;

                // Only a leading SELECT, in any case and after leading whitespace, takes the
                // row-reading path. Any other statement, including one starting with WITH, runs as
                // a non-query and yields {"success":true}.
                if (query.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    resultJson = await QueryAsync(query);
                }
                else
                {
                    using var conn = CreateConnection();
                    var cmd = conn.CreateCommand();
                    cmd.CommandTimeout = _config.QueryTimeout;
                    cmd.CommandText = query;
                    await cmd.ExecuteNonQueryAsync();
                    resultJson = JsonConvert.SerializeObject(new { success = true });
                }

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourcePattern = dbEvent.SourceTopic;
                    var destinationPattern = dbEvent.DestinationTopic;
                    // The source topic comes from a "source_topic" parameter when present,
                    // otherwise it is ""; scheduled runs pass no parameters, so for them it is
                    // always "".
                    var sourceTopic = (parameters?.TryGetValue("source_topic", out var st) == true ? st?.ToString() : null) ?? "";
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourcePattern, destinationPattern, sourceTopic);
                    // PublishToTopic catches and logs its own errors, so a failed publish does not
                    // fail the event.
                    await PublishToTopic(mappedTopic, resultJson);
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Failures here include the SELECT path, whose QueryAsync has already logged once,
                // so such errors are logged twice.
                Status.RecordError();
                Status.RecordDisconnected();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(SnowflakeClient), nameof(ExecuteEventAsync), $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns a live view of the dictionary's values, not a copy.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public async Task StartAsync()
        {
            // The flag makes repeated starts no-ops until StopAsync clears it.
            if (_isRunning) return;
            _isRunning = true;
            Status.RecordConnected();

            foreach (var (eventName, dbEvent) in _events)
            {
                // Only scheduled events with a schedule that parses to a positive interval get a
                // timer; events added later with AddEvent get none until a restart.
                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    int secondsInterval = ParseScheduleToSeconds(dbEvent.Schedule);
                    if (secondsInterval > 0)
                    {
                        var timer = new Timer(async _ =>
                        {
                            try
                            {
                                await ExecuteEventAsync(eventName);
                            }
                            catch (Exception)
                            {
                                // Already logged by ExecuteEventAsync.
                            }
                        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(secondsInterval));
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(SnowflakeClient), nameof(StartAsync), $"Started event-based Snowflake route '{Name}'");
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;

            // Disposing stops future timer callbacks; clearing lets a later StartAsync create
            // fresh timers.
            foreach (var timer in _scheduledTimers.Values)
                timer?.Dispose();
            _scheduledTimers.Clear();

            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(SnowflakeClient), nameof(StopAsync), $"Stopped event-based Snowflake route '{Name}'");
        }

        public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

        public void RemoveEvent(string eventName)
        {
            // A timer is disposed only when the event existed, so removing an unknown name changes
            // nothing.
            if (_events.Remove(eventName))
            {
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                    timer?.Dispose();
            }
        }

        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "SnowflakeClient", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(SnowflakeClient), nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts exactly two space-separated words, an integer and a unit: "5 minutes" gives 300
        /// and "2 hours" gives 7200. "5min", "1 week" and non-integer counts give 0, which
        /// StartAsync treats as not scheduled.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], out int value)) return 0;
            return parts[1].ToLowerInvariant() switch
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

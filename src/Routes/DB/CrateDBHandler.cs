/*
 * Stores JSON payloads in CrateDB tables and reads them back over Npgsql connections built from a
 * route's settings. InitializeCrateDBBridgeRoute reads the config, builds one handler and
 * registers it in both RouteHandler dictionaries; the static CrateDbRetrieve only finds routes
 * registered there. On the store path, Store or StoreAsync checks for a model schema and unwraps
 * CLEAN-prefixed payloads. CrateDbStoreAsync then opens a connection, lets CreateTableAsync create
 * the table once per route and table name through the static TableRegistry, and runs an INSERT
 * with inline literals. Each outcome is reported to the handler's Status.
 */
using Calrorel.SqlCommon;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Npgsql;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// CrateDB route handler for distributed cloud databases.
    /// Uses Npgsql to connect to CrateDB which implements the PostgreSQL wire protocol.
    /// CrateDB is organized into schemas, and the default schema is named as "doc".
    /// </summary>
    public class CrateDBHandler : QueryProcessing, IStorableRoute, IMonitoredRoute
    {
        //*****************************
        //
        //*****************************
        public CrateDBConfig Config { get; private set; }
        //*****************************
        //
        //*****************************
        private readonly string ConnectionString;
        //*****************************
        //
        //*****************************
        public string Name { get; }
        //*****************************
        //
        //*****************************
        public RouteStatus Status { get; } = new RouteStatus(20);
        //*****************************
        //
        //*****************************
        public CrateDBHandler(CrateDBConfig config, string name)
        {
            // A null config fails here, before any connection string exists.
            Config = config ?? throw new ArgumentNullException(nameof(config));
            // The string is built once, and every CreateConnection call reuses it, so later edits
            // to the Config object's properties do not reach new connections.
            ConnectionString = $"Server={config.Host};" +
                               $"Port={config.Port};" +
                               $"User ID={config.Username};" +
                               $"Password={config.Password};" +
                               $"Database={config.DataBase};";
            Name = name;
        }
        //*****************************
        //
        //*****************************
        public static CrateDBConfig GetCrateDbConfig(RouteProvider route, string configType = "CRATEDB_CONFIG")
        {
            // Only the first config whose ConfigType matches is read; later entries of the same
            // type are ignored.
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == configType);
            if (config == null)
            {
                // This throws out of the method; InitializeCrateDBBridgeRoute catches it and logs
                // it.
                throw new Exception($"{configType} not found in route {route.Name}");
            }
            // HOST has no fallback and stays null if unset, while DATABASE, USERNAME and PASSWORD
            // fall back to empty strings. PORT goes through Int32.Parse, so a non-numeric value
            // throws FormatException instead of using the default.
            return new CrateDBConfig
            {
                Host = RouteHandler.GetResolvedSetting(config.Settings, "HOST", null),
                Port = Int32.Parse(RouteHandler.GetResolvedSetting(config.Settings, "PORT", "5432")),     // Default Port for CrateDB PostgreSQL interface
                DataBase = RouteHandler.GetResolvedSetting(config.Settings, "DATABASE", ""),
                Username = RouteHandler.GetResolvedSetting(config.Settings, "USERNAME", ""),
                Password = RouteHandler.GetResolvedSetting(config.Settings, "PASSWORD", ""),
            };
        }
        //*****************************
        //
        //*****************************
        public static void InitializeCrateDBBridgeRoute(RouteProvider route)
        {
            // A failure here, such as a missing config or an unparsable port, is only logged. The
            // route is then absent from both dictionaries, so later CrateDbRetrieve calls for it
            // throw "not configured".
            try
            {
                var dbConfig = GetCrateDbConfig(route);
                var handlerInstance = new CrateDBHandler(dbConfig, route.Name);

                // Store in the existing dictionary that the web interface uses
                RouteHandler._storableRoutes[route.Name] = handlerInstance;

                // Also keep it in the CrateDB dictionary for potential specific CrateDB operations
                RouteHandler._crateDbHandlers[route.Name] = handlerInstance;
            }
            catch (Exception e)
            {
                // This runs without awaiting, so initialization carries on before the log entry is
                // written.
                Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "CrateDB Route", "Error", e.Message ?? "");
            }
        }
        //*****************************
        //
        //*****************************
        public override DbConnection CreateConnection()
        {
            // Each call returns a new, unopened connection, and the caller must open it and close
            // it.
            return new NpgsqlConnection(ConnectionString);
        }
        //*****************************
        //
        //*****************************
        public override DbCommand CreateCommand(string query, DbConnection connection)
        {
            // The cast throws InvalidCastException when the connection did not come from
            // CreateConnection.
            return new NpgsqlCommand(query, (NpgsqlConnection)connection);
        }
        //*****************************
        //
        //*****************************
        public void Store(string tableName, string payload, Dictionary<string, ModelProvider.ModelField>? fields)
        {
            // CreateTableAsync needs the model fields for column types, so without them nothing is
            // stored. The call returns after a warning and does not throw.
            if (fields == null || fields.Any() == false)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                 "CrateDB Store", "Missing schema",
                                $"Cannot store data in CrateDB table '{tableName}' without a schema from a model.");
                return;
            }

            // This blocks on the async path. Store errors are caught and logged inside
            // CrateDbStoreAsync, so Wait normally returns without throwing.
            CrateDbStoreAsync(tableName, payload.StartsWith("CLEAN:") ? ParameterReplacer.ConvertCleanJsonToProperJson(payload) : payload, fields).Wait();
        }
        //*****************************
        //
        //*****************************
        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            if (fields == null || fields.Any() == false)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                 "CrateDB Store", "Missing schema",
                                $"Cannot store data in CrateDB table '{tableName}' without a schema from a model.");
                return;
            }

            // This mirrors Store: the payload is used as-is unless it carries the CLEAN: prefix.
            string processedPayload = payload;

            if (payload.StartsWith("CLEAN:"))
            {
                processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
            }

            await CrateDbStoreAsync(tableName, processedPayload, fields);
        }
        //*****************************
        //
        //*****************************
        public void CrateDbStore(string table, string jsonData, Dictionary<string, ModelProvider.ModelField> fieldType)
        {
            // This blocking wrapper skips the empty-schema check that Store and StoreAsync make.
            // An empty fieldType reaches CreateTableAsync as it is.
            CrateDbStoreAsync(table, jsonData, fieldType).Wait();
        }
        //*****************************
        //
        //*****************************
        public async Task CrateDbStoreAsync(string table, string jsonData, Dictionary<string, ModelProvider.ModelField> fieldType)
        {
            // The connection is declared outside the try so the finally block can close it
            // whichever step fails.
            DbConnection connection = null;
            try
            {
                // Newtonsoft gives integers as long, fractions as double, strings as string,
                // date-like strings as DateTime, and nested objects or arrays as JObject or
                // JArray. For example, {"temp":21.5,"name":"a"} gives a double and a string. A
                // nested object later hits the unsupported-type branch.
                var fieldData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

                if (fieldData == null || !fieldData.Any())
                {
                    // An empty object "{}" is rejected here. Like every other failure in this
                    // method, it ends in the catch below, and no exception reaches the caller.
                    throw new Exception("The provided JSON data is null or empty.");
                }

                connection = CreateConnection();
                await connection.OpenAsync();
                // The route is marked connected as soon as the connection opens, before the table
                // check and the insert.
                Status.RecordConnected();
                // After the first success for this route and table, this returns at once. A
                // failure inside it is rethrown and handled by this method's catch.
                await CreateTableAsync(table, fieldType, connection);

                // The command starts empty, and its text is set once the column and value lists
                // are built.
                using (var insertCommand = CreateCommand("", connection))
                {
                    // Column names come from the JSON keys, not from the model fields, and are
                    // lower-cased and quoted. Keys and Values of one Dictionary enumerate in
                    // matching order, so each value lines up with its column.
                    var columns = string.Join(", ", fieldData.Keys.Select(QuoteIdentifier));
                    var values = string.Join(", ", fieldData.Values.Select(value =>
                    {
                        // Values are written as SQL literals. 21.5 becomes 21.5 under the
                        // invariant culture, O'Neil becomes 'O''Neil', true becomes TRUE and null
                        // becomes NULL. A DateTime keeps only seconds precision, with no offset.
                        return value switch
                        {
                            int or long or double or float or decimal => Convert.ToString(value, CultureInfo.InvariantCulture),
                            string s => $"'{s.Replace("'", "''")}'",
                            DateTime dt => $"'{dt:yyyy-MM-dd HH:mm:ss}'",
                            bool b => b ? "TRUE" : "FALSE",
                            null => "NULL",
                            _ => throw new Exception($"Unsupported data type: {value.GetType()}")
                        };
                    }));

                    // The table is always addressed in the doc schema, under the same lower-cased,
                    // quoted name that CreateTableAsync used.
                    string query = $"INSERT INTO doc.{QuoteIdentifier(table)} ({columns}) VALUES ({values});";
                    insertCommand.CommandText = query;

                    await insertCommand.ExecuteNonQueryAsync();
                }

                // Record success
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Any failure, even JSON parsing before a connection exists, records both an error
                // and a disconnect.
                Status.RecordError();
                Status.RecordDisconnected();
                Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail,
                                    "CrateDB", "Store Query",
                                    ex.Message ?? "");
                // Don't rethrow to prevent stopping the entire broker
            }
            finally
            {
                // The connection is closed only if it reached the Open state; a connection that
                // failed to open is left as it is.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {
                    await connection.CloseAsync();
                }
            }
        }
        //*****************************
        //
        //*****************************
        private static readonly Dictionary<string, HashSet<string>> TableRegistry = new();
        //*****************************
        // Quotes an identifier, folding it to lower case as CrateDB does for unquoted names
        //*****************************
        private static string QuoteIdentifier(string name)
        {
            // Double quotes inside the name are doubled after lower-casing, so My"Tab becomes
            // "my""tab".
            return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }
        //*****************************
        //
        //*****************************
        public void CreateTable(string table, Dictionary<string, ModelProvider.ModelField> fieldType, DbConnection connection)
        {
            // This blocks on CreateTableAsync, so its rethrown exception surfaces as an
            // AggregateException.
            CreateTableAsync(table, fieldType, connection).Wait();
        }
        //*****************************
        //
        //*****************************
        public async Task CreateTableAsync(string table, Dictionary<string, ModelProvider.ModelField> fieldType, DbConnection connection)
        {
            // TableRegistry is static and keyed by route name. Handlers that share a Name share
            // one set of known tables, and the set lasts only for the life of the process.
            if (!TableRegistry.ContainsKey(Name))
            {
                TableRegistry[Name] = new HashSet<string>();
            }

            // The set holds the raw table name, while the SQL uses the lower-cased one. So "Temp"
            // and "temp" are tracked apart yet name one table, and IF NOT EXISTS makes the repeat
            // create harmless.
            if (TableRegistry[Name].Contains(table))
            {
                return;
            }

            try
            {
                using (var createTableCommand = CreateCommand("", connection))
                {
                    var columns = new StringBuilder();
                    columns.AppendLine($"CREATE TABLE IF NOT EXISTS doc.{QuoteIdentifier(table)} (");
                    // Each model field becomes a quoted, lower-cased column. For example, {Temp:
                    // DOUBLE, Name: STRING} yields "temp" REAL, "name" TEXT. Any other KeywordType
                    // throws, so no statement is sent.
                    columns.AppendLine(string.Join(", ", fieldType.Select(field =>
                    {
                        string type = field.Value.SpecificType.Type switch
                        {
                            ExpressionVarHolder.KeywordType.INT => "INT",
                            ExpressionVarHolder.KeywordType.DOUBLE => "REAL",
                            ExpressionVarHolder.KeywordType.STRING => "TEXT",
                            ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
                            _ => throw new Exception($"Unsupported type for field '{field.Key}'.")
                        };
                        return $"{QuoteIdentifier(field.Key)} {type}";
                    })));
                    columns.AppendLine(");");

                    createTableCommand.CommandText = columns.ToString();

                    await createTableCommand.ExecuteNonQueryAsync();
                    // The table is recorded only after the statement succeeds, so a failed attempt
                    // is retried on the next store.
                    TableRegistry[Name].Add(table);
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail,
                                    "CrateDB", "Create Table Query",
                                    $"Error creating table '{table}' for route '{Name}': {ex.Message}");
                // The exception is rethrown so that CrateDbStoreAsync's catch records the error on
                // Status.
                throw;
            }
        }
        //*****************************
        // This is a static method to be used by the RouterProvider where we want access to the "pool" of broker routes
        //*****************************
        public static string CrateDbRetrieve(string routeName, string table, string condition,
                                            List<string>? columns = null, Format format = Format.CSV)
        {
            DbConnection connection = null;
            try
            {
                // Get the handler from the central route handler instead of a static dictionary
                if (!RouteHandler._crateDbHandlers.TryGetValue(routeName, out var handlerInstance))
                {
                    // An unknown route throws here. The catch below then finds no handler to
                    // record against, and because the message is not a missing-relation message,
                    // it is rethrown.
                    throw new Exception($"Route Name: '{routeName}' is not configured in Routes.");
                }
                connection = handlerInstance.CreateConnection();
                connection.Open();

                // Column names are joined as given, without quoting; a null or empty list selects
                // every column.
                var columnSelection = columns == null || !columns.Any() ? "*" : string.Join(", ", columns);
                // The condition is placed verbatim after WHERE, and a blank condition returns all
                // rows.
                var whereClause = string.IsNullOrWhiteSpace(condition) ? "" : $"WHERE {condition}";
                var query = $"SELECT {columnSelection} FROM doc.{QuoteIdentifier(table)} {whereClause};";

                using (DbCommand command = handlerInstance.CreateCommand(query, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // A query with no rows returns an empty string rather than converting an
                        // empty table.
                        if (reader.HasRows)
                        {
                            var dataTable = ReadData(reader);

                            // The format defaults to CSV through the method's parameter.
                            var result = new QueryHandlerTools().ConvertDataTableToString(dataTable, format);
                            handlerInstance.Status.RecordSuccess();
                            return result;
                        }
                        else
                        {
                            handlerInstance.Status.RecordSuccess();
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Record error on the handler instance
                if (RouteHandler._crateDbHandlers.TryGetValue(routeName, out var errorHandler))
                {
                    errorHandler.Status.RecordError();
                }

                // A database message containing both "relation" and "does not exist" is turned
                // into a returned error string. Every other error is logged and rethrown.
                if (ex.Message.Contains("relation") && ex.Message.Contains("does not exist"))
                {
                    Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail,
                                         "CrateDB Route", "Retrieve",
                                        $"Table '{table}' does not exist for route '{routeName}'.");
                    return "Error: Table '" + table + "' does not exist.";
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail,
                                         "CrateDB Retrieve", "Error",
                                         ex.Message ?? "");
                    throw;
                }
            }
            finally
            {
                // The connection is closed in every outcome, including the early returns and the
                // rethrow.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }
        //*****************************
        //
        //*****************************
        private static DataTable ReadData(DbDataReader reader)
        {
            var dataTable = new DataTable();
            // DataTable.Load reads the reader to its end and takes its columns from the reader's
            // schema.
            dataTable.Load(reader);
            return dataTable;
        }
        //*****************************
        // Converts the legacy clean format to proper JSON.
        //*****************************
        private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
        {
            // Null or empty input yields an empty JSON object.
            if (string.IsNullOrEmpty(cleanJson))
            {
                return "{}";
            }

            try
            {
                // Remove "CLEAN:" prefix if present
                if (cleanJson.StartsWith("CLEAN:"))
                {
                    // The six characters of the CLEAN: prefix are removed and the rest is trimmed.
                    cleanJson = cleanJson.Substring(6).Trim();
                }

                // The clean format already has all the fields (timestamp, timestampUTC, name, etc.)
                // We just need to make sure the JSON is valid and convert it properly
                string result = cleanJson;

                // Convert the clean format to proper JSON
                // Pattern 1: Convert unquoted field names to quoted keys (e.g., "name:" -> "\"name\":")
                result = Regex.Replace(result, @"(\w+):", "\"$1\":");

                // Pattern 2: Add quotes around string values that aren't already quoted
                // Handle values like "Shelly Pro4PM" or "45/100" or "247.2V" 
                result = Regex.Replace(result, @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.\s]+)(?=\s*,|\s*})", ": \"$1\"");

                // Pattern 3: Ensure numeric values don't have quotes added (preserve decimals)
                result = Regex.Replace(result, @":\s*(\d+\.?\d*)(?=\s*,|\s*})", ": $1");

                // Pattern 4: Ensure boolean values don't get quoted
                result = Regex.Replace(result, @":\s*(true|false)(?=\s*,|\s*})", ": $1");

                // Pattern 5: Ensure null values remain unquoted
                result = Regex.Replace(result, @":\s*(null)(?=\s*,|\s*})", ": $1");

                // Validate that the result is proper JSON
                try
                {
                    // Example: {name: Shelly, power: 12.5} first becomes {"name": Shelly, "power":
                    // 12.5}, and then the "Shelly" value is quoted because it starts with a
                    // letter. 12.5 starts with a digit, so it stays bare, and the result parses as
                    // JSON.
                    JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(result);
                }
                catch (Newtonsoft.Json.JsonReaderException jsonEx)
                {
                    // Blocking on the log call means the warning is written before the fallback
                    // runs.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                        "CrateDBHandler", "ConvertCleanJsonToProperJson",
                                        $"JSON validation failed: {jsonEx.Message}. Result: {result}").Wait();

                    // Fallback: try basic conversion without quotes
                    result = cleanJson;
                    // The fallback repeats the key-quoting and string-quoting passes on the
                    // prefix-stripped input. Its result is returned without being validated again.
                    result = Regex.Replace(result, @"(\w+):", "\"$1\":");
                    result = Regex.Replace(result, @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.\s]+)(?=\s*,|\s*})", ": \"$1\"");
                }

                // This returns either the validated result or the unvalidated fallback.
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Fatal, Logger.Outcome.Fail,
                                    "CrateDBHandler", "ConvertCleanJsonToProperJson",
                                    $"Error converting clean JSON in route '{Name}': {ex.Message}").Wait();
                // Any other error, logged with the route name, yields an empty JSON object.
                return "{}";
            }
        }
    }
}

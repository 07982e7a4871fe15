using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using MySql.Data.MySqlClient;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using TalroTix.Station;
using System.Collections.Concurrent;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using Serilog;
using ModelField = TalroTix.LOT.ModelProvider.ModelField;

namespace TalroTix.Routes.DB
{
    public class SQLClient : IStorableRoute, IQueryableRoute, IEventBasedRoute, IMonitoredRoute
    {
        public string Name { get; }
        private readonly SQLConfig _config;
        private readonly DbProviderFactory _factory;

        private readonly Dictionary<string, DatabaseEvent> _events = new();
        private readonly Dictionary<string, Timer> _scheduledTimers = new();
        private bool _isRunning;
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        // Route monitoring implementation
        public RouteStatus Status { get; } = new(historyMaxItems: 20);

        // Table existence cache
        private static readonly ConcurrentDictionary<string, bool> _tableExistenceCache = new ConcurrentDictionary<string, bool>();

        public SQLClient(SQLConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name;

            // Build connection string if not provided
            if (string.IsNullOrEmpty(_config.ConnectionString))
            {
                _config.ConnectionString = BuildConnectionString(_config);
            }

            // Initialize database provider
            string providerName = GetProviderName(_config.DatabaseType);

            // Register database providers
            RegisterDatabaseProviders();

            try
            {
                _factory = DbProviderFactories.GetFactory(providerName);
                if (_factory == null)
                {
                    throw new InvalidOperationException($"Database provider '{providerName}' is not available. Please ensure the required NuGet package is installed.");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to initialize database provider '{providerName}' for database type '{_config.DatabaseType}'. Error: {ex.Message}", ex);
            }
        }

        private void RegisterDatabaseProviders()
        {
            // Register PostgreSQL provider
            try
            {
                DbProviderFactories.RegisterFactory("Npgsql", NpgsqlFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Provider already registered, ignore
            }

            // Register MySQL/MariaDB provider
            try
            {
                DbProviderFactories.RegisterFactory("MySql.Data.MySqlClient", MySql.Data.MySqlClient.MySqlClientFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Provider already registered, ignore
            }

            // Register SQL Server provider
            try
            {
                DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", Microsoft.Data.SqlClient.SqlClientFactory.Instance);
            }
            catch (ArgumentException)
            {
                // Provider already registered, ignore
            }
        }

        private string GetProviderName(string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "Npgsql",
                "MARIADB" => "MySql.Data.MySqlClient",
                "MYSQL" => "MySql.Data.MySqlClient",
                "SQLSERVER" => "Microsoft.Data.SqlClient",
                "MSSQL" => "Microsoft.Data.SqlClient",
                _ => throw new ArgumentException($"Unsupported database type: {databaseType}")
            };
        }

        private string BuildConnectionString(SQLConfig config)
        {
            return config.DatabaseType?.ToUpper() switch
            {
                "POSTGRESQL" => BuildPostgreSQLConnectionString(config),
                "MARIADB" or "MYSQL" => BuildMySQLConnectionString(config),
                "SQLSERVER" or "MSSQL" => BuildSqlServerConnectionString(config),
                _ => throw new ArgumentException($"Unsupported database type: {config.DatabaseType}")
            };
        }

        private string BuildPostgreSQLConnectionString(SQLConfig config)
        {
            var parts = new List<string>
            {
                $"Host={config.Server}",
                $"Port={config.Port}",
                $"Database={config.Database}",
                $"Username={config.Username}",
                $"Password={config.Password}",
                $"Timeout={config.ConnectionTimeout}",
                $"CommandTimeout={config.CommandTimeout}"
            };

            // SSL configuration
            if (config.UseSsl)
            {
                if (config.TrustServerCertificate)
                {
                    parts.Add("SSL Mode=Require");
                    parts.Add("Trust Server Certificate=true");
                }
                else
                {
                    parts.Add("SSL Mode=VerifyFull");
                    parts.Add("Trust Server Certificate=false");
                }
            }
            else
            {
                parts.Add("SSL Mode=Disable");
            }

            return string.Join(";", parts);
        }

        private string BuildSqlServerConnectionString(SQLConfig config)
        {
            var parts = new List<string>
            {
                $"Server={config.Server},{config.Port}",
                $"Database={config.Database}",
                $"User Id={config.Username}",
                $"Password={config.Password}",
                $"Connection Timeout={config.ConnectionTimeout}",
                $"Command Timeout={config.CommandTimeout}"
            };

            // SSL configuration
            if (config.UseSsl)
            {
                parts.Add("Encrypt=true");
                if (config.TrustServerCertificate)
                {
                    parts.Add("TrustServerCertificate=true");
                }
            }
            else
            {
                parts.Add("Encrypt=false");
            }

            return string.Join(";", parts);
        }

        private string BuildMySQLConnectionString(SQLConfig config)
        {
            var parts = new List<string>
            {
                $"Server={config.Server}",
                $"Port={config.Port}",
                $"Database={config.Database}",
                $"Uid={config.Username}",
                $"Pwd={config.Password}",
                $"Connection Timeout={config.ConnectionTimeout}",
                $"Default Command Timeout={config.CommandTimeout}"
            };

            // SSL configuration
            if (config.UseSsl)
            {
                parts.Add(config.TrustServerCertificate ? "SslMode=Required" : "SslMode=VerifyFull");
                if (config.TrustServerCertificate)
                {
                    parts.Add("SslCa="); // Empty CA to trust any certificate
                }
            }
            else
            {
                parts.Add("SslMode=Disabled");
            }

            return string.Join(";", parts);
        }

        public void Store(string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            try
            {
                // Use async version for proper connection pooling
                StoreAsync(tableName, payload, fields).Wait();
            }
            catch (Exception ex)
            {
                // Only fallback for specific table creation race conditions
                if (ex.Message.Contains("42P07") ||
                    (ex.Message.Contains("relation") && ex.Message.Contains("already exists")))
                {
                    // Mark table as existing and try to insert data without re-creating
                    _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);

                    using var fallbackConnection = _factory.CreateConnection();
                    fallbackConnection.ConnectionString = _config.ConnectionString;
                    fallbackConnection.Open();

                    // Just try to insert data without re-creating table
                    var parsedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                    var flattenedData = FlattenJsonObject(parsedData);

                    // Build columns and parameters dynamically from JSON data
                    var insertData = new Dictionary<string, object>();
                    foreach (var field in flattenedData)
                    {
                        string cleanColumnName = GetColumnName(field.Key);
                        insertData[cleanColumnName] = field.Value;
                    }

                    // Skip if no data
                    if (insertData.Count == 0) return;

                    var columns = string.Join(", ", insertData.Keys);
                    var parameters = string.Join(", ", insertData.Keys.Select(k => "@" + k));

                    var fallbackQuery = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";
                    fallbackConnection.Execute(fallbackQuery, insertData, commandTimeout: _config.CommandTimeout);
                }
                else
                {
                    throw; // Re-throw other exceptions
                }
            }
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            try
            {
                // Convert clean JSON to proper JSON format for database storage
                string processedPayload = payload;
                if (payload.StartsWith("CLEAN:"))
                {
                    // This is clean JSON format, convert it to proper JSON
                    processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(payload);
                }

                using var connection = _factory.CreateConnection();
                connection.ConnectionString = _config.ConnectionString;
                await connection.OpenAsync();
                Status.RecordConnected();

                // If fields are provided, ensure they are included in the table structure
                Dictionary<string, ModelField> flattenedFields = null;
                if (fields != null)
                {
                    // Flatten nested fields to properly handle JSON structure
                    flattenedFields = FlattenModelFields(fields);
                }

                // Ensure table exists before inserting
                await EnsureTableExistsAsync(tableName, flattenedFields, connection);

                // Parse and flatten the JSON payload for database insertion
                var parsedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(processedPayload);
                var flattenedData = FlattenJsonObject(parsedData);

                // Build columns and parameters dynamically from JSON data
                var insertData = new Dictionary<string, object>();
                foreach (var field in flattenedData)
                {
                    string cleanColumnName = GetColumnName(field.Key);
                    insertData[cleanColumnName] = field.Value;
                }

                // Skip if no data
                if (insertData.Count == 0) return;

                var columns = string.Join(", ", insertData.Keys);
                var parameters = string.Join(", ", insertData.Keys.Select(k => "@" + k));

                // Build final SQL query
                var finalQuery = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";

                // Execute query with data
                await connection.ExecuteAsync(finalQuery, insertData, commandTimeout: _config.CommandTimeout);
                
                // Record successful connection operation
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Only fallback for specific table creation race conditions
                if (ex.Message.Contains("42P07") ||
                    (ex.Message.Contains("relation") && ex.Message.Contains("already exists")))
                {
                    // Mark table as existing and try to insert data without re-creating
                    _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);

                    using var fallbackConnection = _factory.CreateConnection();
                    fallbackConnection.ConnectionString = _config.ConnectionString;
                    await fallbackConnection.OpenAsync();

                    // Just try to insert data without re-creating table
                    var parsedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                    var flattenedData = FlattenJsonObject(parsedData);

                    // Build columns and parameters dynamically from JSON data
                    var insertData = new Dictionary<string, object>();
                    foreach (var field in flattenedData)
                    {
                        string cleanColumnName = GetColumnName(field.Key);
                        insertData[cleanColumnName] = field.Value;
                    }

                    // Skip if no data
                    if (insertData.Count == 0) return;

                    var columns = string.Join(", ", insertData.Keys);
                    var parameters = string.Join(", ", insertData.Keys.Select(k => "@" + k));

                    var fallbackQuery = $"INSERT INTO {tableName} ({columns}) VALUES ({parameters})";
                    await fallbackConnection.ExecuteAsync(fallbackQuery, insertData, commandTimeout: _config.CommandTimeout);
                }
                else
                {
                    // Record failed connection
                    Status.RecordError();
                    Status.RecordDisconnected();
                    throw;
                }
            }
        }

        // Simple connection test method (can be used by sub-classes  if needed)
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                using var connection = _factory.CreateConnection();
                connection.ConnectionString = _config.ConnectionString;
                await connection.OpenAsync();
                Status.RecordConnected();

                // Test with a simple query
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT 1";
                command.CommandTimeout = _config.CommandTimeout;
                await command.ExecuteScalarAsync();

                return true;
            }
            catch (Exception ex)
            {
                Status.RecordError();
                Status.RecordDisconnected();
                _ = Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "SQLClient",
                    $"Connection test failed for route '{Name}'",
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores data to the database using the SQL configuration
        /// </summary>
        /// <param name="payload">The payload to store</param>
        /// <param name="tableName">Optional table name override</param>
        /// <param name="modelFields">Optional model fields for table structure creation</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> StoreDataAsync(string payload, string? tableName = null, Dictionary<string, ModelField>? modelFields = null)
        {
            try
            {
                var storeTableName = tableName ?? "default_table";
                
                // Use model fields if provided for proper table structure
                if (modelFields != null && modelFields.Any())
                {
                    var flattenedFields = FlattenModelFields(modelFields);
                    Store(storeTableName, payload, flattenedFields);
                }
                else
                {
                    // Fallback to simple string storage
                    var parsedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                    var flattenedData = FlattenJsonObject(parsedData);
                    
                    var fields = new Dictionary<string, ModelField>();
                    foreach (var field in flattenedData)
                    {
                        fields[field.Key] = new ModelField 
                        { 
                            Name = field.Key, 
                            SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.STRING, "") 
                        };
                    }
                    
                    Store(storeTableName, JsonConvert.SerializeObject(flattenedData), fields);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to store data asynchronously: {ex.Message}", ex);
            }
        }

        private Dictionary<string, object> FlattenJsonObject(Dictionary<string, object> data, string prefix = "")
        {
            var result = new Dictionary<string, object>();

            foreach (var kvp in data)
            {
                string currentKey = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + "_" + kvp.Key;

                if (kvp.Value is JObject jObj)
                {
                    // For database storage, flatten nested objects into separate columns
                    // Convert a.a and a.b into separate db columns instead of storing as nested JSON
                    var nestedObj = jObj.ToObject<Dictionary<string, object>>();
                    var flattenedNested = FlattenJsonObject(nestedObj, currentKey);
                    
                    // Add flattened nested properties to result
                    foreach (var nestedKvp in flattenedNested)
                    {
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                }
                else if (kvp.Value is JArray jArr)
                {
                    // Store arrays as JSON strings in single column
                    result[currentKey] = jArr.ToString(Formatting.None);
                }
                else if (kvp.Value is Dictionary<string, object> nestedDict)
                {
                    // Flatten nested dictionaries into separate columns
                    var flattenedNested = FlattenJsonObject(nestedDict, currentKey);
                    foreach (var nestedKvp in flattenedNested)
                    {
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                }
                else if (kvp.Value is List<object> list)
                {
                    // Store arrays as JSON strings
                    result[currentKey] = JsonConvert.SerializeObject(list);
                }
                else
                {
                    // Store primitive values directly
                    result[currentKey] = kvp.Value;
                }
            }

            return result;
        }

        private Dictionary<string, ModelField> FlattenModelFields(Dictionary<string, ModelField> fields, string prefix = "")
        {
            var result = new Dictionary<string, ModelField>();

            foreach (var kvp in fields)
            {
                string currentKey = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + "." + kvp.Key;
                var field = kvp.Value;

                if (field.IsNested && field.Fields != null && field.Fields.Any())
                {
                    // Recursively flatten nested fields
                    var flattenedNested = FlattenModelFields(field.Fields, currentKey);
                    foreach (var nestedKvp in flattenedNested)
                    {
                        result[nestedKvp.Key] = nestedKvp.Value;
                    }
                    // Don't add the parent field itself since we only need leaf fields for db columns
                }
                else
                {
                    // Create a new ModelField for the flattened field
                    var flattenedField = new ModelField
                    {
                        Name = currentKey,
                        Description = field.Description,
                        SpecificType = field.SpecificType,
                        Value = field.Value,
                        MappedTopic = field.MappedTopic,
                        IsNested = false,
                        IsCollection = field.IsCollection,
                        IsDeclaredField = field.IsDeclaredField,
                        DeclaredModelName = field.DeclaredModelName,
                        isUsedInTrigger = field.isUsedInTrigger,
                        isTypeScripted = field.isTypeScripted
                    };

                    result[currentKey] = flattenedField;
                }
            }

            return result;
        }

        public async Task<string> QueryAsync(string targetName, string whereClause, List<string> columns = null)
        {
            using var connection = _factory.CreateConnection();
            connection.ConnectionString = _config.ConnectionString;
            await connection.OpenAsync();

            var quote = _config.DatabaseType?.ToUpper() is "MARIADB" or "MYSQL" ? "`" : "\"";
            var selectedColumns = columns == null || !columns.Any() ? "*" : string.Join(", ", columns.Select(c => $"{quote}{c}{quote}"));
            var query = $"SELECT {selectedColumns} FROM {targetName}";
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                query += $" WHERE {whereClause}";
            }

            var result = await connection.QueryAsync<dynamic>(query);
            return JsonConvert.SerializeObject(result);
        }

        public async Task<string> QueryDataAsync(string modelName, string tableName, string whereClause)
        {
            using var connection = _factory.CreateConnection();
            connection.ConnectionString = _config.ConnectionString;
            await connection.OpenAsync();

            var query = $"SELECT * FROM {tableName}";
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                query += $" WHERE {whereClause}";
            }

            var result = await connection.QueryAsync<dynamic>(query);
            return JsonConvert.SerializeObject(result);
        }

        public async Task<string> ExecuteCustomQueryAsync(string query)
        {
            using var connection = _factory.CreateConnection();
            connection.ConnectionString = _config.ConnectionString;
            await connection.OpenAsync();

            var result = await connection.QueryAsync<dynamic>(query);
            return JsonConvert.SerializeObject(result);
        }

        private async Task EnsureTableExistsAsync(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            // Check cache first to avoid unnecessary database checks
            if (_tableExistenceCache.ContainsKey(TableCacheKey(tableName)))
            {
                return; // Table exists, skip database check
            }

            try
            {
                var tableExistsQuery = GetTableExistsSql(tableName);
                var result = await connection.QueryFirstOrDefaultAsync<int>(tableExistsQuery, new { tableName });

                if (result == 0)
                {
                    // Table doesn't exist, create it
                    await CreateTableAsync(tableName, fields, connection);
                }

                // Cache the result to avoid future checks
                _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
            }
            catch (Exception ex)
            {
                // If there's a permission issue, try to create the table anyway
                // The database will handle permission checks and we'll handle any creation conflicts
                if (ex.Message.Contains("permission denied") ||
                    ex.Message.Contains("does not exist") ||
                    ex.Message.Contains("42P07") || // PostgreSQL: relation already exists
                    ex.Message.Contains("already exists"))
                {
                    // Try to create the table - database will give us proper error if permission denied
                    await CreateTableAsync(tableName, fields, connection);
                    // Cache the result
                    _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
                }
                else
                {
                    throw;
                }
            }
        }

        // Keep sync version for backward compatibility
        private void EnsureTableExists(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            // Check cache first to avoid unnecessary database checks
            if (_tableExistenceCache.ContainsKey(TableCacheKey(tableName)))
            {
                return; // Table exists, skip database check
            }

            try
            {
                var tableExistsQuery = GetTableExistsSql(tableName);
                var result = connection.ExecuteScalar<int>(tableExistsQuery, new { tableName });

                if (result == 0)
                {
                    // Table doesn't exist, create it
                    CreateTable(tableName, fields, connection);
                }

                // Cache the result to avoid future checks
                _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
            }
            catch (Exception ex)
            {
                // If there's a permission issue, try to create the table anyway
                // The database will handle permission checks and we'll handle any creation conflicts
                if (ex.Message.Contains("permission denied") ||
                    ex.Message.Contains("does not exist") ||
                    ex.Message.Contains("42P07") || // PostgreSQL: relation already exists
                    ex.Message.Contains("already exists"))
                {
                    // Try to create the table - database will give us proper error if permission denied
                    CreateTable(tableName, fields, connection);
                    // Cache the result
                    _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
                }
                else
                {
                    throw;
                }
            }
        }

        private string GetTableExistsSql(string tableName)
        {
            return _config.DatabaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @tableName AND table_schema = 'public'",
                // For MariaDB/MySQL, restrict to TABLE_SCHEMA = DATABASE() so only tables in the connected database count
                // (SQL Server does not use this specification)
                "MARIADB" => "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @tableName AND table_schema = DATABASE()",
                "MYSQL" => "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @tableName AND table_schema = DATABASE()",
                "SQLSERVER" => "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName",
                "MSSQL" => "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName",
                _ => throw new ArgumentException($"Unsupported database type: {_config.DatabaseType}")
            };
        }

        private async Task CreateTableAsync(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            try
            {
                var columns = new List<string>();
                
                // Check if model fields already contain id or timestamp
                bool hasIdField = fields != null && fields.Any(f => 
                    f.Key.Equals("id", StringComparison.OrdinalIgnoreCase));
                bool hasTimestampField = fields != null && fields.Any(f => 
                    f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));

                // Only add default id if not provided in model
                if (!hasIdField)
                {
                    columns.Add(GetAutoIncrementIdColumn(_config.DatabaseType));
                }

                // Only add default timestamp if not provided in model
                if (!hasTimestampField)
                {
                    columns.Add(GetTimestampColumn(_config.DatabaseType));
                }

                // Add model fields
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        var sqlType = GetSqlType(field.Value, _config.DatabaseType);
                        columns.Add($"{GetColumnName(field.Key)} {sqlType}");
                    }
                }

                // Validate that we have at least one column
                if (columns.Count == 0)
                {
                    throw new Exception($"Cannot create table '{tableName}' with no columns. Please ensure the model has at least one field.");
                }

                var createTableSql = $"CREATE TABLE {tableName} ({string.Join(", ", columns)})";
                await connection.ExecuteAsync(createTableSql);
            }
            catch (Exception ex)
            {
                // If table was created by another process, that's okay - verify it exists
                if (ex.Message.Contains("already exists") ||
                    ex.Message.Contains("42P07") || // PostgreSQL: relation already exists
                    (ex.Message.Contains("permission denied") && ex.Message.Contains("schema public"))) // PostgreSQL permission denied for public schema
                {
                    var tableExistsSql = GetTableExistsSql(tableName);
                    var result = await connection.QueryFirstOrDefaultAsync<int>(tableExistsSql, new { tableName });
                    if (result > 0)
                    {
                        // Table exists, mark as cached
                        _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
                        return; // Success
                    }
                }

                // Re-throw with more context
                throw new Exception($"Failed to create table '{tableName}'. Error: {ex.Message}", ex);
            }
        }

        // Sync version for backward compatibility
        private void CreateTable(string tableName, Dictionary<string, ModelField> fields, DbConnection connection)
        {
            try
            {
                var columns = new List<string>();
                
                // Check if model fields already contain id or timestamp
                bool hasIdField = fields != null && fields.Any(f => 
                    f.Key.Equals("id", StringComparison.OrdinalIgnoreCase));
                bool hasTimestampField = fields != null && fields.Any(f => 
                    f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));

                // Only add default id if not provided in model
                if (!hasIdField)
                {
                    columns.Add(GetAutoIncrementIdColumn(_config.DatabaseType));
                }

                // Only add default timestamp if not provided in model
                if (!hasTimestampField)
                {
                    columns.Add(GetTimestampColumn(_config.DatabaseType));
                }

                // Add model fields
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        var sqlType = GetSqlType(field.Value, _config.DatabaseType);
                        columns.Add($"{GetColumnName(field.Key)} {sqlType}");
                    }
                }

                // Validate that we have at least one column
                if (columns.Count == 0)
                {
                    throw new Exception($"Cannot create table '{tableName}' with no columns. Please ensure the model has at least one field.");
                }

                var createTableSql = $"CREATE TABLE {tableName} ({string.Join(", ", columns)})";
                connection.Execute(createTableSql);
            }
            catch (Exception ex)
            {
                // If table was created by another process, that's okay - verify it exists
                if (ex.Message.Contains("already exists") ||
                    ex.Message.Contains("42P07") || // PostgreSQL: relation already exists
                    (ex.Message.Contains("permission denied") && ex.Message.Contains("schema public"))) // PostgreSQL permission denied for public schema
                {
                    var tableExistsSql = GetTableExistsSql(tableName);
                    var result = connection.ExecuteScalar<int>(tableExistsSql, new { tableName });
                    if (result > 0)
                    {
                        // Table exists, mark as cached
                        _tableExistenceCache.TryAdd(TableCacheKey(tableName), true);
                        return; // Success
                    }
                }

                // Re-throw with more context
                throw new Exception($"Failed to create table '{tableName}'. Error: {ex.Message}", ex);
            }
        }

        private static string GetColumnName(string key)
        {
            var name = key.Replace(".", "_");
            if (!Regex.IsMatch(name, @"^\w+\z"))
                throw new ArgumentException($"Invalid column name: {key}");
            return name;
        }

        private string GetSqlType(ModelField field, string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => field.SpecificType.Type switch
                {
                    ExpressionVarHolder.KeywordType.INT => "INTEGER",
                    ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE PRECISION",
                    ExpressionVarHolder.KeywordType.BOOL => "BOOLEAN",
                    ExpressionVarHolder.KeywordType.TIME_STRING => "TIMESTAMP",
                    _ => "TEXT"
                },
                "SQLSERVER" or "MSSQL" => field.SpecificType.Type switch
                {
                    ExpressionVarHolder.KeywordType.INT => "INT",
                    ExpressionVarHolder.KeywordType.DOUBLE => "FLOAT",
                    ExpressionVarHolder.KeywordType.BOOL => "BIT",
                    ExpressionVarHolder.KeywordType.TIME_STRING => "DATETIME2",
                    _ => "NVARCHAR(MAX)"
                },
                "MARIADB" or "MYSQL" => field.SpecificType.Type switch
                {
                    ExpressionVarHolder.KeywordType.INT => "INT",
                    ExpressionVarHolder.KeywordType.DOUBLE => "DOUBLE",
                    ExpressionVarHolder.KeywordType.BOOL => "TINYINT(1)",
                    ExpressionVarHolder.KeywordType.TIME_STRING => "DATETIME",
                    _ => "TEXT"
                },
                _ => "TEXT"
            };
        }

        private string GetAutoIncrementIdColumn(string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "id SERIAL PRIMARY KEY",
                "MARIADB" => "id INT AUTO_INCREMENT PRIMARY KEY",
                "MYSQL" => "id INT AUTO_INCREMENT PRIMARY KEY",
                "SQLSERVER" => "id INT IDENTITY(1,1) PRIMARY KEY",
                "MSSQL" => "id INT IDENTITY(1,1) PRIMARY KEY",
                _ => "id SERIAL PRIMARY KEY"
            };
        }

        private string GetTimestampColumn(string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "timestamp TIMESTAMPTZ DEFAULT NOW()",
                "MARIADB" => "timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP",
                "MYSQL" => "timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP",
                "SQLSERVER" => "timestamp DATETIME2 DEFAULT GETUTCDATE()",
                "MSSQL" => "timestamp DATETIME2 DEFAULT GETUTCDATE()",
                _ => "timestamp TIMESTAMPTZ DEFAULT NOW()"
            };
        }

        public static SQLConfig GetSQLConfig(RouteProvider route)
        {
            var sqlRouteConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (sqlRouteConfig == null)
                throw new Exception($"SQL_CONFIG not found in route {route.Name}");

            var config = new SQLConfig
            {
                // SQL_DB is the legacy name of a SQL Server route.
                DatabaseType = route.Type.Equals("SQL_DB", StringComparison.OrdinalIgnoreCase) ? "MSSQL" : route.Type,
                ConnectionString = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "CONNECTION_STRING")
            };

            // If connection string is provided, use it directly
            if (string.IsNullOrEmpty(config.ConnectionString))
            {
                // Extract configuration components
                config.Server = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "SERVER");
                config.Port = int.Parse(RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "PORT", GetDefaultPort(config.DatabaseType)));
                config.Database = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "DATABASE");
                config.Username = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "USERNAME");
                config.Password = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "PASSWORD");

                // SSL configuration
                string useSslSetting = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "USE_SSL", "false");
                config.UseSsl = !string.IsNullOrWhiteSpace(useSslSetting) && bool.Parse(useSslSetting);

                string trustServerCertSetting = RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "TRUST_SERVER_CERTIFICATE", "false");
                config.TrustServerCertificate = !string.IsNullOrWhiteSpace(trustServerCertSetting) && bool.Parse(trustServerCertSetting);

                // Connection timeout
                config.ConnectionTimeout = int.Parse(RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "CONNECTION_TIMEOUT", "30"));
                config.CommandTimeout = int.Parse(RouteHandler.GetResolvedSetting(sqlRouteConfig.Settings, "COMMAND_TIMEOUT", "30"));

                // Validate required parameters when not using connection string
                if (string.IsNullOrEmpty(config.Server))
                    throw new Exception($"SERVER parameter is required for {config.DatabaseType} route '{route.Name}'");
                if (string.IsNullOrEmpty(config.Database))
                    throw new Exception($"DATABASE parameter is required for {config.DatabaseType} route '{route.Name}'");
                if (string.IsNullOrEmpty(config.Username))
                    throw new Exception($"USERNAME parameter is required for {config.DatabaseType} route '{route.Name}'");
                if (string.IsNullOrEmpty(config.Password))
                    throw new Exception($"PASSWORD parameter is required for {config.DatabaseType} route '{route.Name}'");
            }

            return config;
        }

        private static string GetDefaultPort(string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "5432",
                "MARIADB" => "3306",
                "MYSQL" => "3306",
                "SQLSERVER" => "1433",
                "MSSQL" => "1433",
                _ => "5432"
            };
        }

        // Helper method to get the required NuGet package for a database type
        public static string GetRequiredNuGetPackage(string databaseType)
        {
            return databaseType?.ToUpper() switch
            {
                "POSTGRESQL" => "Npgsql",
                "MARIADB" => "MySql.Data",
                "MYSQL" => "MySql.Data",
                "SQLSERVER" => "Microsoft.Data.SqlClient",
                "MSSQL" => "Microsoft.Data.SqlClient",
                _ => throw new ArgumentException($"Unsupported database type: {databaseType}")
            };
        }

        // Helper method to list the supported database types
        public static string[] GetSupportedDatabaseTypes()
        {
            return new[]
            {
                "POSTGRESQL",
                "MARIADB", 
                "MYSQL",
                "SQLSERVER",
                "MSSQL"
            };
        }

        // Method to clear the table existence cache (useful for testing or manual cache management)
        public static void ClearTableExistenceCache()
        {
            _tableExistenceCache.Clear();
        }

        // Method to clear cache for a specific table
        public static void ClearTableExistenceCache(string tableName)
        {
            foreach (var key in _tableExistenceCache.Keys.Where(k => k.EndsWith(":" + tableName)))
            {
                _tableExistenceCache.TryRemove(key, out _);
            }
        }

        private string TableCacheKey(string tableName) => $"{_config.ConnectionString.GetHashCode():X8}:{tableName}";

        // Method to get cache status for debugging
        public static Dictionary<string, bool> GetTableExistenceCacheStatus()
        {
            return new Dictionary<string, bool>(_tableExistenceCache);
        }
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            // IEventBasedRoute: single call per pipeline event trigger — skip silently if offline
            if (Status.ConnectionState == RouteConnectionState.Disconnected ||
                Status.ConnectionState == RouteConnectionState.Reconnecting)
            {
                Log.Debug("SQLClient: Skipping event '{EventName}' on route '{Route}' — currently disconnected.",
                    eventName, Name);
                return;
            }

            if (!_events.TryGetValue(eventName, out var dbEvent))
                throw new ArgumentException($"Event '{eventName}' not found in route '{Name}'");

            try
            {
                var query = dbEvent.Query;

                // Apply parameter replacement if parameters are provided
                if (parameters != null)
                {
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                var result = await ExecuteCustomQueryAsync(query);

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopic = dbEvent.DestinationTopic;

                    // Get the triggering topic from parameters if available
                    string triggeringTopic = parameters?.TryGetValue("source_topic", out var topicObj) == true
                        ? topicObj?.ToString() ?? ""
                        : "";

                    // Map the triggering topic to the destination topic pattern
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, triggeringTopic);
                    
                    await PublishToTopic(mappedDestinationTopic, result);
                }
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                Status.RecordDisconnected();
                Log.Warning("SQLClient: Event '{EventName}' failed on route '{Route}': {Error}",
                    eventName, Name, ex.Message);
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public async Task StartAsync()
        {
            if (_isRunning) return;

            _isRunning = true;

            // Mark as connected — the TCP/auth connection will be established
            // lazily on the first query, which will call RecordConnected() again.
            Status.RecordConnected();

            _cancellationTokenSource.CancelAfter(-1); // No timeout

            // Start scheduled events
            var scheduledEvents = _events.Values.Where(e => e.Type == EventType.Scheduled);
            foreach (var scheduledEvent in scheduledEvents)
            {
                StartScheduledEvent(scheduledEvent);
            }

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "SQLClient",
                 "Start",
                $"Started event-based SQL route '{Name}' with {_events.Count} events"
            );
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;

            _isRunning = false;
            _cancellationTokenSource.Cancel();

            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            _scheduledTimers.Clear();

            // Mark as disconnected — no active connection pool at this point
            Status.RecordDisconnected();

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "SQLClient",
                "Stop",
                $"Stopped event-based SQL route '{Name}'"
            );
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (string.IsNullOrEmpty(dbEvent.Name))
                throw new ArgumentException("Event name cannot be null or empty");

            if (string.IsNullOrEmpty(dbEvent.Query))
                throw new ArgumentException("Event query cannot be null or empty");

            if (dbEvent.Type == EventType.Scheduled && string.IsNullOrEmpty(dbEvent.Schedule))
                throw new ArgumentException("Scheduled events must have a schedule interval");

            if (dbEvent.Type == EventType.Scheduled && string.IsNullOrEmpty(dbEvent.DestinationTopic))
                throw new ArgumentException("Scheduled events must have a destination topic");

            _events[dbEvent.Name] = dbEvent;

            // Start scheduled event if route is running
            if (_isRunning && dbEvent.Type == EventType.Scheduled)
            {
                StartScheduledEvent(dbEvent);
            }
        }

        public void RemoveEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException("Event name cannot be null or empty");

            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "SQLClient",
                    "RemoveEvent",
                    $"Event '{eventName}' not found in route '{Name}'"
                ).Wait();
                return;
            }

            // Stop scheduled timer if exists
            if (_scheduledTimers.TryGetValue(eventName, out var timer))
            {
                timer.Dispose();
                _scheduledTimers.Remove(eventName);
            }

            _events.Remove(eventName);
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "SQLClient",
                "RemoveEvent",
                $"Removed event '{eventName}' from route '{Name}'"
            ).Wait();
        }

        private void StartScheduledEvent(DatabaseEvent dbEvent)
        {
            if (_scheduledTimers.ContainsKey(dbEvent.Name))
            {
                _scheduledTimers[dbEvent.Name].Dispose();
            }

            var interval = ParseScheduleInterval(dbEvent.Schedule);
            var timer = new Timer(async _ =>
            {
                try { await ExecuteEventAsync(dbEvent.Name); }
                catch (ArgumentException) { } // Event no longer registered
            }, null, interval, interval);
            _scheduledTimers[dbEvent.Name] = timer;
        }

        private TimeSpan ParseScheduleInterval(string schedule)
        {
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new ArgumentException($"Invalid schedule format: {schedule}. Expected format: '10 SECONDS', '1 MINUTE', etc.");

            if (!int.TryParse(parts[0], out var value))
                throw new ArgumentException($"Invalid number in schedule: {parts[0]}");

            var unit = parts[1].ToUpper();
            return unit switch
            {
                "SECOND" or "SECONDS" => TimeSpan.FromSeconds(value),
                "MINUTE" or "MINUTES" => TimeSpan.FromMinutes(value),
                "HOUR" or "HOURS" => TimeSpan.FromHours(value),
                "DAYS" or "DAY" => TimeSpan.FromDays(value),
                _ => throw new ArgumentException($"Invalid time unit: {parts[1]}")
            };
        }

        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "SQLClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "SQLClient",
                    "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}"
                );
            }
        }

        private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
        {
            // Handle the "CLEAN:" prefix if present
            if (string.IsNullOrEmpty(cleanJson))
                return "{}";

            try
            {
                // Remove "CLEAN:" prefix if present
                if (cleanJson.StartsWith("CLEAN:"))
                {
                    cleanJson = cleanJson.Substring(6).Trim();
                }

                // Convert unquoted property names to quoted ones
                // This regex matches property names that are unquoted and adds quotes
                string result = cleanJson;

                // First, ensure all property names are quoted
                result = System.Text.RegularExpressions.Regex.Replace(result, @"(\w+):", "\"$1\":");

                // Replace unquoted string values with quoted ones
                // This is complex, so we'll use a different approach: replace any sequence of
                // word characters, spaces, slashes, underscores, or dashes that aren't already quoted
                // or in number format with quotes (but not for JSON structural elements like { } [ ])
                result = System.Text.RegularExpressions.Regex.Replace(result,
                    @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.\s]+)(?=\s*,|\s*})", ": \"$1\"");

                // Handle numeric and boolean values which don't need quotes
                result = System.Text.RegularExpressions.Regex.Replace(result,
                    @":\s*(\d+\.?\d*)(?=\s*,|\s*})", ": $1");
                result = System.Text.RegularExpressions.Regex.Replace(result,
                    @":\s*(true|false)(?=\s*,|\s*})", ": $1");
                result = System.Text.RegularExpressions.Regex.Replace(result,
                    @":\s*(null)(?=\s*,|\s*})", ": $1");

                // Validate the result by trying to parse it as JSON
                try
                {
                    JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(result);
                }
                catch (JsonReaderException ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "SQLClient",
                        "ConvertCleanJsonToProperJson",
                        $"JSON validation failed: {ex.Message}. Result: {result}"
                    ).Wait();
                    // If parsing fails, start again from the original and only quote property names and string-like values
                    result = cleanJson; // Start with the original

                    // First, ensure all property names are quoted
                    result = System.Text.RegularExpressions.Regex.Replace(result, @"(\w+):", "\"$1\":");

                    // Only quote unquoted values that would make sense as strings
                    // This prevents quoting numbers, booleans, null values
                    result = System.Text.RegularExpressions.Regex.Replace(result,
                        @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.\s]+)(?=\s*,|\s*})", ": \"$1\"");
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "SQLClient",
                    "ConvertCleanJsonToProperJson",
                    $"Error converting clean JSON in route '{Name}': {ex.Message}"
                ).Wait();
                return "{}";
            }
        }

    }

}

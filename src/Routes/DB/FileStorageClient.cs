/*
 * Stores JSON records in one file per table inside a configured folder, either as CSV rows or as
 * an indented JSON array, and reads them back with a key=value filter or, for JSON files, a query
 * object with filter, sort, skip, limit and projection. Each path comes from the file-name pattern
 * and is checked to stay under the storage folder before any file access. Reads and writes of one
 * path are serialized by a per-path semaphore kept in a static map, so separate instances that use
 * the same path also wait on each other. Named events run on demand or on timers started by
 * StartAsync. Each event either stores a "table"/"data" payload or runs a query, and the outcome
 * is published to a mapped broker topic.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
 using TalroTix.LOT;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB;

/// <summary>
/// The per-instance state is the config, the event table, a schema per table taken from the first
/// payload, and the timers. The event and schema maps are plain Dictionary instances without locks,
/// so calls that change them (AddEvent, RemoveEvent, StoreData on a new table) should not run at
/// the same time as each other or as StartAsync.
/// </summary>
public class FileStorageClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
    {
        // File locking to prevent concurrent write access
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();
        
        // Store event definitions
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        
        // Store schema information for each table/data type
        private readonly Dictionary<string, Dictionary<string, Type>> _schemaCache = new();
        
        // Store active timers
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        
        /// <summary>
        /// Fixed at construction; every path, format, timestamp, trimming and delimiter decision
        /// below reads it, so one instance never mixes CSV and JSON files.
        /// </summary>
        private readonly FileStorageConfig _config;
        /// <summary>
        /// Guards StartAsync and StopAsync so that a second Start or Stop in a row does nothing and
        /// cannot create timers twice.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Used only in log and exception texts for events; it plays no part in file names.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Records success or error for each StoreData call and connect or disconnect on StartAsync
        /// or StopAsync; queries and events update it only through the stores they run.
        /// </summary>
        public RouteStatus Status { get; } = new(20);

        /// <summary>
        /// Creates the storage folder at once, including any missing parent folders, so a folder
        /// that cannot be created fails construction instead of the first store.
        /// </summary>
        public FileStorageClient(FileStorageConfig config, string name)
        {
            _config = config;
            Name = name;
            
            // Ensure directory exists
            if (!Directory.Exists(_config.StorageDirectory))
            {
                // The folder is made only here; a folder removed later is not recreated by
                // StoreData.
                Directory.CreateDirectory(_config.StorageDirectory);
            }
        }

        // IStorableRoute implementation
        public void Store(string tableName, string data, Dictionary<string, ModelField>? fields = null)
        {
            // Blocks the caller until the async store finishes. Task.Wait rethrows a failure
            // wrapped in an AggregateException, not as the exception StoreData throws.
            StoreAsync(tableName, data, fields).Wait();
        }

        public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField>? fields = null)
        {
           // When fields are given, they restrict which flattened properties become columns or
           // keys; without them the whole payload is kept.
           await StoreData(tableName,payload,fields);
        }
        
        // Store data to file
        public async Task StoreData(string tableName, string data, Dictionary<string, ModelField>? fields = null)
        {
            // Steps in order: build and check the path, parse the payload as a JSON object, record
            // its schema once per table, then write in the configured format. Every failure,
            // including a path outside the folder or bad JSON, is logged with the table name,
            // counted on Status and rethrown unchanged.
            try
            {
                // Create file path using pattern
                string fileName = string.Format(_config.FileNamePattern, tableName);
                // Example: pattern "{0}.json", folder "data" and table "orders" give
                // data/orders.json. A rooted table such as "/tmp/x" makes Path.Combine return
                // "/tmp/x.json", and the check below rejects it.
                string filePath = Path.Combine(_config.StorageDirectory, fileName);
                // Runs before parsing or writing, so a table like "../x" is refused before
                // anything touches the disk.
                EnsureInsideStorage(filePath, tableName);
                
                // Parse JSON data
                var jObject = JsonConvert.DeserializeObject<JObject>(data);
                
                // Extract and cache schema
                if (!_schemaCache.ContainsKey(tableName))
                {
                    // Only the first payload stored for a table sets its schema, and this happens
                    // before the write. A write that then fails still leaves the schema cached,
                    // and later payloads with other properties never change it.
                    _schemaCache[tableName] = ExtractSchema(jObject);
                }
                
                // Save based on format
                if (_config.Format == FileStorageFormat.CSV)
                {
                    // Every value of Format other than CSV takes the JSON branch below.
                    await WriteDataToCsv(filePath, jObject, fields);
                }
                else // JSON format
                {
                    await WriteDataToJson(filePath, jObject, fields);
                }
                
                // Counted only after the file write has completed inside the per-file lock.
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "FileStorage",
                    $"Failed to store data: {ex.Message}",
                    $"Table: {tableName}");
                
                Status.RecordError();
                // The original exception reaches the caller; Store, called synchronously, sees it
                // inside an AggregateException.
                throw;
            }
        }

        // Query data from file storage - supports both CSV and JSON
        public async Task<JArray> QueryData(string tableName, string query)
        {
            // A table whose file does not exist yet returns an empty array without taking the file
            // lock. Otherwise the query is a comma-separated key=value string, read by the CSV or
            // JSON reader according to Format. Failures are logged with the query text and
            // rethrown but, unlike stores, are not counted on Status.
            try
            {
                // Create file path using pattern
                string fileName = string.Format(_config.FileNamePattern, tableName);
                string filePath = Path.Combine(_config.StorageDirectory, fileName);
                // The same containment check as for stores, so a query cannot read a file outside
                // the storage folder.
                EnsureInsideStorage(filePath, tableName);
                
                // No file exists yet
                if (!File.Exists(filePath))
                {
                    return new JArray();
                }
                
                // Load data based on format
                if (_config.Format == FileStorageFormat.CSV)
                {
                    // CSV rows come back as objects whose values are all strings, whatever types
                    // were stored.
                    return await QueryCsvData(filePath, query, tableName);
                }
                else // JSON format
                {
                    // JSON records come back with their stored types; the filter compares their
                    // text forms.
                    return await QueryJsonData(filePath, query);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "FileStorage",
                    $"Failed to query data: {ex.Message}",
                    $"Table: {tableName}, Query: {query}");
                
                throw;
            }
        }
        
        // Add support for advanced JSON querying capabilities
        public async Task<JArray> QueryJsonAdvanced(string tableName, string queryJson)
        {
            // The file is checked before the format. So with CSV format a missing file still
            // returns an empty array, and the InvalidOperationException is raised only once the
            // file exists.
            try
            {
                // Create file path using pattern
                string fileName = string.Format(_config.FileNamePattern, tableName);
                string filePath = Path.Combine(_config.StorageDirectory, fileName);
                EnsureInsideStorage(filePath, tableName);
                
                // No file exists yet
                if (!File.Exists(filePath))
                {
                    return new JArray();
                }
                
                // Only allow for JSON format
                if (_config.Format != FileStorageFormat.JSON)
                {
                    // Thrown inside the try, so it is logged with the table and query and then
                    // rethrown.
                    throw new InvalidOperationException("Advanced JSON querying is only supported for JSON format files");
                }
                
                // queryJson is a JSON object; see ApplyAdvancedFilters for the keys it reads and
                // their order.
                return await QueryJsonAdvancedInternal(filePath, queryJson);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "FileStorage",
                    $"Failed to execute advanced JSON query: {ex.Message}",
                    $"Table: {tableName}, Query: {queryJson}");
                
                throw;
            }
        }
        
        // A table name must not lead its file outside the storage folder
        private void EnsureInsideStorage(string filePath, string tableName)
        {
            // Both sides are resolved to full paths, and the folder gets exactly one trailing
            // separator, so "data" and "data/" both become ".../data/". Example: table "../x"
            // resolves to a sibling of data and fails the ordinal prefix test. The separator also
            // stops a sibling folder such as "data2" from passing as "data".
            if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(_config.StorageDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArgumentException($"Table name '{tableName}' leads outside the storage folder");
        }

        // Write data to CSV file
        private async Task WriteDataToCsv(string filePath, JObject data, Dictionary<string, ModelField>? fields)
        {
            // Prepare data lines
            StringBuilder csvContent = new StringBuilder();
            
            // Get headers from either model fields or JSON object
            var flattenedFields = fields != null && fields.Any() ? FlattenModelFields(fields) : null;
            // Column names are dotted paths, so {"a":{"b":1}} gives the column "a.b". When model
            // fields are supplied they define the columns even if the payload lacks some of them.
            var flattenedData = FlattenJObject(data);
            // headers is a fresh list, so adding the timestamp column below does not change the
            // flattened dictionaries.
            List<string> headers = flattenedFields?.Keys.ToList() ?? flattenedData.Keys.ToList();
            
            // Use a semaphore per file to prevent concurrent writes
            var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            // The same SemaphoreSlim(1,1) is shared by every reader and writer of this exact path
            // string across all instances. The semaphores stay in the static map once created.
            await semaphore.WaitAsync();
            
            try
            {
                // Add timestamp if configured and not already in fields, as a column of its own
                bool hasTimestampField = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
                // A timestamp column is added only if timestamps are enabled and neither the model
                // fields (any case) nor the payload's top-level keys already have "timestamp". The
                // value is the current UTC time in DateFormat.
                if (_config.IncludeTimestamp && !hasTimestampField && !flattenedData.ContainsKey("timestamp"))
                {
                    flattenedData["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat);
                    headers.Add("timestamp");
                }
                
                // Check if we need to write headers
                bool writeHeaders = !File.Exists(filePath) || new FileInfo(filePath).Length == 0;
                
                // The header row is written only when the file is missing or empty. Later appends
                // do not compare their columns with the existing header, so every row of a table
                // must use the same fields in the same order to line up.
                if (writeHeaders)
                {
                    csvContent.AppendLine(string.Join(_config.CsvDelimiter, headers));
                }
                
                // One cell per header in header order. A header with no matching flattened key,
                // such as a model field missing from the payload, gives an empty cell, so the
                // number of cells always equals the number of headers.
                List<string> values = headers.Select(header =>
                {
                    if (flattenedData.TryGetValue(header, out var value))
                    {
                        // Nested arrays and other non-string tokens become compact JSON, which is
                        // then quoted if it holds the delimiter, for example [1,2] becomes
                        // "[1,2]".
                        return FormatValueForCsv(JToken.FromObject(value));
                    }
                    return "";
                }).ToList();
                
                // The header (if any) and the row are written in one append. CSV files are always
                // appended to; AppendToExisting and MaxRecordsPerFile are not applied to them.
                csvContent.AppendLine(string.Join(_config.CsvDelimiter, values));
                
                // Write or append to file
                await File.AppendAllTextAsync(filePath, csvContent.ToString());
            }
            finally
            {
                // Released in finally so that a failed append does not leave the path locked for
                // every later reader and writer.
                semaphore.Release();
            }
        }
        
        // Write data to JSON file
        private async Task WriteDataToJson(string filePath, JObject data, Dictionary<string, ModelField>? fields)
        {
            // Prepare data object to store
            JObject objectToStore;
            
            // Apply fields if provided
            if (fields != null && fields.Any())
            {
                // With model fields, only flattened keys named by a field are kept, and they are
                // stored flat: payload {"a":{"b":1}} with nested field a.b is stored as {"a.b":1}.
                // Field names absent from the payload are simply left out.
                var flattenedFields = FlattenModelFields(fields);
                var flattenedData = FlattenJObject(data);
                
                // Create new JObject with only the required fields
                objectToStore = new JObject();
                foreach (var field in flattenedFields)
                {
                    if (flattenedData.TryGetValue(field.Key, out var value))
                    {
                        objectToStore[field.Key] = JToken.FromObject(value);
                    }
                }
            }
            else
            {
                // Without fields the parsed payload is stored as is, keeping its nested objects;
                // the timestamp below is added straight to it.
                objectToStore = data;
            }
            
            // Add timestamp if configured and not already in fields
            bool hasTimestampField = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
            // The same rule as for CSV: no timestamp when a model field or a top-level key is
            // already named timestamp.
            if (_config.IncludeTimestamp && !hasTimestampField && !objectToStore.ContainsKey("timestamp"))
            {
                objectToStore["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat);
            }
            
            // Use a semaphore per file to prevent concurrent writes
            var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            // The lock covers the whole read, change and rewrite cycle, so two stores to one file
            // cannot both read the old array and lose a record.
            await semaphore.WaitAsync();
            
            try
            {
                // Starting from an empty array means that with AppendToExisting off, each store
                // replaces the file with a one-record array.
                JArray jsonArray = new JArray();
                
                // Read existing file if needed
                if (_config.AppendToExisting && File.Exists(filePath))
                {
                    var existingContent = await File.ReadAllTextAsync(filePath);
                    // An empty or whitespace-only file counts as no records.
                    if (!string.IsNullOrWhiteSpace(existingContent))
                    {
                        try
                        {
                            // Any content that JArray.Parse rejects, such as a top-level object,
                            // is turned into an InvalidDataException. The lock is still released
                            // by the finally, and StoreData logs the failure.
                            jsonArray = JArray.Parse(existingContent);
                        }
                        catch (JsonReaderException ex)
                        {
                            // An unreadable file fails the store rather than being overwritten
                            throw new InvalidDataException($"Existing file '{filePath}' could not be read: {ex.Message}", ex);
                        }
                    }
                }
                
                // Add new data
                jsonArray.Add(objectToStore);
                
                // Limit number of records if configured
                if (_config.MaxRecordsPerFile > 0 && jsonArray.Count > _config.MaxRecordsPerFile)
                {
                    // Remove oldest records
                    int recordsToRemove = jsonArray.Count - _config.MaxRecordsPerFile;
                    // Oldest records sit at the front, so the surplus is removed from index 0.
                    // Example: limit 3, file holds 3, one added makes 4, so one is removed and the
                    // newest 3 remain. A limit of 0 or less turns trimming off.
                    for (int i = 0; i < recordsToRemove; i++)
                    {
                        jsonArray.RemoveAt(0);
                    }
                }
                
                // Write back to file
                string jsonOutput = JsonConvert.SerializeObject(jsonArray, Formatting.Indented);
                // The whole array is serialized indented and the file is rewritten in full on
                // every store, so write time grows with the record count.
                await File.WriteAllTextAsync(filePath, jsonOutput);
            }
            finally
            {
                semaphore.Release();
            }
        }
        
        // Flatten nested JObject for easier field extraction
        private Dictionary<string, object> FlattenJObject(JObject jObject, string prefix = "")
        {
            // Recurses only into JSON objects. Arrays and scalar values are leaves, and an empty
            // nested object adds no key. Example: {"a":{"b":1},"c":[1]} gives "a.b" to 1 and "c"
            // to [1].
            var result = new Dictionary<string, object>();
            
            foreach (var property in jObject.Properties())
            {
                string propName = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
                
                // The values stored are the original JTokens, not copies.
                if (property.Value is JObject nestedObject)
                {
                    // Recursively flatten nested objects
                    var nestedResult = FlattenJObject(nestedObject, propName);
                    foreach (var nested in nestedResult)
                    {
                        // When a literal property name equals a dotted path, e.g. "a.b" beside
                        // {"a":{"b":2}}, whichever comes later in property order wins.
                        result[nested.Key] = nested.Value;
                    }
                }
                else
                {
                    // Add leaf property
                    result[propName] = property.Value;
                }
            }
            
            return result;
        }
        
        // Flatten model fields for easier processing
        private Dictionary<string, ModelField> FlattenModelFields(Dictionary<string, ModelField> fields, string prefix = "")
        {
            // Builds the same dotted paths as FlattenJObject so that field names and payload keys
            // can be matched directly.
            var result = new Dictionary<string, ModelField>();
            
            foreach (var field in fields)
            {
                string fieldName = string.IsNullOrEmpty(prefix) ? field.Key : $"{prefix}.{field.Key}";
                
                // A field marked nested but with no child fields is kept as a leaf under its own
                // name.
                if (field.Value.IsNested && field.Value.Fields.Any())
                {
                    // Process nested fields
                    var nestedFields = FlattenModelFields(field.Value.Fields, fieldName);
                    foreach (var nestedField in nestedFields)
                    {
                        result[nestedField.Key] = nestedField.Value;
                    }
                }
                else
                {
                    // Add leaf field
                    result[fieldName] = field.Value;
                }
            }
            
            return result;
        }

        // Query CSV data from file
        private async Task<JArray> QueryCsvData(string filePath, string query, string tableName)
        {
            // Reads the CSV file under the path's lock and turns each data row into an object
            // keyed by the header names.
            JArray result = new JArray();
            
            // Use a semaphore per file to prevent concurrent writes
            var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            
            try
            {
                // Checked again under the lock, since the check in QueryData ran before waiting
                // for it.
                if (!File.Exists(filePath))
                {
                    return result;
                }
                
                // Read all lines from the file
                string[] lines = await File.ReadAllLinesAsync(filePath);
                
                // Need at least headers row
                if (lines.Length < 2)
                {
                    // A file with only a header line, or a single line, yields no rows.
                    return result;
                }
                
                // Parse headers (first line)
                string[] headers = lines[0].Split(_config.CsvDelimiter);
                
                // Apply query filtering
                bool applyFilter = !string.IsNullOrWhiteSpace(query);
                // An empty or whitespace query means no filtering; otherwise ParseSimpleQuery
                // gives exact-match conditions.
                Dictionary<string, string> filterConditions = applyFilter ? ParseSimpleQuery(query) : new Dictionary<string, string>();
                
                // Process data rows (skip header row)
                for (int i = 1; i < lines.Length; i++)
                {
                    // A quoted value is read back without its quotes and with doubled quotes undone.
                    string[] values = lines[i].Split(_config.CsvDelimiter)
                        .Select(v => v.Length > 1 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\"\"", "\"") : v).ToArray();
                    
                    // Splitting is a plain split on the delimiter, so a line whose quoted value
                    // holds the delimiter splits into too many parts. Such a line, like any line
                    // whose cell count differs from the header count, is left out.
                    if (values.Length == headers.Length)
                    {
                        // Create JObject for this row
                        var rowObject = new JObject();
                        bool includeRow = true;
                        
                        // Add each field to the row object
                        for (int j = 0; j < headers.Length; j++)
                        {
                            // Every cell is stored as a string, so a number written as 5 reads
                            // back as "5".
                            rowObject[headers[j]] = values[j];
                            
                            // Apply filter if needed
                            if (applyFilter && filterConditions.ContainsKey(headers[j]) && 
                                values[j] != filterConditions[headers[j]])
                            {
                                // The comparison is an ordinal string match on the unquoted cell.
                                // A condition whose key is not a header is never tested, so it
                                // does not exclude rows.
                                includeRow = false;
                                break;
                            }
                        }
                        
                        // When the row is excluded, the partly built rowObject is discarded.
                        if (includeRow)
                        {
                            result.Add(rowObject);
                        }
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
            
            return result;
        }
        
        // Query JSON data from file
        private async Task<JArray> QueryJsonData(string filePath, string query)
        {
            // Use a semaphore per file to prevent concurrent writes
            var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            // Reading under the same lock as WriteDataToJson means a query never sees a
            // half-written file from this process.
            await semaphore.WaitAsync();
            
            try
            {
                if (!File.Exists(filePath))
                {
                    return new JArray();
                }
                
                // Read all text from the file
                string jsonContent = await File.ReadAllTextAsync(filePath);
                
                // Parse JSON
                JArray allData;
                
                // Accepts either the array written by this class or a file holding a single
                // object, wrapping the object in an array. Content that parses as neither returns
                // an empty array instead of an error.
                try
                {
                    // Try to parse as array first
                    allData = JsonConvert.DeserializeObject<JArray>(jsonContent);
                }
                catch
                {
                    // If not an array, try to parse as a single object
                    try
                    {
                        var singleObject = JsonConvert.DeserializeObject<JObject>(jsonContent);
                        allData = new JArray { singleObject };
                    }
                    catch
                    {
                        // If both fail, return empty array
                        return new JArray();
                    }
                }
                
                // No filtering needed if no query
                if (string.IsNullOrWhiteSpace(query))
                {
                    // With no query, the parsed records are returned without any copying or
                    // filtering.
                    return allData;
                }
                
                // Apply simple filter
                var filterConditions = ParseSimpleQuery(query);
                var filteredData = new JArray();
                
                // Each element is cast to JObject, so an array element that is not an object
                // throws; QueryData logs and rethrows that.
                foreach (JObject item in allData)
                {
                    bool includeItem = true;
                    
                    foreach (var condition in filterConditions)
                    {
                        // Only top-level keys are compared, using the token's text. Records stored
                        // through model fields have flat keys such as "a.b", so "a.b=1" matches
                        // them, but nested payloads stored without fields cannot be reached this
                        // way. A missing key excludes the record.
                        if (!item.ContainsKey(condition.Key) || 
                            item[condition.Key].ToString() != condition.Value)
                        {
                            includeItem = false;
                            break;
                        }
                    }
                    
                    if (includeItem)
                    {
                        filteredData.Add(item);
                    }
                }
                
                return filteredData;
            }
            finally
            {
                semaphore.Release();
            }
        }
        
        // Advanced JSON query implementation
        private async Task<JArray> QueryJsonAdvancedInternal(string filePath, string queryJson)
        {
            // Use a semaphore per file to prevent concurrent writes
            var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            // Loading follows the same lock and parse fallbacks as QueryJsonData; the difference
            // is that the query is a JSON object instead of key=value text.
            await semaphore.WaitAsync();
            
            try
            {
                if (!File.Exists(filePath))
                {
                    return new JArray();
                }
                
                // Read all text from the file
                string jsonContent = await File.ReadAllTextAsync(filePath);
                
                // Parse JSON
                JArray allData;
                
                try
                {
                    // Try to parse as array first
                    allData = JsonConvert.DeserializeObject<JArray>(jsonContent);
                }
                catch
                {
                    // If not an array, try to parse as a single object
                    try
                    {
                        var singleObject = JsonConvert.DeserializeObject<JObject>(jsonContent);
                        allData = new JArray { singleObject };
                    }
                    catch
                    {
                        // If both fail, return empty array
                        return new JArray();
                    }
                }
                
                // No filtering needed if no query
                if (string.IsNullOrWhiteSpace(queryJson))
                {
                    return allData;
                }
                
                // An empty or whitespace queryJson has already returned every record above.
                try
                {
                    // Parse query JSON
                    var query = JsonConvert.DeserializeObject<JObject>(queryJson);
                    
                    // Apply advanced filters
                    return ApplyAdvancedFilters(allData, query);
                }
                catch (JsonReaderException ex)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "FileStorage",
                        $"Invalid JSON query format: {ex.Message}",
                        $"Query: {queryJson}");
                    
                    // The query text is logged here, and the caller turns the error into an
                    // ArgumentException without keeping the original as its inner exception.
                    // QueryJsonAdvanced logs it a second time.
                    throw new ArgumentException($"Invalid JSON query format: {ex.Message}");
                }
            }
            finally
            {
                semaphore.Release();
            }
        }
        
        // Apply advanced filters to JSON data
        private JArray ApplyAdvancedFilters(JArray data, JObject query)
        {
            // Stages run in a fixed order: filter, sort, skip, limit, projection. Example:
            // {"filter":{"age":{"$gte":18}},"sort":{"age":-1},"skip":10,"limit":5,"projection":{"name":1}}
            // returns records 11 to 15 by descending age, each with only name.
            JArray result = data.DeepClone() as JArray;
            
            // Apply filters if present
            if (query.ContainsKey("filter"))
            {
                // A "filter" that is not an object becomes null through the as-cast, and
                // ApplyFilters then returns the records unfiltered.
                result = ApplyFilters(result, query["filter"] as JObject);
            }
            
            // Apply sorting if present
            if (query.ContainsKey("sort"))
            {
                result = ApplySort(result, query["sort"]);
            }
            
            // Apply skip if present
            if (query.ContainsKey("skip") && query["skip"].Type == JTokenType.Integer)
            {
                // Only a JSON integer is honoured; "skip":"5" is ignored. A skip at or past the
                // record count gives an empty array, and zero or a negative value changes nothing.
                int skip = query["skip"].Value<int>();
                if (skip > 0)
                {
                    var skippedResult = new JArray();
                    for (int i = skip; i < result.Count; i++)
                    {
                        skippedResult.Add(result[i]);
                    }
                    result = skippedResult;
                }
            }
            
            // Apply limit if present
            if (query.ContainsKey("limit") && query["limit"].Type == JTokenType.Integer)
            {
                // Applied after skip, so it counts records that remain. A limit of 0 or less, or
                // one not below the count, leaves the result unchanged.
                int limit = query["limit"].Value<int>();
                if (limit > 0 && result.Count > limit)
                {
                    var limitedResult = new JArray();
                    for (int i = 0; i < limit; i++)
                    {
                        limitedResult.Add(result[i]);
                    }
                    result = limitedResult;
                }
            }
            
            // Apply projection if present
            if (query.ContainsKey("projection"))
            {
                // Projection runs last so filter and sort can still use fields that the projection
                // drops.
                result = ApplyProjection(result, query["projection"]);
            }
            
            return result;
        }
        
        // Apply advanced filters
        private JArray ApplyFilters(JArray data, JObject filters)
        {
            // All conditions must hold for a record to be kept, and an empty filter object keeps
            // every record.
            if (filters == null)
                return data;
                
            JArray result = new JArray();
            
            // Elements are cast to JObject, so a stored element that is not an object throws here.
            foreach (JObject item in data)
            {
                bool matches = true;
                
                // Check each filter condition
                foreach (var filter in filters.Properties())
                {
                    // The loop stops at the first failed condition, so later conditions are not
                    // evaluated for that record.
                    if (!EvaluateFilter(item, filter.Name, filter.Value))
                    {
                        matches = false;
                        break;
                    }
                }
                
                if (matches)
                {
                    result.Add(item);
                }
            }
            
            return result;
        }
        
        // Evaluate a single filter condition
        private bool EvaluateFilter(JObject item, string field, JToken filterValue)
        {
            // A missing field fails every condition, including $ne and $nin, so {"x":{"$ne":1}}
            // also drops records that lack x. Only top-level property names are looked up.
            if (!item.ContainsKey(field))
                return false;
                
            JToken itemValue = item[field];
            
            // Handle operators
            if (filterValue is JObject obj)
            {
                // An object value is read as a set of operators that must all hold. An
                // unrecognized key is ignored, so a plain object such as {"city":"X"} does not
                // test equality and matches every record that has the field.
                foreach (var prop in obj.Properties())
                {
                    switch (prop.Name)
                    {
                        case "$eq":
                            // DeepEquals compares type and value, so the integer 1 and the string
                            // "1" differ.
                            if (!JToken.DeepEquals(itemValue, prop.Value))
                                return false;
                            break;
                            
                        case "$ne":
                            if (JToken.DeepEquals(itemValue, prop.Value))
                                return false;
                            break;
                            
                        case "$gt":
                            // CompareValues returns false for types it cannot order. Each range
                            // operator then fails, so {"$gt":5} never matches the string "7".
                            if (!CompareValues(itemValue, prop.Value, out int gtResult) || gtResult <= 0)
                                return false;
                            break;
                            
                        case "$gte":
                            if (!CompareValues(itemValue, prop.Value, out int gteResult) || gteResult < 0)
                                return false;
                            break;
                            
                        case "$lt":
                            if (!CompareValues(itemValue, prop.Value, out int ltResult) || ltResult >= 0)
                                return false;
                            break;
                            
                        case "$lte":
                            if (!CompareValues(itemValue, prop.Value, out int lteResult) || lteResult > 0)
                                return false;
                            break;
                            
                        case "$in":
                            // The array holds allowed values; a non-array value skips this check,
                            // which leaves the record matching.
                            if (prop.Value is JArray inArray)
                            {
                                if (!inArray.Any(v => JToken.DeepEquals(v, itemValue)))
                                    return false;
                            }
                            break;
                            
                        case "$nin":
                            // Same rule as $in with the result reversed: any equal element rejects
                            // the record, and a non-array value skips the check.
                            if (prop.Value is JArray ninArray)
                            {
                                if (ninArray.Any(v => JToken.DeepEquals(v, itemValue)))
                                    return false;
                            }
                            break;
                            
                        case "$regex":
                            // Only string fields can match. The pattern is the operator value's
                            // text, used without options, and an invalid pattern throws out of the
                            // query.
                            if (itemValue.Type != JTokenType.String || 
                                !Regex.IsMatch(itemValue.ToString(), prop.Value.ToString()))
                                return false;
                            break;
                    }
                }
            }
            else
            {
                // Simple equality check
                if (!JToken.DeepEquals(itemValue, filterValue))
                    return false;
            }
            
            return true;
        }
        
        // Compare JToken values (handling different types)
        private bool CompareValues(JToken value1, JToken value2, out int result)
        {
            // Orders two tokens when their types allow it and reports through the return value
            // whether they were comparable; result stays 0 when they were not.
            result = 0;
            
            try
            {
                if (value1.Type == JTokenType.Integer && value2.Type == JTokenType.Integer)
                {
                    // Two integers are compared as long, so large values keep full precision.
                    result = value1.Value<long>().CompareTo(value2.Value<long>());
                    return true;
                }
                else if ((value1.Type is JTokenType.Float or JTokenType.Integer) && (value2.Type is JTokenType.Float or JTokenType.Integer))
                {
                    // A mix of integer and float is compared as double, e.g. 3 against 2.5 gives
                    // 1.
                    result = value1.Value<double>().CompareTo(value2.Value<double>());
                    return true;
                }
                else if (value1.Type == JTokenType.String && value2.Type == JTokenType.String)
                {
                    // string.Compare with two arguments uses the current culture, not ordinal
                    // order.
                    result = string.Compare(value1.Value<string>(), value2.Value<string>());
                    return true;
                }
                else if (value1.Type == JTokenType.Date && value2.Type == JTokenType.Date)
                {
                    result = value1.Value<DateTime>().CompareTo(value2.Value<DateTime>());
                    return true;
                }
                
                // Any other pairing, such as a number against a string or a boolean against
                // anything, is not comparable.
                return false;
            }
            catch
            {
                // A conversion that throws is also reported as not comparable instead of failing
                // the query.
                return false;
            }
        }
        
        // Apply sorting
        private JArray ApplySort(JArray data, JToken sortConfig)
        {
            if (sortConfig == null)
                return data;
                
            // Works on a copy, so the array passed in keeps its order.
            JArray result = data.DeepClone() as JArray;
            
            // Handle sorting by field(s)
            if (sortConfig is JObject sortObj)
            {
                // List of fields to sort by with their direction
                var sortList = new List<(string field, int direction)>();
                
                // Keys are applied in the property order of the sort object, e.g.
                // {"age":-1,"name":1} sorts by age descending and breaks ties by name.
                foreach (var prop in sortObj.Properties())
                {
                    // Only the sign of the direction matters, since the comparison is multiplied
                    // by it. 0 makes that key have no effect, and a value that cannot convert to
                    // int throws.
                    int direction = prop.Value.Value<int>(); // 1 for ascending, -1 for descending
                    sortList.Add((prop.Name, direction));
                }
                
                // Sort the JArray
                var sortedData = result.Cast<JObject>().ToList();
                // List.Sort is not stable, so records equal on every key may change their relative
                // order.
                sortedData.Sort((a, b) =>
                {
                    foreach (var (field, direction) in sortList)
                    {
                        // A missing field becomes null, which CompareJTokens puts before any
                        // value, so those records come first ascending and last descending.
                        JToken valueA = a.ContainsKey(field) ? a[field] : null;
                        JToken valueB = b.ContainsKey(field) ? b[field] : null;
                        
                        int comparison = CompareJTokens(valueA, valueB);
                        if (comparison != 0)
                        {
                            return comparison * direction;
                        }
                    }
                    
                    return 0;
                });
                
                // Convert back to JArray
                result = new JArray(sortedData);
            }
            else if (sortConfig is JArray sortArray && sortArray.Count == 2 && 
                     sortArray[0].Type == JTokenType.String)
            {
                // Simple sorting by single field: ["field", 1] or ["field", -1]
                string field = sortArray[0].Value<string>();
                // Used when the array form ["field", 1] or ["field", -1] is given.
                int direction = sortArray[1].Value<int>(); // 1 for ascending, -1 for descending
                
                var sortedData = result.Cast<JObject>().ToList();
                sortedData.Sort((a, b) =>
                {
                    JToken valueA = a.ContainsKey(field) ? a[field] : null;
                    JToken valueB = b.ContainsKey(field) ? b[field] : null;
                    
                    return CompareJTokens(valueA, valueB) * direction;
                });
                
                // Convert back to JArray
                result = new JArray(sortedData);
            }
            
            // Any other sort shape, such as a string or an array of another length, returns the
            // copy unsorted.
            return result;
        }
        
        // Compare JToken values for sorting
        private int CompareJTokens(JToken a, JToken b)
        {
            // Nulls come first so that records missing the sort field group together.
            if (a == null && b == null)
                return 0;
                
            if (a == null)
                return -1;
                
            if (b == null)
                return 1;
                
            try
            {
                // Same type rules as CompareValues, but every other pairing falls back to
                // comparing text. For example 10 against "9" compares "10" with "9" and sorts 10
                // first, and a failed conversion uses the same fallback.
                if (a.Type == JTokenType.Integer && b.Type == JTokenType.Integer)
                {
                    return a.Value<long>().CompareTo(b.Value<long>());
                }
                else if ((a.Type is JTokenType.Float or JTokenType.Integer) && (b.Type is JTokenType.Float or JTokenType.Integer))
                {
                    return a.Value<double>().CompareTo(b.Value<double>());
                }
                else if (a.Type == JTokenType.String && b.Type == JTokenType.String)
                {
                    return string.Compare(a.Value<string>(), b.Value<string>());
                }
                else if (a.Type == JTokenType.Date && b.Type == JTokenType.Date)
                {
                    return a.Value<DateTime>().CompareTo(b.Value<DateTime>());
                }
                
                // Default comparison using string representation
                return string.Compare(a.ToString(), b.ToString());
            }
            catch
            {
                // Default comparison using string representation
                return string.Compare(a.ToString(), b.ToString());
            }
        }
        
        // Apply projection (select specific fields)
        private JArray ApplyProjection(JArray data, JToken projection)
        {
            // A null projection returns the records as they are.
            if (projection == null)
                return data;
                
            // Starts empty: a projection that is neither an object nor an array returns an array
            // with no records.
            JArray result = new JArray();
            
            // Handle inclusion/exclusion projection
            if (projection is JObject projObj)
            {
                bool includeFields = true;
                HashSet<string> fields = new HashSet<string>();
                HashSet<string> excludedFields = new HashSet<string>();
                
                foreach (var prop in projObj.Properties())
                {
                    // A value of 1 marks a field to include and 0 one to exclude. Other numbers
                    // are ignored, and a value that cannot convert to int throws.
                    if (prop.Value.Value<int>() == 1)
                    {
                        // Inclusion mode
                        includeFields = true;
                        fields.Add(prop.Name);
                    }
                    else if (prop.Value.Value<int>() == 0)
                    {
                        // Exclusion mode for this field
                        excludedFields.Add(prop.Name);
                    }
                }
                
                foreach (JObject item in data)
                {
                    JObject newItem = new JObject();
                    
                    // Include mode - only take specified fields
                    if (includeFields && fields.Count > 0)
                    {
                        // Inclusion mode applies as soon as any field is marked 1, and any
                        // exclusions are then ignored. Example: {"name":1,"age":0} returns only
                        // name.
                        foreach (var field in fields)
                        {
                            if (item.ContainsKey(field))
                            {
                                newItem[field] = item[field];
                            }
                        }
                    }
                    else
                    {
                        // Exclude mode - take all fields except excluded ones
                        foreach (var prop in item.Properties())
                        {
                            // Reached when no field is marked 1: each record keeps all properties
                            // except those marked 0.
                            if (!excludedFields.Contains(prop.Name))
                            {
                                newItem[prop.Name] = prop.Value;
                            }
                        }
                    }
                    
                    result.Add(newItem);
                }
            }
            else if (projection is JArray projArray)
            {
                // Array of field names to include
                var fields = new HashSet<string>(projArray.Select(f => f.Value<string>()));
                
                // The array form lists the names to keep; each element must convert to a string,
                // and names a record lacks are skipped.
                foreach (JObject item in data)
                {
                    JObject newItem = new JObject();
                    
                    foreach (var field in fields)
                    {
                        if (item.ContainsKey(field))
                        {
                            newItem[field] = item[field];
                        }
                    }
                    
                    // Each record still yields an object, even an empty one, so the record count
                    // does not change.
                    result.Add(newItem);
                }
            }
            
            return result;
        }
        
        // Parse query into key-value pairs
        private Dictionary<string, string> ParseSimpleQuery(string query)
        {
            // Example: "status=open, owner = ann" gives status to "open" and owner to "ann", with
            // spaces around keys and values trimmed.
            var result = new Dictionary<string, string>();
            
            if (string.IsNullOrWhiteSpace(query))
                return result;
            
            // Simple parsing of key=value pairs separated by commas
            foreach (var pair in query.Split(','))
            {
                var keyValue = pair.Split('=');
                // A pair needs exactly one '=', so "url=a=b" or a bare "open" is dropped. A value
                // cannot contain a comma, and a repeated key keeps its last value.
                if (keyValue.Length == 2)
                {
                    result[keyValue[0].Trim()] = keyValue[1].Trim();
                }
            }
            
            return result;
        }

        // Format a value for CSV output (handle commas, quotes, etc.)
        private string FormatValueForCsv(JToken value)
        {
            // Strings are written as their raw text, other tokens as compact JSON. The value is
            // quoted, with inner quotes doubled, when it holds the delimiter, a quote or a line
            // feed. Example: He said "hi" becomes "He said ""hi""".
            if (value == null)
                return "";
                
            // A string is written as its text, not as a JSON string literal.
            string text = value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
            
            // Handle special characters by quoting the value if needed
            if (text.Contains(_config.CsvDelimiter) || 
                text.Contains("\"") || 
                text.Contains("\n"))
            {
                // Escape any quotes and wrap in quotes
                return $"\"{text.Replace("\"", "\"\"")}\"";
            }
            
            return text;
        }

        // Extract schema information from JSON data
        private Dictionary<string, Type> ExtractSchema(JObject data)
        {
            // Records the top-level property types only: nested objects, arrays and nulls are
            // typed as string, JSON integers as int, floats as double.
            Dictionary<string, Type> schema = new Dictionary<string, Type>();
            
            foreach (var property in data.Properties())
            {
                Type propType = typeof(string);
                
                // Determine type based on JToken type
                if (property.Value.Type == JTokenType.Integer)
                    propType = typeof(int);
                else if (property.Value.Type == JTokenType.Float)
                    propType = typeof(double);
                else if (property.Value.Type == JTokenType.Boolean)
                    propType = typeof(bool);
                else if (property.Value.Type == JTokenType.Date)
                    propType = typeof(DateTime);
                
                schema[property.Name] = propType;
            }
            
            // Add timestamp field if configured
            if (_config.IncludeTimestamp && !schema.ContainsKey("timestamp"))
            {
                // The timestamp that stores may add is recorded as a string, matching its
                // formatted text.
                schema["timestamp"] = typeof(string);
            }
            
            return schema;
        }

        // Get file storage configuration from RouteProvider
        public static FileStorageConfig GetFileStorageConfig(RouteProvider route)
        {
            // Look for FILE_STORAGE_CONFIG with specific storage configuration
            RouteConfig configSetting = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            // If not found, check if we're using a generic SOURCE_CONFIG
            if (configSetting == null)
            {
                // SOURCE_CONFIG is used only when no FILE_STORAGE_CONFIG exists, and matching
                // ignores case; the first match of each type wins.
                configSetting = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SOURCE_CONFIG", StringComparison.OrdinalIgnoreCase));
                if (configSetting == null)
                {
                    throw new Exception($"FILE_STORAGE_CONFIG not found in route {route.Name}");
                }
            }
            
            // Get format setting
            FileStorageFormat format = Enum.Parse<FileStorageFormat>(
                RouteHandler.GetResolvedSetting(configSetting.Settings, "FORMAT", "JSON"), 
                ignoreCase: true);
                
            // Get file pattern
            string defaultPattern = format == FileStorageFormat.CSV ? "{0}.csv" : "{0}.json";
            // When no FORMAT is set the default is JSON and the pattern "{0}.json". The format
            // name is parsed ignoring case, and an unknown name throws from Enum.Parse.
            string filePattern = RouteHandler.GetResolvedSetting(configSetting.Settings, "FILE_PATTERN", defaultPattern);
            
            // Ensure we have exactly one {0} placeholder for the pattern
            if (filePattern.Contains("{1}") && !filePattern.Contains("{0}"))
            {
                // Replace {1} with {0} if that's what was configured
                filePattern = filePattern.Replace("{1}", "{0}");
            }
            
            // A pattern that uses only {1} is rewritten to {0}, e.g. "log_{1}.txt" becomes
            // "log_{0}.txt"; at format time only index 0 is supplied. APPEND, INCLUDE_TIMESTAMP
            // and MAX_RECORDS must parse as bool and int, or this throws FormatException.
            return new FileStorageConfig
            {
                StorageDirectory = RouteHandler.GetResolvedSetting(configSetting.Settings, "STORAGE_DIR", "data"),
                Format = format,
                FileNamePattern = filePattern,
                AppendToExisting = bool.Parse(RouteHandler.GetResolvedSetting(configSetting.Settings, "APPEND", "true")),
                DateFormat = RouteHandler.GetResolvedSetting(configSetting.Settings, "DATE_FORMAT", "yyyy-MM-dd HH:mm:ss"),
                CsvDelimiter = RouteHandler.GetResolvedSetting(configSetting.Settings, "CSV_DELIMITER", ","),
                IncludeTimestamp = bool.Parse(RouteHandler.GetResolvedSetting(configSetting.Settings, "INCLUDE_TIMESTAMP", "true")),
                MaxRecordsPerFile = int.Parse(RouteHandler.GetResolvedSetting(configSetting.Settings, "MAX_RECORDS", "10000"))
            };
        }

        #region IEventBasedRoute Implementation

        /// <summary>
        /// Executes a specific event with replacement values - File Storage CRUD operations with {$PARAMETER} syntax
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            // An unknown event name throws before the try, so it is not logged here.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in FileStorage route '{Name}'");
            }

            // A query that contains both table: and data: (quoted or not) is treated as a store;
            // otherwise it is a query. In the query branch, the whole parameter-replaced text is
            // then passed to QueryData as its key=value filter. JSON text usually has no pair with
            // exactly one '=', so it usually returns every record of the table.
            try
            {
                // Replace parameters in the query JSON
                string query = dbEvent.Query;
                if (parameters != null)
                {
                    // Parameters are replaced before the store or query decision, so replaced
                    // values can affect which branch runs.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // Check if this is a full CRUD operation (table, data) or just a query operation
                if (Regex.IsMatch(query, @"table""?\s*:") && Regex.IsMatch(query, @"data""?\s*:"))
                {
                    // This is a store/insert operation
                    var result = await ExecuteStoreOperationAsync(query);
                    
                    // If destination topic is configured, publish the result
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // The result is published only when a destination topic is set; otherwise
                        // the store's success JSON is dropped.
                        string sourcePattern = dbEvent.SourceTopic;
                        string destinationPattern = dbEvent.DestinationTopic;
                        
                        // Get the source topic from parameters for proper multi-wildcard mapping
                        string sourceTopic = parameters?.TryGetValue("source_topic", out object? sourceTopicObj) == true 
                            ? sourceTopicObj?.ToString() ?? "" 
                            : "";
                        
                        // source_topic comes from the parameters, and an empty string is used when
                        // it is missing, as for timer runs.
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourcePattern, destinationPattern, sourceTopic);
                        await PublishToTopic(mappedTopic, result);
                    }
                }
                else
                {
                    // This is a query operation - parse the query to determine what to do
                    string tableName = "";
                    
                    // Handle CLEAN: prefixed queries
                    if (query.StartsWith("CLEAN:"))
                    {
                        // The table name comes from a "table" property of the CLEAN or plain JSON
                        // query. Failing that, it comes from the event name lowercased with
                        // "query", "all", "events" and "event" removed in that order, e.g.
                        // "QueryAllOrders" gives "orders", and "default" when nothing remains.
                        // Parse failures are only logged as warnings.
                        string cleanJson = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                        try
                        {
                            var jsonQuery = JsonConvert.DeserializeObject<JObject>(cleanJson);
                            if (jsonQuery.ContainsKey("table"))
                                tableName = jsonQuery["table"].ToString();
                        }
                        catch (Exception ex)
                        {
                            // If JSON parsing fails, fall back to the event name
                            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(FileStorageClient), nameof(ExecuteEventAsync), $"CLEAN query parsing failed: {ex.Message}");
                        }
                    }
                    // Handle direct JSON queries
                    else if (query.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            // Escaped quotes are undone before parsing, so a query with \" around
                            // its names can still give its table.
                            var jsonQuery = JsonConvert.DeserializeObject<JObject>(query.Replace("\\\"", "\""));
                            if (jsonQuery.ContainsKey("table"))
                                tableName = jsonQuery["table"].ToString();
                        }
                        catch (Exception ex)
                        {
                            // If JSON parsing fails, fall back to the event name
                            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(FileStorageClient), nameof(ExecuteEventAsync), $"JSON parsing failed: {ex.Message}. Query: {query}");
                        }
                    }
                    
                    // If we still don't have a table name, derive it from the event name
                    if (string.IsNullOrEmpty(tableName))
                    {
                        // For file storage, use the event name as the filename or a simple extraction
                        tableName = eventName.ToLowerInvariant()
                            .Replace("query", "")
                            .Replace("all", "")
                            .Replace("events", "")
                            .Replace("event", "")
                            .Trim();
                        
                        // If still empty, use a default
                        if (string.IsNullOrEmpty(tableName))
                            tableName = "default";
                    }
                    
                    // Execute the query using the existing QueryData method
                    var result = await QueryData(tableName, query);
                    
                    // Always publish the result (even if empty) when destination topic is configured
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // With a destination set, the query result is published even when it is an
                        // empty array.
                        string sourcePattern = dbEvent.SourceTopic;
                        string destinationPattern = dbEvent.DestinationTopic;
                        
                        // Get the source topic from parameters for proper multi-wildcard mapping
                        string sourceTopic = parameters?.TryGetValue("source_topic", out object? sourceTopicObj) == true 
                            ? sourceTopicObj?.ToString() ?? "" 
                            : "";
                        
                        var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourcePattern, destinationPattern, sourceTopic);
                        // The array is serialized unindented, unlike the indented file contents.
                        await PublishToTopic(mappedTopic, JsonConvert.SerializeObject(result));
                    }
                }
            }
            catch (Exception ex)
            {
                // Store and query failures are logged here with the event and route names, then
                // rethrown to the caller or the timer.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), nameof(ExecuteEventAsync), $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gets all available events for this route
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            // Returns the live values view of the dictionary, so AddEvent or RemoveEvent during
            // enumeration makes the enumeration throw.
            return _events.Values;
        }

        /// <summary>
        /// Starts the route and any scheduled events
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning) return;

            _isRunning = true;
            // Marked connected before the timers start.
            Status.RecordConnected();

            // Start any scheduled events
            foreach (var kvp in _events)
            {
                var eventName = kvp.Key;
                var dbEvent = kvp.Value;

                // Only scheduled events with a schedule text get a timer, and only events present
                // now. Events added after StartAsync run on a schedule only after a Stop and a new
                // Start.
                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    // Parse schedule and create timer
                    var interval = ParseScheduleToSeconds(dbEvent.Schedule);
                    // A schedule that ParseScheduleToSeconds cannot read gives 0 or less and
                    // silently gets no timer.
                    if (interval > 0)
                    {
                        // Due time zero runs the event at once and then every interval. A run that
                        // lasts longer than the interval can overlap the next one, which the file
                        // locks then serialize.
                        var timer = new Timer(async _ =>
                                            {
                                                try
                                                {
                                                    // Runs without parameters, so the event's
                                                    // placeholders are not replaced and source_topic is
                                                    // empty.
                                                    await ExecuteEventAsync(eventName);
                                                }
                                                catch (Exception)
                                                {
                                                    // Already logged by ExecuteEventAsync
                                                }
                                            }, 
                                            null, 
                                            TimeSpan.Zero, 
                                            TimeSpan.FromSeconds(interval));
                        // Keyed by event name so that RemoveEvent can find and dispose the timer.
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(FileStorageClient), nameof(StartAsync), $"Started event-based FileStorage route '{Name}'");
        }

        /// <summary>
        /// Stops the route and all scheduled events
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;

            _isRunning = false;

            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                // Disposing stops future ticks; a callback that is already running continues until
                // it finishes.
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            // Marked disconnected only after all timers are gone.
            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(FileStorageClient), nameof(StopAsync), $"Stopped event-based FileStorage route '{Name}'");
        }

        /// <summary>
        /// Adds or updates an event definition
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            // An event with the same name replaces the old one. A running timer keeps its old
            // interval, but each tick looks up the event by name and so runs the new query.
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// Removes an event
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            // The timer is stopped only when an event was actually removed.
            if (_events.Remove(eventName))
            {
                // Also stop any scheduled timer
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Executes store operations - files can create non-existent files/directories automatically
        /// </summary>
        private async Task<string> ExecuteStoreOperationAsync(string query)
        {
            // Converts a CLEAN query to JSON first, then requires top-level "table" and "data"
            // properties.
            try
            {
                // Handle CLEAN: prefixed store queries
                string jsonQuery = query;
                if (query.StartsWith("CLEAN:"))
                {
                    jsonQuery = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                }

                // Parse the query to extract filename and data for store operations
                var query_json = JsonConvert.DeserializeObject<JObject>(jsonQuery);
                
                if (!query_json.ContainsKey("table") || !query_json.ContainsKey("data"))
                {
                    throw new Exception("Store operation must contain 'table' and 'data' fields");
                }

                string tableName = query_json["table"].ToString();
                // data must be a JSON object, since StoreData parses it as one. It is passed on as
                // text, without model fields, so the whole object is stored.
                var dataToStore = query_json["data"];

                // Store the data using the route's StoreData method
                await StoreData(tableName, dataToStore.ToString());

                // Return success result
                var result = new
                {
                    success = true,
                    table = tableName,
                    stored_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    format = _config.Format.ToString()
                };

                // The success JSON carries the table, a UTC time in milliseconds and the format
                // name; a failure throws instead, so a false success is never produced.
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), nameof(ExecuteStoreOperationAsync), $"Error executing store operation in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Publishes data to a specific MQTT topic by injecting it into the broker
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            // Publish errors are logged and not rethrown, so a stored or queried event does not
            // fail because publishing failed.
            try
            {
                // Use the static StationRuntime to publish the message to the broker
                StationRuntime.SendPublishOfTopic(topic, payload, "FileStorageClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parses a schedule string into interval seconds
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            // Simple schedule parsing - supports "X seconds", "X minutes", "X hours", "X days"
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            // Needs exactly a whole number and a unit, e.g. "5 minutes" gives 300. "every 5
            // minutes" (three parts) or "1.5 hours" (not an int) gives 0.
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out int value))
                return 0;

            // Units are case-insensitive and accept singular or plural. Any other unit gives 0,
            // and a zero or negative number also yields 0 or less, which StartAsync skips.
            return parts[1].ToLowerInvariant() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 0
            };
        }

        #endregion
    }

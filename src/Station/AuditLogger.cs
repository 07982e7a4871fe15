/*
 * Records audit entries for operations, either as begin/end pairs tracked by ID or as single
 * completed entries, and appends them in batches to one file per UTC day under the base path.
 * Records pass from the public entry points into a concurrent queue and may also be published one
 * by one to MQTT. A timer or a full queue drains that queue under a shared lock into WriteRecords.
 * When encryption is on, each batch becomes one AES-GCM block whose offset, size and nonce go into
 * a JSON .meta sidecar next to the data file. Initialize must run first, and Shutdown flushes,
 * closes the file and allows re-initialization.
 */
using Newtonsoft.Json;
using Serilog;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Station
{
    /// <summary>
    /// Audit logging module for CyleLix with field-level encryption support.
    /// Provides compliance logging for who did what, when, by which user/operator.
    ///
    /// Key Management:
    /// 1. Environment variable CALROREL_AUDIT_KEY (base64 encoded 32-byte key)
    /// 2. Key file configured relative to the base path
    /// 3. Derived from machine-specific identifier (development only, not secure in production)
    /// </summary>
    public static class AuditLogger
    {
        // Lock object for thread safety
        private static readonly object _lock = new();

        // Audit configuration
        private static AuditConfig _config;
        /// <summary>
        /// Set by Initialize even when auditing is disabled and cleared by Shutdown. Every public
        /// entry point checks it together with the Enabled flag before touching the queue or files.
        /// </summary>
        private static bool _initialized = false;

        // Encryption
        private static byte[] _encryptionKey;
        /// <summary>
        /// One of environment, file or derived, set as each key source is tried. It is logged at
        /// startup and copied into newly created daily metadata.
        /// </summary>
        private static string _keySource;

        // In-flight operations being tracked
        private static ConcurrentDictionary<Guid, AuditRecord> _pendingOperations = new();

        // Record buffer for batching
        private static ConcurrentQueue<AuditRecord> _recordBuffer = new();
        /// <summary>
        /// Calls FlushBuffer on a thread-pool thread every FlushIntervalSeconds, with the first
        /// call one interval after start.
        /// </summary>
        private static Timer _flushTimer;

        // Current file handling
        private static string _currentDate;
        /// <summary>
        /// Append handle for the current day's data file. It is null before the first write and
        /// after CloseCurrentFile, and SaveMetadata treats null as the signal to compute the
        /// checksum.
        /// </summary>
        private static FileStream _currentFile;
        /// <summary>
        /// In-memory copy of the current day's .meta file, rewritten to disk after every batch.
        /// </summary>
        private static AuditFileMetadata _currentMetadata;

        /// <summary>
        /// Initialize the audit logger with configuration
        /// </summary>
        public static void Initialize(AuditConfig config = null)
        {
            lock (_lock)
            {
                // Repeat calls are ignored until Shutdown clears the flag, so a different config
                // passed while initialized has no effect.
                if (_initialized) return;

                _config = config ?? new AuditConfig();

                if (!_config.Enabled)
                {
                    Log.Information("Audit logging is disabled");
                    // Marked initialized so later Initialize calls return early, while the other
                    // entry points stop at the Enabled check.
                    _initialized = true;
                    return;
                }

                try
                {
                    // Ensure audit directory exists
                    var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
                    Directory.CreateDirectory(auditDir);

                    // Initialize encryption key
                    if (_config.Encryption.Enabled)
                    {
                        // Resolved once here. If no source gives a usable key, GetEncryptionKey
                        // throws, and the catch below logs and rethrows.
                        _encryptionKey = GetEncryptionKey();
                    }

                    // Start flush timer for buffered records
                    _flushTimer = new Timer(
                        FlushBuffer,
                        null,
                        TimeSpan.FromSeconds(_config.Encryption.FlushIntervalSeconds),
                        TimeSpan.FromSeconds(_config.Encryption.FlushIntervalSeconds));

                    // Set only after the directory, key and timer are ready, so an exception above
                    // leaves the flag false and Initialize can be called again.
                    _initialized = true;
                    Log.Information("AuditLogger initialized. Encryption: {Encryption}, KeySource: {KeySource}",
                        _config.Encryption.Enabled, _keySource);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to initialize AuditLogger");
                    throw;
                }
            }
        }

        /// <summary>
        /// Get encryption key from various sources
        /// </summary>
        private static byte[] GetEncryptionKey()
        {
            // 1. Try environment variable first
            var envKey = Environment.GetEnvironmentVariable(_config.Encryption.KeyEnvironmentVariable);
            // Sources are tried in order: environment variable, key file, then derived key. A
            // source that is missing, not base64 or the wrong length falls through to the next.
            if (!string.IsNullOrEmpty(envKey))
            {
                try
                {
                    _keySource = "environment";
                    var envKeyBytes = Convert.FromBase64String(envKey);
                    // 16, 24 and 32 bytes are the key sizes AES accepts, giving AES-128, AES-192
                    // or AES-256.
                    if (envKeyBytes.Length is 16 or 24 or 32)
                        return envKeyBytes;
                    Log.Warning("CALROREL_AUDIT_KEY does not decode to a 16, 24 or 32 byte key");
                }
                catch
                {
                    Log.Warning("CALROREL_AUDIT_KEY is not valid base64");
                }
            }

            // 2. Try key file
            var keyFilePath = Path.Combine(StationRuntime.CFBasePath, _config.Encryption.KeyFilePath);
            // The key file path is resolved against the base path, and its content is trimmed
            // before decoding, so a trailing newline is tolerated.
            if (File.Exists(keyFilePath))
            {
                try
                {
                    var keyContent = File.ReadAllText(keyFilePath).Trim();
                    _keySource = "file";
                    // Keys that do not decode to 16, 24 or 32 bytes fall through to the derived
                    // key.
                    var fileKeyBytes = Convert.FromBase64String(keyContent);
                    if (fileKeyBytes.Length is 16 or 24 or 32)
                        return fileKeyBytes;
                    Log.Warning("audit.key file does not decode to a 16, 24 or 32 byte key");
                }
                catch
                {
                    Log.Warning("audit.key file is not valid base64");
                }
            }

            // 3. Fall back to derived key (development only)
            if (_config.Encryption.AllowDerivedKey)
            {
                if (_config.Encryption.WarnOnDerivedKey)
                {
                    Log.Warning(
                        "Using derived audit encryption key. For production, set {EnvVar} or create {KeyFile}",
                        _config.Encryption.KeyEnvironmentVariable,
                        _config.Encryption.KeyFilePath);
                }

                // The derived key is deterministic for a given machine identifier and base path,
                // so files written earlier on the same machine and path can still be decrypted
                // after a restart.
                _keySource = "derived";
                return DeriveKey();
            }

            // Reached when no configured source yields a valid key and derivation is not allowed.
            // Initialize logs and rethrows this.
            throw new InvalidOperationException("No encryption key available and derived key is not allowed");
        }

        /// <summary>
        /// Derive encryption key from machine identifier (development only)
        /// </summary>
        private static byte[] DeriveKey()
        {
            // Use machine-specific identifier + base path + "CalrorelAudit" salt
            var machineId = GetMachineIdentifier();
            // Putting the base path in the salt gives two installations on the same machine
            // different keys.
            var salt = Encoding.UTF8.GetBytes("CalrorelAudit_v1_" + StationRuntime.CFBasePath);

            // PBKDF2 with SHA-256 and 100000 iterations stretches the machine identifier into key
            // material.
            using var pbkdf2 = new Rfc2898DeriveBytes(
                machineId,
                salt,
                iterations: 100000,
                HashAlgorithmName.SHA256);

            // The derived key is always 32 bytes, while environment or file keys may also be 16 or
            // 24 bytes.
            return pbkdf2.GetBytes(32); // 256-bit key for AES-256-GCM
        }

        /// <summary>
        /// Get machine-specific identifier for key derivation
        /// </summary>
        private static string GetMachineIdentifier()
        {
            // Identifier sources are tried in order: Windows MachineGuid, /etc/machine-id, then
            // host name plus processor count, and any exception yields the host name plus a fixed
            // suffix. On the last two paths, a change in host name or processor count changes the
            // derived key.
            try
            {
                // On Windows: use machine GUID from registry
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Cryptography");
                    // A missing registry key or value gives null through the null-conditional
                    // chain and falls through to the next source.
                    var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrEmpty(machineGuid))
                        return machineGuid;
                }

                // Fallback: use /etc/machine-id on Linux
                if (File.Exists("/etc/machine-id"))
                    return File.ReadAllText("/etc/machine-id").Trim();

                // Otherwise: use hostname + CPU count
                return Environment.MachineName + "_" + Environment.ProcessorCount;
            }
            catch
            {
                return Environment.MachineName + "_fallback";
            }
        }

        /// <summary>
        /// Check if category is enabled
        /// </summary>
        public static bool IsCategoryEnabled(string category)
        {
            // Returns false for every category before initialization or when auditing is disabled.
            if (!_initialized || !_config.Enabled)
                return false;

            // Matching is case-insensitive, and a null or unlisted category hits the discard arm
            // and is treated as enabled. For example, MQTTPublish maps to the MqttPublish flag,
            // while an unlisted name is always audited.
            return category?.ToLowerInvariant() switch
            {
                "commands" => _config.Categories.Commands,
                "authentication" => _config.Categories.Authentication,
                "authorization" => _config.Categories.Authorization,
                "routes" => _config.Categories.Routes,
                "models" => _config.Categories.Models,
                "actions" => _config.Categories.Actions,
                "assets" => _config.Categories.Assets,
                "users" => _config.Categories.Users,
                "env" => _config.Categories.Env,
                "secrets" => _config.Categories.Secrets,
                "mqttpublish" => _config.Categories.MqttPublish,
                "mqttsubscribe" => _config.Categories.MqttSubscribe,
                _ => true
            };
        }

        /// <summary>
        /// Begin tracking an operation that will be logged (returns operation ID)
        /// </summary>
        public static Guid BeginOperation(
            string operationName,
            string operationCategory,
            string sourceType,
            string operatorName,
            string ipAddress,
            string details = null)
        {
            // Guid.Empty means nothing is tracked. EndOperation returns at once for it, so callers
            // need not check whether auditing is on.
            if (!_initialized || !_config.Enabled || !IsCategoryEnabled(operationCategory))
                return Guid.Empty;

            var record = new AuditRecord
            {
                Id = Guid.NewGuid(),
                StartTime = DateTime.UtcNow,
                OperationName = operationName,
                OperationCategory = operationCategory,
                SourceType = sourceType,
                Operator = operatorName ?? "unknown",
                IPAddress = ipAddress ?? "unknown",
                Details = details
            };

            // The record waits in the pending dictionary, outside the write queue, until
            // EndOperation with this ID removes it.
            _pendingOperations[record.Id] = record;
            return record.Id;
        }

        /// <summary>
        /// Complete a pending operation and log it
        /// </summary>
        public static void EndOperation(Guid operationId, bool success, string resultDetails = null)
        {
            if (operationId == Guid.Empty)
                return;

            // TryRemove makes completion one-shot: a second EndOperation with the same ID, or an
            // unknown ID, finds nothing and writes no record.
            if (_pendingOperations.TryRemove(operationId, out var record))
            {
                record.EndTime = DateTime.UtcNow;
                // Duration is in whole milliseconds, truncated by the cast; for example, a start
                // and end 1.2507 seconds apart give 1250.
                record.DurationMs = (long)(record.EndTime.Value - record.StartTime).TotalMilliseconds;
                record.Result = success ? "Success" : "Failure";

                if (!string.IsNullOrEmpty(resultDetails))
                {
                    // Result details are appended to any begin details with a separator, so begin
                    // details a and result details b become a | b.
                    record.Details = string.IsNullOrEmpty(record.Details)
                        ? resultDetails
                        : record.Details + " | " + resultDetails;
                }

                EnqueueRecord(record);
            }
        }

        /// <summary>
        /// Log an operation directly (single record, not tracked)
        /// </summary>
        public static void LogOperation(
            string operationName,
            string operationCategory,
            string sourceType,
            string operatorName,
            string ipAddress,
            bool success,
            string details = null,
            long? durationMs = null)
        {
            if (!_initialized || !_config.Enabled || !IsCategoryEnabled(operationCategory))
                return;

            var now = DateTime.UtcNow;
            // With a duration, the start time is back-dated from now, so durationMs 500 gives a
            // StartTime 500 ms before EndTime. Without one, both times equal now and DurationMs is
            // 0.
            var record = new AuditRecord
            {
                Id = Guid.NewGuid(),
                StartTime = durationMs.HasValue
                    ? now.AddMilliseconds(-durationMs.Value)
                    : now,
                EndTime = now,
                DurationMs = durationMs ?? 0,
                OperationName = operationName,
                OperationCategory = operationCategory,
                SourceType = sourceType,
                Operator = operatorName ?? "unknown",
                IPAddress = ipAddress ?? "unknown",
                Result = success ? "Success" : "Failure",
                Details = details
            };

            EnqueueRecord(record);
        }

        /// <summary>
        /// Add a record to the buffer
        /// </summary>
        private static void EnqueueRecord(AuditRecord record)
        {
            // Every record is queued for disk whatever the MQTT settings are; the MQTT copy is an
            // extra publish.
            _recordBuffer.Enqueue(record);

            // If MQTT streaming enabled, publish immediately (async)
            if (_config.MqttStreamingEnabled)
            {
                // Each record is published on its own thread-pool task, so MQTT order may differ
                // from queue order and a publish failure does not affect the disk write.
                _ = Task.Run(() => PublishToMqtt(record));
            }

            // If buffer is full, flush immediately
            if (_recordBuffer.Count >= _config.Encryption.MaxBufferRecords)
            {
                // Reaching MaxBufferRecords starts a background flush instead of waiting for the
                // timer. One burst may start several such tasks, and any that run after the queue
                // is drained return at the emptiness check.
                _ = Task.Run(() => FlushBuffer(null));
            }
        }

        /// <summary>
        /// Flush buffered records to disk
        /// </summary>
        private static void FlushBuffer(object state)
        {
            // Quick exit without taking the lock when nothing is queued.
            if (_recordBuffer.IsEmpty)
                return;

            // The shared lock serialises timer, size-triggered and shutdown flushes, so one thread
            // at a time touches the file and metadata. Shutdown already holds it and re-enters,
            // which C# locks allow.
            lock (_lock)
            {
                try
                {
                    var recordsToWrite = new List<AuditRecord>();

                    // Drains everything queued at this moment, including records added while
                    // waiting for the lock, and the whole batch becomes one encrypted block.
                    while (_recordBuffer.TryDequeue(out var record))
                    {
                        recordsToWrite.Add(record);
                    }

                    // Another flush may have drained the queue between the emptiness check and
                    // getting the lock.
                    if (recordsToWrite.Count == 0)
                        return;

                    WriteRecords(recordsToWrite);
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than thrown, since this runs on timer and
                    // thread-pool threads.
                    Log.Error(ex, "Failed to flush audit buffer");
                }
            }
        }

        /// <summary>
        /// Write records to encrypted/unencrypted file
        /// </summary>
        private static void WriteRecords(List<AuditRecord> records)
        {
            // The UTC date picks the daily file, so rotation happens at UTC midnight.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);

            // Rotate to new file if date changed
            if (_currentDate != today || _currentFile == null)
            {
                // Closing first saves the previous day's metadata, with its checksum, before the
                // date and handles are replaced.
                CloseCurrentFile();
                _currentDate = today;

                var filePath = Path.Combine(auditDir, $"audit-{today}.enc");
                var metadataPath = Path.Combine(auditDir, $"audit-{today}.meta");

                // Load existing metadata if file exists
                if (File.Exists(metadataPath))
                {
                    // Reusing existing metadata after a restart keeps the block list and record
                    // count in step with blocks already in the appended file.
                    _currentMetadata = JsonConvert.DeserializeObject<AuditFileMetadata>(
                        File.ReadAllText(metadataPath));
                }
                else
                {
                    _currentMetadata = new AuditFileMetadata { Date = today, KeySource = _keySource };
                }

                // Append mode starts the position at the end of the existing file, which the block
                // offsets below rely on. FileShare.Read lets others read the file while it is
                // being written.
                _currentFile = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            }

            // Serialize records to JSON lines
            var jsonLines = new StringBuilder();
            foreach (var record in records)
            {
                // One compact JSON object per line, so a decrypted block splits into records on
                // newlines.
                jsonLines.AppendLine(JsonConvert.SerializeObject(record, Formatting.None));
            }

            var plaintext = Encoding.UTF8.GetBytes(jsonLines.ToString());

            // Encryption needs both the setting and a key. Otherwise the batch is written as plain
            // JSON lines and no block entry is added to the metadata.
            if (_config.Encryption.Enabled && _encryptionKey != null)
            {
                // AES-256-GCM encryption
                var nonce = new byte[12]; // 96 bits for GCM
                // Each block gets a fresh random 96-bit nonce, since GCM requires that a nonce
                // never repeat under one key.
                RandomNumberGenerator.Fill(nonce);

                using var aesGcm = new AesGcm(_encryptionKey, 16); // 16-byte tag
                // GCM ciphertext is the same length as the plaintext, and integrity comes from the
                // separate 16-byte tag.
                var ciphertext = new byte[plaintext.Length];
                var tag = new byte[16];

                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

                // Write encrypted block: [Length][Nonce][Ciphertext][Tag]
                var blockData = new byte[4 + 12 + ciphertext.Length + 16];
                // The block holds a 4-byte ciphertext length in the machine's byte order from
                // BitConverter, the 12-byte nonce at offset 4, the ciphertext from offset 16, then
                // the tag. For a 300-byte batch the block is 4 + 12 + 300 + 16 = 332 bytes, with
                // the tag at offset 316.
                BitConverter.GetBytes(ciphertext.Length).CopyTo(blockData, 0);
                nonce.CopyTo(blockData, 4);
                ciphertext.CopyTo(blockData, 16);
                tag.CopyTo(blockData, 16 + ciphertext.Length);

                // Position is read before writing so the metadata offset points at this block's
                // length prefix.
                var offset = _currentFile.Position;
                _currentFile.Write(blockData, 0, blockData.Length);
                // Flushing per block puts each batch on disk before its metadata entry is saved.
                _currentFile.Flush();

                // The nonce is stored both inside the block and, base64-encoded, in the metadata
                // entry.
                _currentMetadata.Blocks.Add(new AuditBlock
                {
                    Offset = offset,
                    Length = blockData.Length,
                    IV = Convert.ToBase64String(nonce),
                    Records = records.Count
                });

                _currentMetadata.RecordCount += records.Count;
            }
            else
            {
                // Unencrypted (fallback)
                _currentFile.Write(plaintext, 0, plaintext.Length);
                _currentFile.Flush();
                // RecordCount grows on both paths, so it counts all records in the file, encrypted
                // or not.
                _currentMetadata.RecordCount += records.Count;
            }

            // Saved after every batch while the file is still open, so no checksum is computed
            // here.
            SaveMetadata();
        }

        /// <summary>
        /// Save metadata to disk
        /// </summary>
        private static void SaveMetadata()
        {
            // Nothing to save until a first write has set up a day's metadata.
            if (_currentMetadata == null || string.IsNullOrEmpty(_currentDate))
                return;

            try
            {
                var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
                var metadataPath = Path.Combine(auditDir, $"audit-{_currentDate}.meta");
                var filePath = Path.Combine(auditDir, $"audit-{_currentDate}.enc");

                // Calculate file checksum on close
                if (_currentFile == null && File.Exists(filePath))
                {
                    // The SHA-256 checksum covers the whole data file and is computed only when
                    // the handle is null, as inside CloseCurrentFile. Saves made while the file is
                    // open keep whatever checksum an earlier close stored.
                    using var sha256 = SHA256.Create();
                    using var stream = File.OpenRead(filePath);
                    var hash = sha256.ComputeHash(stream);
                    _currentMetadata.Checksum = Convert.ToBase64String(hash);
                }

                File.WriteAllText(metadataPath,
                    JsonConvert.SerializeObject(_currentMetadata, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and swallowed, so a metadata write error does
                // not interrupt flushing.
                Log.Debug(ex, "Failed to save audit metadata");
            }
        }

        /// <summary>
        /// Close current audit file
        /// </summary>
        private static void CloseCurrentFile()
        {
            // With no open file, only the metadata save below runs.
            if (_currentFile != null)
            {
                _currentFile.Flush();
                _currentFile.Close();
                _currentFile.Dispose();
                _currentFile = null;
            }
            // Runs after the handle is set to null, so SaveMetadata sees a closed file and records
            // the checksum.
            SaveMetadata();
        }


        /// <summary>
        /// Publish audit record to MQTT using StationRuntime's method
        /// </summary>
        private static void PublishToMqtt(AuditRecord record)
        {
            try
            {
                // Serialised separately from the disk batch, so each MQTT message carries exactly
                // one record.
                var payload = JsonConvert.SerializeObject(record, Formatting.None);

                // Encrypt if configured
                if (_config.MqttEncrypted && _encryptionKey != null)
                {
                    // Uses the same key and nonce size as disk blocks, with a fresh nonce per
                    // message. The result is sent as JSON with base64 iv, ct and tag fields
                    // instead of the binary block layout.
                    var nonce = new byte[12];
                    RandomNumberGenerator.Fill(nonce);

                    var plaintext = Encoding.UTF8.GetBytes(payload);
                    using var aesGcm = new AesGcm(_encryptionKey, 16);
                    var ciphertext = new byte[plaintext.Length];
                    var tag = new byte[16];

                    aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

                    var encryptedPayload = new
                    {
                        iv = Convert.ToBase64String(nonce),
                        ct = Convert.ToBase64String(ciphertext),
                        tag = Convert.ToBase64String(tag)
                    };

                    payload = JsonConvert.SerializeObject(encryptedPayload);
                }

                // Publish through StationRuntime
                StationRuntime.SendPublishOfTopic(
                    _config.MqttTopic,
                    payload,
                    "AuditLogger",
                    0,
                    false
                );
            }
            catch (Exception ex)
            {
                // Publish errors are logged at debug level and dropped; the record is still in the
                // disk queue.
                Log.Debug(ex, "Failed to publish audit record to MQTT");
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                // Stopping the timer before the final flush prevents further scheduled flushes
                // after shutdown.
                _flushTimer?.Dispose();
                // FlushBuffer re-enters the lock this thread already holds, and the remaining
                // queue is written before the file is closed.
                FlushBuffer(null);
                CloseCurrentFile();
                // Clearing the flag lets Initialize run again and makes the public entry points
                // ignore calls until then.
                _initialized = false;
            }
        }

        /// <summary>
        /// Cleanup old audit files based on retention policy
        /// </summary>
        public static void CleanupOldFiles()
        {
            if (!_initialized || !_config.Enabled)
                return;

            try
            {
                var auditDir = Path.Combine(StationRuntime.CFBasePath, _config.AuditDirectory);
                // Files dated before now minus RetentionDays are deleted; with RetentionDays 30, a
                // file dated 31 days back is removed.
                var cutoffDate = DateTime.UtcNow.AddDays(-_config.RetentionDays);

                foreach (var file in Directory.GetFiles(auditDir, "audit-*.enc"))
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    // The name without its extension, audit-YYYY-MM-DD, is 16 characters long, and
                    // the 10 characters from index 6 are the date. Shorter names are skipped.
                    if (fileName.Length >= 16) // audit-YYYY-MM-DD
                    {
                        var dateStr = fileName.Substring(6, 10);
                        // Names whose date part does not parse are left alone.
                        if (DateTime.TryParse(dateStr, out var fileDate) && fileDate < cutoffDate)
                        {
                            File.Delete(file);
                            // The matching .meta sidecar is deleted along with its data file.
                            var metaFile = Path.ChangeExtension(file, ".meta");
                            if (File.Exists(metaFile))
                                File.Delete(metaFile);

                            Log.Information("Deleted old audit file: {File}", fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error stops the scan and is logged, and files already deleted stay deleted.
                Log.Error(ex, "Failed to cleanup old audit files");
            }
        }

    }
}

/*
 * Reads the per-day audit files in the audit directory, which defaults to logs/audit under the
 * station base path. Each day has an audit-<date>.enc file of AES-GCM blocks, each holding
 * newline-separated JSON records, and an audit-<date>.meta JSON file with counts and a checksum.
 * DecryptAuditFile is the only method that decrypts; QueryAuditRecords filters its output and
 * ExportToJson writes it to disk. GetStatistics and VerifyIntegrity use only the metadata and a
 * SHA-256 hash of the encrypted file, so they need no key. Every file path is built through
 * ResolveAuditPath, which rejects a date that would resolve outside the audit directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace TalroTix.Station
{
    /// <summary>
    /// Decryption utilities for audit trail files (used by CLI commands)
    /// </summary>
    public static class AuditEncryption
    {
        /// <summary>
        /// Decrypt and read all audit records from a file
        /// </summary>
        public static List<AuditRecord> DecryptAuditFile(string date, string key, string? auditDirectory = null)
        {
            var records = new List<AuditRecord>();
            // The key must be Base64, and its decoded length must be one AesGcm accepts: 16, 24 or
            // 32 bytes, with 32 for AES-256. A non-Base64 string throws FormatException here,
            // before any file is opened.
            var keyBytes = Convert.FromBase64String(key);

            var dir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            // Both paths are checked before use. A date such as "a/../../b" throws
            // ArgumentException instead of naming a file outside the directory.
            var filePath = ResolveAuditPath(dir, $"audit-{date}.enc");
            var metadataPath = ResolveAuditPath(dir, $"audit-{date}.meta");

            // A missing .enc file is an error here, unlike a missing .meta file, which is not
            // required for decryption.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Audit file not found: {filePath}");
            }

            // Load metadata if exists
            if (File.Exists(metadataPath))
            {
                var metadataJson = File.ReadAllText(metadataPath);
                var metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metadataJson);
            }

            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Read all blocks
            while (fileStream.Position < fileStream.Length)
            {
                // Read block length (4 bytes)
                var lengthBytes = new byte[4];
                // Each block on disk is a 4-byte length, a 12-byte IV, that many ciphertext bytes
                // and a 16-byte tag. For example, a block with 200 ciphertext bytes takes 4 + 12 +
                // 200 + 16 = 232 bytes.
                var read = fileStream.Read(lengthBytes, 0, 4);
                // When fewer than 4 bytes remain, the loop ends without error, so a trailing
                // partial header is ignored. Short reads after a full header throw instead.
                if (read != 4) break;

                // BitConverter uses the machine's byte order, so the writer and the reader must
                // agree on it.
                var length = BitConverter.ToInt32(lengthBytes, 0);

                // Read IV (12 bytes)
                var iv = new byte[12];
                if (fileStream.Read(iv, 0, 12) != 12)
                {
                    throw new InvalidDataException("Invalid audit file format: missing IV");
                }

                // Read ciphertext
                var ciphertext = new byte[length];
                // GCM does not change the data length, so this one length sizes both the
                // ciphertext buffer and the plaintext buffer.
                if (fileStream.Read(ciphertext, 0, length) != length)
                {
                    throw new InvalidDataException("Invalid audit file format: truncated ciphertext");
                }

                // Read tag (16 bytes)
                var tag = new byte[16];
                if (fileStream.Read(tag, 0, 16) != 16)
                {
                    throw new InvalidDataException("Invalid audit file format: missing tag");
                }

                // Decrypt block
                using var aesGcm = new AesGcm(keyBytes, 16);
                var plaintext = new byte[length];
                // Decrypt checks the tag before writing plaintext. A wrong key or altered bytes
                // throws a CryptographicException, which aborts the whole file, and records
                // already read from earlier blocks are not returned.
                aesGcm.Decrypt(iv, ciphertext, tag, plaintext);

                // Parse records from block
                var json = Encoding.UTF8.GetString(plaintext);
                // One block can hold several JSON records, one per line. Blank lines are dropped
                // before parsing.
                var lines = json.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    try
                    {
                        var record = JsonConvert.DeserializeObject<AuditRecord>(line);
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A line that fails to parse is logged at Debug and skipped. The returned
                        // count can therefore be lower than RecordCount in the .meta file.
                        Log.Debug(ex, "Failed to parse audit record: {Line}", line);
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Query audit records with filters
        /// </summary>
        public static List<AuditRecord> QueryAuditRecords(
            string date,
            string key,
            string? operationName = null,
            string? operationCategory = null,
            string? operatorName = null,
            string? result = null,
            string? auditDirectory = null)
        {
            // The whole day is decrypted first, and the filters are then applied in memory.
            var allRecords = DecryptAuditFile(date, key, auditDirectory);

            // Each non-empty filter narrows the previous result, so the filters combine with AND.
            // For example, operationName "user" with result "ok" keeps records whose name contains
            // "user" and whose Result equals "OK" in any case.
            if (!string.IsNullOrEmpty(operationName))
            {
                // OperationName is the only field matched by substring. A record with a null field
                // never matches an active filter on that field.
                allRecords = allRecords.Where(r =>
                    r.OperationName?.Contains(operationName, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
            }

            if (!string.IsNullOrEmpty(operationCategory))
            {
                allRecords = allRecords.Where(r =>
                    r.OperationCategory?.Equals(operationCategory, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
            }

            if (!string.IsNullOrEmpty(operatorName))
            {
                allRecords = allRecords.Where(r =>
                    r.Operator?.Equals(operatorName, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
            }

            if (!string.IsNullOrEmpty(result))
            {
                allRecords = allRecords.Where(r =>
                    r.Result?.Equals(result, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
            }

            return allRecords;
        }

        /// <summary>
        /// Verify integrity of an audit file
        /// </summary>
        public static bool VerifyIntegrity(string date, string? auditDirectory = null)
        {
            // No key is needed here, because the checksum covers the encrypted bytes rather than
            // the plaintext.
            var dir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            var filePath = ResolveAuditPath(dir, $"audit-{date}.enc");
            var metadataPath = ResolveAuditPath(dir, $"audit-{date}.meta");

            // A missing file, an unreadable metadata object or an empty checksum all count as a
            // failed check rather than throwing.
            if (!File.Exists(filePath) || !File.Exists(metadataPath))
            {
                return false;
            }

            var metadataJson = File.ReadAllText(metadataPath);
            var metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metadataJson);

            if (metadata == null || string.IsNullOrEmpty(metadata.Checksum))
            {
                return false;
            }

            // Calculate checksum
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            // The whole .enc file is hashed and Base64-encoded. The result is compared with the
            // stored checksum as an exact, case-sensitive string.
            var hash = sha256.ComputeHash(stream);
            var calculatedChecksum = Convert.ToBase64String(hash);

            return calculatedChecksum == metadata.Checksum;
        }

        /// <summary>
        /// Get statistics for audit files
        /// </summary>
        public static AuditStatistics? GetStatistics(string date, string? auditDirectory = null)
        {
            var dir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");
            var metadataPath = ResolveAuditPath(dir, $"audit-{date}.meta");

            // The .enc file is not required for this step. A missing .meta file gives null, which
            // AuditStatusCommand skips.
            if (!File.Exists(metadataPath))
            {
                return null;
            }

            var metadataJson = File.ReadAllText(metadataPath);
            var metadata = JsonConvert.DeserializeObject<AuditFileMetadata>(metadataJson)!;

            // IntegrityValid calls VerifyIntegrity with the same directory. That call reads the
            // .meta file again and hashes the entire .enc file, so each statistics request costs a
            // full file read.
            return new AuditStatistics
            {
                Date = date,
                RecordCount = metadata.RecordCount,
                BlockCount = metadata.Blocks.Count,
                Algorithm = metadata.Algorithm,
                KeySource = metadata.KeySource,
                IntegrityValid = VerifyIntegrity(date, dir)
            };
        }

        /// <summary>
        /// Get list of available audit file dates
        /// </summary>
        public static List<string> GetAvailableDates(string? auditDirectory = null)
        {
            var dir = auditDirectory ?? Path.Combine(StationRuntime.CFBasePath, "logs/audit");

            if (!Directory.Exists(dir))
            {
                // A missing directory yields an empty list rather than an error.
                return new List<string>();
            }

            // The date is whatever follows "audit-" in the file name; it is not checked to be a
            // date. For example, "audit-yyyy-MM-dd.enc" yields "yyyy-MM-dd".
            var files = Directory.GetFiles(dir, "audit-*.enc");
            // Substring(6) removes "audit-". Sorting is by ordinal string order, which matches
            // newest-first only for fixed-width dates such as yyyy-MM-dd.
            return files.Select(f => Path.GetFileNameWithoutExtension(f).Substring(6)) // Skip "audit-"
                .OrderByDescending(d => d)
                .ToList();
        }

        /// <summary>
        /// Export decrypted audit records to JSON file
        /// </summary>
        public static void ExportToJson(string date, string key, string outputPath, string? auditDirectory = null)
        {
            // The output is a bare indented JSON array of records, without the RecordCount wrapper
            // the CLI commands add. File.WriteAllText creates or overwrites outputPath as given.
            var records = DecryptAuditFile(date, key, auditDirectory);
            var json = JsonConvert.SerializeObject(records, Formatting.Indented);
            File.WriteAllText(outputPath, json);
        }

        private static string ResolveAuditPath(string dir, string fileName)
        {
            // For example, dir "/data/logs/audit" with file name "audit-a/../../b.enc" resolves to
            // "/data/logs/b.enc". That path lacks the prefix "/data/logs/audit/", so it is
            // rejected.
            var baseDir = Path.GetFullPath(dir);
            // The trailing separator stops a sibling such as "/data/logs/audit2" from passing the
            // prefix test for "/data/logs/audit".
            var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new ArgumentException($"Invalid audit date in file name: {fileName}");
            }
            return fullPath;
        }
    }

    /// <summary>
    /// Statistics for an audit file
    /// </summary>
    public class AuditStatistics
    {
        /// <summary>
        /// Every value except Date and IntegrityValid is copied from the day's .meta file by
        /// GetStatistics.
        /// </summary>
        public string Date { get; set; }
        public int RecordCount { get; set; }
        public int BlockCount { get; set; }
        public string Algorithm { get; set; }
        public string KeySource { get; set; }
        public bool IntegrityValid { get; set; }
    }
}

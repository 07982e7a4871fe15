/*
 * Runs the audit CLI commands by calling AuditEncryption and packing each outcome into a
 * CommandResult, whose Message holds indented JSON or a short text. Arguments are split on '|':
 * the first part is the date that names the audit-<date>.enc file, and the second is an optional
 * filter or output path. The query and decrypt commands first get a Base64 key from GetAuditKey
 * and stop with a fixed message if none is found. The status command needs no key, because it
 * reads the .meta files and hashes the encrypted files. Exceptions are caught and returned as a
 * failed result, with the message in both Message and Errors.
 */
using TalroTix.Commands;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Station
{
    /// <summary>
    /// CLI commands for querying encrypted audit trails
    /// </summary>
    public static class AuditCommands
    {
        /// <summary>
        /// Show audit trail statistics and available files
        /// Usage: -auditStatus
        /// </summary>
        public static CommandResult AuditStatusCommand(string argument)
        {
            // The argument is not read. Dates come back newest-first from GetAvailableDates, so
            // Take(7) picks the seven latest files by date string, not the last seven calendar
            // days.
            var result = new CommandResult();

            try
            {
                var dates = AuditEncryption.GetAvailableDates();
                var statistics = new List<AuditStatistics>();

                foreach (var date in dates.Take(7)) // Show last 7 days
                {
                    var stats = AuditEncryption.GetStatistics(date);
                    // GetStatistics returns null when a date has an .enc file but no .meta file.
                    // Such dates still appear in AvailableDates but have no entry in LatestFiles.
                    if (stats != null)
                    {
                        statistics.Add(stats);
                    }
                }

                var response = new
                {
                    AvailableDates = dates,
                    LatestFiles = statistics
                };

                result.Success = true;
                result.Message = JsonConvert.SerializeObject(response, Formatting.Indented);
            }
            catch (Exception ex)
            {
                result.Success = false;
                // A failure in any date's statistics, such as an unreadable .meta file, drops the
                // whole status output. Only that exception's message is returned.
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Query audit trail for a specific date with an optional filter
        /// Usage: -auditQuery <date>[|key=value]
        /// Example: -auditQuery 2026-03-20
        /// </summary>
        public static CommandResult AuditQueryCommand(string argument)
        {
            var result = new CommandResult();

            try
            {
                // A null argument throws here, and the catch below turns that into a failed
                // result. Parts after the second '|' are ignored.
                var parts = argument.Split('|');
                var date = parts[0].Trim();
                // Only the date is trimmed at this point. The filter text is split on '=' without
                // trimming its halves, so "operator = admin" gives the key "operator " and falls
                // through to the unfiltered read.
                var filters = parts.Length > 1 ? parts[1].Trim() : null;

                // Get key from environment or file
                var key = GetAuditKey();
                if (string.IsNullOrEmpty(key))
                {
                    result.Success = false;
                    result.Message = "Audit key not found. Set CALROREL_AUDIT_KEY environment variable or create audit.key file.";
                    return result;
                }

                List<AuditRecord> records;

                if (!string.IsNullOrEmpty(filters))
                {
                    // Parse a simple filter: key=value
                    var filterParts = filters.Split('=');
                    // The filter needs exactly one '='. A value that itself contains '=' gives
                    // three parts and silently returns every record for the date.
                    if (filterParts.Length == 2)
                    {
                        // Only the key is lowercased, so "Operator=x" works. The value is passed
                        // as typed, and QueryAuditRecords compares it ignoring case.
                        var filterKey = filterParts[0].ToLowerInvariant();
                        var filterValue = filterParts[1];

                        switch (filterKey)
                        {
                            case "operationname":
                                records = AuditEncryption.QueryAuditRecords(date, key, operationName: filterValue);
                                break;
                            case "operationcategory":
                                records = AuditEncryption.QueryAuditRecords(date, key, operationCategory: filterValue);
                                break;
                            case "operator":
                                records = AuditEncryption.QueryAuditRecords(date, key, operatorName: filterValue);
                                break;
                            case "result":
                                records = AuditEncryption.QueryAuditRecords(date, key, result: filterValue);
                                break;
                            // An unknown filter key is not reported as an error. It returns the
                            // full decrypted file, as if no filter were given.
                            default:
                                records = AuditEncryption.DecryptAuditFile(date, key);
                                break;
                        }
                    }
                    else
                    {
                        records = AuditEncryption.DecryptAuditFile(date, key);
                    }
                }
                else
                {
                    records = AuditEncryption.DecryptAuditFile(date, key);
                }

                var response = new
                {
                    RecordCount = records.Count,
                    Records = records
                };

                result.Success = true;
                result.Message = JsonConvert.SerializeObject(response, Formatting.Indented);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Decrypt and export audit trail to JSON
        /// Usage: -auditDecrypt <date>[|output-path]
        /// Example: -auditDecrypt 2026-03-20|/tmp/audit-export.json
        /// </summary>
        public static CommandResult DecryptAuditCommand(string argument)
        {
            var result = new CommandResult();

            try
            {
                // For example, "yyyy-MM-dd|/tmp/out.json" sets date to "yyyy-MM-dd" and outputPath
                // to "/tmp/out.json". With no '|' the records go into Message instead.
                var parts = argument.Split('|');
                var date = parts[0].Trim();
                var outputPath = parts.Length > 1 ? parts[1].Trim() : null;

                var key = GetAuditKey();
                if (string.IsNullOrEmpty(key))
                {
                    result.Success = false;
                    result.Message = "Audit key not found. Set CALROREL_AUDIT_KEY environment variable or create audit.key file.";
                    return result;
                }

                // The file is decrypted here only to get the record count. ExportToJson then
                // decrypts it a second time and writes its own result, so both passes use the same
                // date, key and default directory.
                var records = AuditEncryption.DecryptAuditFile(date, key);

                if (!string.IsNullOrEmpty(outputPath))
                {
                    AuditEncryption.ExportToJson(date, key, outputPath);
                    result.Message = $"Exported {records.Count} records to {outputPath}";
                }
                else
                {
                    var response = new
                    {
                        RecordCount = records.Count,
                        Records = records
                    };
                    result.Message = JsonConvert.SerializeObject(response, Formatting.Indented);
                }

                // Success is set only after the export or serialization completes. Any failure
                // jumps to the catch with Success false.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Get audit encryption key from environment or file
        /// </summary>
        private static string? GetAuditKey()
        {
            // Try environment variable first
            var envKey = Environment.GetEnvironmentVariable("CALROREL_AUDIT_KEY");
            if (!string.IsNullOrEmpty(envKey))
            {
                return envKey;
            }

            // Try key file
            var keyFilePath = System.IO.Path.Combine(
                StationRuntime.CFBasePath,
                "audit.key");
            
            if (System.IO.File.Exists(keyFilePath))
            {
                // The contents are trimmed so that a trailing newline does not reach
                // Convert.FromBase64String. A file with only whitespace yields "", which callers
                // treat as a missing key.
                return System.IO.File.ReadAllText(keyFilePath).Trim();
            }

            return null;
        }
    }
}

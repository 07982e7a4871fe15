/*
 * Defines the audit data shapes. AuditRecord is one JSON line inside a decrypted block, and its
 * OperationName, OperationCategory, Operator and Result fields are what the query filters match.
 * AuditFileMetadata is the JSON .meta file beside each .enc file, which is read for statistics and
 * for the SHA-256 integrity check.
 */
using System;
using System.Collections.Concurrent;

namespace TalroTix.Station
{
    /// <summary>
    /// Represents a single audit record with lifecycle tracking
    /// </summary>
    public class AuditRecord
    {
        public Guid Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public long? DurationMs { get; set; }
        public string SourceType { get; set; }
        public string? Operator { get; set; }
        public string? IPAddress { get; set; }
        public string OperationName { get; set; }
        public string OperationCategory { get; set; }
        public string? Result { get; set; }
        public string? Details { get; set; }
    }

    /// <summary>
    /// Metadata stored alongside encrypted audit files
    /// </summary>
    public class AuditFileMetadata
    {
        public int Version { get; set; } = 1;
        public string Algorithm { get; set; } = "AES-256-GCM";
        public string Date { get; set; }
        public string KeySource { get; set; }
        public int RecordCount { get; set; }
        /// <summary>
        /// GetStatistics reports the number of entries here as BlockCount.
        /// </summary>
        public System.Collections.Generic.List<AuditBlock> Blocks { get; set; } = new();
        public string Checksum { get; set; } // SHA256 of encrypted file
    }
}

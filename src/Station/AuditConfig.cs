namespace TalroTix.Station
{
    /// <summary>
    /// Configuration for encrypted audit trail storage
    /// </summary>
    public class AuditConfig
    {
        /// <summary>
        /// Enable or disable audit trail encryption
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Directory where encrypted audit files are stored
        /// </summary>
        public string AuditDirectory { get; set; } = "logs/audit";

        /// <summary>
        /// Number of days to retain audit trail files
        /// </summary>
        public int RetentionDays { get; set; } = 90;

        /// <summary>
        /// Enable MQTT streaming of audit records to $SYS/Calrorel/Audit
        /// </summary>
        public bool MqttStreamingEnabled { get; set; } = true;

        /// <summary>
        /// MQTT topic for streaming audit records
        /// </summary>
        public string MqttTopic { get; set; } = "$SYS/Calrorel/Audit";

        /// <summary>
        /// Encryption configuration
        /// </summary>
        public AuditEncryptionConfig Encryption { get; set; } = new AuditEncryptionConfig();

        /// <summary>
        /// Controls whether audit records streamed over MQTT are encrypted. It is separate from
        /// Encryption.Enabled, which applies to the files.
        /// </summary>
        public bool MqttEncrypted { get; set; } = false;

        /// <summary>
        /// Operation category filters - controls which operations are logged
        /// </summary>
        public AuditCategories Categories { get; set; } = new AuditCategories();
    }

    /// <summary>
    /// Encryption configuration for audit trails
    /// </summary>
    public class AuditEncryptionConfig
    {
        /// <summary>
        /// Enable or disable encryption of audit records
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Encryption algorithm to use
        /// </summary>
        public string Algorithm { get; set; } = "AES-256-GCM";

        /// <summary>
        /// Environment variable name for the encryption key
        /// </summary>
        public string KeyEnvironmentVariable { get; set; } = "CALROREL_AUDIT_KEY";

        /// <summary>
        /// Path to the encryption key file
        /// </summary>
        public string KeyFilePath { get; set; } = "audit.key";

        /// <summary>
        /// Allow derived fallback key when no key source is configured.
        /// </summary>
        public bool AllowDerivedKey { get; set; } = true;

        /// <summary>
        /// Emit a warning when the audit log is being encrypted with the
        /// derived fallback key.
        /// </summary>
        public bool WarnOnDerivedKey { get; set; } = true;

        /// <summary>
        /// Interval in seconds to flush buffered audit records to disk
        /// </summary>
        public int FlushIntervalSeconds { get; set; } = 5;

        /// <summary>
        /// Maximum number of records to buffer before forcing a flush
        /// </summary>
        public int MaxBufferRecords { get; set; } = 100;
    }

    /// <summary>
    /// Category filters for audit logging
    /// </summary>
    public class AuditCategories
    {
        /// <summary>
        /// Log command operations (startup, config, rules, etc.)
        /// </summary>
        public bool Commands { get; set; } = true;

        /// <summary>
        /// Log MQTT publish operations
        /// </summary>
        public bool MqttPublish { get; set; } = false;

        /// <summary>
        /// Log MQTT subscribe operations
        /// </summary>
        public bool MqttSubscribe { get; set; } = false;

        /// <summary>
        /// Log authentication operations (login/logout)
        /// </summary>
        public bool Authentication { get; set; } = true;

        /// <summary>
        /// Log authorization checks
        /// </summary>
        public bool Authorization { get; set; } = true;

        /// <summary>
        /// Log route operations
        /// </summary>
        public bool Routes { get; set; } = true;

        /// <summary>
        /// Log model operations
        /// </summary>
        public bool Models { get; set; } = true;

        /// <summary>
        /// Log action operations
        /// </summary>
        public bool Actions { get; set; } = true;

        /// <summary>
        /// Log asset operations
        /// </summary>
        public bool Assets { get; set; } = true;

        /// <summary>
        /// Log user operations
        /// </summary>
        public bool Users { get; set; } = true;

        /// <summary>
        /// Log environment variable operations
        /// </summary>
        public bool Env { get; set; } = true;

        /// <summary>
        /// Log secret operations
        /// </summary>
        public bool Secrets { get; set; } = true;
    }
}

using Confluent.Kafka;
using TalroTix.Station;
using Newtonsoft.Json;

namespace TalroTix.Routes.Streaming;

/// <summary>
/// Kafka configuration.
/// </summary>
public class KafkaConfig
{
    /// <summary>
    /// Kafka broker address
    /// </summary>
    public string BrokerAddress { get; set; }
    /// <summary>
    /// Consumer group ID
    /// </summary>
    public string GroupId { get; set; }
    /// <summary>
    /// SASL mechanism - PLAIN, SCRAM-SHA-256, SCRAM-SHA-512, GSSAPI, OAUTHBEARER
    /// </summary>
    public string SaslMechanism { get; set; }
    /// <summary>
    /// SASL username for PLAIN authentication
    /// </summary>
    public string SaslUsername { get; set; }
    /// <summary>
    /// SASL password for PLAIN authentication
    /// </summary>
    public string SaslPassword { get; set; }
    /// <summary>
    /// SSL CA certificate location
    /// </summary>
    public string SslCaLocation { get; set; }
    /// <summary>
    /// SSL certificate location
    /// </summary>
    public string SslCertificateLocation { get; set; }
    /// <summary>
    /// SSL key location
    /// </summary>
    public string SslKeyLocation { get; set; }
    /// <summary>
    /// SSL keystore password
    /// </summary>
    public string SslKeystorePassword { get; set; }
    /// <summary>
    /// Enable auto commit of offsets
    /// </summary>
    public bool EnableAutoCommit { get; set; }
    /// <summary>
    /// Acknowledgment mode - 0, 1, -1
    /// </summary>
    public string Acks { get; set; }
    /// <summary>
    /// Maximum bytes to fetch per request
    /// </summary>
    public int? FetchMaxBytes { get; set; }
    /// <summary>
    /// Maximum messages in queue (in KB)
    /// </summary>
    public int? QueuedMaxMessagesKb { get; set; }
    /// <summary>
    /// Message linger time in milliseconds
    /// </summary>
    public int? LingerMs { get; set; }
    /// <summary>
    /// Batch size in bytes
    /// </summary>
    public int? BatchSize { get; set; }
    /// <summary>
    /// Compression type - none, gzip, snappy, lz4
    /// </summary>
    public string CompressionType { get; set; }
    /// <summary>
    /// Security protocol - PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL
    /// </summary>
    public string SecurityProtocol { get; set; } = "PLAINTEXT";
    /// <summary>
    /// Auto offset reset - Earliest, Latest, or an offset number
    /// </summary>
    public string AutoOffsetReset { get; set; } = "Earliest";
    /// <summary>
    /// Flush timeout in milliseconds
    /// </summary>
    public int FlushTimeoutMs { get; set; } = 5000;
}

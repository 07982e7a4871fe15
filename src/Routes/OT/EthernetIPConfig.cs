namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Property initializers give every setting a default, so a new instance works without further
    /// configuration.
    /// </summary>
    public class EthernetIPConfig
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 44818; // Standard EIP port (Explicit messaging)
        public int PollingMs { get; set; } = 750;
        public int ConnectionTimeout { get; set; } = 5000;
        public int ReadWriteTimeout { get; set; } = 3000;

        /// <summary>
        /// The retry delay is in seconds, unlike PollingMs, which is in milliseconds.
        /// </summary>
        public int RetryAttempts { get; set; } = 3;
        public int RetryTimeSeconds { get; set; } = 5;
  }
}

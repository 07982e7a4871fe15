namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Settings of one Beckhoff TwinCAT ADS route (ADS_CONFIG). Strings start empty, never null,
    /// because the discovery filters are split without a null check.
    /// </summary>
    public class AdsConfig
    {
        // Local side of the ADS route
        public string LocalNetId { get; set; } = string.Empty;
        public string LocalRouteToTarget { get; set; } = string.Empty;
        public string LocalHostName { get; set; } = string.Empty;

        // Target PLC
        public string TargetNetId { get; set; } = string.Empty;
        public string TargetIp { get; set; } = string.Empty;
        /// <summary>
        /// AMS port of the PLC runtime; 851 is the first TwinCAT 3 runtime.
        /// </summary>
        public int TargetPort { get; set; } = 851;
        public string TargetRouteToLocal { get; set; } = string.Empty;
        public string TargetUser { get; set; } = string.Empty;
        public string TargetPassword { get; set; } = string.Empty;
        public int Timeout { get; set; } = 5000;

        // AutoDiscovery of the PLC symbol table
        public bool AutoDiscovery { get; set; } = false;
        public string DiscoveryBaseTopic { get; set; } = string.Empty;
        public int DiscoveryDefaultQoS { get; set; } = 0;
        public bool DiscoveryDefaultRetain { get; set; } = false;
        public int DiscoveryDefaultTrigger { get; set; } = 0;
        /// <summary>
        /// Polling interval of discovered tags in milliseconds.
        /// </summary>
        public int DiscoveryDefaultCycle { get; set; } = 1000;
        /// <summary>
        /// Comma-separated wildcard patterns; empty includes every symbol and excludes none.
        /// </summary>
        public string DiscoveryFilterIncludes { get; set; } = string.Empty;
        public string DiscoveryFilterExcludes { get; set; } = string.Empty;
        public int DiscoveryMaxDepth { get; set; } = 10;
        public bool DiscoveryParallelReading { get; set; } = false;
        public int DiscoveryBatchSize { get; set; } = 100;
    }
}

/*
 * Plain data types for MCP tool use: McpConfig carries the settings for a client connection, and
 * ToolCapability keeps per-tool execution counts and latencies and derives ratings from them on
 * every read.
 */
using System;
using System.Collections.Generic;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.Logging;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Configuration for an MCP client connection.
    /// </summary>
    public class McpConfig
    {
        public string ServerCommand { get; set; } = "";
        public List<string> ServerArguments { get; set; } = new List<string>();
        public string ClientName { get; set; } = "CyleLix";
        public string ServerUrl { get; set; } = "";
        public Dictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Per-tool capability and performance metadata
    /// </summary>
    public class ToolCapability
    {
        public string ToolName { get; set; } = "";
        public int ExecutionCount { get; set; } = 0;
        public double AverageLatencyMs { get; set; } = 0.0;
        public double MaxLatencyMs { get; set; } = 0.0;
        /// <summary>
        /// Starts at double.MaxValue, the usual seed for a running minimum, so it holds no real
        /// latency until one is stored.
        /// </summary>
        public double MinLatencyMs { get; set; } = double.MaxValue;
        public int SuccessCount { get; set; } = 0;
        public int FailureCount { get; set; } = 0;
        public DateTime LastExecuted { get; set; } = DateTime.MinValue;
        public DateTime FirstExecuted { get; set; } = DateTime.MinValue;
        public string LastError { get; set; } = "";

        /// <summary>
        /// Computed on each read: 19 successes out of 20 runs gives 95.0, which rates EXCELLENT;
        /// with no runs it is 0, so an unused tool rates POOR.
        /// </summary>
        public double ReliabilityPercent => ExecutionCount > 0 ? (SuccessCount * 100.0) / ExecutionCount : 0.0;
        /// <summary>
        /// Upper bounds are exclusive: exactly 100 ms rates MEDIUM and exactly 2000 ms VERY_SLOW,
        /// while the 0.0 default rates FAST before any run.
        /// </summary>
        public string PerformanceRating => AverageLatencyMs < 100 ? "FAST" : AverageLatencyMs < 500 ? "MEDIUM" : AverageLatencyMs < 2000 ? "SLOW" : "VERY_SLOW";
        public string ReliabilityRating => ReliabilityPercent >= 95 ? "EXCELLENT" : ReliabilityPercent >= 85 ? "GOOD" : ReliabilityPercent >= 70 ? "FAIR" : "POOR";
    }
}

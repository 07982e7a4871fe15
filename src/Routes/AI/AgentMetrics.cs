/*
 * Holds per-agent counters and latency figures, with success rate and rating computed on read; the
 * class has no update methods, so callers set each property.
 */
using System;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Performance metrics collector for MCP tool call analysis.
    /// </summary>
    public class AgentMetrics
    {
        public string AgentName { get; set; } = "";
        public int TaskCount { get; set; }
        public double AverageLatencyMs { get; set; }
        /// <summary>
        /// MaxValue start means any real latency compares lower.
        /// </summary>
        public double MinLatencyMs { get; set; } = double.MaxValue;
        public double MaxLatencyMs { get; set; }
        /// <summary>
        /// MinValue marks a time not yet recorded.
        /// </summary>
        public DateTime LastExecuted { get; set; } = DateTime.MinValue;
        public DateTime FirstExecuted { get; set; } = DateTime.MinValue;
        /// <summary>
        /// SuccessRate divides this by TaskCount, so 3 of 4 gives 75, and zero tasks gives 0.
        /// </summary>
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public string LastError { get; set; } = "";
        public int TotalToolCalls { get; set; }
        public int TotalIterations { get; set; }
        
        /// <summary>
        /// Success rate as percentage (0-100).
        /// </summary>
        public double SuccessRate => TaskCount > 0 ? SuccessCount * 100d / TaskCount : 0;
        
        /// <summary>
        /// Performance rating based on latency thresholds.
        /// </summary>
        public string PerformanceRating
        {
            get
            {
                // Thresholds are in milliseconds: 4999 gives FAST, 12000 MEDIUM, 29999 SLOW, 30000
                // VERY_SLOW; the default 0 rates FAST.
                if (AverageLatencyMs < 5000) return "FAST";
                if (AverageLatencyMs < 15000) return "MEDIUM";
                if (AverageLatencyMs < 30000) return "SLOW";
                return "VERY_SLOW";
            }
        }
    }
}

/*
 * Holds statistics for one AI model; SuccessRate and PerformanceRating are computed on each read
 * from the stored values.
 */
using System;
using System.Text.Json;

namespace TalroTix.Routes.AI
{
    public class ModelMetrics
    {
        public string ModelName { get; set; } = "";
        public int RequestCount { get; set; } = 0;
        public double AverageLatencyMs { get; set; } = 0;
        public double MaxLatencyMs { get; set; } = 0;
        /// <summary>
        /// Starts at double.MaxValue so that the first recorded latency is lower and becomes the
        /// minimum.
        /// </summary>
        public double MinLatencyMs { get; set; } = double.MaxValue;
        public int SuccessCount { get; set; } = 0;
        public int FailureCount { get; set; } = 0;
        /// <summary>
        /// A percentage: 3 successes out of 4 requests give 75, and zero requests give 0 rather
        /// than a division by zero.
        /// </summary>
        public double SuccessRate => RequestCount > 0 ? (SuccessCount * 100.0 / RequestCount) : 0;
        public long TotalPromptTokens { get; set; } = 0;
        public long TotalCompletionTokens { get; set; } = 0;
        public DateTime LastExecuted { get; set; } = DateTime.MinValue;
        public DateTime FirstExecuted { get; set; } = DateTime.MinValue;
        public string LastError { get; set; } = "";
        /// <summary>
        /// An average of 2500 ms rates MEDIUM and 12000 ms rates VERY_SLOW; a new instance, with an
        /// average of 0, rates FAST.
        /// </summary>
        public string PerformanceRating => AverageLatencyMs switch
        {
            < 1000 => "FAST",
            < 3000 => "MEDIUM", 
            < 10000 => "SLOW",
            _ => "VERY_SLOW"
        };
    }
}

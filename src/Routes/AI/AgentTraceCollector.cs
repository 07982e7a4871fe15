using System;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Collects the execution trace of one agent session (task, iterations, LLM calls with token
    /// counts, tool calls with timings, final answer or error) and renders it as JSON for the trace
    /// topic and as an entry of the retained trace index.
    /// Not finished yet: its bodies are written by the AI issue.
    /// </summary>
    public class AgentTraceCollector
    {
        public AgentTraceCollector(string agentName, string sessionId, string model, string provider, double? temperature)
            => throw new NotImplementedException();

        public string TraceId => throw new NotImplementedException();

        public string SessionId => throw new NotImplementedException();

        public void SetTask(string? task) => throw new NotImplementedException();

        public void BeginIteration(int iteration) => throw new NotImplementedException();

        public void RecordLlmCall(int messageCount, int toolCount, int requestChars, int systemPromptChars,
            long durationMs, int responseChars, TraceTokenUsage tokens)
            => throw new NotImplementedException();

        public void RecordToolCall(string toolCallId, string toolName, string arguments, long durationMs,
            string result, bool isError, bool truncated)
            => throw new NotImplementedException();

        public void EndIteration(bool isFinal, string? answer = null) => throw new NotImplementedException();

        public void Complete(string? answer, string? error = null) => throw new NotImplementedException();

        public void CompleteMaxIterations() => throw new NotImplementedException();

        public TraceSnapshot Snapshot() => throw new NotImplementedException();

        public string ToJson(bool indented) => throw new NotImplementedException();

        public TraceListEntry ToListEntry() => throw new NotImplementedException();
    }

    /// <summary>
    /// A point-in-time copy of a trace.
    /// </summary>
    public class TraceSnapshot
    {
        public TraceSummary? Summary { get; set; }
    }

    /// <summary>
    /// Totals of a trace.
    /// </summary>
    public class TraceSummary
    {
        public TraceTokenUsage? Tokens { get; set; }
        public int TotalToolCalls { get; set; }
    }

    /// <summary>
    /// One entry of the retained trace index (the rolling list of recent traces for the frontend).
    /// </summary>
    public class TraceListEntry
    {
    }
}

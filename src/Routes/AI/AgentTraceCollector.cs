using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Collects the execution trace of one agent session (task, iterations, LLM calls with token
    /// counts, tool calls with timings, final answer or error) and renders it as JSON for the trace
    /// topic and as an entry of the retained trace index.
    /// </summary>
    public class AgentTraceCollector
    {
        private readonly object _lock = new();
        private readonly string _agentName;
        private readonly string _model;
        private readonly string _provider;
        private readonly double? _temperature;
        private readonly DateTime _startedAt = DateTime.UtcNow;
        private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
        private readonly List<TraceIteration> _iterations = new();
        private TraceIteration? _current;
        private string? _task;
        private string _status = "running";
        private string? _finalAnswer;
        private string? _error;
        private DateTime? _completedAt;
        private long? _durationMs;

        public AgentTraceCollector(string agentName, string sessionId, string model, string provider, double? temperature)
        {
            _agentName = agentName;
            SessionId = sessionId;
            _model = model;
            _provider = provider;
            _temperature = temperature;
            TraceId = Guid.NewGuid().ToString("N");
        }

        public string TraceId { get; }

        public string SessionId { get; }

        public void SetTask(string? task)
        {
            lock (_lock) _task = task;
        }

        /// <summary>
        /// Opens a new iteration. An iteration still open is closed first, as not final.
        /// </summary>
        public void BeginIteration(int iteration)
        {
            lock (_lock)
            {
                CloseCurrent(false, null);
                _current = new TraceIteration { Iteration = iteration, StartedAt = DateTime.UtcNow, StartMs = _stopwatch.ElapsedMilliseconds };
                _iterations.Add(_current);
            }
        }

        public void RecordLlmCall(int messageCount, int toolCount, int requestChars, int systemPromptChars,
            long durationMs, int responseChars, TraceTokenUsage tokens)
        {
            lock (_lock)
            {
                CurrentIteration().LlmCall = new TraceLlmCall
                {
                    MessageCount = messageCount,
                    ToolCount = toolCount,
                    RequestChars = requestChars,
                    SystemPromptChars = systemPromptChars,
                    DurationMs = durationMs,
                    ResponseChars = responseChars,
                    Tokens = tokens ?? new TraceTokenUsage()
                };
            }
        }

        public void RecordToolCall(string toolCallId, string toolName, string arguments, long durationMs,
            string result, bool isError, bool truncated)
        {
            lock (_lock)
            {
                CurrentIteration().ToolCalls.Add(new TraceToolCall
                {
                    Id = toolCallId,
                    Name = toolName,
                    Arguments = arguments,
                    DurationMs = durationMs,
                    Result = result,
                    ResultChars = result?.Length ?? 0,
                    IsError = isError,
                    Truncated = truncated
                });
            }
        }

        public void EndIteration(bool isFinal, string? answer = null)
        {
            lock (_lock) CloseCurrent(isFinal, answer);
        }

        /// <summary>
        /// Ends the trace: "completed" with the answer, or "error" with the error text.
        /// </summary>
        public void Complete(string? answer, string? error = null)
        {
            lock (_lock) Finish(error == null ? "completed" : "error", answer, error);
        }

        public void CompleteMaxIterations()
        {
            lock (_lock) Finish("max_iterations", null, "Max iterations reached");
        }

        public TraceSnapshot Snapshot()
        {
            lock (_lock)
            {
                var iterations = _iterations.Select(i => i.Copy()).ToList();
                var llmCalls = iterations.Where(i => i.LlmCall != null).Select(i => i.LlmCall!).ToList();
                var toolCalls = iterations.SelectMany(i => i.ToolCalls).ToList();
                return new TraceSnapshot
                {
                    TraceId = TraceId,
                    Agent = _agentName,
                    SessionId = SessionId,
                    Model = _model,
                    Provider = _provider,
                    Temperature = _temperature,
                    Task = _task,
                    Status = _status,
                    StartedAt = _startedAt,
                    CompletedAt = _completedAt,
                    DurationMs = _durationMs ?? _stopwatch.ElapsedMilliseconds,
                    FinalAnswer = _finalAnswer,
                    Error = _error,
                    Iterations = iterations,
                    Summary = new TraceSummary
                    {
                        Tokens = new TraceTokenUsage
                        {
                            Prompt = llmCalls.Sum(c => c.Tokens.Prompt),
                            Completion = llmCalls.Sum(c => c.Tokens.Completion),
                            Total = llmCalls.Sum(c => c.Tokens.Total)
                        },
                        TotalIterations = iterations.Count,
                        TotalLlmCalls = llmCalls.Count,
                        TotalToolCalls = toolCalls.Count,
                        ToolErrors = toolCalls.Count(t => t.IsError),
                        LlmDurationMs = llmCalls.Sum(c => c.DurationMs),
                        ToolDurationMs = toolCalls.Sum(t => t.DurationMs)
                    }
                };
            }
        }

        public string ToJson(bool indented)
            => JsonConvert.SerializeObject(Snapshot(), indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public TraceListEntry ToListEntry()
        {
            var snapshot = Snapshot();
            return new TraceListEntry
            {
                TraceId = snapshot.TraceId,
                SessionId = snapshot.SessionId,
                Task = snapshot.Task,
                Status = snapshot.Status,
                Model = snapshot.Model,
                StartedAt = snapshot.StartedAt,
                DurationMs = snapshot.DurationMs,
                Iterations = snapshot.Summary!.TotalIterations,
                ToolCalls = snapshot.Summary.TotalToolCalls,
                Tokens = snapshot.Summary.Tokens!.Total,
                Error = snapshot.Error
            };
        }

        // A call recorded outside BeginIteration goes into an iteration opened for it.
        private TraceIteration CurrentIteration()
        {
            if (_current == null)
            {
                _current = new TraceIteration { Iteration = _iterations.Count + 1, StartedAt = DateTime.UtcNow, StartMs = _stopwatch.ElapsedMilliseconds };
                _iterations.Add(_current);
            }
            return _current;
        }

        private void CloseCurrent(bool isFinal, string? answer)
        {
            if (_current == null) return;
            _current.IsFinal = isFinal;
            _current.Answer = answer;
            _current.DurationMs = _stopwatch.ElapsedMilliseconds - _current.StartMs;
            _current = null;
        }

        private void Finish(string status, string? answer, string? error)
        {
            CloseCurrent(false, null);
            _status = status;
            _finalAnswer = answer;
            _error = error;
            _completedAt = DateTime.UtcNow;
            _durationMs = _stopwatch.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// A point-in-time copy of a trace.
    /// </summary>
    public class TraceSnapshot
    {
        [JsonProperty("traceId")] public string TraceId { get; set; } = "";
        [JsonProperty("agent")] public string Agent { get; set; } = "";
        [JsonProperty("sessionId")] public string SessionId { get; set; } = "";
        [JsonProperty("model")] public string Model { get; set; } = "";
        [JsonProperty("provider")] public string Provider { get; set; } = "";
        [JsonProperty("temperature")] public double? Temperature { get; set; }
        [JsonProperty("task")] public string? Task { get; set; }
        /// <summary>running, completed, error or max_iterations.</summary>
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
        [JsonProperty("completedAt")] public DateTime? CompletedAt { get; set; }
        [JsonProperty("durationMs")] public long DurationMs { get; set; }
        [JsonProperty("finalAnswer")] public string? FinalAnswer { get; set; }
        [JsonProperty("error")] public string? Error { get; set; }
        [JsonProperty("summary")] public TraceSummary? Summary { get; set; }
        [JsonProperty("iterations")] public List<TraceIteration> Iterations { get; set; } = new();
    }

    /// <summary>
    /// Totals of a trace.
    /// </summary>
    public class TraceSummary
    {
        [JsonProperty("tokens")] public TraceTokenUsage? Tokens { get; set; }
        [JsonProperty("totalIterations")] public int TotalIterations { get; set; }
        [JsonProperty("totalLlmCalls")] public int TotalLlmCalls { get; set; }
        [JsonProperty("totalToolCalls")] public int TotalToolCalls { get; set; }
        [JsonProperty("toolErrors")] public int ToolErrors { get; set; }
        [JsonProperty("llmDurationMs")] public long LlmDurationMs { get; set; }
        [JsonProperty("toolDurationMs")] public long ToolDurationMs { get; set; }
    }

    /// <summary>
    /// One round of the agent loop: the LLM call and the tool calls it asked for.
    /// </summary>
    public class TraceIteration
    {
        [JsonProperty("iteration")] public int Iteration { get; set; }
        [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
        [JsonProperty("durationMs")] public long DurationMs { get; set; }
        [JsonProperty("llmCall")] public TraceLlmCall? LlmCall { get; set; }
        [JsonProperty("toolCalls")] public List<TraceToolCall> ToolCalls { get; set; } = new();
        [JsonProperty("isFinal")] public bool IsFinal { get; set; }
        [JsonProperty("answer")] public string? Answer { get; set; }
        [JsonIgnore] internal long StartMs { get; set; }

        internal TraceIteration Copy()
        {
            var copy = (TraceIteration)MemberwiseClone();
            copy.ToolCalls = new List<TraceToolCall>(ToolCalls);
            return copy;
        }
    }

    /// <summary>
    /// Sizes, duration and tokens of one LLM request.
    /// </summary>
    public class TraceLlmCall
    {
        [JsonProperty("messageCount")] public int MessageCount { get; set; }
        [JsonProperty("toolCount")] public int ToolCount { get; set; }
        [JsonProperty("requestChars")] public int RequestChars { get; set; }
        [JsonProperty("systemPromptChars")] public int SystemPromptChars { get; set; }
        [JsonProperty("durationMs")] public long DurationMs { get; set; }
        [JsonProperty("responseChars")] public int ResponseChars { get; set; }
        [JsonProperty("tokens")] public TraceTokenUsage Tokens { get; set; } = new();
    }

    /// <summary>
    /// One tool call with its arguments, result and timing.
    /// </summary>
    public class TraceToolCall
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("arguments")] public string Arguments { get; set; } = "{}";
        [JsonProperty("durationMs")] public long DurationMs { get; set; }
        [JsonProperty("result")] public string Result { get; set; } = "";
        [JsonProperty("resultChars")] public int ResultChars { get; set; }
        [JsonProperty("isError")] public bool IsError { get; set; }
        [JsonProperty("truncated")] public bool Truncated { get; set; }
    }

    /// <summary>
    /// One entry of the retained trace index (the rolling list of recent traces for the frontend).
    /// </summary>
    public class TraceListEntry
    {
        [JsonProperty("traceId")] public string TraceId { get; set; } = "";
        [JsonProperty("sessionId")] public string SessionId { get; set; } = "";
        [JsonProperty("task")] public string? Task { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("model")] public string Model { get; set; } = "";
        [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
        [JsonProperty("durationMs")] public long DurationMs { get; set; }
        [JsonProperty("iterations")] public int Iterations { get; set; }
        [JsonProperty("toolCalls")] public int ToolCalls { get; set; }
        [JsonProperty("tokens")] public int Tokens { get; set; }
        [JsonProperty("error")] public string? Error { get; set; }
    }
}

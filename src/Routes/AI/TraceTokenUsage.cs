using Newtonsoft.Json;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Token counts of one LLM call (or of a whole trace). Total is prompt plus completion.
    /// </summary>
    public class TraceTokenUsage
    {
        [JsonProperty("prompt")] public int Prompt { get; set; }
        [JsonProperty("completion")] public int Completion { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
    }
}

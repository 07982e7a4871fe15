using Newtonsoft.Json;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// One tool call requested by the LLM, in the OpenAI function-calling shape.
    /// </summary>
    public class ToolCall
    {
        [JsonProperty("id")]
        public string Id { get; set; } = null!;

        [JsonProperty("type")]
        public string Type { get; set; } = "function";

        [JsonProperty("function")]
        public FunctionCall Function { get; set; } = null!;
    }

    /// <summary>
    /// The function of a tool call: its name and its arguments as one JSON string.
    /// </summary>
    public class FunctionCall
    {
        [JsonProperty("name")]
        public string Name { get; set; } = null!;

        [JsonProperty("arguments")]
        public string Arguments { get; set; } = "{}";
    }
}

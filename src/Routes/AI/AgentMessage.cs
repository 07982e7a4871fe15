/*
 * Represents one chat message for JSON via Newtonsoft.Json under the field names role, content and
 * tool_calls; ToolCalls may be null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalroTix.Routes.AI
{
    public class AgentMessage
    {
        [JsonProperty("role")]
        public string Role { get; set; } = null!;

        [JsonProperty("content")]
        public string Content { get; set; } = null!;

        [JsonProperty("tool_calls")]
        public List<ToolCall>? ToolCalls { get; set; }
    }
}

/*
 * Holds an agent's settings as plain mutable properties, each given a default, so an instance
 * created without input targets a local Ollama server using the llama3.2 model and the "ollama"
 * provider.
 */
using System.Collections.Generic;

namespace TalroTix.Routes.AI
{
    public class AgentConfig
    {
        /// <summary>
        /// Port 11434 is the port an Ollama server listens on by default.
        /// </summary>
        public string BaseUrl { get; set; } = "http://localhost:11434";
        public string Model { get; set; } = "llama3.2";
        public int MaxIterations { get; set; } = 10;
        public string SystemPrompt { get; set; } = "You are a helpful autonomous agent. Use available tools to complete tasks.";
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add entries without creating
        /// the list first; Actions and Models start the same way.
        /// </summary>
        public List<string> McpRoutes { get; set; } = new();
        public string VectorStore { get; set; } = "";
        public string HistoryMode { get; set; } = "messages";
        public int MaxHistoryMessages { get; set; } = 20;
        public int MaxHistoryTokens { get; set; } = 4000;
        public string ToolExecutionMode { get; set; } = "auto";
        public string ConfirmTopic { get; set; } = "";

        public List<string> Actions { get; set; } = new();

        public List<string> Models { get; set; } = new();

        public string InteractionMode { get; set; } = "autonomous";
        public string InteractionTopic { get; set; } = "";
        public int InteractionTimeout { get; set; } = 120;

        public string ToolMode { get; set; } = "consolidated";
        public string Provider { get; set; } = "ollama";
        public string ApiKey { get; set; } = "";
        /// <summary>
        /// Nullable, so an unset temperature can be told apart from every numeric value, zero
        /// included.
        /// </summary>
        public double? Temperature { get; set; } = null;
        public int MaxTokens { get; set; } = 4096;

        public string ArtifactFormat { get; set; } = "standard";

        public bool BrokerToolsEnabled { get; set; } = false;

        public string TraceTopic { get; set; } = "";

        public bool Debug { get; set; } = false;
        public bool Trace { get; set; } = false;

        public string AgentMode { get; set; } = "agent";
    }
}

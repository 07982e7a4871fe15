namespace TalroTix.Routes.MCP;

/// <summary>
/// Configuration for CalrorelMCP server
/// </summary>
public class McpServerConfig
{
    /// <summary>
    /// Server name displayed in MCP connections
    /// </summary>
    public string ServerName { get; set; } = "CyleLix";
    
    /// <summary>
    /// Server version
    /// </summary>
    public string ServerVersion { get; set; } = "1.0.0";
    
    /// <summary>
    /// Transport type: "sse" or "http"
    /// </summary>
    public string TransportType { get; set; } = "sse";
    
    /// <summary>
    /// Port for SSE/HTTP transport
    /// </summary>
    public int HttpPort { get; set; } = 6278;
    
    /// <summary>
    /// Host address to bind
    /// </summary>
    public string HttpHost { get; set; } = "0.0.0.0";
    
    /// <summary>
    /// SSE endpoint path
    /// </summary>
    public string SseEndpoint { get; set; } = "/sse";
    
    /// <summary>
    /// Message endpoint path
    /// </summary>
    public string MessageEndpoint { get; set; } = "/message";
    
    /// <summary>
    /// Enable all tools (if false, use EnabledTools list)
    /// </summary>
    public bool EnableAllTools { get; set; } = true;
    
    /// <summary>
    /// List of tool names to enable (only used if EnableAllTools = false)
    /// </summary>
    public List<string> EnabledTools { get; set; } = new();
    
    /// <summary>
    /// Default user for tool execution
    /// </summary>
    public string DefaultUser { get; set; } = "admin";
}

/*
 * Turns each registered action that is not a route event and has a name into an MCP server tool
 * whose handler forwards the caller's payload to ActionHandler.RunAction and returns a JSON
 * result. CreateActionTools drives the build, CreateToolForAction derives each tool's name and
 * description, and ExecuteActionAsync runs later whenever a tool is invoked. GetActionToolsInfo
 * applies the same filter and naming through SanitizeToolName, so its report matches the tools
 * that were built.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using TalroTix.Station;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace TalroTix.Routes.MCP;

/// <summary>
/// Dynamically creates MCP tools for each action registered in the broker's ActionHandler.
/// </summary>
public static class DynamicActionToolProvider
{
    /// <summary>
    /// Creates MCP tools for all registered actions.
    /// </summary>
    public static IEnumerable<McpServerTool> CreateActionTools()
    {
        var tools = new List<McpServerTool>();
        
        // Get all registered actions from ActionHandler
        var actions = ActionHandler.Actions?.Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name)).ToList() ?? new List<ActionNode>();
        
        // A failure on one action is logged and skipped, so the remaining actions still become
        // tools; the log task is discarded because this method is synchronous.
        foreach (var action in actions)
        {
            try
            {
                var tool = CreateToolForAction(action);
                if (tool != null)
                {
                    tools.Add(tool);
                }
            }
            catch (Exception ex)
            {
                // Log but don't fail - some actions might not be convertible to tools
                _ = Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "DynamicActionToolProvider",
                    "CreateActionTools",
                    $"Failed to create tool for action '{action.Name}': {ex.Message}"
                );
            }
        }
        
        return tools;
    }

    /// <summary>
    /// Returns null for an unnamed action; otherwise builds a tool that takes one string payload
    /// and captures only the action name for the later call.
    /// </summary>
    private static McpServerTool? CreateToolForAction(ActionNode action)
    {
        if (string.IsNullOrEmpty(action.Name))
            return null;
        
        // Create a safe tool name (alphanumeric and underscores only)
        var toolName = SanitizeToolName($"action_{action.Name}");
        
        // Build description from action metadata
        var description = !string.IsNullOrEmpty(action.Description) 
            ? action.Description 
            : $"Executes the '{action.Name}' action";
        
        // Add input parameter hints to description
        if (action.IsCallable && action.Inputs.Any())
        {
            // An input with no declared type is listed as STRING, e.g. "- qty (INT)" or "- label
            // (STRING)".
            var paramHints = action.Inputs.Select(p => $"- {p.Name} ({p.Type ?? "STRING"})").ToList();
            // The tool takes a single string, so the expected JSON fields are described only in
            // the text, and only for callable actions that declare inputs.
            description += $"\n\nParameters (JSON object):\n{string.Join("\n", paramHints)}";
        }
        
        // Store action name for closure
        var actionName = action.Name;
        
        // Create the tool using lambda with MCP server access
        return McpServerTool.Create(
            async (string payload) => await ExecuteActionAsync(actionName, payload),
            new McpServerToolCreateOptions
            {
                Name = toolName,
                Title = $"Action: {action.Name}",
                Description = description
            }
        );
    }
    
    /// <summary>
    /// Joins the name and payload with one space, e.g. "Reset" and "{\"x\":1}" give "Reset
    /// {\"x\":1}". An empty payload sends the bare name.
    /// </summary>
    private static async Task<string> ExecuteActionAsync(string actionName, string payload)
    {
        try
        {
            // Build command string: "ActionName payload" or just "ActionName"
            var command = string.IsNullOrEmpty(payload) 
                ? actionName 
                : $"{actionName} {payload}";
            
            // Execute via ActionHandler
            var result = ActionHandler.RunAction(command);
            
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "DynamicActionToolProvider",
                $"ExecuteAction_{actionName}",
                $"Action executed via MCP: {result.Message}"
            );
            
            // The result JSON carries success and message from the action, plus a UTC timestamp
            // with milliseconds and a literal Z.
            return JsonConvert.SerializeObject(new
            {
                success = result.Success,
                action = actionName,
                message = result.Message,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }, Formatting.Indented);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "DynamicActionToolProvider",
                $"ExecuteAction_{actionName}",
                $"Error executing action: {ex.Message}"
            );
            
            // The failure JSON has an error field in place of message, so callers still receive
            // parseable JSON instead of an exception.
            return JsonConvert.SerializeObject(new
            {
                success = false,
                action = actionName,
                error = ex.Message,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }, Formatting.Indented);
        }
    }
    
    /// <summary>
    /// Every non-letter, non-digit character becomes an underscore before lowercasing, e.g.
    /// "action_Motor-Start" becomes "action_motor_start", so "a-b" and "a b" map to the same name.
    /// </summary>
    private static string SanitizeToolName(string name)
    {
        // Replace non-alphanumeric characters with underscores
        var sanitized = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        
        // Ensure lowercase
        return sanitized.ToLowerInvariant();
    }
    
    /// <summary>
    /// Gets information about all registered actions that could be used as tools.
    /// </summary>
    public static object GetActionToolsInfo()
    {
        var actions = ActionHandler.Actions?.Where(a => !a.IsRouteEvent && !string.IsNullOrEmpty(a.Name)).ToList() ?? new List<ActionNode>();
        
        // This description falls back only when Description is null. The tool text also falls back
        // when Description is empty.
        return new
        {
            count = actions.Count,
            actions = actions.Select(a => new
            {
                name = a.Name,
                toolName = SanitizeToolName($"action_{a.Name}"),
                description = a.Description ?? $"Executes the '{a.Name}' action",
                isCallable = a.IsCallable,
                inputs = a.IsCallable ? a.Inputs.Select(p => new { name = p.Name, type = p.Type }).ToList() : null,
                outputs = a.IsCallable && a.Outputs.Any() ? a.Outputs : null,
                triggerType = a.TriggerType.ToString()
            }).ToList()
        };
    }
}

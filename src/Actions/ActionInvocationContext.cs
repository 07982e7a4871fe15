using System.Collections.Generic;

namespace TalroTix.Actions;

/// <summary>
/// Caller-scoped state passed down the invocation stack.
/// Populated once at the entry point — <c>InvokeActionTask</c> (BASv3 ACTN) or the
/// <c>Calrorel/Actions/Invoke</c> publish-trigger handler — and threaded through
/// <c>ActionsRoute → ActionManager.LaunchConfiguredTask → ScriptExecutionEngine →
/// interpreter</c> so scripted actions can resolve parameters (<c>GetInvokeParameter</c>,
/// <c>GetInvokeClientID</c>, <c>GetInvokeTopic</c>, <c>GetInvokePayload</c>). Null means
/// scheduler / startup invocation — the script-facing builtins then return their documented
/// "no invoke context" values.
/// </summary>
public sealed class ActionInvocationContext
{
    /// <summary>Raw invocation parameters keyed by ID, as in <c>BASTypeActionTriggerInfo.Parameters</c>.</summary>
    public Dictionary<string, object> Parameters { get; init; }

    /// <summary>Client ID of the end user that invoked the action (empty for scheduler / server runs).</summary>
    public string ClientId { get; init; }

    /// <summary>Topic the invoke request was published on (trigger path only).</summary>
    public string InvokeTopic { get; init; }

    /// <summary>Raw payload of the invoke request (trigger path only).</summary>
    public string PayloadJson { get; init; }
}

/*
 * Defines the plain data tree the parser produces and A2UICompiler reads: a PanelDefinition
 * holding a flat list of ComponentDefinitions, each carrying data bindings, event handlers with
 * actions, and interaction rules. On VisuAction, Kind decides which of the other fields are read;
 * on DataBinding, Source and Target do. Most list and dictionary members start as empty
 * collections, so the compiler iterates them without null checks. ThenActions, ElseActions and
 * Mapping are the nullable exceptions. LoTVParseResult pairs a parsed panel with error and warning
 * lists.
 */
using System.Collections.Generic;

namespace TalroTix.Visus;

// ============================================================
// LoTV AST Schema - Abstract Syntax Tree for VisusPanel Language
// ============================================================

// ============================================================
// AST Node Definitions
// ============================================================

public class VisuAction
{
    /// <summary>
    /// Kind selects the field group that A2UICompiler.BuildSingleAction reads; fields belonging to
    /// other kinds are ignored.
    /// </summary>
    public ActionKind Kind { get; set; }

    // Publish action
    public string? Topic { get; set; }
    /// <summary>
    /// The keywords VALUE, STATE, TIMESTAMP, PAYLOAD, TRUE and FALSE, in any case, become
    /// placeholders or booleans; other text is sent as a string.
    /// </summary>
    public string? PublishValue { get; set; }

    // Navigate action
    public string? TargetPanel { get; set; }
    public string? Transition { get; set; }
    /// <summary>
    /// Shared by Navigate and InvokeLotAction; values get the same keyword resolution as
    /// PublishValue.
    /// </summary>
    public Dictionary<string, string> ActionParameters { get; set; } = new();

    // InvokeLotAction
    public string? ActionName { get; set; }

    // TriggerRouteEvent
    public string? RouteName { get; set; }
    public string? EventName { get; set; }
    public Dictionary<string, string> RouteParameters { get; set; } = new();

    // SetModelField
    public string? ModelPath { get; set; }
    /// <summary>
    /// ModelPath above is split at its first dot into panel and field names; ModelValue resolves
    /// like PublishValue.
    /// </summary>
    public string? ModelValue { get; set; }

    // Conditional
    public string? ConditionTopic { get; set; }
    public string? ConditionOperator { get; set; }
    public string? ConditionValue { get; set; }
    /// <summary>
    /// May be null; a null or empty list compiles to no then branch.
    /// </summary>
    public List<VisuAction>? ThenActions { get; set; }
    public List<VisuAction>? ElseActions { get; set; }
}

public class VisuEventHandler
{
    /// <summary>
    /// Matched case-insensitively against the known event names when mapped to a prop key.
    /// </summary>
    public string Event { get; set; }
    public string? EventModifier { get; set; }
    public List<VisuAction> Actions { get; set; } = new();
}

public class InteractDecl
{
    /// <summary>
    /// With scope None, no interact metadata is emitted and DenyMode is ignored.
    /// </summary>
    public InteractScope Scope { get; set; }
    public List<string> Groups { get; set; } = new();
    public List<string> Users { get; set; } = new();
}

public class DataBinding
{
    public BindTarget Target { get; set; }
    /// <summary>
    /// Topic, Model and Query produce data-model entries; any other source drops the binding.
    /// </summary>
    public BindSource Source { get; set; }
    /// <summary>
    /// A topic, model or query name depending on Source; a topic containing + or # is flagged as a
    /// wildcard.
    /// </summary>
    public string Reference { get; set; }
    /// <summary>
    /// Read only for Topic bindings.
    /// </summary>
    public string? JsonPath { get; set; }
    /// <summary>
    /// Sent as path for Model and Query bindings, and as path_type for CssVar and plain topic
    /// bindings.
    /// </summary>
    public string? AsType { get; set; }

    // Location binding
    public string? LatField { get; set; }
    public string? LngField { get; set; }

    // Markers binding
    public string? MarkerIdField { get; set; }
    public string? MarkerLabelField { get; set; }
    public string? MarkerIconField { get; set; }

    // Trace binding
    public int? TraceDepth { get; set; }
    public string? TraceColor { get; set; }
    public int? TraceWidth { get; set; }
    public string? SeriesLabel { get; set; }
    public string? SeriesColor { get; set; }
    public string? SeriesLabelField { get; set; }

    // Common binding attributes
    public int? StaleAfter { get; set; }

    // SVGText binding
    public string? ElementId { get; set; }

    // SVGElement binding
    public string? Selector { get; set; }
    public string? Property { get; set; }

    // CSSVar binding
    public string? CssVar { get; set; }

    // Value transforms
    public Dictionary<string, string>? Mapping { get; set; }
    public double? RangeMin { get; set; }
    public double? RangeMax { get; set; }
    public double? OutputMin { get; set; }
    public double? OutputMax { get; set; }
    public string? OutputUnit { get; set; }

    // Suffix for svgtext
    public string? Suffix { get; set; }
    public int? Decimals { get; set; }
    public string? Format { get; set; }
}

public class ComponentDefinition
{
    /// <summary>
    /// Referenced by parent explicitLists and used as the key of this component's data-model entry.
    /// </summary>
    public string Id { get; set; }
    public string Type { get; set; }
    /// <summary>
    /// Null or empty makes the component top-level, parented to the panel root.
    /// </summary>
    public string? ParentId { get; set; }

    // Layout hints
    public int? Column { get; set; }
    public int? Row { get; set; }
    public int? ColSpan { get; set; }
    public int? RowSpan { get; set; }

    // Children (for container/grid/tabs)
    public List<ComponentDefinition> Children { get; set; } = new();

    // Data bindings (flat list, compiled to A2UI dataModelUpdate)
    public List<DataBinding> Bindings { get; set; } = new();

    // Event handlers (compiled inline into A2UI component)
    public List<VisuEventHandler> EventHandlers { get; set; } = new();

    // Interact metadata
    public InteractDecl Interact { get; set; } = new();
    /// <summary>
    /// Sent only when Interact.Scope is not None.
    /// </summary>
    public InteractDenyMode DenyMode { get; set; }

    // Additional props (type-specific)
    public Dictionary<string, object?> Props { get; set; } = new();
}

public class PanelDefinition
{
    /// <summary>
    /// Used as surfaceId, as the dataModelUpdate path and as the prefix of the root id, so "pump"
    /// gives root id "pump-root".
    /// </summary>
    public string Name { get; set; }
    public string? Title { get; set; }
    public VisuState State { get; set; }

    // Layout
    public string? Layout { get; set; }
    public int? Columns { get; set; }
    public int? Rows { get; set; }
    public string? Theme { get; set; }

    // Visibility
    public VisibilityMode Visibility { get; set; } = VisibilityMode.Private;
    public List<string> SharedGroups { get; set; } = new();
    public List<string> SharedUsers { get; set; } = new();

    // Component tree (flat list, compiled to A2UI surfaceUpdate)
    public List<ComponentDefinition> Components { get; set; } = new();

    // Raw source text
    public string? SourceText { get; set; }
}

// ============================================================
// LoTV Parse Result
// ============================================================

public class LoTVParseResult
{
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = new();
    public PanelDefinition? Panel { get; set; }
    public List<string> Warnings { get; set; } = new();
}

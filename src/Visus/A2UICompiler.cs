/*
 * Compiles a PanelDefinition into three newline-separated JSON messages. The first is a
 * surfaceUpdate with a synthetic root component, followed by one entry per component in the
 * panel's flat list. The second is a dataModelUpdate that groups each component's binding entries
 * under its id. The third is a beginRendering that points the client at the root. The root id, the
 * panel name plus "-root", is built in three places (the root entry, the default parentId and
 * beginRendering), and these must agree. Event handlers become props on their component, and
 * action lists are compiled recursively so conditionals can nest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Visus;

// ============================================================
// A2UI Compiler: VisusPanel AST to A2UISurfaceUpdate JSON
// ============================================================

public static class A2UICompiler
{
    /// <summary>
    /// Compact output keeps each message on a single line, which Compile relies on to separate
    /// messages by newline. WhenWritingNull drops null properties of the anonymous objects, so
    /// optional fields such as transition, else or wildcard are left out rather than written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Compile a LoTV panel definition into A2UI JSON messages.
    /// Returns the JSON messages surfaceUpdate, dataModelUpdate and beginRendering, one per line.
    /// </summary>
    public static string Compile(PanelDefinition panel)
    {
        if (panel == null) throw new ArgumentNullException(nameof(panel));

        var sb = new System.Text.StringBuilder();

        // 1. surfaceUpdate - component tree
        sb.AppendLine(BuildSurfaceUpdate(panel));

        // 2. dataModelUpdate - bindings
        sb.AppendLine(BuildDataModelUpdate(panel));

        // 3. beginRendering - trigger client createSurface
        sb.AppendLine(BuildBeginRendering(panel));

        // TrimEnd removes the last line break, so the result is three lines with no trailing
        // newline.
        return sb.ToString().TrimEnd();
    }

    private static string BuildSurfaceUpdate(PanelDefinition panel)
    {
        // surfaceId is the bare panel name, the same value beginRendering sends, so the client can
        // match the two messages.
        var surface = new
        {
            surfaceUpdate = new
            {
                surfaceId = panel.Name,
                components = BuildComponentList(panel)
            }
        };

        return Serialize(surface);
    }

    private static List<object> BuildComponentList(PanelDefinition panel)
    {
        // The root goes first, then the components in the panel's list order. Only entries of
        // panel.Components become component entries; ids in a component's own Children list are
        // referenced by id but not emitted from there.
        var components = new List<object>();

        // Panel root component
        var root = new A2UIComponent
        {
            Id = panel.Name + "-root",
            Type = "panel",
            Props = BuildRootProps(panel),
            Children = new A2UIChildren
            {
                ExplicitList = panel.Components
                    .Where(c => string.IsNullOrEmpty(c.ParentId))
                    .Select(c => c.Id)
                    .ToList()
            }
        };
        // The root's explicitList names only components with a null or empty ParentId, and
        // BuildComponent gives exactly those the root id as parentId, so both directions of the
        // link agree.
        components.Add(root);

        // Child components
        foreach (var comp in panel.Components)
        {
            var a2uiComp = BuildComponent(comp, panel);
            components.Add(a2uiComp);
        }

        return components;
    }

    /// <summary>
    /// Each layout field becomes a prop only when set; an empty title, layout or theme string is
    /// skipped just like null, so the root may end up with an empty props object.
    /// </summary>
    private static Dictionary<string, object?> BuildRootProps(PanelDefinition panel)
    {
        var props = new Dictionary<string, object?>();

        if (!string.IsNullOrEmpty(panel.Title))
            props["title"] = panel.Title;
        if (!string.IsNullOrEmpty(panel.Layout))
            props["layout"] = panel.Layout;
        if (panel.Columns.HasValue)
            props["columns"] = panel.Columns.Value;
        if (panel.Rows.HasValue)
            props["rows"] = panel.Rows.Value;
        if (!string.IsNullOrEmpty(panel.Theme))
            props["theme"] = panel.Theme;

        return props;
    }

    private static A2UIComponent BuildComponent(ComponentDefinition comp, PanelDefinition panel)
    {
        // A null Type falls back to "card", and a missing ParentId points at the synthetic root.
        // Children stays null when the list is empty, so the JsonIgnore on A2UIComponent.Children
        // omits the key.
        var a2uiComp = new A2UIComponent
        {
            Id = comp.Id,
            Type = comp.Type ?? "card",
            ParentId = string.IsNullOrEmpty(comp.ParentId) ? panel.Name + "-root" : comp.ParentId,
            Props = BuildComponentProps(comp),
            Children = comp.Children.Count > 0 ? new A2UIChildren
            {
                ExplicitList = comp.Children.Select(c => c.Id).ToList()
            } : null
        };

        // Layout hints (for init/layout use)
        if (comp.Column.HasValue) a2uiComp.Props["column"] = comp.Column.Value;
        // Layout hints are written after the copied Props, so a grid position here replaces any
        // same-named key the source already put in Props.
        if (comp.Row.HasValue) a2uiComp.Props["row"] = comp.Row.Value;
        if (comp.ColSpan.HasValue) a2uiComp.Props["colSpan"] = comp.ColSpan.Value;
        if (comp.RowSpan.HasValue) a2uiComp.Props["rowSpan"] = comp.RowSpan.Value;

        // Interact metadata
        if (comp.Interact.Scope != InteractScope.None)
            a2uiComp.Props["interact"] = BuildInteractMeta(comp);

        // Event handlers
        foreach (var handler in comp.EventHandlers)
        {
            // Each event name maps to one prop key, so two handlers for the same event, or names
            // mapping to the same key such as "click" and "CLICK", leave only the last one. A
            // handler whose actions compile to null adds nothing.
            var eventKey = MapEventKey(handler.Event);
            var actionObj = BuildActionObject(handler.Actions);
            if (actionObj != null)
                a2uiComp.Props[eventKey] = actionObj;
        }

        return a2uiComp;
    }

    private static Dictionary<string, object?> BuildComponentProps(ComponentDefinition comp)
    {
        // A fresh dictionary is built so the additions made in BuildComponent do not write into
        // comp.Props; the values are the same object references.
        var props = new Dictionary<string, object?>();
        foreach (var kv in comp.Props)
            props[kv.Key] = kv.Value;
        return props;
    }

    private static Dictionary<string, object?> BuildInteractMeta(ComponentDefinition comp)
    {
        // Both enums are sent as their member names in lower case. denyMode is included whenever
        // this method runs, that is, whenever the scope is not None.
        var meta = new Dictionary<string, object?>
        {
            ["scope"] = comp.Interact.Scope.ToString().ToLowerInvariant(),
            ["denyMode"] = comp.DenyMode.ToString().ToLowerInvariant()
        };
        // groups and users keys appear only when the lists are non-empty; the lists themselves are
        // serialized in place.
        if (comp.Interact.Groups.Count > 0)
            meta["groups"] = comp.Interact.Groups;
        if (comp.Interact.Users.Count > 0)
            meta["users"] = comp.Interact.Users;
        return meta;
    }

    /// <summary>
    /// Known names are matched case-insensitively, so "Click" and "click" both give "onClick". Any
    /// other name becomes "on" plus its first character upper-cased and the rest lower-cased:
    /// "swipe" gives "onSwipe" and "SWIPE_LEFT" gives "onSwipe_left", with the underscore kept. The
    /// fallback indexes evt[0], so the name must be non-empty.
    /// </summary>
    private static string MapEventKey(string evt) => evt?.ToUpperInvariant() switch
    {
        "CLICK" => "onClick",
        "CHANGE" => "onChange",
        "TOGGLE" => "onToggle",
        "SHOW" => "onShow",
        "HIDE" => "onHide",
        "MOUNT" => "onMount",
        "UNMOUNT" => "onUnmount",
        "ENABLE" => "onEnable",
        "DISABLE" => "onDisable",
        "VALUE_CHANGE" => "onValueChange",
        "STATE_CHANGE" => "onStateChange",
        "HOVER_START" => "onHoverStart",
        "HOVER_END" => "onHoverEnd",
        "DOUBLE_CLICK" => "onDoubleClick",
        "LONG_PRESS" => "onLongPress",
        "RIGHT_CLICK" => "onRightClick",
        "FOCUS" => "onFocus",
        "BLUR" => "onBlur",
        "DROP" => "onDrop",
        "DRAG_START" => "onDragStart",
        "DRAG_END" => "onDragEnd",
        "KEY_PRESS" => "onKeyPress",
        "SELECT" => "onSelect",
        "ROW_CLICK" => "onRowClick",
        "ROW_DOUBLE_CLICK" => "onRowDoubleClick",
        "CREATE" => "onCreate",
        "UPDATE" => "onUpdate",
        "DELETE" => "onDelete",
        "SORT" => "onSort",
        "FILTER" => "onFilter",
        "PAGE_CHANGE" => "onPageChange",
        "SCAN" => "onScan",
        "MARKER_CLICK" => "onMarkerClick",
        _ => "on" + char.ToUpperInvariant(evt[0]) + evt.Substring(1).ToLowerInvariant()
    };

    private static object? BuildActionObject(List<VisuAction> actions)
    {
        // Null or empty yields null, which tells BuildComponent to add no prop for the handler.
        if (actions == null || actions.Count == 0) return null;

        // A single action is emitted as a bare object, not a one-element array, so an event prop
        // holds either an object or an array depending on the count.
        if (actions.Count == 1)
            return BuildSingleAction(actions[0]);

        // Multiple actions: emit an array
        var arr = new List<object?>();
        foreach (var a in actions)
        {
            var obj = BuildSingleAction(a);
            if (obj != null) arr.Add(obj);
        }
        // Actions of unknown kind are dropped. Two actions of which one is unknown still give an
        // array, of one element, and if none survive the result is null.
        return arr.Count > 0 ? arr : null;
    }

    private static object? BuildSingleAction(VisuAction a)
    {
        if (a == null) return null;

        // Unknown kinds return null, and BuildActionObject drops them. NavigateBack reuses type
        // "navigate" and is told apart from Navigate by back = true. Without parameters, Navigate
        // sends null, which is omitted, while InvokeLotAction and TriggerRouteEvent send an empty
        // object. Conditional recurses into its branch lists; else appears only for a non-empty
        // ElseActions, and then is omitted if ThenActions compiles to null.
        return a.Kind switch
        {
            ActionKind.Publish => new
            {
                type = "publish",
                topic = a.Topic,
                value = ResolvePublishValue(a.PublishValue)
            },
            ActionKind.Navigate => new
            {
                type = "navigate",
                target = a.TargetPanel,
                transition = a.Transition,
                parameters = a.ActionParameters.Count > 0 ? (object)ResolveParameters(a.ActionParameters) : null
            },
            ActionKind.NavigateBack => new
            {
                type = "navigate",
                back = true
            },
            ActionKind.InvokeLotAction => new
            {
                type = "invoke_lot_action",
                action = a.ActionName,
                parameters = a.ActionParameters.Count > 0 ? (object)ResolveParameters(a.ActionParameters) : new { }
            },
            ActionKind.TriggerRouteEvent => new
            {
                type = "trigger_route_event",
                route = a.RouteName,
                @event = a.EventName,
                parameters = a.RouteParameters.Count > 0 ? (object)ResolveParameters(a.RouteParameters) : new { }
            },
            ActionKind.SetModelField => BuildSetModelFieldAction(a),
            ActionKind.Conditional => new
            {
                type = "conditional",
                condition = new { topic = a.ConditionTopic, @operator = a.ConditionOperator, value = a.ConditionValue },
                then = BuildActionObject(a.ThenActions),
                @else = a.ElseActions?.Count > 0 ? BuildActionObject(a.ElseActions) : null
            },
            _ => null
        };
    }

    private static object BuildSetModelFieldAction(VisuAction a)
    {
        // Splits at the first dot only: "orders.status.code" gives panel "orders" and field
        // "status.code", "orders" gives field "", and a null ModelPath gives "" for both.
        var parts = (a.ModelPath ?? "").Split('.', 2);
        var panel = parts.Length > 0 ? parts[0] : a.ModelPath;
        var field = parts.Length > 1 ? parts[1] : "";
        return new
        {
            type = "set_model_field",
            panel,
            field,
            value = ResolvePublishValue(a.ModelValue)
        };
    }

    private static object? ResolvePublishValue(string? raw)
    {
        if (raw == null) return null;
        // Matching is case-insensitive. The four keywords become "{{...}}" placeholder strings,
        // "true" and "false" become JSON booleans, and anything else passes through as a string,
        // so "42" stays the string "42", not a number.
        return raw.ToUpperInvariant() switch
        {
            "VALUE" => "{{VALUE}}",
            "STATE" => "{{STATE}}",
            "TIMESTAMP" => "{{TIMESTAMP}}",
            "PAYLOAD" => "{{PAYLOAD}}",
            "TRUE" => true,
            "FALSE" => false,
            _ => raw
        };
    }

    private static Dictionary<string, object?> ResolveParameters(Dictionary<string, string> raw)
    {
        var result = new Dictionary<string, object?>();
        // Each parameter value gets the same keyword and boolean resolution as a publish value.
        foreach (var kv in raw)
            result[kv.Key] = ResolvePublishValue(kv.Value);
        return result;
    }

    // ---- dataModelUpdate ----

    private static string BuildDataModelUpdate(PanelDefinition panel)
    {
        // path is the panel name. Contents keep the component list order, and a component is left
        // out when it has no bindings or none of them produces an entry.
        var dataModel = new
        {
            dataModelUpdate = new
            {
                path = panel.Name,
                contents = panel.Components.Select(c =>
                {
                    var entries = new List<object>();
                    foreach (var b in c.Bindings)
                    {
                        var entry = BuildBindingEntry(b);
                        if (entry != null) entries.Add(entry);
                    }
                    return new
                    {
                        id = c.Id,
                        entries
                    };
                }).Where(c => c.entries.Count > 0).ToList()
            }
        };

        return Serialize(dataModel);
    }

    private static object? BuildBindingEntry(DataBinding binding)
    {
        // SvgText, SvgElement and CssVar embed their identifiers in the property name, so several
        // such bindings on one component get distinct keys. For example, ElementId "tank1" gives
        // "text:tank1", Selector "#valve" with Property "fill" gives "element:#valve:fill", and
        // CssVar "--level" gives "css:--level". Any unlisted target falls back to "value".
        var propertyName = MapBindTargetToProperty(binding);

        switch (binding.Source)
        {
            case BindSource.Topic:
                return BuildTopicBindingEntry(binding, propertyName);
            case BindSource.Model:
                // Model and Query bindings send AsType as path and ignore JsonPath.
                return new
                {
                    property = propertyName,
                    model = binding.Reference,
                    path = binding.AsType
                };
            case BindSource.Query:
                return new
                {
                    property = propertyName,
                    query = binding.Reference,
                    path = binding.AsType
                };
            // An unrecognised source yields null, and BuildDataModelUpdate skips it.
            default:
                return null;
        }
    }

    private static bool IsWildcardTopic(string? topic)
    {
        // For example, "site/+/temp" and "site/#" return true, while null returns false.
        return topic != null && (topic.Contains('+') || topic.Contains('#'));
    }

    private static object? BuildTopicBindingEntry(DataBinding binding, string propertyName)
    {
        // The `wildcard` flag is only emitted when the literal topic contains
        // an MQTT +/# wildcard.
        bool? wildcard = IsWildcardTopic(binding.Reference) ? true : null;
        // Each target listed here tags its entry with a kind. Targets not listed, such as Value,
        // State or Color, fall to the default shape, which has no kind. Null attribute fields are
        // omitted by the serializer, so only the fields set on the binding reach the client.
        switch (binding.Target)
        {
            case BindTarget.Location:
                return new
                {
                    property = propertyName,
                    kind = "location",
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    latField = binding.LatField,
                    lngField = binding.LngField,
                    wildcard
                };
            case BindTarget.Markers:
                return new
                {
                    property = propertyName,
                    kind = "markers",
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    latField = binding.LatField,
                    lngField = binding.LngField,
                    markerIdField = binding.MarkerIdField,
                    markerLabelField = binding.MarkerLabelField,
                    markerIconField = binding.MarkerIconField,
                    staleAfter = binding.StaleAfter,
                    wildcard
                };
            case BindTarget.Trace:
                return new
                {
                    property = propertyName,
                    kind = "trace",
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    latField = binding.LatField,
                    lngField = binding.LngField,
                    traceDepth = binding.TraceDepth,
                    traceColor = binding.TraceColor,
                    traceWidth = binding.TraceWidth,
                    seriesLabel = binding.SeriesLabel,
                    seriesColor = binding.SeriesColor,
                    seriesLabelField = binding.SeriesLabelField,
                    wildcard
                };
            case BindTarget.SvgText:
                return new
                {
                    property = propertyName,
                    kind = "svgText",
                    elementId = binding.ElementId,
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    suffix = binding.Suffix,
                    decimals = binding.Decimals,
                    format = binding.Format,
                    wildcard
                };
            case BindTarget.SvgElement:
                return new
                {
                    property = propertyName,
                    kind = "svgElement",
                    selector = binding.Selector,
                    elementProperty = binding.Property,
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    mapping = binding.Mapping,
                    rangeMin = binding.RangeMin,
                    rangeMax = binding.RangeMax,
                    outputMin = binding.OutputMin,
                    outputMax = binding.OutputMax,
                    outputUnit = binding.OutputUnit,
                    wildcard
                };
            // CssVar and the default shape also send AsType, as path_type, unlike the other topic
            // shapes.
            case BindTarget.CssVar:
                return new
                {
                    property = propertyName,
                    kind = "cssVar",
                    cssVar = binding.CssVar,
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    path_type = binding.AsType,
                    mapping = binding.Mapping,
                    rangeMin = binding.RangeMin,
                    rangeMax = binding.RangeMax,
                    outputMin = binding.OutputMin,
                    outputMax = binding.OutputMax,
                    outputUnit = binding.OutputUnit,
                    wildcard
                };
            default:
                return new
                {
                    property = propertyName,
                    topic = binding.Reference,
                    path = binding.JsonPath,
                    path_type = binding.AsType,
                    wildcard
                };
        }
    }

    // ---- schema mapping ----

    private static string MapBindTargetToProperty(DataBinding binding) => binding.Target switch
    {
        BindTarget.Value => "value",
        BindTarget.State => "state",
        BindTarget.Content => "content",
        BindTarget.Color => "color",
        BindTarget.Title => "title",
        BindTarget.Label => "label",
        BindTarget.Max => "max",
        BindTarget.Min => "min",
        BindTarget.Visible => "visible",
        BindTarget.Data => "data",
        BindTarget.Speed => "speed",
        BindTarget.Location => "location",
        BindTarget.Markers => "markers",
        BindTarget.Trace => "trace",
        BindTarget.SvgText => "text:" + binding.ElementId,
        BindTarget.SvgElement => "element:" + binding.Selector + ":" + binding.Property,
        BindTarget.CssVar => "css:" + binding.CssVar,
        _ => "value"
    };

    // ---- beginRendering ----

    private static string BuildBeginRendering(PanelDefinition panel)
    {
        // root must equal the id given to the root entry in BuildComponentList so that it names a
        // component present in the surfaceUpdate.
        var begin = new
        {
            beginRendering = new
            {
                surfaceId = panel.Name,
                root = panel.Name + "-root"
            }
        };

        return Serialize(begin);
    }

    // ---- Serialization ----

    private static string Serialize(object obj) => JsonSerializer.Serialize(obj, _json);
}

// ============================================================
// A2UI Schema Types
// ============================================================

internal class A2UIComponent
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// Null on the root entry, so the root carries no parentId key.
    /// </summary>
    [JsonPropertyName("parentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentId { get; set; }

    [JsonPropertyName("props")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, object?>? Props { get; set; }

    /// <summary>
    /// Null for components without children, which drops the key.
    /// </summary>
    [JsonPropertyName("children")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public A2UIChildren? Children { get; set; }
}

internal class A2UIChildren
{
    /// <summary>
    /// Child ids in order; for the root, the top-level components in panel list order.
    /// </summary>
    [JsonPropertyName("explicitList")]
    public List<string>? ExplicitList { get; set; }
}

/*
 * Holds the visualisation enums: interface actions, binding sources and targets, interaction scope
 * and deny handling, visibility, and publication state.
 */
namespace TalroTix.Visus;

/// <summary>
/// Conditional sits beside the direct actions, so one action list can hold both plain steps and
/// branching steps.
/// </summary>
public enum ActionKind
{
    Publish,
    Navigate,
    NavigateBack,
    InvokeLotAction,
    TriggerRouteEvent,
    SetModelField,
    Conditional
}

public enum BindSource
{
    Topic,
    Model,
    Query
}

/// <summary>
/// Targets range from plain values and labels to SVG elements and CSS variables.
/// </summary>
public enum BindTarget
{
    Value,
    State,
    Content,
    Color,
    Title,
    Label,
    Max,
    Min,
    Visible,
    Data,
    Speed,
    Location,
    Markers,
    Trace,
    SvgText,
    SvgElement,
    CssVar
}

public enum InteractDenyMode
{
    Silent,
    Notify
}

public enum InteractScope
{
    None,
    Public,
    ForGroup,
    ForUser
}

public enum VisibilityMode
{
    Public,
    Shared,
    Private
}

public enum VisuState
{
    Draft,
    Published,
    Archived
}

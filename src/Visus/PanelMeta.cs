namespace TalroTix.Visus;


/// <summary>
/// Holds the panel state, source text, compiled A2UI, and panel definitions.
/// </summary>
public class PanelMeta
{
    /// <summary>
    /// Name and the text properties are non-nullable but have no initializer, so they stay null
    /// until set.
    /// </summary>
    public string Name { get; set; }
    public VisuState State { get; set; }
    public VisibilityMode Visibility { get; set; }
    public string SourceText { get; set; }
    public string CompiledA2UI { get; set; }
    public PanelDefinition? Definition { get; set; }
    public DateTime LastUpdated { get; set; }
    /// <summary>
    /// The sharing lists start empty rather than null, so callers can add to them without checking.
    /// </summary>
    public List<string> SharedGroups { get; set; } = [];
    public List<string> SharedUsers { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

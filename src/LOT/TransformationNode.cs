namespace TalroTix.LOT;

/// <summary>
/// One text transformation (FILTER, TRIM, REPLACE, SPLIT TO CSV) applied to a model field.
/// Pattern is the regex of FILTER or the text REPLACE looks for; Replacement, Separator and
/// HasHeaders belong to REPLACE and SPLIT TO CSV.
/// </summary>
public class TransformationNode : ASTNode
{
    public TransformationKind Kind { get; set; }
    public FilterMethod Method { get; set; }
    public string? Pattern { get; set; }
    public string? Replacement { get; set; }
    public string Separator { get; set; } = ",";
    public bool HasHeaders { get; set; }
}

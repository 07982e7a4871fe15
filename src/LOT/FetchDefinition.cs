namespace TalroTix.LOT;

/// <summary>
/// A model's FETCH FROM clause: route, table, and the optional column list, order, limit and
/// condition as written.
/// </summary>
public class FetchDefinition
{
    public string ConnectionName { get; set; }
    public string TableName { get; set; }
    public string? Columns { get; set; }
    public string? OrderBy { get; set; }
    public string? Limit { get; set; }
    public string? Condition { get; set; }
}

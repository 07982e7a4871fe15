namespace TalroTix.LOT;

/// <summary>
/// GET JSON path IN source, GET PROTOBUF path IN source [USING MODEL m], GET ENV name,
/// GET SECRET name and GET MODEL name FROM route [WHERE condition]. Kind is the keyword after GET
/// (JSON, PROTO_KEY, ENV, SECRET or MODEL).
/// </summary>
public class GetValueExpression : ASTNode
{
    public TokenType Kind { get; set; }
    public ASTNode Name { get; set; }
    public ASTNode? Source { get; set; }
    public string? ModelName { get; set; }
    public string? RouteName { get; set; }
    /// <summary>
    /// The WHERE condition as written, handed to the route.
    /// </summary>
    public string? Where { get; set; }
}

namespace TalroTix.LOT;

/// <summary>
/// A rule condition: USER IS name, USER HAS flag, USER IN GROUP group, CLIENT IS id or TOPIC IS
/// pattern. Check holds IS, HAS or GROUP; Subject is USER, CLIENT or TOPIC.
/// </summary>
public class UserCheckExpression : ASTNode
{
    public TokenType Subject { get; set; }
    public string Check { get; set; }
    public string Value { get; set; }
}

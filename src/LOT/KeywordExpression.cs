namespace TalroTix.LOT;

/// <summary>
/// A value keyword: PAYLOAD (the triggering payload), CLIENTID, RESULT (the last transformation's
/// output) or TOPIC POSITION n (Argument is n).
/// </summary>
public class KeywordExpression : ASTNode
{
    public TokenType Keyword { get; set; }
    public ASTNode? Argument { get; set; }
}

namespace TalroTix.LOT;

/// <summary>
/// ALLOW (Allow true) or DENY in a rule: ends the rule with that answer.
/// </summary>
public class PermissionStatement : ASTNode
{
    public bool Allow { get; set; }
}

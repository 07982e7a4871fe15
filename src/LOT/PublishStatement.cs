namespace TalroTix.LOT;

/// <summary>
/// PUBLISH TOPIC t MESSAGE m [RETAIN] [QOSn], or KEEP TOPIC t MESSAGE m, which is the same
/// publish with Retain set.
/// </summary>
public class PublishStatement : ASTNode
{
    public ASTNode Topic { get; set; }
    public ASTNode Message { get; set; }
    public bool Retain { get; set; }
    public int Qos { get; set; }
}

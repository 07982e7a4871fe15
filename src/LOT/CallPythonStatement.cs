namespace TalroTix.LOT;

/// <summary>
/// CALL PYTHON "script.function" WITH (arguments) RETURN AS {variable}.
/// </summary>
public class CallPythonStatement : ASTNode
{
    public string ScriptName { get; set; }
    public string FunctionName { get; set; }
    public List<ASTNode> Arguments { get; } = new List<ASTNode>();
    public string? ReturnVariable { get; set; }
}

namespace TalroTix.LOT;

/// <summary>
/// One lexer token: its kind, its text (the parser may rewrite it) and where it starts in the
/// source, for error messages.
/// </summary>
public class Token
{
    public TokenType Type { get; set; }
    public string Value { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
}

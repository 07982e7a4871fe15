namespace TalroTix.LOT;

/// <summary>
/// The LOT type of an expression or field, with extra text such as the declared model name.
/// </summary>
public class ExpressionVarHolder
{
    public enum KeywordType
    {
        None,
        INT,
        DOUBLE,
        BOOL,
        STRING,
        TIME_STRING,
        TIME_DOUBLE_SECONDS,
        TIME_DOUBLE_MILISECONDS,
        ARRAY,
        OBJECT,
        MODEL,
        MODELARRAY
    }

    public KeywordType Type { get; set; }
    public string ExpressionTypeAdditionalInfo { get; set; }

    public ExpressionVarHolder(KeywordType type, string expressionTypeAdditionalInfo)
    {
        Type = type;
        ExpressionTypeAdditionalInfo = expressionTypeAdditionalInfo;
    }
}

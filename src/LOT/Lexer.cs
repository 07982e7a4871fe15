namespace TalroTix.LOT;

/// <summary>
/// Turns LOT source text into the token list ASTParser reads (with INDENT/DEDENT for blocks).
/// Keywords are upper case and matched by case; any other word is an IDENTIFIER. The parser
/// dispatches on WHEN, so DEFINE comes out as WHEN, and WITH, TO and IN all come out as TO.
/// </summary>
public class Lexer
{
    /// <summary>
    /// Words that come out as their own token kind. Words the parser only ever reads as setting
    /// names (USERNAME, PASSWORD, FORMAT ...) are left out and stay IDENTIFIER.
    /// </summary>
    private static readonly Dictionary<string, TokenType> Keywords = BuildKeywords();

    private static Dictionary<string, TokenType> BuildKeywords()
    {
        var keywords = new Dictionary<string, TokenType>(StringComparer.Ordinal);
        var notKeywords = new HashSet<TokenType>
        {
            TokenType.IDENTIFIER, TokenType.STRING, TokenType.NUMBER, TokenType.WHITESPACE, TokenType.INDENT,
            TokenType.DEDENT, TokenType.VARIABLE, TokenType.JSON_KEY, TokenType.PROTO_KEY, TokenType.PROTO_TAG,
            TokenType.COLON, TokenType.GREATER_THAN_OR_EQUAL, TokenType.LOWER_THAN_OR_EQUAL,
            TokenType.EQUALS_EQUALS, TokenType.NOT_EQUALS, TokenType.GREATER_THAN, TokenType.LOWER_THAN,
            TokenType.COMMA, TokenType.PLUS, TokenType.MINUS, TokenType.MULTIPLY, TokenType.DIVIDE,
            TokenType.LEFT_PAREN, TokenType.RIGHT_PAREN, TokenType.LEFT_SQUARE_BRACKET, TokenType.RIGHT_SQUARE_BRACKET,
            TokenType.LEFT_CURLY_BRACKET, TokenType.RIGHT_CURLY_BRACKET, TokenType.DOT, TokenType.PERCENTAGE,
            TokenType.USERNAME, TokenType.PASSWORD, TokenType.CLIENT_ID, TokenType.TLS_CERT_PATH,
            TokenType.SSL_CERT_PATH, TokenType.KAFKA_TOPIC, TokenType.REST_ENDPOINT, TokenType.FORMAT,
            TokenType.BYTES, TokenType.BASE64, TokenType.ENCODE, TokenType.INSTALL_ASSET, TokenType.EXECUTE,
            TokenType.INT_TYPE, TokenType.BOOL_TYPE, TokenType.TIMESTAMP_TYPE, TokenType.DOUBLE_TYPE,
            TokenType.STRING_TYPE, TokenType.ARRAY_TYPE, TokenType.OBJECT_TYPE
        };
        foreach (TokenType type in Enum.GetValues(typeof(TokenType)))
        {
            if (!notKeywords.Contains(type))
                keywords[type.ToString()] = type;
        }

        // Folds the parser expects.
        keywords["DEFINE"] = TokenType.WHEN;
        keywords["WITH"] = TokenType.TO;
        keywords["IN"] = TokenType.TO;
        keywords["INT"] = TokenType.INT_TYPE;
        keywords["INTEGER"] = TokenType.INT_TYPE;
        keywords["DOUBLE"] = TokenType.DOUBLE_TYPE;
        keywords["FLOAT"] = TokenType.DOUBLE_TYPE;
        keywords["BOOL"] = TokenType.BOOL_TYPE;
        keywords["BOOLEAN"] = TokenType.BOOL_TYPE;
        keywords["STRING"] = TokenType.STRING_TYPE;
        keywords["ARRAY"] = TokenType.ARRAY_TYPE;
        keywords["OBJECT"] = TokenType.OBJECT_TYPE;
        keywords["PROTOBUF"] = TokenType.PROTO_KEY;
        keywords["PROTO"] = TokenType.PROTO_KEY;
        keywords["ELSEIF"] = TokenType.ELSE_IF;
        return keywords;
    }

    /// <summary>
    /// A quoted name right after one of these is the entity's name and comes out as an
    /// IDENTIFIER without its quotes, so DEFINE ROUTE "MyDB" and DEFINE ROUTE MyDB read alike.
    /// </summary>
    private static readonly HashSet<TokenType> NameTakingTokens = new HashSet<TokenType>
    {
        TokenType.ROUTE, TokenType.MAPPING, TokenType.TAG, TokenType.EVENT, TokenType.RULE, TokenType.ACTION, TokenType.MODEL
    };

    private List<Token> _tokens;

    public List<Token> Tokenize(string input)
    {
        _tokens = new List<Token>();
        var indents = new Stack<int>();
        indents.Push(0);
        var lines = (input ?? "").Split('\n');

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex].TrimEnd('\r');
            int lineNumber = lineIndex + 1;

            // Indentation: a tab counts as four spaces.
            int indent = 0;
            int pos = 0;
            while (pos < line.Length && (line[pos] == ' ' || line[pos] == '\t'))
            {
                indent += line[pos] == '\t' ? 4 : 1;
                pos++;
            }

            // Blank and comment-only lines do not touch the indentation.
            if (pos >= line.Length || line.Substring(pos).StartsWith("//", StringComparison.Ordinal))
                continue;

            if (indent > indents.Peek())
            {
                indents.Push(indent);
                Add(TokenType.INDENT, "", lineNumber, pos + 1);
            }
            else
            {
                while (indent < indents.Peek())
                {
                    indents.Pop();
                    Add(TokenType.DEDENT, "", lineNumber, pos + 1);
                }
                // A line that ends up between two levels opens a level of its own.
                if (indent > indents.Peek())
                {
                    indents.Push(indent);
                    Add(TokenType.INDENT, "", lineNumber, pos + 1);
                }
            }

            TokenizeLine(line, pos, lineNumber);
        }

        // Blocks still open at the end close right after the last token.
        var last = _tokens.Count > 0 ? _tokens[^1] : null;
        while (indents.Count > 1)
        {
            indents.Pop();
            Add(TokenType.DEDENT, "", last?.Line ?? 1, last == null ? 1 : last.Column + last.Value.Length);
        }

        return _tokens;
    }

    private void TokenizeLine(string line, int pos, int lineNumber)
    {
        while (pos < line.Length)
        {
            char c = line[pos];
            int column = pos + 1;

            if (c == ' ' || c == '\t')
            {
                pos++;
                continue;
            }

            // A comment runs to the end of the line.
            if (c == '/' && pos + 1 < line.Length && line[pos + 1] == '/')
                break;

            if (c == '"')
            {
                // The value keeps its quotes and escapes as written; the parser trims the quotes.
                int start = pos;
                pos++;
                while (pos < line.Length && line[pos] != '"')
                {
                    if (line[pos] == '\\' && pos + 1 < line.Length)
                        pos++;
                    pos++;
                }
                if (pos >= line.Length)
                    throw new Exception($"Unterminated string at line {lineNumber}, column {column}.");
                pos++;
                var text = line.Substring(start, pos - start);
                if (_tokens.Count > 0 && NameTakingTokens.Contains(_tokens[^1].Type))
                    Add(TokenType.IDENTIFIER, text.Trim('"'), lineNumber, column);
                else
                    Add(TokenType.STRING, text, lineNumber, column);
                continue;
            }

            // A minus right before a digit is the number's sign unless it follows a value
            // (WITH OFFSET -5 is a negative number; {x} -1 is a subtraction).
            bool negative = c == '-' && pos + 1 < line.Length && char.IsDigit(line[pos + 1]) && !FollowsValue();
            if (char.IsDigit(c) || negative)
            {
                int start = pos;
                if (negative)
                    pos++;
                while (pos < line.Length && char.IsDigit(line[pos]))
                    pos++;
                if (pos + 1 < line.Length && line[pos] == '.' && char.IsDigit(line[pos + 1]))
                {
                    pos++;
                    while (pos < line.Length && char.IsDigit(line[pos]))
                        pos++;
                }
                Add(TokenType.NUMBER, line.Substring(start, pos - start), lineNumber, column);
                continue;
            }

            if (char.IsLetter(c) || c == '_' || c == '$')
            {
                int start = pos;
                while (pos < line.Length && (char.IsLetterOrDigit(line[pos]) || line[pos] == '_' || line[pos] == '$'))
                    pos++;
                var word = line.Substring(start, pos - start);
                AddWord(word, lineNumber, column);
                continue;
            }

            string two = pos + 1 < line.Length ? line.Substring(pos, 2) : "";
            switch (two)
            {
                case "==":
                    Add(TokenType.EQUALS_EQUALS, two, lineNumber, column);
                    pos += 2;
                    continue;
                case "!=":
                case "<>":
                    Add(TokenType.NOT_EQUALS, two, lineNumber, column);
                    pos += 2;
                    continue;
                case ">=":
                    Add(TokenType.GREATER_THAN_OR_EQUAL, two, lineNumber, column);
                    pos += 2;
                    continue;
                case "<=":
                    Add(TokenType.LOWER_THAN_OR_EQUAL, two, lineNumber, column);
                    pos += 2;
                    continue;
            }

            TokenType type = c switch
            {
                '=' => TokenType.EQUALS,
                '>' => TokenType.GREATER_THAN,
                '<' => TokenType.LOWER_THAN,
                '+' => TokenType.PLUS,
                '-' => TokenType.MINUS,
                '*' => TokenType.MULTIPLY,
                '/' => TokenType.DIVIDE,
                '%' => TokenType.PERCENTAGE,
                '(' => TokenType.LEFT_PAREN,
                ')' => TokenType.RIGHT_PAREN,
                '[' => TokenType.LEFT_SQUARE_BRACKET,
                ']' => TokenType.RIGHT_SQUARE_BRACKET,
                '{' => TokenType.LEFT_CURLY_BRACKET,
                '}' => TokenType.RIGHT_CURLY_BRACKET,
                ',' => TokenType.COMMA,
                ':' => TokenType.COLON,
                '.' => TokenType.DOT,
                _ => throw new Exception($"Unexpected character '{c}' at line {lineNumber}, column {column}.")
            };
            Add(type, c.ToString(), lineNumber, column);
            pos++;
        }
    }

    private bool FollowsValue()
    {
        if (_tokens.Count == 0)
            return false;
        var previous = _tokens[^1].Type;
        return previous == TokenType.NUMBER || previous == TokenType.STRING || previous == TokenType.IDENTIFIER
            || previous == TokenType.RIGHT_PAREN || previous == TokenType.RIGHT_CURLY_BRACKET || previous == TokenType.RIGHT_SQUARE_BRACKET
            || previous == TokenType.PAYLOAD || previous == TokenType.RESULT || previous == TokenType.CLIENTID
            || previous == TokenType.TRUE || previous == TokenType.FALSE;
    }

    private void AddWord(string word, int lineNumber, int column)
    {
        if (!Keywords.TryGetValue(word, out var type))
        {
            Add(TokenType.IDENTIFIER, word, lineNumber, column);
            return;
        }

        var previous = _tokens.Count > 0 ? _tokens[^1] : null;
        // ELSE IF on one line is one ELSE_IF.
        if (type == TokenType.IF && previous?.Type == TokenType.ELSE && previous.Line == lineNumber)
        {
            previous.Type = TokenType.ELSE_IF;
            previous.Value = "ELSE IF";
            return;
        }
        // ==JSON is the JSON_KEY the payload check reads.
        if (type == TokenType.JSON && previous?.Type == TokenType.EQUALS_EQUALS)
            type = TokenType.JSON_KEY;

        Add(type, word, lineNumber, column);
    }

    private void Add(TokenType type, string value, int line, int column)
    {
        _tokens.Add(new Token { Type = type, Value = value, Line = line, Column = column });
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    /// <summary>
    /// Statement grammar of action and rule bodies, and the keyword expressions ParsePrimaryExpression
    /// hands on (GET, RANDOM, transformations, rule conditions).
    /// </summary>
    public partial class ASTParser
    {
        /// <summary>
        /// Above zero while the topic of a GET TOPIC is parsed, so AS and AND_THEN after it go to
        /// the GET rather than to the topic's last operand.
        /// </summary>
        private int _noPostfix;

        /// <summary>
        /// Set by ParseBlock when the block ended at an UNTIL instead of its DEDENT.
        /// </summary>
        private bool _blockEndedAtUntil;

        public ASTNode ParseStatement()
        {
            var token = CurrentToken;
            switch (token.Type)
            {
                case TokenType.SET:
                    ConsumeToken();
                    string variableName;
                    if (CurrentToken?.Type == TokenType.LEFT_CURLY_BRACKET)
                    {
                        ConsumeToken();
                        variableName = ExpectToken(TokenType.IDENTIFIER).Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                    }
                    else
                    {
                        variableName = ExpectToken(TokenType.IDENTIFIER).Value;
                    }
                    ConsumeToken();
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                    var setValue = ParseExpression();
                    // A trailing AS types the whole value: the cast its last operand took moves up.
                    if (_tokens[_position - 2].Type == TokenType.AS)
                    {
                        var parent = setValue as BinaryExpression;
                        while (parent?.Right is BinaryExpression right)
                            parent = right;
                        if (parent?.Right is CastExpression cast)
                        {
                            parent.Right = cast.Operand;
                            setValue = new CastExpression { Operand = setValue, TargetType = cast.TargetType };
                        }
                    }
                    return new SetStatement { VariableName = variableName, Value = setValue };

                case TokenType.PUBLISH:
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.MODEL)
                        return ParsePublishModelStatement();
                    return ParsePublishTopicStatement(false);

                case TokenType.KEEP:
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.ENV || CurrentToken?.Type == TokenType.SECRET)
                    {
                        var isSecret = CurrentToken.Type == TokenType.SECRET;
                        ConsumeToken();
                        var name = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        return new EnvStatement { Name = name, IsSecret = isSecret, Value = ParseExpression() };
                    }
                    return ParsePublishTopicStatement(true);

                case TokenType.DELETE:
                    ConsumeToken();
                    var kind = ExpectToken(TokenType.ENV, TokenType.SECRET);
                    ConsumeToken();
                    var deleted = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    return new EnvStatement { Name = deleted, IsSecret = kind.Type == TokenType.SECRET, IsDelete = true };

                case TokenType.IF:
                    return ParseIfStatement();

                case TokenType.LOOP:
                    return ParseRepeatUntil();

                case TokenType.SWITCH:
                    return ParseSwitchStatement();

                case TokenType.CALL:
                case TokenType.INVOKE:
                    ConsumeToken();
                    var target = ExpectToken(TokenType.ACTION, TokenType.MCP, TokenType.LLM, TokenType.AGENT, TokenType.PYTHON);
                    switch (target.Type)
                    {
                        case TokenType.ACTION: return ParseCallActionStatement();
                        case TokenType.MCP: return ParseCallMcpToolStatement();
                        case TokenType.LLM: return ParseCallLlmStatement();
                        case TokenType.AGENT: return ParseCallAgentStatement();
                        default: return ParseCallPythonStatement();
                    }

                case TokenType.TRIGGER:
                    ConsumeToken();
                    var trigger = new TriggerStatement { MappingName = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"') };
                    ConsumeToken();
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                    trigger.RouteName = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        trigger.Data = ParseExpression();
                    }
                    return trigger;

                case TokenType.ALLOW:
                case TokenType.DENY:
                    ConsumeToken();
                    return new PermissionStatement { Allow = token.Type == TokenType.ALLOW };

                default:
                    // FILTER, SPLIT TO CSV and other expressions run for their effect.
                    return ParseExpression();
            }
        }

        /// <summary>
        /// TOPIC t MESSAGE m [RETAIN] [QOS0|QOS1|QOS2] after PUBLISH or KEEP (KEEP retains).
        /// </summary>
        private PublishStatement ParsePublishTopicStatement(bool keep)
        {
            ExpectToken(TokenType.TOPIC);
            ConsumeToken();
            var publish = new PublishStatement { Topic = ParseExpression(), Retain = keep };
            ExpectToken(TokenType.MESSAGE);
            ConsumeToken();
            publish.Message = ParseExpression();
            while (CurrentToken != null)
            {
                if (CurrentToken.Type == TokenType.RETAIN)
                    publish.Retain = true;
                else if (CurrentToken.Type == TokenType.QOS0)
                    publish.Qos = 0;
                else if (CurrentToken.Type == TokenType.QOS1)
                    publish.Qos = 1;
                else if (CurrentToken.Type == TokenType.QOS2)
                    publish.Qos = 2;
                else
                    break;
                ConsumeToken();
            }
            return publish;
        }

        /// <summary>
        /// MODEL name [TO "topic"] WITH field = value, ... where the assignments may also stand
        /// one per line in an indented block.
        /// </summary>
        private PublishModelStatement ParsePublishModelStatement()
        {
            ConsumeToken(); // MODEL
            var modelName = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING).Value.Trim('"');
            ConsumeToken();
            var statement = new PublishModelStatement { ModelName = modelName };

            // TO "topic" names the topic; the WITH of the assignments comes out as TO as well.
            if (CurrentToken?.Type == TokenType.TO && PeekToken()?.Type != TokenType.IDENTIFIER && PeekToken()?.Type != TokenType.INDENT)
            {
                ConsumeToken();
                statement.Topic = ParseExpression();
            }

            if (CurrentToken?.Type == TokenType.TO)
                ConsumeToken();

            bool block = CurrentToken?.Type == TokenType.INDENT;
            if (block)
                ConsumeToken();
            while (CurrentToken?.Type == TokenType.IDENTIFIER)
            {
                var field = CurrentToken.Value;
                ConsumeToken();
                ExpectToken(TokenType.EQUALS);
                ConsumeToken();
                statement.Assignments[field] = ParseExpression();
                if (CurrentToken?.Type == TokenType.COMMA)
                    ConsumeToken();
                if (!block && statement.Assignments.Count > 0 && CurrentToken?.Type != TokenType.IDENTIFIER)
                    break;
            }
            if (block)
            {
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            return statement;
        }

        private SwitchStatement ParseSwitchStatement()
        {
            ConsumeToken(); // SWITCH
            var statement = new SwitchStatement { Subject = ParseExpression() };
            ExpectToken(TokenType.INDENT);
            ConsumeToken();
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                var caseToken = ExpectToken(TokenType.CASE, TokenType.DEFAULT);
                ConsumeToken();
                ASTNode? value = caseToken.Type == TokenType.CASE ? ParseExpression() : null;
                ExpectToken(TokenType.THEN);
                ConsumeToken();
                var body = CurrentToken?.Type == TokenType.INDENT ? ParseBlock() : new List<ASTNode> { ParseStatement() };
                if (value == null)
                    statement.DefaultBody = body;
                else
                    statement.Cases.Add((value, body));
            }
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
            return statement;
        }

        /// <summary>
        /// ACTION name [WITH input = value, ...] [RETURN output, ...]. The called action must be
        /// registered already: its body is compiled into the caller.
        /// </summary>
        private CallActionStatement ParseCallActionStatement()
        {
            ConsumeToken(); // ACTION
            var nameToken = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING);
            var name = nameToken.Value.Trim('"');
            if (!TalroTix.Actions.ActionHandler.Actions.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Exception(FormatParseError($"Callable action '{name}' not found", new[] { TokenType.ACTION }));
            ConsumeToken();

            var statement = new CallActionStatement { ActionName = name };
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken();
                while (CurrentToken?.Type == TokenType.IDENTIFIER)
                {
                    var argument = CurrentToken.Value;
                    ConsumeToken();
                    ExpectToken(TokenType.EQUALS);
                    ConsumeToken();
                    statement.Arguments[argument] = ParseExpression();
                    if (CurrentToken?.Type != TokenType.COMMA)
                        break;
                    ConsumeToken();
                }
            }
            if (CurrentToken?.Type == TokenType.RETURN)
            {
                ConsumeToken();
                if (CurrentToken?.Type == TokenType.AS)
                    ConsumeToken();
                while (true)
                {
                    bool braces = CurrentToken?.Type == TokenType.LEFT_CURLY_BRACKET;
                    if (braces)
                        ConsumeToken();
                    statement.ReturnVariables.Add(ExpectToken(TokenType.IDENTIFIER).Value);
                    ConsumeToken();
                    if (braces)
                    {
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    if (CurrentToken?.Type != TokenType.COMMA)
                        break;
                    ConsumeToken();
                }
            }
            return statement;
        }

        /// <summary>
        /// PYTHON "script.function" [WITH (arguments)] [RETURN AS {variable}], on one line or with
        /// the WITH and RETURN clauses in an indented block.
        /// </summary>
        private CallPythonStatement ParseCallPythonStatement()
        {
            ConsumeToken(); // PYTHON
            var fullName = ExpectToken(TokenType.STRING).Value.Trim('"');
            var dot = fullName.IndexOf('.');
            if (dot <= 0 || dot == fullName.Length - 1)
                throw new Exception(FormatParseError("Invalid PYTHON call format. Expected: 'script.function'", new[] { TokenType.STRING }));
            ConsumeToken();
            var statement = new CallPythonStatement { ScriptName = fullName.Substring(0, dot), FunctionName = fullName.Substring(dot + 1) };

            bool block = CurrentToken?.Type == TokenType.INDENT;
            if (block)
                ConsumeToken();
            while (CurrentToken?.Type == TokenType.TO || CurrentToken?.Type == TokenType.RETURN)
            {
                if (CurrentToken.Type == TokenType.TO)
                {
                    ConsumeToken();
                    ExpectToken(TokenType.LEFT_PAREN);
                    ConsumeToken();
                    while (CurrentToken != null && CurrentToken.Type != TokenType.RIGHT_PAREN)
                    {
                        statement.Arguments.Add(ParseExpression());
                        if (CurrentToken?.Type != TokenType.COMMA)
                            break;
                        ConsumeToken();
                    }
                    ExpectToken(TokenType.RIGHT_PAREN);
                    ConsumeToken();
                }
                else
                {
                    ConsumeToken();
                    ExpectToken(TokenType.AS, TokenType.TO);
                    ConsumeToken();
                    ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                    ConsumeToken();
                    statement.ReturnVariable = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken();
                    ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                    ConsumeToken();
                }
            }
            if (block)
            {
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            return statement;
        }

        /// <summary>
        /// The route and tool or method of CALL MCP/LLM/AGENT: "Route.Tool" in one string, or the
        /// documented form "Route" TOOL "tool" / "Route" METHOD "method".
        /// </summary>
        private string[] ReadCallTarget(string fullName)
        {
            if (CurrentToken?.Type == TokenType.METHOD || (CurrentToken?.Type == TokenType.IDENTIFIER && CurrentToken.Value == "TOOL"))
            {
                ConsumeToken();
                var second = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
                return new[] { fullName, second };
            }
            return fullName.Split('.');
        }

        /// <summary>
        /// The one-line clauses of CALL MCP/LLM/AGENT: WITH name = value, ... (or WITH (...)) and
        /// RETURN AS|TO {variable}.
        /// </summary>
        private void ParseInlineCallClauses(Dictionary<string, ASTNode> arguments, Action<string> setReturn)
        {
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken();
                bool parenthesised = CurrentToken?.Type == TokenType.LEFT_PAREN;
                if (parenthesised)
                    ConsumeToken();
                while (CurrentToken?.Type == TokenType.IDENTIFIER)
                {
                    var argument = CurrentToken.Value;
                    ConsumeToken();
                    ExpectToken(TokenType.EQUALS);
                    ConsumeToken();
                    arguments[argument] = ParseExpression();
                    if (CurrentToken?.Type != TokenType.COMMA)
                        break;
                    ConsumeToken();
                }
                if (parenthesised)
                {
                    ExpectToken(TokenType.RIGHT_PAREN);
                    ConsumeToken();
                }
            }
            if (CurrentToken?.Type == TokenType.RETURN)
            {
                ConsumeToken();
                ExpectToken(TokenType.AS, TokenType.TO);
                ConsumeToken();
                ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                ConsumeToken();
                setReturn(ExpectToken(TokenType.IDENTIFIER).Value);
                ConsumeToken();
                ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                ConsumeToken();
            }
        }

        /// <summary>
        /// GET JSON|PROTOBUF path IN source [USING MODEL m], GET ENV|SECRET name, GET MODEL m FROM
        /// route [WHERE condition]; GET TOPIC goes to ParseGetExpression.
        /// </summary>
        private ASTNode ParseGetValueExpression()
        {
            if (PeekToken()?.Type == TokenType.TOPIC)
            {
                _noPostfix++;
                try
                {
                    return ParseGetExpression();
                }
                finally
                {
                    _noPostfix--;
                }
            }

            ConsumeToken(); // GET
            var kind = ExpectToken(TokenType.JSON, TokenType.JSON_KEY, TokenType.PROTO_KEY, TokenType.ENV, TokenType.SECRET, TokenType.MODEL, TokenType.TOPIC);
            ConsumeToken();
            var get = new GetValueExpression { Kind = kind.Type == TokenType.JSON_KEY ? TokenType.JSON : kind.Type };

            _noPostfix++;
            try
            {
                if (kind.Type == TokenType.MODEL)
                {
                    var modelToken = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING);
                    get.ModelName = modelToken.Value.Trim('"');
                    get.Name = new LiteralExpression { Value = new Token { Type = TokenType.STRING, Value = "\"" + get.ModelName + "\"", Line = modelToken.Line, Column = modelToken.Column } };
                    ConsumeToken();
                    ExpectToken(TokenType.FROM);
                    ConsumeToken();
                    get.RouteName = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"');
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.WHERE || CurrentToken?.Type == TokenType.WHEN)
                    {
                        ConsumeToken();
                        int from = _position;
                        _noPostfix--;
                        try { ParseExpression(); }
                        finally { _noPostfix++; }
                        get.Where = string.Join(" ", _tokens.GetRange(from, _position - from).Select(t => t.Value));
                    }
                    return get;
                }

                get.Name = ParsePrimaryExpression();
                if (get.Kind == TokenType.JSON || get.Kind == TokenType.PROTO_KEY)
                {
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                    get.Source = ParsePrimaryExpression();
                    if (get.Kind == TokenType.PROTO_KEY)
                    {
                        // GET PROTOBUF "f" IN PAYLOAD AS DOUBLE USING MODEL "M": the cast may
                        // come before USING MODEL.
                        ExpressionVarHolder.KeywordType? castType = null;
                        if (CurrentToken?.Type == TokenType.AS)
                        {
                            ConsumeToken();
                            castType = ParseTypeName();
                        }
                        if (CurrentToken?.Type == TokenType.USING)
                        {
                            ConsumeToken();
                            ExpectToken(TokenType.MODEL);
                            ConsumeToken();
                            get.ModelName = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING).Value.Trim('"');
                            ConsumeToken();
                        }
                        if (castType != null)
                            return new CastExpression { Operand = get, TargetType = castType.Value };
                    }
                }
                return get;
            }
            finally
            {
                _noPostfix--;
            }
        }

        /// <summary>
        /// RANDOM [INT|DOUBLE] BETWEEN min AND max (INT when no type is given), or RANDOM
        /// UUID|GUID|ULID.
        /// </summary>
        private RandomExpression ParseRandomExpression()
        {
            ConsumeToken(); // RANDOM
            var random = new RandomExpression { Kind = "INT" };
            if (CurrentToken?.Type == TokenType.IDENTIFIER)
            {
                random.Kind = CurrentToken.Value.ToUpperInvariant();
                if (random.Kind != "UUID" && random.Kind != "GUID" && random.Kind != "ULID")
                    throw new Exception(FormatParseError($"Unknown RANDOM kind '{CurrentToken.Value}'", new[] { TokenType.RANDOM }));
                ConsumeToken();
                return random;
            }
            if (CurrentToken?.Type == TokenType.INT_TYPE || CurrentToken?.Type == TokenType.DOUBLE_TYPE)
            {
                random.Kind = CurrentToken.Type == TokenType.INT_TYPE ? "INT" : "DOUBLE";
                ConsumeToken();
            }
            ExpectToken(TokenType.BETWEEN);
            ConsumeToken();
            random.Min = ParseAdditiveExpression();
            ExpectToken(TokenType.AND);
            ConsumeToken();
            random.Max = ParseAdditiveExpression();
            return random;
        }

        /// <summary>
        /// A transformation used as a chain step after AND_THEN (its source is the chain's value).
        /// </summary>
        private TransformationNode ParseTransformationStep()
        {
            return ParseTransformation(out _);
        }

        /// <summary>
        /// FILTER [source] USING REGEX "p" [FIRST MATCH], REPLACE "a" WITH "b" [IN source], TRIM,
        /// SPLIT [source] TO CSV [SEPARATOR "s"] [HEADERS PRESENT|NONE]. source is null when none
        /// is written or it is RESULT.
        /// </summary>
        private TransformationNode ParseTransformation(out ASTNode? source)
        {
            source = null;
            var token = ExpectToken(TokenType.FILTER, TokenType.REPLACE, TokenType.TRIM, TokenType.SPLIT);
            ConsumeToken();
            var step = new TransformationNode();
            _noPostfix++;
            try
            {
                switch (token.Type)
                {
                    case TokenType.FILTER:
                        step.Kind = TransformationKind.Filter;
                        step.Method = FilterMethod.Regex;
                        if (CurrentToken?.Type != TokenType.USING)
                            source = ParsePrimaryExpression();
                        ExpectToken(TokenType.USING);
                        ConsumeToken();
                        ExpectToken(TokenType.REGEX);
                        ConsumeToken();
                        step.Pattern = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        if (CurrentToken?.Type == TokenType.FIRST)
                        {
                            ConsumeToken();
                            if (CurrentToken?.Type == TokenType.MATCH)
                                ConsumeToken();
                            step.Method = FilterMethod.RegexFirstMatch;
                        }
                        break;
                    case TokenType.REPLACE:
                        step.Kind = TransformationKind.Replace;
                        step.Pattern = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        step.Replacement = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        if (CurrentToken?.Type == TokenType.TO)
                        {
                            ConsumeToken();
                            source = ParsePrimaryExpression();
                        }
                        break;
                    case TokenType.TRIM:
                        step.Kind = TransformationKind.Trim;
                        break;
                    default:
                        step.Kind = TransformationKind.SplitCsv;
                        if (CurrentToken?.Type != TokenType.TO)
                            source = ParsePrimaryExpression();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.CSV);
                        ConsumeToken();
                        while (CurrentToken?.Type == TokenType.SEPARATOR || CurrentToken?.Type == TokenType.HEADERS)
                        {
                            if (CurrentToken.Type == TokenType.SEPARATOR)
                            {
                                ConsumeToken();
                                step.Separator = ExpectToken(TokenType.STRING).Value.Trim('"');
                            }
                            else
                            {
                                ConsumeToken();
                                step.HasHeaders = ExpectToken(TokenType.PRESENT, TokenType.NONE).Type == TokenType.PRESENT;
                            }
                            ConsumeToken();
                        }
                        break;
                }
            }
            finally
            {
                _noPostfix--;
            }
            if (source is KeywordExpression { Keyword: TokenType.RESULT })
                source = null;
            return step;
        }

        /// <summary>
        /// USER IS "name", USER HAS flag, USER HAS GROUP "g", USER IN GROUP "g", CLIENT IS "id".
        /// </summary>
        private UserCheckExpression ParseUserCheckExpression()
        {
            var subject = CurrentToken.Type;
            ConsumeToken();
            string check;
            if (CurrentToken?.Type == TokenType.TO)
            {
                check = "GROUP";
                ConsumeToken();
                ExpectToken(TokenType.GROUP);
                ConsumeToken();
            }
            else
            {
                var verb = ExpectToken(TokenType.IDENTIFIER);
                if (verb.Value != "IS" && verb.Value != "HAS")
                    throw new Exception(FormatParseError($"Expected IS or HAS after {subject} but found '{verb.Value}'", new[] { TokenType.USER }));
                check = verb.Value;
                ConsumeToken();
                if (CurrentToken?.Type == TokenType.TO && check == "IS")
                    ConsumeToken();
                if (CurrentToken?.Type == TokenType.GROUP)
                {
                    check = "GROUP";
                    ConsumeToken();
                }
            }
            var value = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"');
            ConsumeToken();
            return new UserCheckExpression { Subject = subject, Check = check, Value = value };
        }

        /// <summary>
        /// The type after AS: INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT or JSON.
        /// </summary>
        private ExpressionVarHolder.KeywordType ParseTypeName()
        {
            var token = ExpectToken(TokenType.INT_TYPE, TokenType.DOUBLE_TYPE, TokenType.BOOL_TYPE, TokenType.STRING_TYPE,
                TokenType.TIMESTAMP, TokenType.ARRAY_TYPE, TokenType.OBJECT_TYPE, TokenType.JSON);
            ConsumeToken();
            return token.Type switch
            {
                TokenType.INT_TYPE => ExpressionVarHolder.KeywordType.INT,
                TokenType.DOUBLE_TYPE => ExpressionVarHolder.KeywordType.DOUBLE,
                TokenType.BOOL_TYPE => ExpressionVarHolder.KeywordType.BOOL,
                TokenType.STRING_TYPE => ExpressionVarHolder.KeywordType.STRING,
                TokenType.TIMESTAMP => ExpressionVarHolder.KeywordType.TIME_STRING,
                TokenType.ARRAY_TYPE => ExpressionVarHolder.KeywordType.ARRAY,
                _ => ExpressionVarHolder.KeywordType.OBJECT
            };
        }
    }
}

/*
 * Turns a flat list of lexer tokens into definition objects for routes, rules, models and actions.
 * Parse scans the tokens and, at each WHEN, hands control to the definition parser chosen by its
 * ParseType argument. Each definition parser reads its header with ExpectToken and ConsumeToken,
 * then descends into block parsers; the route, config, mapping and tag block parsers end by
 * consuming the DEDENT that closes their INDENT. All readers share one cursor, _position, over
 * _tokens, so each method must leave the cursor just past what it read for the next one to start
 * in the right place. Errors raised through ExpectToken carry a line, a column, the source line
 * and suggestions from FormatParseError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Name of the definition being parsed. Each of the four Parse*Definition methods sets it
        /// right after reading the name token, and it keeps the last value once parsing ends.
        /// </summary>
        private String _currentEntityName = "";
        /// <summary>
        /// Set by Parse from its argument, and Unknown until the first Parse call.
        /// </summary>
        private ParseType _currentParseType = ParseType.Unknown;
        /// <summary>
        /// The source text split into lines by Parse, so that FormatParseError can quote the
        /// offending line. It is empty before Parse runs, and errors raised then carry no quoted
        /// line.
        /// </summary>
        private string[] _sourceLines = Array.Empty<string>();
        private List<Token> _tokens;
        /// <summary>
        /// The shared cursor into _tokens, starting at the first token. ConsumeToken advances it
        /// one step at a time, and the FETCH condition reads it directly to slice out the tokens an
        /// expression covered.
        /// </summary>
        private int _position;

        /// <summary>
        /// Token kinds that may follow ADD in a route body as a component other than MAPPING: the
        /// config blocks and EVENT.
        /// </summary>
        private static readonly HashSet<TokenType> ConfigTokens = new HashSet<TokenType>
        {
            TokenType.KAFKA_CONFIG, TokenType.REST_API_CONFIG, TokenType.OPENSEARCH_CONFIG,
            TokenType.SOURCE_CONFIG, TokenType.CLUSTER_CONFIG, TokenType.DESTINATION_CONFIG,
            TokenType.MQTT_CONFIG, TokenType.SMTP_CONFIG, TokenType.SQL_CONFIG, TokenType.FILE_STORAGE_CONFIG,
            TokenType.VIDEO_INPUT_CONFIG, TokenType.BARCODE_CONFIG, TokenType.VIDEO_OUTPUT_CONFIG,
            TokenType.MONGODB_CONFIG, TokenType.MCP_CONFIG, TokenType.LLM_CONFIG, TokenType.AGENT_CONFIG,
            TokenType.MODBUS_CONFIG, TokenType.S7_CONFIG, TokenType.ETHERNETIP_CONFIG, TokenType.OPCUA_CONFIG,
            TokenType.ALLEN_BRADLEY_CONFIG, TokenType.ADS_CONFIG, TokenType.FINS_CONFIG, TokenType.BACNET_CONFIG,
            TokenType.CRATEDB_CONFIG, TokenType.MCP_SERVER_CONFIG, TokenType.SNOWFLAKE_CONFIG, TokenType.EVENT
        };

        /// <summary>
        /// Keeps a reference to the caller's list itself rather than a copy.
        /// </summary>
        public ASTParser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Null once the cursor has passed the last token, which is how the block loops detect end
        /// of input.
        /// </summary>
        public Token? CurrentToken => _position < _tokens.Count ? _tokens[_position] : null;

        /// <summary>
        /// Gives one token of lookahead without moving the cursor. It is used to tell TO TOPIC from
        /// TO VALUE or TO TABLE before committing. It is null when the current token is the last
        /// one, or when there is none.
        /// </summary>
        public Token? PeekToken()
        {
            return _position + 1 < _tokens.Count ? _tokens[_position + 1] : null;
        }

        /// <summary>
        /// There is no bounds check here. Once past the end, CurrentToken stays null, and further
        /// calls only move the index further.
        /// </summary>
        public void ConsumeToken()
        {
            _position++;
        }

        /// <summary>
        /// Returns the current token, without consuming it, when it is of one of the expected
        /// kinds; otherwise throws the parse error with its position and suggestions.
        /// </summary>
        public Token ExpectToken(params TokenType[] expectedTypes)
        {
            // Many call sites pass only kinds they have already ruled out, so those calls can only
            // throw. They exist to produce this positioned message.
            var token = CurrentToken;
            if (token != null && Array.IndexOf(expectedTypes, token.Type) >= 0)
                return token;

            // The expected type names are joined with " or ". For example, expecting TO or WHEN
            // while on an IDENTIFIER speed gives "Expected TO or WHEN but found IDENTIFIER
            // 'speed'", and FormatParseError then appends the position.
            var found = token == null ? "end of input" : $"{token.Type} '{token.Value}'";
            throw new Exception(FormatParseError($"Expected {string.Join(" or ", expectedTypes)} but found {found}", expectedTypes));
        }

        /// <summary>
        /// The error text callers read: the message with "at line N, column M", the source line,
        /// then the suggestions after "\n\nSuggestions:\n".
        /// </summary>
        private string FormatParseError(string message, TokenType[] expectedTypes)
        {
            var token = CurrentToken ?? (_tokens.Count > 0 ? _tokens[_tokens.Count - 1] : null);
            int line = token?.Line ?? 1;
            int column = token?.Column ?? 1;
            var text = $"{message} at line {line}, column {column}.";
            if (line >= 1 && line <= _sourceLines.Length)
                text += $"\n\nLine {line}: {_sourceLines[line - 1].TrimEnd('\r')}";
            // The suggestions section is added only when GetContextualSuggestions returns at least
            // one entry.
            var suggestions = GetContextualSuggestions(expectedTypes);
            if (suggestions.Count > 0)
                text += "\n\nSuggestions:\n" + string.Join("\n", suggestions);
            return text;
        }

        /// <summary>
        /// The entry point. It records the parse type and the source lines for error messages, then
        /// walks the whole token list looking for WHEN.
        /// </summary>
        public Script Parse(string originalCode, ParseType parseType)
        {
            _currentParseType = parseType;
            // The null-coalescing keeps a null source from failing the split; a null source just
            // yields one empty line.
            _sourceLines = (originalCode ?? "").Split('\n');
            ASTNode? start = null;
            ASTNode? runActions = null;
            ASTNode? trigger = null;

            // Only WHEN starts a definition, and any other token at this level is stepped over by
            // the ConsumeToken below. RunActions ends up holding the last definition parsed, so a
            // second WHEN replaces the first result. Start and Trigger are returned as null.
            while (CurrentToken != null)
            {
                if (CurrentToken.Type == TokenType.WHEN)
                {
                    // With a ParseType other than these four, nothing is parsed and the WHEN
                    // itself is just skipped.
                    if (parseType == ParseType.Rule)
                    {
                        runActions = ParseRuleDefinition(originalCode);
                    }
                    else if (parseType == ParseType.Model)
                    {
                        runActions = ParseModelDefinition(originalCode);
                    }
                    else if (parseType == ParseType.Route)
                    {
                        runActions = ParseRouteDefinition(originalCode);
                    }
                    else if (parseType == ParseType.Action)
                    {
                        runActions = ParseActionDefinition(originalCode);
                    }
                }
                // This also runs after a definition parser returns, so it steps over the token
                // that parser stopped on. For an action, that is the DEDENT ParseActionDefinition
                // checks but leaves in place.
                ConsumeToken();
            }

            return new Script
            {
                Start = start,
                RunActions = runActions,
                Trigger = trigger
            };
        }

        /// <summary>
        /// Like the other Parse*Definition methods, this expects the cursor on WHEN. The header is
        /// WHEN ROUTE &lt;name&gt; TO TYPE &lt;type&gt;. ExpectToken only checks a token, so each
        /// check is paired with a ConsumeToken.
        /// </summary>
        public ASTNode ParseRouteDefinition(string originalCode)
        {
            ConsumeToken(); // Consume WHEN
            ExpectToken(TokenType.ROUTE);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();
            ExpectToken(TokenType.TO);
            ConsumeToken();
            ExpectToken(TokenType.TYPE);
            ConsumeToken();
            string type;
            // MCP, LLM and AGENT are keywords to the lexer, so they arrive as their own token
            // kinds and are turned back into text here. For example, TO TYPE LLM gives Type "LLM".
            if (CurrentToken.Type == TokenType.MCP)
            {
                type = "MCP";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.LLM)
            {
                type = "LLM";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.AGENT)
            {
                type = "AGENT";
                ConsumeToken();
            }
            else
            {
                // Any other route type name is emitted by the lexer as IDENTIFIER.
                type = ExpectToken(TokenType.IDENTIFIER).Value;
                ConsumeToken();
            }

            var route = new RouteProvider
            {
                Name = name,
                Type = type,
                OriginalCode = originalCode
            };

            // The grammar lets the body be left out, but a route without a body then fails the
            // emptiness check below.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseRouteComponents(route);
            }

            // Validate route has at least one configuration block
            bool hasConfigs = route.Configs != null && route.Configs.Count > 0;
            bool hasMappings = route.Mappings != null && route.Mappings.Count > 0;

            if (!hasConfigs && !hasMappings)
            {
                throw new Exception($"Route '{name}' has an empty body. " +
                    $"Routes must have at least one configuration block (ADD CONFIG, ADD MAPPING, or ADD EVENT). " +
                    $"Please check your LOT syntax - invalid syntax may have been ignored by the parser.");
            }

            return route;
        }

        /// <summary>
        /// Rule grammar: WHEN RULE &lt;name&gt; TO PRIORITY &lt;n&gt; FOR &lt;operation&gt; [TO TOPIC
        /// "&lt;pattern&gt;"], then an indented block of IF / ALLOW / DENY statements.
        /// </summary>
        public ASTNode ParseRuleDefinition(string originalCode)
        {
            ConsumeToken(); // Consume WHEN
            ExpectToken(TokenType.RULE);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();
            ExpectToken(TokenType.TO);
            ConsumeToken();
            ExpectToken(TokenType.PRIORITY);
            ConsumeToken();
            // int.Parse reads the NUMBER token's text. A value it cannot read as an integer, such
            // as 2.5, surfaces as a FormatException rather than a positioned parse error.
            var priority = int.Parse(ExpectToken(TokenType.NUMBER).Value);
            ConsumeToken();
            ExpectToken(TokenType.FOR);
            ConsumeToken();
            var operationToken = ExpectToken(TokenType.IDENTIFIER);
            // The operation word is matched against the OperationType names, ignoring case. When
            // nothing matches, the positioned error names the scope that was written.
            if (!Enum.TryParse<TalroTix.Rules.OperationType>(operationToken.Value, true, out var operation))
                throw new Exception(FormatParseError($"Unknown rule scope '{operationToken.Value}'", new[] { TokenType.FOR }));
            ConsumeToken();

            // Without TO TOPIC the rule covers every topic.
            string topic = "#";
            // TO TOPIC is the only clause allowed here. The topic string has its quotes stripped,
            // so TO TOPIC "plant/+/temp" stores plant/+/temp.
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken();
                ExpectToken(TokenType.TOPIC);
                ConsumeToken();
                topic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }

            var rule = new RuleProvider
            {
                Name = name,
                Priority = priority,
                Operation = operation,
                Topic = topic,
                OriginalCode = originalCode
            };

            // The INDENT is checked but not consumed, so ParseBlock receives the block starting at
            // the INDENT itself.
            ExpectToken(TokenType.INDENT);
            rule.Body = ParseBlock();
            return rule;
        }

        /// <summary>
        /// Model grammar: WHEN MODEL &lt;name&gt; [COLLAPSED] [FROM &lt;parent&gt;] [TO TOPIC "&lt;base&gt;"]
        /// [RETAIN] [QOSn] [OUTPUT JSON|PROTOBUF|BOTH] [DESCRIPTION "..."], then an indented block of
        /// ADD fields, STORE IN and FETCH FROM clauses. A model without a base topic is a declared
        /// model: a type other models use, with no script of its own.
        /// </summary>
        public ASTNode ParseModelDefinition(string originalCode)
        {
            ConsumeToken(); // Consume WHEN
            ExpectToken(TokenType.MODEL);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();

            // The client id starts as the model name and is copied into each field that
            // ParseModelField builds. Output is JSON unless an OUTPUT clause changes it.
            var model = new ModelProvider { Name = name, MqttClientID = name, OutputFormat = TalroTix.Serialization.ModelOutputFormat.JSON };
            // _parentModelName is instance state that ParseModelHeaderClause writes from both the
            // header and the body. It must be cleared for each model, or a FROM read for the
            // previous model would carry over.
            _parentModelName = null;

            // Header clauses may follow the name in any order and any number of times; a repeated
            // clause overwrites the earlier value.
            while (CurrentToken != null && CurrentToken.Type != TokenType.INDENT && CurrentToken.Type != TokenType.DEDENT)
            {
                // The ExpectToken below can only throw. Each kind it lists is either handled by
                // ParseModelHeaderClause or ends the loop, so the call serves to report the stray
                // token with suggestions.
                if (!ParseModelHeaderClause(model))
                    ExpectToken(TokenType.TO, TokenType.COLLAPSED, TokenType.FROM, TokenType.RETAIN, TokenType.OUTPUT, TokenType.INDENT);
            }

            // Without an INDENT the model simply has no fields.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseModelBody(model, model);
            }

            var parentName = _parentModelName;
            // This is read after the body because FROM may also appear on the body's lines.
            // Example: WHEN MODEL Reading with neither TO TOPIC nor FROM is a declared model;
            // adding either clause makes it a normal model.
            model.IsDeclaredModel = string.IsNullOrEmpty(model.BaseTopic) && parentName == null;

            // Inheritance runs after the model's own fields are in place. DetermineFieldType then
            // runs over model.Fields as it stands after inheritance, so the fields
            // InheritFieldsFromParentModel leaves there are covered too.
            if (parentName != null)
                InheritFieldsFromParentModel(model, parentName);

            foreach (var field in model.Fields.Values)
                DetermineFieldType(field, model);

            return model;
        }

        /// <summary>
        /// The FROM clause of the model being parsed.
        /// </summary>
        private string? _parentModelName;

        /// <summary>
        /// One clause of a model's header (COLLAPSED, FROM, WITH TOPIC, RETAIN, QOSn, OUTPUT,
        /// DESCRIPTION), on the DEFINE line or on indented lines before the fields. False when the
        /// current token starts none.
        /// </summary>
        private bool ParseModelHeaderClause(ModelProvider model)
        {
            // CurrentToken is non-null here, because both callers check that before calling. The
            // code accepts these clauses anywhere in the model's top-level body, not only before
            // the fields.
            switch (CurrentToken.Type)
            {
                case TokenType.COLLAPSED:
                    model.Behaviour = ModelProvider.ModelTypeBehaviour.Collapsed;
                    ConsumeToken();
                    return true;
                case TokenType.FROM:
                    ConsumeToken();
                    // FROM accepts a bare name or a quoted one, with quotes stripped. A second
                    // FROM replaces the first.
                    _parentModelName = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    return true;
                case TokenType.TO:
                    ConsumeToken();
                    ExpectToken(TokenType.TOPIC);
                    ConsumeToken();
                    model.BaseTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    return true;
                case TokenType.RETAIN:
                    model.Retain = true;
                    ConsumeToken();
                    return true;
                case TokenType.QOS0:
                case TokenType.QOS1:
                case TokenType.QOS2:
                    // QOS0, QOS1 and QOS2 set Qos to 0, 1 and 2. The nested conditional tests for
                    // 2, then 1, and otherwise gives 0.
                    model.Qos = CurrentToken.Type == TokenType.QOS2 ? 2 : CurrentToken.Type == TokenType.QOS1 ? 1 : 0;
                    ConsumeToken();
                    return true;
                case TokenType.OUTPUT:
                    ConsumeToken();
                    var format = ExpectToken(TokenType.JSON, TokenType.PROTO_KEY, TokenType.BOTH);
                    // PROTO_KEY selects PROTOBUF and BOTH selects BOTH. The only other accepted
                    // kind, JSON, selects JSON.
                    model.OutputFormat = format.Type == TokenType.PROTO_KEY ? TalroTix.Serialization.ModelOutputFormat.PROTOBUF
                        : format.Type == TokenType.BOTH ? TalroTix.Serialization.ModelOutputFormat.BOTH
                        : TalroTix.Serialization.ModelOutputFormat.JSON;
                    ConsumeToken();
                    return true;
                case TokenType.DESCRIPTION:
                    // The description string is required, but it is read and dropped; nothing is
                    // stored on the model.
                    ConsumeToken();
                    ExpectToken(TokenType.STRING);
                    ConsumeToken();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The ADD, STORE and FETCH lines of a model or nested field, through the block's DEDENT.
        /// </summary>
        private void ParseModelBody(ModelProvider model, IModelContainer container)
        {
            // container is the model itself for the top-level body, and a ModelField for an OBJECT
            // field's nested block. Fields go into container.Fields, while STORE, FETCH and header
            // clauses are accepted only at the top level and always land on model.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken();
                    var field = ParseModelField(model);
                    // Fields are keyed by name, so a second ADD with the same name replaces the
                    // first.
                    container.Fields[field.Name] = field;
                }
                else if (CurrentToken.Type == TokenType.STORE && container == model)
                {
                    // The grammar is STORE TO "<connection>" [TO TABLE "<table>"] [WHEN
                    // <condition>], and the connection may also be a bare identifier.
                    ConsumeToken();
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                    var store = new StoreDefinition { ConnectionName = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"') };
                    ConsumeToken();
                    // TO counts as the table clause only when TABLE follows it. Any other TO is
                    // left for the next pass of this loop, where ParseModelHeaderClause reads it
                    // as TO TOPIC.
                    if (CurrentToken?.Type == TokenType.TO && PeekToken()?.Type == TokenType.TABLE)
                    {
                        ConsumeToken();
                        ConsumeToken();
                        store.TableName = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                    }
                    if (CurrentToken?.Type == TokenType.WHEN)
                    {
                        ConsumeToken();
                        // Unlike FETCH's condition, this one is kept as the parsed expression
                        // node.
                        store.Condition = ParseExpression();
                    }
                    model.StoreClauses.Add(store);
                }
                else if (CurrentToken.Type == TokenType.FETCH && container == model)
                {
                    ConsumeToken();
                    ExpectToken(TokenType.FROM);
                    ConsumeToken();
                    var fetch = new FetchDefinition { ConnectionName = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"') };
                    ConsumeToken();
                    // FETCH clauses may come in any order. The clause list ends at the block's
                    // DEDENT, or at the next ADD, STORE or FETCH.
                    while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.ADD
                           && CurrentToken.Type != TokenType.STORE && CurrentToken.Type != TokenType.FETCH)
                    {
                        if (CurrentToken.Type == TokenType.TO)
                        {
                            ConsumeToken();
                            ExpectToken(TokenType.TABLE);
                            ConsumeToken();
                            fetch.TableName = ExpectToken(TokenType.STRING).Value.Trim('"');
                            ConsumeToken();
                        }
                        else if (CurrentToken.Type == TokenType.WHEN || CurrentToken.Type == TokenType.WHERE)
                        {
                            ConsumeToken();
                            // The condition is kept as written, for the route's query.
                            int from = _position;
                            ParseExpression();
                            fetch.Condition = string.Join(" ", _tokens.GetRange(from, _position - from).Select(t => t.Value));
                        }
                        else if (CurrentToken.Type == TokenType.GET)
                        {
                            ConsumeToken();
                            var columns = new List<string>();
                            // Columns are joined with ", ", so GET a, "b" stores the text a, b.
                            columns.Add(ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"'));
                            ConsumeToken();
                            while (CurrentToken?.Type == TokenType.COMMA)
                            {
                                ConsumeToken();
                                columns.Add(ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"'));
                                ConsumeToken();
                            }
                            fetch.Columns = string.Join(", ", columns);
                        }
                        else if (CurrentToken.Type == TokenType.LIMIT)
                        {
                            ConsumeToken();
                            // LIMIT keeps the number as text, so LIMIT 10 stores "10".
                            fetch.Limit = ExpectToken(TokenType.NUMBER).Value;
                            ConsumeToken();
                        }
                        else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value == "ORDER")
                        {
                            // ORDER BY column
                            ConsumeToken();
                            // ORDER and BY are not lexer keywords, so they are matched as
                            // IDENTIFIER text, case-sensitively. BY is optional, so both ORDER BY
                            // ts and ORDER ts set OrderBy to ts.
                            if (CurrentToken?.Type == TokenType.IDENTIFIER && CurrentToken.Value == "BY")
                                ConsumeToken();
                            fetch.OrderBy = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"');
                            ConsumeToken();
                        }
                        else
                        {
                            // Each listed kind is handled above, so this call always throws,
                            // reporting the stray token.
                            ExpectToken(TokenType.TO, TokenType.WHEN, TokenType.GET, TokenType.LIMIT);
                        }
                    }
                    // The FetchDefinition is added only after its clauses end. Several FETCH lines
                    // give several entries, in the order written.
                    model.FetchClauses.Add(fetch);
                }
                else if (container != model || !ParseModelHeaderClause(model))
                {
                    // Reached for a token no branch accepts, such as a header clause inside a
                    // nested OBJECT block or a number at the start of a line.
                    ExpectToken(TokenType.ADD, TokenType.STORE, TokenType.FETCH);
                }
            }
            // At end of input there is no DEDENT to consume, and the body simply ends.
            if (CurrentToken?.Type == TokenType.DEDENT)
                ConsumeToken();
        }

        /// <summary>
        /// One field after ADD: &lt;type&gt; "&lt;name&gt;" [TO TOPIC "t" [AS TRIGGER] [WHEN condition]]
        /// [TO VALUE expression] [DESCRIPTION "..."] [AND_THEN transformations], and for OBJECT an
        /// indented block of child fields. MODEL "&lt;declared&gt;" takes the fields of a declared model.
        /// </summary>
        private ModelField ParseModelField(ModelProvider model)
        {
            // JSON is accepted as a field type and maps to OBJECT, as OBJECT_TYPE does.
            var typeToken = ExpectToken(TokenType.INT_TYPE, TokenType.DOUBLE_TYPE, TokenType.BOOL_TYPE, TokenType.STRING_TYPE,
                TokenType.TIMESTAMP, TokenType.ARRAY_TYPE, TokenType.OBJECT_TYPE, TokenType.MODEL, TokenType.COLLECTION, TokenType.JSON);
            ConsumeToken();
            string? declaredModel = null;
            // ARRAY_TYPE and COLLECTION both mark a collection, but only COLLECTION, like MODEL,
            // is followed by a declared model's name.
            bool isCollection = typeToken.Type == TokenType.COLLECTION || typeToken.Type == TokenType.ARRAY_TYPE;
            if (typeToken.Type == TokenType.MODEL || typeToken.Type == TokenType.COLLECTION)
            {
                // MODEL and COLLECTION carry the declared model's name (the lexer gives it as an
                // IDENTIFIER after MODEL).
                declaredModel = ExpectToken(TokenType.IDENTIFIER, TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }

            var fieldName = ExpectToken(TokenType.STRING, TokenType.IDENTIFIER).Value.Trim('"');
            ConsumeToken();

            // COLLECTION is the only accepted kind not listed, so the default arm gives it
            // MODELARRAY. Example: ADD COLLECTION Reading "history" yields keyword MODELARRAY,
            // IsCollection true and DeclaredModelName Reading.
            var keyword = typeToken.Type switch
            {
                TokenType.INT_TYPE => ExpressionVarHolder.KeywordType.INT,
                TokenType.DOUBLE_TYPE => ExpressionVarHolder.KeywordType.DOUBLE,
                TokenType.BOOL_TYPE => ExpressionVarHolder.KeywordType.BOOL,
                TokenType.STRING_TYPE => ExpressionVarHolder.KeywordType.STRING,
                TokenType.TIMESTAMP => ExpressionVarHolder.KeywordType.TIME_STRING,
                TokenType.ARRAY_TYPE => ExpressionVarHolder.KeywordType.ARRAY,
                TokenType.OBJECT_TYPE or TokenType.JSON => ExpressionVarHolder.KeywordType.OBJECT,
                TokenType.MODEL => ExpressionVarHolder.KeywordType.MODEL,
                _ => ExpressionVarHolder.KeywordType.MODELARRAY
            };

            string? mappedTopic = null;
            ASTNode? value = null;
            ASTNode? triggerCondition = null;
            string? description = null;
            bool isTrigger = false;
            var transformations = new List<TransformationNode>();

            // Options run to the end of the field's line. The loop stops at the next ADD, STORE or
            // FETCH, at the block's DEDENT, or at an INDENT that opens this field's child block.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.INDENT
                   && CurrentToken.Type != TokenType.ADD && CurrentToken.Type != TokenType.STORE && CurrentToken.Type != TokenType.FETCH)
            {
                // AS TRIGGER counts only directly after the topic string and only as that pair. An
                // AS followed by anything else is left for the next pass, where it reaches the
                // final branch and is reported.
                if (CurrentToken.Type == TokenType.TO && PeekToken()?.Type == TokenType.TOPIC)
                {
                    ConsumeToken();
                    ConsumeToken();
                    mappedTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.AS && PeekToken()?.Type == TokenType.TRIGGER)
                    {
                        ConsumeToken();
                        ConsumeToken();
                        isTrigger = true;
                    }
                }
                else if (CurrentToken.Type == TokenType.TO && PeekToken()?.Type == TokenType.VALUE)
                {
                    ConsumeToken();
                    ConsumeToken();
                    value = ParseExpression();
                }
                else if (CurrentToken.Type == TokenType.WHEN)
                {
                    // A WHEN condition sets isUsedInTrigger for the field, independently of AS
                    // TRIGGER.
                    ConsumeToken();
                    triggerCondition = ParseExpression();
                }
                else if (CurrentToken.Type == TokenType.DESCRIPTION)
                {
                    ConsumeToken();
                    description = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.AND_THEN)
                {
                    // AND_THEN may repeat, and each step is appended, so the transformations are
                    // kept in written order.
                    ConsumeToken();
                    transformations.Add(ParseTransformationStep());
                }
                else if (CurrentToken.Type == TokenType.TO)
                {
                    // This is a TO followed by neither TOPIC nor VALUE. The TO is consumed so that
                    // the error points at the token after it. Because the peeks above ruled out
                    // both kinds, ExpectToken always throws here.
                    ConsumeToken();
                    ExpectToken(TokenType.TOPIC, TokenType.VALUE);
                }
                else
                {
                    // Each listed kind is handled above, so this always throws for the stray
                    // token.
                    ExpectToken(TokenType.TO, TokenType.WHEN, TokenType.DESCRIPTION, TokenType.AND_THEN);
                }
            }

            // isTypeScripted is true for every field built here. MqttClientID comes from the
            // owning model, not from the field's own text.
            var field = new ModelField
            {
                Name = fieldName,
                Description = description,
                SpecificType = new ExpressionVarHolder(keyword, declaredModel ?? ""),
                Value = value,
                MappedTopic = mappedTopic,
                IsCollection = isCollection,
                IsDeclaredField = declaredModel != null,
                DeclaredModelName = declaredModel,
                isUsedInTrigger = triggerCondition != null,
                TriggerCondition = triggerCondition,
                isTypeScripted = true,
                isTrigger = isTrigger,
                MqttClientID = model.MqttClientID,
                Transformations = transformations
            };

            if (declaredModel != null)
            {
                // The declared model is looked up by exact, case-sensitive name in
                // ModelHandler.Models, and the first match wins. It must already be present there
                // when this field is parsed, or ModelNotFoundException is thrown.
                var declared = TalroTix.Models.ModelHandler.Models.FirstOrDefault(m => m.Name == declaredModel);
                if (declared == null)
                    throw new TalroTix.Models.ModelNotFoundException(declaredModel, $"Model '{declaredModel}' not found.");
                // Each child field of the declared model passes through DeepCopyModelField with
                // this model's MqttClientID, and is stored under the same key.
                foreach (var child in declared.Fields)
                    field.Fields[child.Key] = DeepCopyModelField(child.Value, model.MqttClientID);
                // A declared model with no fields leaves IsNested false, unless an indented block
                // follows.
                field.IsNested = field.Fields.Count > 0;
            }

            // An indented block adds child fields after any taken from a declared model, so a
            // child written here with the same name replaces the taken one. IsNested becomes true
            // even when the block adds nothing.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                field.IsNested = true;
                ParseModelBody(model, field);
            }

            return field;
        }

        /// <summary>
        /// Action grammar: WHEN ACTION &lt;name&gt; [INPUT p AS type, ...] [DESCRIPTION "..."]
        /// [ON TOPIC|CHANGE "t" | ON EVERY n unit | ON EVERY &lt;day&gt; AT "hh:mm" | ON TIMESTAMP
        /// "when" | ON START] DO, an indented block of statements, then an optional RETURN block of
        /// OUTPUT names. Without ON the action is CALLED (run by name); with INPUT it is callable
        /// from CALL ACTION only.
        /// </summary>
        public ASTNode ParseActionDefinition(string originalCode)
        {
            ConsumeToken(); // Consume WHEN
            ExpectToken(TokenType.ACTION);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            _currentEntityName = name;
            ConsumeToken();

            // These defaults describe an action run only by name: Trigger CALLED, with TriggerType
            // OnTopic until ON START changes it.
            var action = new ActionNode { Name = name, Trigger = triggerType.CALLED, TriggerType = ActionTriggerType.OnTopic };
            // Counts the INDENTs met while reading the header, as when ON or INPUT sit on indented
            // lines under the WHEN line. After the body, up to that many DEDENTs are consumed.
            int headerIndents = 0;

            while (CurrentToken != null && CurrentToken.Type != TokenType.DO)
            {
                switch (CurrentToken.Type)
                {
                    case TokenType.INPUT:
                        ConsumeToken();
                        // INPUT makes the action callable. Parameters are comma-separated names,
                        // each with an optional AS type; for example, INPUT a AS int, b gives two
                        // parameters, the second with no type.
                        action.IsCallable = true;
                        while (true)
                        {
                            var parameter = new ActionParameter { Name = ExpectToken(TokenType.IDENTIFIER).Value };
                            ConsumeToken();
                            if (CurrentToken?.Type == TokenType.AS)
                            {
                                ConsumeToken();
                                // The type is the text of whatever token follows AS; its kind is
                                // not checked.
                                parameter.Type = CurrentToken?.Value;
                                ConsumeToken();
                            }
                            action.Inputs.Add(parameter);
                            if (CurrentToken?.Type != TokenType.COMMA)
                                break;
                            ConsumeToken();
                        }
                        break;
                    case TokenType.DESCRIPTION:
                        ConsumeToken();
                        action.Description = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        break;
                    case TokenType.ON:
                        ConsumeToken();
                        ParseActionTrigger(action);
                        break;
                    case TokenType.INDENT:
                        ConsumeToken();
                        headerIndents++;
                        break;
                    default:
                        // The listed kinds are either handled above or end the loop, so this
                        // always throws for the stray token.
                        ExpectToken(TokenType.ON, TokenType.DO, TokenType.INPUT, TokenType.DESCRIPTION);
                        break;
                }
            }

            // Fails with "found end of input" when the header loop ran out of tokens without
            // meeting DO.
            ExpectToken(TokenType.DO);
            ConsumeToken();
            // An INDENT after DO means a block, which ParseBlock receives starting at the INDENT.
            // Otherwise, the one statement on the same line becomes the whole body.
            action.Body = CurrentToken?.Type == TokenType.INDENT ? ParseBlock() : new List<ASTNode> { ParseStatement() };

            // RETURN lists outputs as OUTPUT <name> entries, each with its own OUTPUT keyword and
            // an optional comma, either inline or in an indented block that must end with a
            // DEDENT. For example, RETURN OUTPUT total, OUTPUT count gives Outputs total and
            // count.
            if (CurrentToken?.Type == TokenType.RETURN)
            {
                ConsumeToken();
                bool block = CurrentToken?.Type == TokenType.INDENT;
                if (block)
                    ConsumeToken();
                while (CurrentToken?.Type == TokenType.OUTPUT)
                {
                    ConsumeToken();
                    action.Outputs.Add(ExpectToken(TokenType.IDENTIFIER).Value);
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.COMMA)
                        ConsumeToken();
                }
                if (block)
                {
                    ExpectToken(TokenType.DEDENT);
                    ConsumeToken();
                }
            }

            // One DEDENT is consumed for each INDENT the header opened, stopping early if a DEDENT
            // is not next.
            for (; headerIndents > 0 && CurrentToken?.Type == TokenType.DEDENT; headerIndents--)
                ConsumeToken();

            // Any token still left must be a DEDENT. It is only checked here; the ConsumeToken in
            // Parse's loop then steps over it.
            if (CurrentToken != null)
                ExpectToken(TokenType.DEDENT);

            return action;
        }

        private void ParseActionTrigger(ActionNode action)
        {
            // The token after ON picks the form. EVERY reaches the default arm because it is the
            // only listed kind without its own case.
            var token = ExpectToken(TokenType.TOPIC, TokenType.CHANGE, TokenType.EVERY, TokenType.START, TokenType.TIMESTAMP, TokenType.AT);
            ConsumeToken();
            switch (token.Type)
            {
                case TokenType.TOPIC:
                case TokenType.CHANGE:
                    action.Trigger = token.Type == TokenType.TOPIC ? triggerType.TOPIC_PUBLISH : triggerType.TOPIC_PUBLISH_CHANGED;
                    action.Topic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    break;
                case TokenType.START:
                    // ON START keeps Trigger CALLED and is told apart only by TriggerType OnStart.
                    action.Trigger = triggerType.CALLED;
                    action.TriggerType = ActionTriggerType.OnStart;
                    break;
                case TokenType.TIMESTAMP:
                case TokenType.AT:
                    // A date "dd-MM-yyyy HH:mm:ss" runs once; a time "HH:mm[:ss]" runs daily.
                    action.Trigger = triggerType.DATE_TIME;
                    action.TriggerCondition = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                    break;
                default:
                    // EVERY followed by a number is a repeat interval, and the unit is
                    // upper-cased. So ON EVERY 5 seconds gives TriggerCondition 5 SECONDS.
                    if (CurrentToken?.Type == TokenType.NUMBER)
                    {
                        var amount = CurrentToken.Value;
                        ConsumeToken();
                        var unit = ExpectToken(TokenType.IDENTIFIER).Value.ToUpperInvariant();
                        ConsumeToken();
                        action.Trigger = triggerType.CYCLIC;
                        action.TriggerCondition = $"{amount} {unit}";
                    }
                    else
                    {
                        // Otherwise a day word and an AT time follow. The condition stores the day
                        // token kind's enum name, so ON EVERY MONDAY AT "08:30" gives MONDAY
                        // 08:30.
                        var day = ExpectToken(TokenType.MONDAY, TokenType.TUESDAY, TokenType.WEDNESDAY, TokenType.THURSDAY,
                            TokenType.FRIDAY, TokenType.SATURDAY, TokenType.SUNDAY, TokenType.WEEKDAY, TokenType.WEEKEND, TokenType.NUMBER);
                        ConsumeToken();
                        ExpectToken(TokenType.AT);
                        ConsumeToken();
                        var time = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        action.Trigger = triggerType.DATE_TIME;
                        action.TriggerCondition = $"{day.Type} {time}";
                    }
                    break;
            }
        }

        /// <summary>
        /// ADD EVENT &lt;name&gt; with a block of TO &lt;key&gt; &lt;value&gt; settings (SOURCE_TOPIC,
        /// DESTINATION_TOPIC, QUERY, EVERY ...). Routes read events as mappings that carry a
        /// QUERY, so the event is kept in Mappings.
        /// </summary>
        private void ParseRouteEvent(RouteProvider route)
        {
            // ParseRouteComponents leaves the cursor on EVENT after consuming ADD.
            ExpectToken(TokenType.EVENT);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();
            var mapping = new RouteMapping { Name = name };
            // The body is required. ParseMappingEntries reads its TO lines and consumes the
            // closing DEDENT, so the event is added only after its whole body parses.
            ExpectToken(TokenType.INDENT);
            ConsumeToken();
            ParseMappingEntries(mapping);
            route.Mappings.Add(mapping);
        }

        private void ParseRouteComponents(RouteProvider route)
        {
            // Each entry is ADD followed by a config block kind, EVENT or MAPPING. The loop runs
            // to the route's DEDENT, which must be present; at end of input, the final ExpectToken
            // throws.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken();
                    if (ConfigTokens.Contains(CurrentToken.Type))
                    {
                        // EVENT is listed in ConfigTokens but is routed to ParseRouteEvent, so it
                        // ends up in Mappings rather than Configs.
                        if (CurrentToken.Type == TokenType.EVENT)
                        {
                            ParseRouteEvent(route);
                        }
                        else
                        {
                            ParseRouteConfig(route);
                        }
                    }
                    else if (CurrentToken.Type == TokenType.MAPPING)
                    {
                        ParseRouteMapping(route);
                    }
                    else
                    {
                        throw new Exception($"Unexpected token {CurrentToken.Type} in route components.");
                    }
                }
                else
                {
                    throw new Exception($"Unexpected token {CurrentToken.Type} in route components.");
                }
            }
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        private void ParseRouteConfig(RouteProvider route)
        {
            // The config's kind is stored as the token kind's enum name, for example SQL_CONFIG,
            // so renaming a TokenType member changes the ConfigType strings.
            var configType = CurrentToken.Type;
            ConsumeToken(); // Consume config type

            var config = new RouteConfig { ConfigType = configType.ToString() };

            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseConfigEntries(config);
                route.Configs.Add(config);
            }
            else
            {
                throw new Exception($"Expected an indented block after {configType}.");
            }
        }

        private void ParseConfigEntries(RouteConfig config)
        {
            // Each entry is TO <key> <value>. Settings is written by key, so a key written twice
            // keeps the later value.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                ExpectToken(TokenType.TO);
                ConsumeToken(); // Consume TO
                string key;
                // These keys are lexer keywords and arrive as their own token kinds, so each is
                // mapped to its fixed upper-case name. Any other key must be an IDENTIFIER, and
                // its text is used as written.
                if (CurrentToken.Type == TokenType.MODEL)
                {
                    key = "MODEL"; // Special handling
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
                {
                    key = "SOURCE_TOPIC"; // Special handling for routes
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                {
                    key = "DESTINATION_TOPIC"; // Special handling for routes
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ENDPOINT)
                {
                    key = "ENDPOINT"; // Special handling for RESTACTION
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.METHOD)
                {
                    key = "METHOD"; // Special handling for REST ACTION (HTTP method)
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.HEADERS)
                {
                    key = "HEADERS"; // Special handling for custom headers
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COV_LIFETIME)
                {
                    key = "COV_LIFETIME";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COV_CONFIRMED)
                {
                    key = "COV_CONFIRMED";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BODY)
                {
                    key = "BODY"; // Special handling for template output
                    ConsumeToken();
                }
                else
                {
                    key = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken();
                }

                // SERVER_ENV takes a name and a value and is stored under a composed key, so
                // several can coexist. TO SERVER_ENV "PROD" "x" sets Settings["SERVER_ENV:PROD"]
                // to x, and repeating the same name overwrites it.
                if (key == "SERVER_ENV")
                {
                    // ADD ... TO SERVER_ENV "KEY" <value> — repeatable per-environment sub-setting
                    ExpectToken(TokenType.STRING);
                    string envName = CurrentToken.Value.Trim('"');
                    ConsumeToken();
                    string envValue;
                    // Each value branch consumes its own tokens, so this path uses continue to
                    // skip the shared ConsumeToken at the end of the loop.
                    if (CurrentToken.Type == TokenType.GET)
                    {
                        envValue = ParseGetEnvSecretConfigValue();
                    }
                    else if (CurrentToken.Type == TokenType.STRING ||
                             CurrentToken.Type == TokenType.IDENTIFIER ||
                             CurrentToken.Type == TokenType.NUMBER)
                    {
                        envValue = CurrentToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.TRUE)
                    {
                        envValue = "true";
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.FALSE)
                    {
                        envValue = "false";
                        ConsumeToken();
                    }
                    else
                    {
                        throw new Exception($"Expected a value (STRING, NUMBER, TRUE/FALSE, or GET ENV/SECRET) after SERVER_ENV \"{envName}\", got {CurrentToken.Type} '{CurrentToken.Value}'.");
                    }
                    config.Settings["SERVER_ENV:" + envName] = envValue;
                    continue;
                }

                string valueJson = "";

                // An indented block is a list of ADD lines. DEFAULT_HEADERS is the one key whose
                // lines are name-value pairs; every other key collects single values.
                if (CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken();
                    if (key == "DEFAULT_HEADERS")
                    {
                        // Parse header name-value pairs into a dictionary structure
                        var headers = new Dictionary<string, string>();
                        // Each line is ADD "<name>" "<value>", and a repeated name keeps its last
                        // value. For example, ADD "Accept" "text/plain" serializes to
                        // {"Accept":"text/plain"}.
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken(); // Consume ADD
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    var headerName = CurrentToken.Value.Trim('"');
                                    ConsumeToken();
                                    if (CurrentToken.Type == TokenType.STRING)
                                    {
                                        var headerValue = CurrentToken.Value.Trim('"');
                                        ConsumeToken();
                                        headers[headerName] = headerValue;
                                    }
                                    else
                                    {
                                        throw new Exception($"Expected header value after header name '{headerName}' in DEFAULT_HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                                    }
                                }
                                else
                                {
                                    throw new Exception($"Expected header name in DEFAULT_HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                                }
                            }
                            else
                            {
                                throw new Exception($"Expected ADD in DEFAULT_HEADERS block, got: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                        }
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken();
                        
                        // Store as JSON object for key-value pairs
                        valueJson = Newtonsoft.Json.JsonConvert.SerializeObject(headers);
                    }
                    else
                    {
                        // Parse a list of values (e.g., for TOPICS)
                        var values = new List<string>();
                        // Values may be quoted strings or bare identifiers. Two lines, ADD "a" and
                        // ADD b, serialize to ["a","b"].
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken();
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    var val = CurrentToken.Value.Trim('"');
                                    ConsumeToken();
                                    values.Add(val);
                                }
                                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                                {
                                    var val = CurrentToken.Value;
                                    ConsumeToken();
                                    values.Add(val);
                                }
                                else
                                {
                                    throw new Exception($"Unexpected token after ADD in {key} block: {CurrentToken.Type} {CurrentToken.Value}");
                                }
                            }
                            else
                            {
                                throw new Exception($"Expected ADD in {key} block, got: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                        }
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken();
                        
                        // Store as JSON array for multiple values
                        valueJson = Newtonsoft.Json.JsonConvert.SerializeObject(values);
                    }
                    // Both block forms have already consumed their DEDENT.
                    config.Settings[key] = valueJson;
                    continue;
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    // Bare identifiers are stored as written; the Trim only matters if the text
                    // carries quotes.
                    valueJson = ExpectToken(TokenType.IDENTIFIER).Value.Trim('"');
                }
                else if (CurrentToken.Type == TokenType.STRING)
                {
                    valueJson = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // A quoted true or false in any case is normalised to lower case, so "TRUE"
                    // and the bare keyword TRUE both store true.
                    if (valueJson.Equals("true", StringComparison.OrdinalIgnoreCase))
                        valueJson = "true";
                    else if (valueJson.Equals("false", StringComparison.OrdinalIgnoreCase))
                        valueJson = "false";
                }
                else if (CurrentToken.Type == TokenType.NUMBER)
                {
                    // Numbers are kept as their source text, so 30 stays "30".
                    valueJson = ExpectToken(TokenType.NUMBER).Value.Trim('"');
                }
                else if (CurrentToken.Type == TokenType.TRUE)
                {
                    ExpectToken(TokenType.TRUE);
                    valueJson = "true"; // Store as it is without quotes
                }
                else if (CurrentToken.Type == TokenType.FALSE)
                {
                    ExpectToken(TokenType.FALSE);
                    valueJson = "false"; // Store as it is without quotes
                }
                else if (CurrentToken.Type == TokenType.GET)
                {
                    // Handle GET ENV/SECRET pattern for environment variables and secrets
                    var getExpression = ParseGetEnvSecretConfigValue();
                    // The marker string from ParseGetEnvSecretConfigValue becomes the value. That
                    // method has already consumed every token of the GET form.
                    config.Settings[key] = getExpression;
                    continue; // Skip the normal ConsumeToken at the end
                }
                else
                {
                    throw new Exception($"Unexpected token type {CurrentToken.Type} with value '{CurrentToken.Value}' in configuration. Expected IDENTIFIER, STRING, NUMBER, TRUE, FALSE, GET ENV/SECRET, or indented block.");
                }

                // Every scalar branch leaves its value token as the current token, and it is
                // consumed here in one place.
                ConsumeToken();
                config.Settings[key] = valueJson; // Store as JSON
            }

            // Consumes the DEDENT that closes the config block; reaching end of input first makes
            // this throw.
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        // Parses "GET ENV "NAME"" / "GET SECRET "NAME"" and returns the "ENV:NAME" / "SECRET:NAME"
        // marker string convention used for RouteConfig.Settings values.
        private string ParseGetEnvSecretConfigValue()
        {
            // Expects the cursor on GET. It consumes GET, then ENV or SECRET, then the quoted
            // name, leaving the cursor after the name. Example: GET ENV "DB_HOST" returns
            // ENV:DB_HOST.
            ConsumeToken(); // Consume GET token
            if (CurrentToken.Type != TokenType.ENV && CurrentToken.Type != TokenType.SECRET)
            {
                throw new Exception($"Expected ENV or SECRET after GET in config setting, got {CurrentToken.Type} '{CurrentToken.Value}'.");
            }
            var isSecret = CurrentToken.Type == TokenType.SECRET;
            ConsumeToken(); // Consume ENV or SECRET token
            ExpectToken(TokenType.STRING);
            var nameValue = CurrentToken.Value.Trim('"');
            ConsumeToken(); // Consume env/secret name
            return isSecret ? $"SECRET:{nameValue}" : $"ENV:{nameValue}";
        }

        /// <summary>
        /// Reads MAPPING &lt;name&gt; followed by an indented body of settings and tags.
        /// </summary>
        private void ParseRouteMapping(RouteProvider route)
        {
            ExpectToken(TokenType.MAPPING);
            ConsumeToken();
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();

            var mapping = new RouteMapping { Name = name };

            // A mapping must have an indented body. It is added to the route only after the whole
            // body parses.
            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseMappingEntries(mapping);
                route.Mappings.Add(mapping);
            }
            else
            {
                throw new Exception($"Expected an indented block after MAPPING {name}.");
            }
        }

        private void ParseMappingEntries(RouteMapping mapping)
        {
            // Lines are either ADD TAG blocks or TO <key> <value> settings, in any order, up to
            // the mapping's DEDENT.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.ADD)
                {
                    ConsumeToken(); // Consume ADD
                    if (CurrentToken.Type == TokenType.TAG)
                    {
                        ParseTagDefinition(mapping);
                    }
                    else
                    {
                        throw new Exception($"Expected TAG after ADD, got {CurrentToken.Type} {CurrentToken.Value}");
                    }
                }
                else
                {
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                    string key;
                    if (CurrentToken.Type == TokenType.EVERY)
                    {
                        // EVERY takes a number and a unit and stores them as one string. The unit
                        // is kept as written, not upper-cased as in action triggers.
                        key = "EVERY";
                        ConsumeToken(); // Consume EVERY
                        var num = ExpectToken(TokenType.NUMBER).Value;
                        ConsumeToken();
                        var unit = ExpectToken(TokenType.IDENTIFIER).Value; // SECONDS
                        ConsumeToken();
                        mapping.Settings[key] = $"{num} {unit}"; // Store as "5 SECONDS"
                    }
                    else
                    {
                        // Keys like SOURCE_TOPIC, DESTINATION_TOPIC and the REST keys METHOD,
                        // ENDPOINT, BODY and HEADERS are tokenized as their own token types. Accept
                        // either the dedicated token or a plain IDENTIFIER here.
                        Token keyToken;
                        // Unlike in ParseConfigEntries, the key here is the token's own Value
                        // rather than a fixed name, for dedicated keywords and identifiers alike.
                        if (CurrentToken.Type == TokenType.SOURCE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC
                            || CurrentToken.Type == TokenType.METHOD || CurrentToken.Type == TokenType.ENDPOINT
                            || CurrentToken.Type == TokenType.BODY || CurrentToken.Type == TokenType.HEADERS
                            || CurrentToken.Type == TokenType.REPLY_TOPIC || CurrentToken.Type == TokenType.REPLY_TIMEOUT || CurrentToken.Type == TokenType.RESPONSE_ACTION)
                        {
                            keyToken = CurrentToken;
                            ConsumeToken();
                        }
                        else
                        {
                            keyToken = ExpectToken(TokenType.IDENTIFIER);
                            ConsumeToken();
                        }
                        key = keyToken.Value;

                        // A value is a quoted string, a GET ENV/SECRET marker, or an indented
                        // list. A bare number or identifier value is rejected.
                        if (CurrentToken.Type == TokenType.STRING)
                        {
                            var value = ExpectToken(TokenType.STRING).Value.Trim('"');
                            ConsumeToken();
                            mapping.Settings[key] = value;
                        }
                        else if (CurrentToken.Type == TokenType.GET)
                        {
                            // Handle GET ENV/SECRET pattern for environment variables and secrets
                            var getExpression = ParseGetEnvSecretConfigValue();
                            mapping.Settings[key] = getExpression;
                        }
                        else if (CurrentToken.Type == TokenType.INDENT)
                        {
                            // List values go into Blocks, not Settings. A key TOPICS with the
                            // lines ADD "a" and ADD "b" gives Blocks["TOPICS"] = [a, b] and leaves
                            // Settings untouched.
                            ConsumeToken();
                            var values = new List<string>();
                            while (CurrentToken.Type != TokenType.DEDENT)
                            {
                                ExpectToken(TokenType.ADD);
                                ConsumeToken();
                                var t = ExpectToken(TokenType.STRING);
                                values.Add(t.Value.Trim('"'));
                                ConsumeToken();
                            }
                            mapping.Blocks[key] = values;
                            ExpectToken(TokenType.DEDENT);
                            ConsumeToken();
                        }
                        else
                        {
                            throw new Exception($"Unexpected token after key '{key}': {CurrentToken.Type} {CurrentToken.Value}");
                        }
                    }
                }
            }
            // Consumes the mapping's closing DEDENT; the same happens when ParseRouteEvent uses
            // this for an event body.
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        private void ParseTagDefinition(RouteMapping mapping)
        {
            // ParseMappingEntries leaves the cursor on TAG after consuming ADD. The body is TO
            // <attribute> <value> lines in any order, and a repeated attribute overwrites the
            // earlier one.
            ConsumeToken(); // Consume TAG
            var name = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();

            var tag = new TalroTix.Routes.OT.OTTag { Name = name };

            ExpectToken(TokenType.INDENT);
            ConsumeToken();

            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                ExpectToken(TokenType.TO);
                ConsumeToken(); // Consume TO
                if (CurrentToken.Type == TokenType.ADDRESS)
                {
                    ConsumeToken(); // Consume ADDRESS
                    var address = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.Address = address;
                    // Each ADDRESS is logged together with its length. The returned task is
                    // discarded, so parsing does not wait for the log call.
                    _ = TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Information, TalroTix.Station.Logger.Outcome.Success, "Parser", "ParseTagDefinition", $"TAG '{name}' ADDRESS parsed as: '{address}' (length: {address.Length})");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ADDRESS_TYPE)
                {
                    ConsumeToken();
                    var addressType = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.AddressType = addressType;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.MEMORY_TYPE)
                {
                    ConsumeToken();
                    var memoryType = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // MEMORY_TYPE and ADDRESS_TYPE both write AddressType, so whichever line comes
                    // later wins.
                    tag.AddressType = memoryType; // Store in AddressType field (memory type like "DB", "M", "I", "Q")
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DATA_TYPE || CurrentToken.Type == TokenType.TYPE)
                {
                    // DATA_TYPE and plain TYPE are synonyms. The text goes through ParseDataType,
                    // which never throws and falls back to INT16.
                    ConsumeToken();
                    var dataTypeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.DataType = ParseDataType(dataTypeStr);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SCALING)
                {
                    ConsumeToken();
                    var scalingValue = ExpectToken(TokenType.NUMBER).Value;
                    // double.Parse and int.Parse read the NUMBER text using the current culture.
                    // Text they cannot read throws their own exception rather than a positioned
                    // parse error.
                    tag.Scaling = double.Parse(scalingValue);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.OFFSET)
                {
                    ConsumeToken();
                    var offsetValue = ExpectToken(TokenType.NUMBER).Value;
                    tag.Offset = double.Parse(offsetValue);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.UNIT)
                {
                    ConsumeToken();
                    var unit = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.Unit = unit;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DECIMAL_PLACES)
                {
                    ConsumeToken();
                    var decimalPlaces = ExpectToken(TokenType.NUMBER).Value;
                    tag.DecimalPlaces = int.Parse(decimalPlaces);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DEADBAND)
                {
                    ConsumeToken();
                    var deadband = ExpectToken(TokenType.NUMBER).Value;
                    tag.Deadband = double.Parse(deadband);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.STRING_SIZE)
                {
                    ConsumeToken();
                    var stringSize = ExpectToken(TokenType.NUMBER).Value;
                    // STRING_SIZE and LENGTH both set Length, so the later line wins.
                    tag.Length = int.Parse(stringSize);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BIT_ADDRESS)
                {
                    ConsumeToken();
                    var bitAddress = ExpectToken(TokenType.NUMBER).Value;
                    tag.BitAddress = int.Parse(bitAddress);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ENABLE_JOIN_ATTRIBUTE)
                {
                    ConsumeToken();
                    var enableJoin = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // Only true in any case, or 1, enables it; any other string, such as yes,
                    // gives false.
                    tag.EnableJoinAttribute = enableJoin.ToLower() == "true" || enableJoin == "1";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_CLASS_ID)
                {
                    ConsumeToken();
                    var joinClassId = ExpectToken(TokenType.NUMBER).Value;
                    tag.JoinClassId = int.Parse(joinClassId);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_INSTANCE_ID)
                {
                    ConsumeToken();
                    var joinInstanceId = ExpectToken(TokenType.NUMBER).Value;
                    tag.JoinInstanceId = int.Parse(joinInstanceId);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_ATTRIBUTE_ID)
                {
                    ConsumeToken();
                    var joinAttributeId = ExpectToken(TokenType.NUMBER).Value;
                    tag.JoinAttributeId = int.Parse(joinAttributeId);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_INDEX)
                {
                    ConsumeToken();
                    var joinIndex = ExpectToken(TokenType.NUMBER).Value;
                    tag.JoinIndex = int.Parse(joinIndex);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_LENGTH)
                {
                    ConsumeToken();
                    var joinLength = ExpectToken(TokenType.NUMBER).Value;
                    tag.JoinLength = int.Parse(joinLength);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.MIN_VALUE)
                {
                    ConsumeToken();
                    var minValue = ExpectToken(TokenType.NUMBER).Value;
                    tag.MinValue = double.Parse(minValue);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.MAX_VALUE)
                {
                    ConsumeToken();
                    var maxValue = ExpectToken(TokenType.NUMBER).Value;
                    tag.MaxValue = double.Parse(maxValue);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.LENGTH)
                {
                    ConsumeToken();
                    var length = ExpectToken(TokenType.NUMBER).Value;
                    tag.Length = int.Parse(length);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
                {
                    ConsumeToken();
                    var sourceTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.SourceTopic = sourceTopic;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DESTINATION_TOPIC)
                {
                    ConsumeToken();
                    var destinationTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.DestinationTopic = destinationTopic;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.PUBLISH_ON_CHANGE)
                {
                    ConsumeToken();
                    var publishOnChange = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.PublishOnChange = (publishOnChange == "true" || publishOnChange == "1");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.INCLUDE_QUALITY)
                {
                    ConsumeToken();
                    var includeQuality = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.IncludeQuality = (includeQuality == "true" || includeQuality == "1");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BYTE_ORDER)
                {
                    ConsumeToken();
                    var byteOrderStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.ByteOrder = ParseByteOrder(byteOrderStr);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WORD_ORDER)
                {
                    ConsumeToken();
                    var wordOrderStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.WordOrder = ParseWordOrder(wordOrderStr);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DESCRIPTION)
                {
                    ConsumeToken();
                    var description = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.Description = description;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.PUBLISH_MODE)
                {
                    ConsumeToken();
                    var publishModeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.PublishMode = ParsePublishMode(publishModeStr);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WRITABLE)
                {
                    ConsumeToken();
                    // WRITABLE, COV and COV_CONFIRMED go through ParseTagBooleanValue, which also
                    // accepts the bare TRUE and FALSE keywords. The string-only flags, such as
                    // PUBLISH_ON_CHANGE, do not accept them.
                    tag.Writable = ParseTagBooleanValue();
                }
                else if (CurrentToken.Type == TokenType.COV)
                {
                    ConsumeToken();
                    tag.EnableCov = ParseTagBooleanValue();
                }
                else if (CurrentToken.Type == TokenType.COV_LIFETIME)
                {
                    ConsumeToken();
                    // uint.Parse throws on text it cannot read as an unsigned number, such as a
                    // negative value.
                    tag.CovLifetime = uint.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COV_CONFIRMED)
                {
                    ConsumeToken();
                    tag.CovConfirmed = ParseTagBooleanValue();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "IS_ARRAY")
                {
                    // The array and struct attributes are not lexer keywords. They arrive as
                    // IDENTIFIER and are matched by upper-cased text, so is_array and IS_ARRAY
                    // both work.
                    ConsumeToken();
                    var isArray = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.IsArray = (isArray == "true" || isArray == "1");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_TYPE")
                {
                    ConsumeToken();
                    var elementTypeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.ArrayElementType = ParseDataType(elementTypeStr);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_SIZE")
                {
                    ConsumeToken();
                    var arraySize = ExpectToken(TokenType.NUMBER).Value;
                    tag.ArraySize = int.Parse(arraySize);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_LENGTH")
                {
                    ConsumeToken();
                    var elementLength = ExpectToken(TokenType.NUMBER).Value;
                    tag.ArrayElementLength = int.Parse(elementLength);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_START_OFFSET")
                {
                    ConsumeToken();
                    var startOffset = ExpectToken(TokenType.NUMBER).Value;
                    tag.ArrayStartOffset = int.Parse(startOffset);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_HEADER_SIZE")
                {
                    ConsumeToken();
                    var headerSize = ExpectToken(TokenType.NUMBER).Value;
                    tag.ArrayElementHeaderSize = int.Parse(headerSize);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "STRUCT_FIELD_DEFINITIONS")
                {
                    ConsumeToken();
                    var structDefs = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.StructFieldDefinitions = structDefs;
                    ConsumeToken();
                }
                else
                {
                    // A non-identifier token here fails inside ExpectToken with a positioned
                    // error. An unknown identifier gets the plain "Unknown TAG attribute" message.
                    var attr = ExpectToken(TokenType.IDENTIFIER).Value;
                    throw new Exception($"Unknown TAG attribute: {attr}");
                }
            }

            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
            // The tag joins the mapping only after its closing DEDENT is consumed.
            mapping.Tags.Add(tag);
        }

        private TalroTix.Routes.OT.OTDataType ParseDataType(string dataTypeStr)
        {
            // Matching ignores case, and several spellings map to one type: lreal, FLOAT64 and
            // DOUBLE all give DOUBLE, while INT means INT16 and DINT means INT32. Any unknown
            // text, a typo included, falls back to INT16 without an error.
            return dataTypeStr.ToUpper() switch
            {
                "BOOL" or "BOOLEAN" => TalroTix.Routes.OT.OTDataType.BOOL,
                "BYTE" or "INT8" or "SINT" => TalroTix.Routes.OT.OTDataType.INT8,
                "UINT8" or "UBYTE" or "USINT" => TalroTix.Routes.OT.OTDataType.UINT8,
                "SHORT" or "INT16" or "INT" => TalroTix.Routes.OT.OTDataType.INT16,
                "UINT" or "UINT16" or "USHORT" => TalroTix.Routes.OT.OTDataType.UINT16,
                "DINT" or "INT32" => TalroTix.Routes.OT.OTDataType.INT32,
                "UDINT" or "UINT32" => TalroTix.Routes.OT.OTDataType.UINT32,
                "LONG" or "LINT" or "INT64" => TalroTix.Routes.OT.OTDataType.INT64,
                "ULINT" or "ULONG" or "UINT64" => TalroTix.Routes.OT.OTDataType.UINT64,
                "WORD" => TalroTix.Routes.OT.OTDataType.WORD,
                "DWORD" => TalroTix.Routes.OT.OTDataType.DWORD,
                "LWORD" => TalroTix.Routes.OT.OTDataType.LWORD,
                "REAL" or "FLOAT32" or "FLOAT" => TalroTix.Routes.OT.OTDataType.FLOAT,
                "FLOAT64" or "LREAL" or "DOUBLE" => TalroTix.Routes.OT.OTDataType.DOUBLE,
                "STRING" => TalroTix.Routes.OT.OTDataType.STRING,
                "CHAR" or "CHARACTER" => TalroTix.Routes.OT.OTDataType.CHAR,
                "WCHAR" => TalroTix.Routes.OT.OTDataType.WCHAR,
                "ARRAY" => TalroTix.Routes.OT.OTDataType.ARRAY,
                "STRUCT" or "STRUCTURE" => TalroTix.Routes.OT.OTDataType.STRUCT,
                "BCD" => TalroTix.Routes.OT.OTDataType.BCD,
                "TIME" => TalroTix.Routes.OT.OTDataType.TIME,
                "DATE" => TalroTix.Routes.OT.OTDataType.DATE,
                "TOD" or "TIME_OF_DAY" => TalroTix.Routes.OT.OTDataType.TOD,
                "DTL" or "DATETIME" or "DATE_AND_TIME" => TalroTix.Routes.OT.OTDataType.DATETIME,
                _ => TalroTix.Routes.OT.OTDataType.INT16
            };
        }

        private TalroTix.Routes.OT.ByteOrder ParseByteOrder(string byteOrderStr)
        {
            // Matching ignores case, and BE or LITTLE_ENDIAN style spellings are accepted.
            // Anything unrecognised gives BigEndian without an error.
            return byteOrderStr.ToUpper() switch
            {
                "BIGENDIAN" or "BIG_ENDIAN" or "BE" => TalroTix.Routes.OT.ByteOrder.BigEndian,
                "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => TalroTix.Routes.OT.ByteOrder.LittleEndian,
                _ => TalroTix.Routes.OT.ByteOrder.BigEndian
            };
        }

        private TalroTix.Routes.OT.WordOrder ParseWordOrder(string wordOrderStr)
        {
            // Same spellings and BigEndian default as ParseByteOrder.
            return wordOrderStr.ToUpper() switch
            {
                "BIGENDIAN" or "BIG_ENDIAN" or "BE" => TalroTix.Routes.OT.WordOrder.BigEndian,
                "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => TalroTix.Routes.OT.WordOrder.LittleEndian,
                _ => TalroTix.Routes.OT.WordOrder.BigEndian
            };
        }

        /// <summary>
        /// Matching ignores case, so json and Json both select JSON.
        /// </summary>
        private TalroTix.Routes.OT.OTPublishMode ParsePublishMode(string publishModeStr)
        {
            // Unrecognised text keeps the tag's default, VALUE_ONLY.
            return publishModeStr.ToUpper() switch
            {
                "JSON" => TalroTix.Routes.OT.OTPublishMode.JSON,
                _ => TalroTix.Routes.OT.OTPublishMode.VALUE_ONLY
            };
        }

        /// <summary>
        /// Reads TRUE or FALSE, or a string "true"/"1" (anything else is false), and consumes it.
        /// </summary>
        private bool ParseTagBooleanValue()
        {
            // The bare keywords are decided by the token kind, not by its text.
            if (CurrentToken?.Type == TokenType.TRUE || CurrentToken?.Type == TokenType.FALSE)
            {
                var value = CurrentToken.Type == TokenType.TRUE;
                ConsumeToken();
                return value;
            }
            // Otherwise a quoted string is required. A bare NUMBER 1 fails here with a positioned
            // error, even though the string "1" is accepted.
            var text = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
            ConsumeToken();
            return text == "true" || text == "1";
        }
    }
}

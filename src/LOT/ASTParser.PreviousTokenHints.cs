/*
 * Builds plain-text hints for a parse failure from the token just before the cursor, and adds
 * small operator checks and the parser for a GET TOPIC expression. GetTokenContextSuggestions
 * reads the shared _tokens list, the _position cursor, CurrentToken and _currentParseType, and
 * makes no ConsumeToken call, so it reports on wherever parsing stopped. The three operator
 * predicates only test a TokenType against fixed sets. ParseGetExpression is the one member here
 * that moves the cursor: it steps over GET and TOPIC and hands the topic itself to
 * ParseAdditiveExpression.
 */
using System.Collections.Generic;

namespace TalroTix.LOT
{
    /// <summary>
    /// LOT AST Parser that converts tokens into Abstract Syntax Tree nodes.
    /// Implements recursive descent parsing.
    /// </summary>
    public partial class ASTParser
    {
        /// <summary>
        /// Get contextual suggestions based on the token that caused the parsing failure.
        /// </summary>
        private List<string> GetTokenContextSuggestions()
        {
            // The list starts empty and is returned unchanged when no rule below applies. Callers
            // therefore get an empty list, not null, when the cursor is on the first token or when
            // the previous token's type has no case in the switch.
            var suggestions = new List<string>();

            // The previous token sits at index _position - 1, so this guard is what keeps the
            // lookup in range. At position 0 nothing has been read yet, and the method returns the
            // empty list.
            if (_position > 0)
            {
                // The switch keys on the token already read, not on the failing one, because that
                // keyword decides what may follow it. Example: for DEFINE ACTION followed by a bad
                // token, _position is 2, prevToken is ACTION, and the ACTION case adds the name
                // hint.
                var prevToken = _tokens[_position - 1];

                // Check if the issue is related to parentheses
                if (CurrentToken?.Type == TokenType.DEDENT)
                {
                    // This branch is taken when the current token is DEDENT. The null-conditional
                    // means a null CurrentToken makes the comparison false, so in that case
                    // control falls through to the previous-token switch instead.
                    suggestions.Add("Missing closing parenthesis ')' to complete the expression");
                    suggestions.Add("Check if all parentheses, braces, and brackets are properly closed");
                    // Returning here skips the switch entirely, so a DEDENT failure yields only
                    // these two bracket hints whatever keyword came before it.
                    return suggestions;
                }

                // Each case appends its lines in reading order. That is usually an "Expected:"
                // line, then examples, then either a literal "Docs:" line or a reference built by
                // LOTDocReference.FormatInlineSuggestion from a LOTDocReference.Get key. Every
                // path through a case ends in break, so one call adds the lines of at most one
                // case.
                switch (prevToken.Type)
                {
                    // DEFINE heads all four top-level building blocks. Its hint therefore lists
                    // every keyword that may legally come next, with one full example.
                    case TokenType.DEFINE:
                        suggestions.Add("Expected: MODEL, ACTION, ROUTE, or RULE keyword");
                        suggestions.Add("Example: DEFINE ACTION \"MyAction\"");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/concepts#the-four-building-blocks");
                        break;

                    // MODEL is read both after DEFINE, where a name string follows, and in
                    // field-type positions. One Expected line covers both readings because only
                    // the previous token is known here.
                    case TokenType.MODEL:
                        suggestions.Add("Expected: a name string for the model, or field type (STRING, INT, DOUBLE, BOOL, ARRAY)");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_MODEL")));
                        break;

                    // ACTION, ROUTE and RULE follow the same pattern as MODEL: a name-string line
                    // plus a doc reference whose key is DEFINE_ followed by the block kind.
                    case TokenType.ACTION:
                        suggestions.Add("Expected: a name string for the action");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ACTION")));
                        break;

                    case TokenType.ROUTE:
                        suggestions.Add("Expected: a name string for the route");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_ROUTE")));
                        break;

                    case TokenType.RULE:
                        suggestions.Add("Expected: a name string for the rule");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DEFINE_RULE")));
                        break;

                    // Both PUBLISH forms are shown as examples, but the doc reference is fetched
                    // only with the PUBLISH_TOPIC key.
                    case TokenType.PUBLISH:
                        suggestions.Add("Expected: TOPIC keyword for topic publishing, or MODEL keyword for model publishing");
                        suggestions.Add("Example: PUBLISH TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: PUBLISH MODEL \"MyModel\" TO \"output\" WITH field1 = value1");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("PUBLISH_TOPIC")));
                        break;

                    // KEEP branches three ways, into TOPIC, ENV and SECRET, and gets one example
                    // per branch. Only the KEEP_TOPIC key is used for the reference line.
                    case TokenType.KEEP:
                        suggestions.Add("Expected: TOPIC keyword for retained publishing, ENV keyword to persist env var, or SECRET keyword to persist secret");
                        suggestions.Add("Example: KEEP TOPIC \"my/topic\" MESSAGE \"value\"");
                        suggestions.Add("Example: KEEP ENV \"VAR_NAME\" WITH expression");
                        suggestions.Add("Example: KEEP SECRET \"SECRET_NAME\" WITH expression");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("KEEP_TOPIC")));
                        break;

                    // TOPIC accepts either a quoted path or the POSITION keyword. The POSITION
                    // case below covers the number that follows it, which counts topic segments
                    // from 1, so POSITION 2 selects the second segment.
                    case TokenType.TOPIC:
                        suggestions.Add("Expected: a string in quotes containing the topic path, or POSITION keyword");
                        suggestions.Add("Example: TOPIC \"sensor/temperature\"");
                        suggestions.Add("Example: TOPIC POSITION 2");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/syntax#entities");
                        break;

                    case TokenType.POSITION:
                        suggestions.Add("Expected: a number indicating the topic segment position (1-based)");
                        suggestions.Add("Example: TOPIC POSITION 2  // extracts second segment from topic path");
                        break;

                    // The SET examples show that the value side can be a GET TOPIC or an
                    // arithmetic expression, with AS fixing the type of the hoisted variable.
                    case TokenType.SET:
                        suggestions.Add("Expected: variable name followed by TO/WITH and value expression; optional AS type for hoisted SET variables");
                        suggestions.Add("Example: SET myVar TO GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: SET counter TO {counter} + 1 AS INT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SET")));
                        break;

                    // GET has six sources, each shown with one example. The GET TOPIC form is the
                    // one parsed by ParseGetExpression at the end of this file.
                    case TokenType.GET:
                        suggestions.Add("Expected: TOPIC, JSON, PROTOBUF, ENV, SECRET, or MODEL keyword");
                        suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                        suggestions.Add("Example: GET JSON \"data.value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"field\" IN PAYLOAD AS DOUBLE USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: GET MODEL \"SensorData\" FROM \"MyDB\"");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations#get-topic");
                        break;

                    // TO ends many different constructs, so this hint stays generic and gives no
                    // example.
                    case TokenType.TO:
                        suggestions.Add("Expected: TYPE, CSV, value, topic, or configuration setting");
                        break;

                    // The whole set of accepted route types goes into a single suggestion line,
                    // followed by a docs pointer.
                    case TokenType.TYPE:
                        suggestions.Add("Expected: route type - POSTGRESQL, MYSQL, MARIADB, SQLSERVER, MONGODB, OPENSEARCH, CRATEDB, SNOWFLAKE, FILE_STORAGE, MQTT_BRIDGE, MQTT_CLUSTER, REST_API, MCP, LLM, AGENT, MODBUS_TCP, MODBUS_SERIAL, SIEMENS_S7, OPCUA, ALLEN_BRADLEY, ADS, ETHERNETIP, FINS, EMAIL, BARCODE");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/routes/overview#available-route-types");
                        break;

                    // ENV can follow GET, KEEP or DELETE, so the examples show all three uses, and
                    // the reference is taken from the GET_ENV key.
                    case TokenType.ENV:
                        suggestions.Add("Expected: variable name string in quotes");
                        suggestions.Add("Example: GET ENV \"DB_HOST\"");
                        suggestions.Add("Example: KEEP ENV \"COUNTER\" WITH {count} + 1");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_ENV")));
                        break;

                    // SECRET mirrors the ENV case: the same three leading keywords and a reference
                    // from the GET_SECRET key.
                    case TokenType.SECRET:
                        suggestions.Add("Expected: secret name string in quotes");
                        suggestions.Add("Example: GET SECRET \"DB_PASSWORD\"");
                        suggestions.Add("Example: KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("GET_SECRET")));
                        break;

                    // DELETE only ever leads into ENV or SECRET, so it gets exactly two examples.
                    case TokenType.DELETE:
                        suggestions.Add("Expected: ENV or SECRET keyword");
                        suggestions.Add("Example: DELETE ENV \"OLD_VAR\"");
                        suggestions.Add("Example: DELETE SECRET \"OLD_KEY\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("DELETE")));
                        break;

                    // IF expects a condition. The examples cover both a variable comparison and an
                    // EQUALS test on PAYLOAD, and the reference comes from the shared IF_THEN_ELSE
                    // key.
                    case TokenType.IF:
                        suggestions.Add("Expected: a condition expression (comparison, boolean, or CONTAINS)");
                        suggestions.Add("Example: IF {temp} > 30 THEN");
                        suggestions.Add("Example: IF PAYLOAD EQUALS \"on\" THEN");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("IF_THEN_ELSE")));
                        break;

                    // After THEN, ELSE or ELSE_IF the parser expects a block or a condition, not a
                    // single keyword. These three cases therefore describe structure and share one
                    // docs pointer.
                    case TokenType.THEN:
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE:
                        suggestions.Add("Expected: an indented statement block, or IF for ELSE IF chains");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations#control-flow");
                        break;

                    case TokenType.ELSE_IF:
                        suggestions.Add("Expected: a condition expression followed by THEN");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations#control-flow");
                        break;

                    // UNTIL and LOOP both draw their reference from the LOOP_UNTIL key, since the
                    // loop body and its closing condition are documented together.
                    case TokenType.UNTIL:
                        suggestions.Add("Expected: a condition expression that ends the loop");
                        suggestions.Add("Example: UNTIL {counter} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    case TokenType.LOOP:
                        suggestions.Add("Expected: an indented statement block followed by UNTIL condition");
                        // The doubled backslash in "\\n" puts a literal backslash and n into the
                        // hint text, not a line break, so the whole loop example is one line of
                        // text.
                        suggestions.Add("Example: LOOP\\n    SET i TO {i} + 1\\nUNTIL {i} == 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("LOOP_UNTIL")));
                        break;

                    // The SWITCH example uses the same literal backslash-n sequences to lay out
                    // its CASE and DEFAULT lines inside a single string.
                    case TokenType.SWITCH:
                        suggestions.Add("Expected: an expression to match against CASE values");
                        suggestions.Add("Example: SWITCH {status}\\n    CASE \"on\" THEN ...\\n    DEFAULT THEN ...");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SWITCH_CASE")));
                        break;

                    case TokenType.CASE:
                        suggestions.Add("Expected: a value to match, followed by THEN keyword");
                        suggestions.Add("Example: CASE \"active\" THEN");
                        break;

                    case TokenType.DEFAULT:
                        suggestions.Add("Expected: THEN keyword followed by default statement block");
                        break;

                    // CALL and INVOKE are stacked labels on one case, so either keyword yields the
                    // same five lines. The examples list one target per supported kind.
                    case TokenType.CALL:
                    case TokenType.INVOKE:
                        suggestions.Add("Expected: ACTION, MCP, LLM, AGENT, or PYTHON keyword");
                        suggestions.Add("Example: CALL ACTION \"MyAction\" WITH x = 10 RETURN result");
                        suggestions.Add("Example: CALL MCP \"MyRoute\" TOOL \"search\" WITH q = \"test\" RETURN AS {r}");
                        suggestions.Add("Example: CALL LLM \"MyLlm\" METHOD \"generate\" WITH prompt = \"Hello\" RETURN AS {answer}");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\" WITH ({value}) RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL")));
                        break;

                    // MCP, LLM, AGENT and PYTHON each get their own case and doc key. For LLM and
                    // AGENT the case also names the method strings they support.
                    case TokenType.MCP:
                        suggestions.Add("Expected: route name string in quotes, followed by TOOL keyword");
                        suggestions.Add("Example: CALL MCP \"MyRoute\" TOOL \"toolName\" WITH arg = val RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_MCP")));
                        break;

                    case TokenType.LLM:
                        suggestions.Add("Expected: route name string in quotes, followed by METHOD keyword");
                        suggestions.Add("Supported methods: generate, chat, clear_history");
                        suggestions.Add("Example: CALL LLM \"MyLlm\" METHOD \"generate\" WITH prompt = \"Hello\" RETURN AS {answer}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_LLM")));
                        break;

                    case TokenType.AGENT:
                        suggestions.Add("Expected: route name string in quotes, followed by METHOD keyword");
                        suggestions.Add("Supported methods: execute, clear_history");
                        suggestions.Add("Example: CALL AGENT \"MyAgent\" METHOD \"execute\" WITH task = \"analyze\" RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_AGENT")));
                        break;

                    case TokenType.PYTHON:
                        suggestions.Add("Expected: \"script.function\" string in quotes");
                        suggestions.Add("Example: CALL PYTHON \"utils.calculate\" WITH ({value}) RETURN AS {result}");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_PYTHON")));
                        break;

                    // TRIGGER names a mapping and then a route after TO. Its example shows the
                    // optional WITH argument.
                    case TokenType.TRIGGER:
                        suggestions.Add("Expected: mapping name string, followed by TO route name");
                        suggestions.Add("Example: TRIGGER \"ReadSensors\" TO MyDB WITH \"sensor1\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TRIGGER")));
                        break;

                    // FILTER, REPLACE, TRIM and SPLIT are the transformations that AND_THEN can
                    // chain. Each has its own hint, and all but TRIM carry a doc reference.
                    case TokenType.FILTER:
                        suggestions.Add("Expected: source (PAYLOAD, RESULT, or expression) followed by USING REGEX \"pattern\"");
                        suggestions.Add("Example: FILTER PAYLOAD USING REGEX \"[0-9]+\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FILTER")));
                        break;

                    case TokenType.REPLACE:
                        suggestions.Add("Expected: find string, followed by WITH replacement string and IN source");
                        suggestions.Add("Example: REPLACE \"old\" WITH \"new\" IN RESULT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("REPLACE")));
                        break;

                    // TRIM takes no arguments, so its single line explains what it does instead of
                    // listing an expected token.
                    case TokenType.TRIM:
                        suggestions.Add("TRIM takes no arguments. It removes leading/trailing whitespace from the current value");
                        break;

                    case TokenType.SPLIT:
                        suggestions.Add("Expected: TO CSV keyword, optionally with SEPARATOR and HEADERS");
                        suggestions.Add("Example: SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("SPLIT_CSV")));
                        break;

                    case TokenType.CSV:
                        suggestions.Add("Expected: optional SEPARATOR \"<char>\" and HEADERS PRESENT|NONE");
                        suggestions.Add("Example: CSV SEPARATOR \",\" HEADERS PRESENT");
                        break;

                    // In the REGEX example the C# escape "\\." becomes a single backslash before
                    // the dot, so the pattern reads as an escaped literal dot.
                    case TokenType.REGEX:
                        suggestions.Add("Expected: regex pattern string in quotes");
                        suggestions.Add("Example: REGEX \"[0-9]+\\.?[0-9]*\"");
                        break;

                    case TokenType.AND_THEN:
                        suggestions.Add("Expected: transformation (FILTER, REPLACE, TRIM, SPLIT)");
                        suggestions.Add("Example: AND_THEN TRIM");
                        suggestions.Add("Example: AND_THEN REPLACE \"old\" WITH \"new\" IN RESULT");
                        break;

                    // RESULT, PAYLOAD, CLIENTID, EMPTY, NULL, TRUE, FALSE, RETAIN and the QoS
                    // tokens produce explanatory lines, not Expected lines, because nothing
                    // further has to follow them.
                    case TokenType.RESULT:
                        suggestions.Add("RESULT refers to the output of a previous transformation in a chain");
                        break;

                    // RANDOM has two shapes: a numeric type with a BETWEEN range, or an identifier
                    // kind with no arguments. BETWEEN then has its own case for the min AND max
                    // part.
                    case TokenType.RANDOM:
                        suggestions.Add("Expected: INT or DOUBLE followed by BETWEEN min AND max, or UUID/GUID/ULID");
                        suggestions.Add("Example: RANDOM INT BETWEEN 1 AND 100");
                        suggestions.Add("Example: RANDOM UUID");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("RANDOM")));
                        break;

                    case TokenType.BETWEEN:
                        suggestions.Add("Expected: minimum value followed by AND keyword and maximum value");
                        suggestions.Add("Example: BETWEEN 1 AND 100");
                        break;

                    // TIMESTAMP takes a quoted format. The named formats and a custom pattern all
                    // go in that one string argument.
                    case TokenType.TIMESTAMP:
                        suggestions.Add("Expected: format string in quotes (ISO, UTC, UNIX, UNIX-MS, or custom format)");
                        suggestions.Add("Example: TIMESTAMP \"ISO\"");
                        suggestions.Add("Example: TIMESTAMP \"UNIX\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("TIMESTAMP")));
                        break;

                    case TokenType.PAYLOAD:
                        suggestions.Add("PAYLOAD accesses the triggering message content. Use AS for type casting");
                        suggestions.Add("Example: PAYLOAD AS DOUBLE");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/syntax#entities");
                        break;

                    // JSON and JSON_KEY share one case, so both lead to the same key-path hint and
                    // docs pointer.
                    case TokenType.JSON:
                    case TokenType.JSON_KEY:
                        suggestions.Add("Expected: key path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations#get-json");
                        break;

                    // PROTO_KEY adds no doc reference, only three examples. Between them they show
                    // a PAYLOAD source, a nested path with USING MODEL, and a variable holding
                    // base64 data as the source.
                    case TokenType.PROTO_KEY:
                        suggestions.Add("Expected: field path string in quotes, followed by IN source");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN PAYLOAD AS DOUBLE");
                        suggestions.Add("Example: GET PROTOBUF \"nested.field\" IN PAYLOAD AS STRING USING MODEL \"MyModel\"");
                        suggestions.Add("Example: GET PROTOBUF \"value\" IN {base64_var} AS INT USING MODEL \"MyModel\"");
                        break;

                    // AS lists the type keywords accepted for casting. The list here includes
                    // OBJECT, which the MODEL field-type hint above does not.
                    case TokenType.AS:
                        suggestions.Add("Expected: type keyword (INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT)");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/syntax#type-casting");
                        break;

                    // USER allows two checks, IS for identity and HAS for a permission. CLIENT
                    // below allows only IS, against the MQTT client ID.
                    case TokenType.USER:
                        suggestions.Add("Expected: IS keyword for identity check, or HAS keyword for permission check");
                        suggestions.Add("Example: IF USER IS \"admin\" THEN ALLOW");
                        suggestions.Add("Example: IF USER HAS \"AllowedModelManagement\" THEN ALLOW");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/rules/syntax#user-identity-checks");
                        break;

                    case TokenType.CLIENT:
                        suggestions.Add("Expected: IS keyword for MQTT client ID check");
                        suggestions.Add("Example: IF CLIENT IS \"sensor-gateway-01\" THEN ALLOW");
                        break;

                    case TokenType.CLIENTID:
                        suggestions.Add("CLIENTID accesses the MQTT client ID that triggered the action");
                        suggestions.Add("Example: PUBLISH TOPIC \"audit/log\" MESSAGE CLIENTID");
                        break;

                    // ADD is one of two cases that branch on _currentParseType, since the same
                    // keyword opens a configuration block in a route and a field in a model. Any
                    // other parse type gets the generic fallback in the final else.
                    case TokenType.ADD:
                        if (_currentParseType == ParseType.Route)
                        {
                            suggestions.Add("Expected: config type (SQL_CONFIG, MQTT_CONFIG, REST_API_CONFIG, etc.), MAPPING, EVENT, or TAG keyword");
                            suggestions.Add("Example: ADD SQL_CONFIG");
                            suggestions.Add("Example: ADD EVENT \"MyEvent\"");
                            suggestions.Add("Example: ADD MAPPING \"MyMapping\"");
                            suggestions.Add("Docs: https://docs.broker.example/lot-language/routes/overview#common-configuration-patterns");
                        }
                        else if (_currentParseType == ParseType.Model)
                        {
                            suggestions.Add("Expected: field type (STRING, INT, DOUBLE, BOOL, ARRAY, TIMESTAMP, OBJECT) followed by field name");
                            suggestions.Add("Example: ADD DOUBLE \"temperature\" WITH TOPIC \"sensor/temp\" AS TRIGGER");
                            suggestions.Add("Example: ADD STRING \"id\" WITH VALUE RANDOM UUID");
                            suggestions.Add("Docs: https://docs.broker.example/lot-language/models/schema-definition#field-types");
                        }
                        else
                        {
                            suggestions.Add("Expected: configuration type, MAPPING keyword, or field type");
                            suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/operations");
                        }
                        break;

                    // MAPPING, EVENT and TAG are what ADD introduces inside a route. Each expects
                    // a quoted name followed by WITH settings, as their examples show.
                    case TokenType.MAPPING:
                        suggestions.Add("Expected: mapping name string in quotes");
                        suggestions.Add("Example: ADD MAPPING \"PollData\" WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH EVERY 5 SECONDS");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_MAPPING")));
                        break;

                    case TokenType.EVENT:
                        suggestions.Add("Expected: event name string in quotes");
                        suggestions.Add("Example: ADD EVENT \"ReadData\" WITH SOURCE_TOPIC \"in\" WITH DESTINATION_TOPIC \"out\" WITH QUERY \"SELECT *\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_EVENT")));
                        break;

                    case TokenType.TAG:
                        suggestions.Add("Expected: tag name string in quotes, with ADDRESS and DATA_TYPE settings");
                        suggestions.Add("Example: ADD TAG \"Temperature\" WITH ADDRESS \"40001\" WITH DATA_TYPE \"INT16\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ADD_TAG")));
                        break;

                    // These 28 stacked labels share one hint. Each config keyword opens an
                    // indented block of WITH setting/value lines, and the server and port examples
                    // only illustrate that shape.
                    case TokenType.KAFKA_CONFIG:
                    case TokenType.REST_API_CONFIG:
                    case TokenType.OPENSEARCH_CONFIG:
                    case TokenType.SOURCE_CONFIG:
                    case TokenType.CLUSTER_CONFIG:
                    case TokenType.DESTINATION_CONFIG:
                    case TokenType.MQTT_CONFIG:
                    case TokenType.SMTP_CONFIG:
                    case TokenType.SQL_CONFIG:
                    case TokenType.FILE_STORAGE_CONFIG:
                    case TokenType.VIDEO_INPUT_CONFIG:
                    case TokenType.BARCODE_CONFIG:
                    case TokenType.VIDEO_OUTPUT_CONFIG:
                    case TokenType.MONGODB_CONFIG:
                    case TokenType.MCP_CONFIG:
                    case TokenType.LLM_CONFIG:
                    case TokenType.AGENT_CONFIG:
                    case TokenType.MODBUS_CONFIG:
                    case TokenType.S7_CONFIG:
                    case TokenType.ETHERNETIP_CONFIG:
                    case TokenType.OPCUA_CONFIG:
                    case TokenType.ALLEN_BRADLEY_CONFIG:
                    case TokenType.ADS_CONFIG:
                    case TokenType.FINS_CONFIG:
                    case TokenType.BACNET_CONFIG:
                    case TokenType.CRATEDB_CONFIG:
                    case TokenType.MCP_SERVER_CONFIG:
                    case TokenType.SNOWFLAKE_CONFIG:
                        suggestions.Add("Expected: indented block with WITH <setting> <value> entries");
                        suggestions.Add("Example: WITH SERVER \"localhost\"");
                        suggestions.Add("Example: WITH PORT 5432");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/routes/overview#common-configuration-patterns");
                        break;

                    // ON starts an action trigger. The five keywords it may be followed by are
                    // each shown, except TIMESTAMP, which has no example.
                    case TokenType.ON:
                        suggestions.Add("Expected: TOPIC, CHANGE, EVERY, START, or TIMESTAMP keyword");
                        suggestions.Add("Example: ON EVERY 5 SECONDS DO");
                        suggestions.Add("Example: ON TOPIC \"sensor/+\" DO");
                        suggestions.Add("Example: ON CHANGE \"sensor/+\" DO");
                        suggestions.Add("Example: ON START DO");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/events");
                        break;

                    case TokenType.DO:
                        suggestions.Add("Expected: an indented statement block (PUBLISH, SET, KEEP, IF, CALL, etc.)");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/events");
                        break;

                    // EVERY accepts two shapes: a count with a time unit, or a day keyword with an
                    // AT time string. The last line lists every accepted day keyword, including
                    // the WEEKDAY and WEEKEND groups.
                    case TokenType.EVERY:
                        suggestions.Add("Expected: number + time unit, OR a day-of-week keyword");
                        suggestions.Add("Example: EVERY 5 SECONDS");
                        suggestions.Add("Example: EVERY 500 MILLISECONDS");
                        suggestions.Add("Example: EVERY MONDAY AT \"08:00:00\"");
                        suggestions.Add("Example: EVERY WEEKDAY AT \"07:30:00\"");
                        suggestions.Add("Example: EVERY WEEKEND AT \"10:00:00\"");
                        suggestions.Add("Days: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND");
                        suggestions.Add("Docs: https://docs.broker.example/lot-language/actions/events#time-based-triggers");
                        break;

                    // START is only followed by DO, so this hint is the complete form ON START DO.
                    case TokenType.START:
                        suggestions.Add("Expected: DO keyword to begin the action body");
                        suggestions.Add("Example: ON START DO");
                        break;

                    // STORE and FETCH each expect a preposition and a route name. The examples
                    // show the WITH TABLE, WHEN and LIMIT clauses that may follow.
                    case TokenType.STORE:
                        suggestions.Add("Expected: IN keyword followed by route name string");
                        suggestions.Add("Example: STORE IN \"MyDB\" WITH TABLE \"readings\" WHEN {temp} > 0");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("STORE")));
                        break;

                    case TokenType.FETCH:
                        suggestions.Add("Expected: FROM keyword followed by route name string");
                        suggestions.Add("Example: FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"s1\" LIMIT 10");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("FETCH")));
                        break;

                    case TokenType.TABLE:
                        suggestions.Add("Expected: table name string in quotes");
                        suggestions.Add("Example: WITH TABLE \"sensor_readings\"");
                        break;

                    // WHEN and WHERE share one case, so the same condition hint appears whichever
                    // keyword was used.
                    case TokenType.WHEN:
                    case TokenType.WHERE:
                        suggestions.Add("Expected: condition expression (field operator value)");
                        suggestions.Add("Example: WHEN {temperature} > 30");
                        suggestions.Add("Example: WHERE id EQUALS \"sensor1\"");
                        break;

                    case TokenType.LIMIT:
                        suggestions.Add("Expected: a number specifying maximum results");
                        suggestions.Add("Example: LIMIT 10");
                        break;

                    // The COLLAPSED hint adds a line explaining that such models publish all
                    // fields as one JSON payload.
                    case TokenType.COLLAPSED:
                        suggestions.Add("Expected: WITH TOPIC keyword for the collapsed model's base topic");
                        suggestions.Add("COLLAPSED models publish all fields as a single JSON payload");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_COLLAPSED")));
                        break;

                    // The FROM case describes only the model inheritance form and points to the
                    // MODEL_FROM key.
                    case TokenType.FROM:
                        suggestions.Add("Expected: parent model name string in quotes (model inheritance)");
                        suggestions.Add("Example: DEFINE MODEL \"Child\" FROM \"Parent\" WITH TOPIC \"child/data\"");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("MODEL_FROM")));
                        break;

                    case TokenType.COLLECTION:
                        suggestions.Add("Expected: TO TOPIC keyword for collection binding");
                        suggestions.Add("Example: WITH COLLECTION TO TOPIC \"items\"");
                        break;

                    // INPUT declares action parameters, so its reference uses the CALL_ACTION key
                    // rather than a key of its own.
                    case TokenType.INPUT:
                        suggestions.Add("Expected: parameter name followed by AS type (STRING, INT, DOUBLE, BOOL, JSON)");
                        suggestions.Add("Example: INPUT temperature AS DOUBLE, name AS STRING");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("CALL_ACTION")));
                        break;

                    // The OUTPUT example spans several list entries. Each entry after the first
                    // starts with four spaces, so the lines show the indentation of the block
                    // under RETURN.
                    case TokenType.OUTPUT:
                        suggestions.Add("Expected: output parameter name (one per OUTPUT line)");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT result");
                        suggestions.Add("    OUTPUT count");
                        break;

                    // RETURN has two forms, a single AS capture or an indented block of OUTPUT
                    // lines. The second form is spread over three list entries in the same way.
                    case TokenType.RETURN:
                        suggestions.Add("Expected: AS {variable} for return value capture, or OUTPUT keyword");
                        suggestions.Add("Example: RETURN AS {result}");
                        suggestions.Add("Example: RETURN");
                        suggestions.Add("    OUTPUT avg");
                        break;

                    // FOR is the second case that branches on _currentParseType: in a rule it
                    // names an operation scope, and anywhere else the hint falls back to a loop
                    // count or target.
                    case TokenType.FOR:
                        if (_currentParseType == ParseType.Rule)
                        {
                            suggestions.Add("Expected: operation scope - Subscribe, Publish, SubscribeSys, PublishSys, ActionManagementCreation, ModelManagementCreation, RouteManagementCreation, UserManagementCreation, SystemConfiguration, CommandCall, etc.");
                            suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("RULE_SCOPE")));
                        }
                        else
                        {
                            suggestions.Add("Expected: loop count (N TIMES) or operation target");
                        }
                        break;

                    // ALLOW and DENY share one case, and its line notes that they belong inside a
                    // rule's IF block.
                    case TokenType.ALLOW:
                    case TokenType.DENY:
                        suggestions.Add("ALLOW/DENY grants or denies permission. Must be inside a rule's IF block");
                        suggestions.Add(LOTDocReference.FormatInlineSuggestion(LOTDocReference.Get("ALLOW_DENY")));
                        break;

                    case TokenType.PRIORITY:
                        suggestions.Add("Expected: a number for the rule's priority level (higher = evaluated first)");
                        suggestions.Add("Example: WITH PRIORITY 1");
                        break;

                    case TokenType.DESCRIPTION:
                        suggestions.Add("Expected: a description string in quotes");
                        suggestions.Add("Example: DESCRIPTION \"Monitors temperature sensors\"");
                        break;

                    case TokenType.EMPTY:
                        suggestions.Add("EMPTY represents an empty/missing value. No additional parameters needed");
                        break;

                    case TokenType.NULL:
                        suggestions.Add("NULL represents a null value. No additional parameters needed");
                        break;

                    case TokenType.TRUE:
                    case TokenType.FALSE:
                        suggestions.Add("Boolean literal. No additional parameters needed");
                        break;

                    // For a string token the case looks further back, because the same string can
                    // end a GET TOPIC or a parenthesised expression. Example: tokens GET, TOPIC,
                    // "sensor/temp" then a bad token give _position 3. The token before the string
                    // is TOPIC and _tokens[0] is GET, so the GET TOPIC hint is used.
                    case TokenType.STRING:
                        // The guard keeps _position - 2 in range. At _position 1 the string is the
                        // first token, so only the generic line below is added.
                        if (_position > 1)
                        {
                            var beforePrevious = _tokens[_position - 2];
                            // The _position > 2 test is evaluated first, which keeps
                            // _tokens[_position - 3] in range. A TOPIC without a GET before it
                            // skips this hint, and since TOPIC is not LEFT_PAREN it also reaches
                            // the generic line.
                            if (beforePrevious.Type == TokenType.TOPIC && _position > 2 && _tokens[_position - 3].Type == TokenType.GET)
                            {
                                suggestions.Add("Expected: closing parenthesis ')' to complete GET TOPIC expression, or AS keyword for type casting");
                                suggestions.Add("Example: GET TOPIC \"sensor/temp\" AS DOUBLE");
                                // Both inner breaks leave the whole switch, so a specific match
                                // replaces the generic string hint instead of adding to it.
                                break;
                            }
                            if (beforePrevious.Type == TokenType.LEFT_PAREN)
                            {
                                suggestions.Add("Expected: closing parenthesis ')' to complete parenthesized expression");
                                break;
                            }
                        }

                        // This is reached when no lookback rule matched, including when the string
                        // is one of the first two tokens.
                        suggestions.Add("Expected: operator, keyword, or end of statement");
                        break;

                    // NUMBER, IDENTIFIER, WITH and IN have no example, because what follows them
                    // depends on the surrounding statement.
                    case TokenType.NUMBER:
                        suggestions.Add("Expected: operator, time unit, or end of expression");
                        break;

                    case TokenType.IDENTIFIER:
                        suggestions.Add("Expected: operator, TO keyword, or end of expression");
                        break;

                    // MESSAGE takes any value expression. One example shows a literal and the
                    // other a braced variable.
                    case TokenType.MESSAGE:
                        suggestions.Add("Expected: value expression (string, variable, PAYLOAD, GET TOPIC, etc.)");
                        suggestions.Add("Example: MESSAGE \"Hello World\"");
                        suggestions.Add("Example: MESSAGE {myVariable}");
                        break;

                    case TokenType.WITH:
                        suggestions.Add("Expected: setting name, parameter assignment, or expression");
                        break;

                    case TokenType.IN:
                        suggestions.Add("Expected: source expression (PAYLOAD, RESULT, route name, or variable)");
                        break;

                    // USING is only followed by REGEX, so its example completes the USING REGEX
                    // clause that FILTER uses.
                    case TokenType.USING:
                        suggestions.Add("Expected: REGEX keyword followed by pattern string");
                        suggestions.Add("Example: USING REGEX \"[0-9]+\"");
                        break;

                    case TokenType.RETAIN:
                        suggestions.Add("RETAIN makes the published message persistent on the topic");
                        break;

                    // The three QoS labels share one line that explains all three delivery levels
                    // at once.
                    case TokenType.QOS0:
                    case TokenType.QOS1:
                    case TokenType.QOS2:
                        suggestions.Add("QoS level set. QOS0=at most once, QOS1=at least once, QOS2=exactly once");
                        break;
                }
            }

            // This is reached after any switch case or when no case matched. Only the DEDENT path
            // returns earlier.
            return suggestions;
        }

        /// <summary>
        /// This predicate accepts exactly seven types, and both EQUALS and EQUALS_EQUALS count as
        /// comparisons. Any other type returns false.
        /// </summary>
        private bool IsComparisonOperator(TokenType operatorType)
        {
            return operatorType == TokenType.EQUALS ||
                   operatorType == TokenType.EQUALS_EQUALS ||
                   operatorType == TokenType.NOT_EQUALS ||
                   operatorType == TokenType.GREATER_THAN ||
                   operatorType == TokenType.LOWER_THAN ||
                   operatorType == TokenType.GREATER_THAN_OR_EQUAL ||
                   operatorType == TokenType.LOWER_THAN_OR_EQUAL;
        }

        /// <summary>
        /// Only AND and OR count as logical operators here.
        /// </summary>
        private bool IsLogicalOperator(TokenType type)
        {
            return type == TokenType.AND || type == TokenType.OR;
        }

        private bool IsBinaryOperator(TokenType type)
        {
            // AND and OR are written out here instead of calling IsLogicalOperator, so editing one
            // predicate does not change the other. The accepted set is the seven comparison types
            // plus AND and OR, nine in all.
            return IsComparisonOperator(type) || type == TokenType.AND || type == TokenType.OR;
        }

        /// <summary>
        /// Parses GET TOPIC followed by a topic expression into a GetExpression node. It returns
        /// after the topic expression, so anything that follows, such as AS, is left for the
        /// caller.
        /// </summary>
        private ASTNode ParseGetExpression()
        {
            // The first token is consumed without checking its type, so a caller must only call
            // this when the current token is GET.
            ConsumeToken(); // consume GET
            // ExpectToken checks that TOPIC follows GET before that token is consumed. What
            // happens on a mismatch is decided inside ExpectToken.
            ExpectToken(TokenType.TOPIC);
            ConsumeToken(); // consume TOPIC
            
            // The topic goes through the additive-expression rule, so it is parsed as an
            // expression, not read as a single string token. For GET TOPIC "sensor/temp",
            // TopicExpr holds the node for that string.
            var topicExpr = ParseAdditiveExpression();
            
            // Only TopicExpr is set on the returned node; no type or other property is filled in
            // here.
            return new GetExpression { TopicExpr = topicExpr };
        }
    }
}

/*
 * Turns the token types the parser expected at a failure point into readable hints for an error
 * message. GetContextualSuggestions is the entry point. It maps each expected type through the
 * GetTokenSuggestion lookup, then appends hints from GetContextSpecificSuggestions, which reads
 * the parser's shared CurrentToken state and defers to GetTokenContextSuggestions on this partial
 * class. The combined list is deduplicated before it is returned. Nothing here advances the parser
 * or changes its state, so the hints can be built at any point while an error is being reported.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Builds the hint list in two phases: first one hint per expected type, in the order of
        /// expectedTypes, then the position-based hints. An empty array yields only the
        /// position-based hints. A null array throws in the foreach, so callers must pass at least
        /// an empty array. For example, {IDENTIFIER, NUMBER} produces "An identifier (e.g., ...)"
        /// and "A number (e.g., 42)", followed by any hints based on the current token.
        /// </summary>
        private List<string> GetContextualSuggestions(TokenType[] expectedTypes)
        {
            // A fresh list per call, so earlier error reports never leak hints into this one.
            var suggestions = new List<string>();

            // Adiciona sugestões específicas para cada tipo esperado
            foreach (var tokenType in expectedTypes)
            {
                // Every expected type gets some text back. Unmapped types fall through to the
                // generic "'NAME' token" form instead of being skipped.
                var suggestion = GetTokenSuggestion(tokenType);
                // Null or empty text is filtered out so the message never shows blank bullet
                // entries.
                if (!string.IsNullOrEmpty(suggestion))
                {
                    // Type hints are added first, so they come before the position-based ones in
                    // the result.
                    suggestions.Add(suggestion);
                }
            }

            // Adiciona sugestões baseadas no contexto atual
            var contextSuggestions = GetContextSpecificSuggestions();
            // GetContextSpecificSuggestions always returns a list, possibly empty, so AddRange
            // here needs no null check.
            suggestions.AddRange(contextSuggestions);

            // Removes repeats by exact, case-sensitive string equality. For example, expecting
            // both TIMESTAMP and TIMESTAMP_TYPE produces "TIMESTAMP keyword" twice, and only one
            // copy survives. A position-based hint with the same text as a type hint collapses the
            // same way.
            return suggestions.Distinct().ToList();
        }

        /// <summary>
        /// Pure lookup from a token type to the phrase shown to the user, with no dependence on
        /// parser state. Several types share wording: TO is described as "WITH/TO/IN keyword", and
        /// TIMESTAMP and TIMESTAMP_TYPE both read "TIMESTAMP keyword". Those pairs therefore merge
        /// after the Distinct step in GetContextualSuggestions.
        /// </summary>
        private string GetTokenSuggestion(TokenType tokenType)
        {
            // A token type with no arm here falls to the last case, which interpolates the enum
            // member's name. A member named FOO, for example, would read "'FOO' token". When the
            // TokenType enum gains members, add an arm here if a friendlier description is wanted.
            return tokenType switch
            {
                TokenType.IDENTIFIER => "An identifier (e.g., myVariable, temperature, device_001)",
                TokenType.STRING => "A string in quotes (e.g., \"Hello World\" for a  payload , \"sensor/data\" for  a topic or variable , \"name\" for an action/model/route/rule)",
                TokenType.NUMBER => "A number (e.g., 42)",
                TokenType.TRIGGER => "TRIGGER keyword",
                TokenType.ACTION => "ACTION keyword",
                TokenType.MODEL => "MODEL keyword",
                TokenType.ROUTE => "ROUTE keyword",
                TokenType.RULE => "RULE keyword",
                TokenType.DEFINE => "DEFINE keyword",
                TokenType.TO => "WITH/TO/IN keyword",
                TokenType.IF => "IF keyword",
                TokenType.THEN => "THEN keyword",
                TokenType.ELSE => "ELSE keyword",
                TokenType.ELSE_IF => "ELSE_IF keyword",
                TokenType.PUBLISH => "PUBLISH keyword",
                TokenType.STORE => "STORE keyword",
                TokenType.TYPE => "TYPE keyword",
                TokenType.MAPPING => "MAPPING keyword",
                TokenType.TOPIC => "TOPIC keyword",
                TokenType.PAYLOAD => "PAYLOAD keyword",
                TokenType.GET => "GET keyword",
                TokenType.TIMESTAMP => "TIMESTAMP keyword",
                TokenType.JSON => "JSON keyword",
                TokenType.TRUE => "TRUE keyword to use the boolean value TRUE or 1",
                TokenType.FALSE => "FALSE keyword to use the boolean value FALSE or 0",
                TokenType.NULL => "NULL keyword",
                TokenType.LEFT_PAREN => "Opening parenthesis '('",
                TokenType.RIGHT_PAREN => "Closing parenthesis ')'",
                TokenType.LEFT_CURLY_BRACKET => "Opening brace '{ to use temporary variable (e.g., {teste}) ",
                TokenType.RIGHT_CURLY_BRACKET => "Closing brace '} to close a temporary variable(e.g., {teste})'",
                TokenType.LEFT_SQUARE_BRACKET => "opening bracket '['",
                TokenType.RIGHT_SQUARE_BRACKET => "closing bracket ']'",
                TokenType.EQUALS => "equals sign '='",
                TokenType.EQUALS_EQUALS => "double equals '=='",
                TokenType.NOT_EQUALS => "not equals '!='",
                TokenType.GREATER_THAN => "greater than '>'",
                TokenType.LOWER_THAN => "less than '<'",
                TokenType.GREATER_THAN_OR_EQUAL => "greater than or equal '>='",
                TokenType.LOWER_THAN_OR_EQUAL => "less than or equal '<='",
                TokenType.AND => "AND keyword",
                TokenType.OR => "OR keyword",
                TokenType.NOT => "NOT keyword",
                TokenType.PLUS => "plus sign '+'",
                TokenType.MINUS => "minus sign '-'",
                TokenType.MULTIPLY => "multiply sign '*'",
                TokenType.DIVIDE => "divide sign '/'",
                TokenType.COMMA => "comma ','",
                TokenType.COLON => "colon ':'",
                TokenType.PRIORITY => "PRIORITY keyword",
                TokenType.DESCRIPTION => "DESCRIPTION keyword",
                TokenType.RETAIN => "RETAIN keyword",
                TokenType.COLLAPSED => "COLLAPSED keyword",
                TokenType.ALLOW => "ALLOW keyword",
                TokenType.DENY => "DENY keyword",
                TokenType.UNTIL => "UNTIL keyword",
                TokenType.FILTER => "FILTER keyword",
                TokenType.TRIM => "TRIM keyword",
                TokenType.REPLACE => "REPLACE keyword",
                TokenType.SPLIT => "SPLIT keyword",
                TokenType.CSV => "CSV keyword",
                TokenType.SEPARATOR => "SEPARATOR keyword",
                TokenType.PRESENT => "PRESENT keyword",
                TokenType.NONE => "NONE keyword",
                TokenType.REGEX => "REGEX keyword",
                TokenType.CONTAINS => "CONTAINS keyword",
                TokenType.RANDOM => "RANDOM keyword",
                TokenType.BETWEEN => "BETWEEN keyword",
                TokenType.USER => "USER keyword",
                TokenType.CLIENT => "CLIENT keyword for MQTT client ID checks in rules",
                TokenType.CLIENTID => "CLIENTID keyword to access the triggering MQTT client ID",
                TokenType.ADD => "ADD keyword",
                TokenType.RESULT => "RESULT keyword",
                TokenType.SOURCE_CONFIG => "SOURCE_CONFIG keyword",
                TokenType.DESTINATION_CONFIG => "DESTINATION_CONFIG keyword",
                TokenType.CLUSTER_CONFIG => "CLUSTER_CONFIG keyword",
                TokenType.MQTT_CONFIG => "MQTT_CONFIG keyword",
                TokenType.SMTP_CONFIG => "SMTP_CONFIG keyword",
                TokenType.KAFKA_CONFIG => "KAFKA_CONFIG keyword",
                TokenType.REST_API_CONFIG => "REST_API_CONFIG keyword",
                TokenType.OPENSEARCH_CONFIG => "OPENSEARCH_CONFIG keyword",
                TokenType.SQL_CONFIG => "SQL_CONFIG keyword",
                TokenType.FILE_STORAGE_CONFIG => "FILE_STORAGE_CONFIG keyword",
                TokenType.MONGODB_CONFIG => "MONGODB_CONFIG keyword",
                TokenType.MCP_CONFIG => "MCP_CONFIG keyword",
                TokenType.LLM_CONFIG => "LLM_CONFIG keyword",
                TokenType.AGENT_CONFIG => "AGENT_CONFIG keyword",
                TokenType.MODBUS_CONFIG => "MODBUS_CONFIG keyword",
                TokenType.S7_CONFIG => "S7_CONFIG keyword",
                TokenType.ETHERNETIP_CONFIG => "ETHERNETIP_CONFIG keyword",
                TokenType.OPCUA_CONFIG => "OPCUA_CONFIG keyword",
                TokenType.ALLEN_BRADLEY_CONFIG => "ALLEN_BRADLEY_CONFIG keyword",
                TokenType.ADS_CONFIG => "ADS_CONFIG keyword",
                TokenType.FINS_CONFIG => "FINS_CONFIG keyword",
                TokenType.BACNET_CONFIG => "BACNET_CONFIG keyword",
                TokenType.INT_TYPE => "INT keyword",
                TokenType.DOUBLE_TYPE => "DOUBLE keyword",
                TokenType.BOOL_TYPE => "BOOL keyword",
                TokenType.STRING_TYPE => "STRING keyword",
                TokenType.TIMESTAMP_TYPE => "TIMESTAMP keyword",
                TokenType.ARRAY_TYPE => "ARRAY keyword",
                TokenType.OBJECT_TYPE => "OBJECT keyword",
                TokenType.JSON_KEY => "JSON key access",
                TokenType.VARIABLE => "variable reference",
                TokenType.VALUE => "VALUE keyword",
                TokenType.EMPTY => "EMPTY keyword",
                TokenType.NOTHING => "NOTHING keyword",
                TokenType.TIMES => "TIMES keyword",
                TokenType.LOOP => "LOOP keyword",
                TokenType.DO => "DO keyword",
                TokenType.EVERY => "EVERY keyword",
                TokenType.PERCENTAGE => "PERCENTAGE keyword",
                TokenType.WHEN => "WHEN keyword",
                TokenType.WHERE => "WHERE keyword",
                TokenType.TABLE => "TABLE keyword",
                TokenType.FIND => "FIND keyword",
                TokenType.KEEP => "KEEP keyword",
                TokenType.COLLECTION => "COLLECTION keyword",
                TokenType.POSITION => "POSITION keyword",
                TokenType.QOS0 => "QOS0 keyword",
                TokenType.QOS1 => "QOS1 keyword",
                TokenType.QOS2 => "QOS2 keyword",
                TokenType.INDENT => "indentation",
                TokenType.DEDENT => "dedentation",
                TokenType.WHITESPACE => "whitespace",
                TokenType.EXECUTE => "EXECUTE keyword",
                TokenType.FOR => "FOR keyword",
                TokenType.THE => "THE keyword",
                TokenType.ON => "ON keyword",
                TokenType.MQTT_TOPIC => "MQTT_TOPIC keyword",
                TokenType.SET => "SET keyword",
                TokenType.FROM => "FROM keyword",
                TokenType.MESSAGE => "MESSAGE keyword",
                TokenType.BOTH => "BOTH keyword",
                TokenType.AND_THEN => "AND_THEN keyword",
                TokenType.RECEIVED => "RECEIVED keyword",
                TokenType.COMBINE => "COMBINE keyword",
                TokenType.INTO => "INTO keyword",
                TokenType.INSTALL_ASSET => "INSTALL_ASSET keyword",
                TokenType.AS => "AS keyword",
                TokenType.SWITCH => "SWITCH keyword",
                TokenType.CASE => "CASE keyword",
                TokenType.DEFAULT => "DEFAULT keyword",
                _ => $"'{tokenType}' token"
            };
        }

        /// <summary>
        /// Supplies the hints that depend on where the parser stopped rather than on what it
        /// expected. When CurrentToken is null, for example when no token is available to inspect,
        /// the method returns an empty list instead of calling GetTokenContextSuggestions.
        /// </summary>
        private List<string> GetContextSpecificSuggestions()
        {
            // Always returned, even when empty, so the caller can append it unconditionally.
            var suggestions = new List<string>();

            // Suggestions based on current token context
            if (CurrentToken != null)
            {
                // Add context-aware suggestions based on what might come next
                // after the last successful token
                suggestions.AddRange(GetTokenContextSuggestions());
            }

            // The result holds whatever GetTokenContextSuggestions produced, with no filtering
            // here. Empty strings and duplicates are handled later by the caller's Distinct step,
            // and blank entries are not removed at this stage.
            return suggestions;
        }
    }
}

/*
 * Turns the token stream into AST nodes for external calls (MCP tools, LLMs and agents), REPEAT
 * loops, IF chains and expressions, and infers value types for model fields. Expressions go down a
 * precedence ladder: ParseExpression starts at OR and each level calls the next tighter one,
 * ending at ParsePrimaryExpression, so every binary operator folds to the left. Blocks are read by
 * ParseBlock, which shares the _blockEndedAtUntil flag with ParseRepeatUntil to hand over an UNTIL
 * that sits inside a loop body. DetermineType and DetermineFieldType cache inferred types on each
 * node's Acumulator. InheritFieldsFromParentModel deep-copies a parent model's fields into a
 * child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Models;
using System.Text.Json;
using Newtonsoft.Json;
using TalroTix.Helpers;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        // ── MCP ──

        public CallMcpToolStatement ParseCallMcpToolStatement()
        {
            // The call target must be a quoted string right after MCP; Trim strips the surrounding
            // quotes before the target is split.
            ExpectToken(TokenType.MCP);
            ConsumeToken();
            
            ExpectToken(TokenType.STRING);
            var fullToolName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // "Route.Tool" must have exactly one dot ("Tool" or "a.b.c" throws), unless the tool
            // follows as TOOL "tool".
            var parts = ReadCallTarget(fullToolName);
            if (parts.Length != 2)
                throw new Exception($"Invalid MCP tool call format. Expected: 'RouteName.ToolName'");
            
            var stmt = new CallMcpToolStatement
            {
                RouteName = parts[0],
                ToolName = parts[1]
            };

            // An INDENT right after the target opens a block of clauses, read up to the matching
            // DEDENT; without it the clauses follow inline and go to the same Arguments dictionary
            // and return variable.
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    // A TO clause carries a parenthesised list of name = expression pairs; several
                    // TO clauses may appear and all add to the same Arguments dictionary.
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        // Empty parentheses, TO (), are allowed and add no arguments.
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                var argName = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var argExpr = ParseExpression();
                                // Assigning by key means a repeated argument name keeps its last
                                // value: TO (a = 1, a = 2) stores a = 2.
                                stmt.Arguments[argName] = argExpr;

                                // A comma must be followed by another name = value pair, so a
                                // trailing comma as in (a = 1,) meets the IDENTIFIER check on the
                                // closing parenthesis.
                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        // RETURN TO {name} names the variable that receives the call result; the
                        // braces are required, and a later RETURN clause replaces an earlier one.
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        ExpectToken(TokenType.IDENTIFIER);
                        stmt.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        // Any other token at the start of a clause ends parsing with an error
                        // naming that token.
                        throw new Exception($"Unexpected token '{CurrentToken.Type}' inside CALL MCP block. Expected WITH or RETURN.");
                    }
                }
                // Consuming the DEDENT leaves the parser on the first token after the call, so the
                // enclosing block carries on from there.
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            else
            {
                // Inline form, used when no INDENT follows the target; the lambda lets the shared
                // helper set ReturnVariable on this particular statement type.
                ParseInlineCallClauses(stmt.Arguments, name => stmt.ReturnVariable = name);
            }

            return stmt;
        }

        /// <summary>
        /// Same grammar as ParseCallMcpToolStatement, with LLM as the keyword and the second part
        /// of the target stored as Method instead of ToolName. The clause loop below is a copy of
        /// the MCP one, so a change to the clause syntax has to be made in all three call parsers.
        /// </summary>
        public CallLlmStatement ParseCallLlmStatement()
        {
            // Expect "LLM"
            ExpectToken(TokenType.LLM);
            ConsumeToken();

            // Expect the string literal (e.g. "MyApp.generate")
            ExpectToken(TokenType.STRING);
            var fullMethodName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            // Example: "MyAI.generate" gives RouteName MyAI and Method generate, while "generate"
            // alone fails the length check.
            var parts = ReadCallTarget(fullMethodName);
            if (parts.Length != 2)
                throw new Exception($"Invalid LLM call format. Expected: 'RouteName.Method' (e.g., 'MyAI.generate')");
            
            var stmt = new CallLlmStatement
            {
                RouteName = parts[0],
                Method = parts[1]
            };

            // Optional arguments and return block (just like standard FUNCTION CALL)
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                var argName = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var argExpr = ParseExpression();
                                stmt.Arguments[argName] = argExpr;

                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        ExpectToken(TokenType.IDENTIFIER);
                        stmt.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw new Exception($"Unexpected token '{CurrentToken.Type}' inside CALL LLM block. Expected WITH or RETURN.");
                    }
                }
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            else
            {
                ParseInlineCallClauses(stmt.Arguments, name => stmt.ReturnVariable = name);
            }

            return stmt;
        }

        /// <summary>
        /// Third copy of the call grammar, for AGENT targets; apart from the keyword, only the
        /// error texts differ from the LLM version.
        /// </summary>
        public CallAgentStatement ParseCallAgentStatement()
        {
            // Expect "AGENT" keyword
            ExpectToken(TokenType.AGENT);
            ConsumeToken();

            // Expect the string literal (e.g. "MyAgent.execute")
            ExpectToken(TokenType.STRING);
            var fullMethodName = CurrentToken.Value.Trim('"');
            ConsumeToken();

            var parts = ReadCallTarget(fullMethodName);
            if (parts.Length != 2)
                throw new Exception($"Invalid AGENT call format. Expected: 'RouteName.Method' (e.g., 'MyAgent.execute')");
            
            var stmt = new CallAgentStatement
            {
                RouteName = parts[0],
                Method = parts[1]
            };

            // Optional arguments and return block
            if (CurrentToken != null && CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.TO)
                    {
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_PAREN);
                        ConsumeToken();
                        if (CurrentToken.Type != TokenType.RIGHT_PAREN)
                        {
                            while (true)
                            {
                                ExpectToken(TokenType.IDENTIFIER);
                                var argName = CurrentToken.Value;
                                ConsumeToken();
                                ExpectToken(TokenType.EQUALS);
                                ConsumeToken();
                                var argExpr = ParseExpression();
                                stmt.Arguments[argName] = argExpr;

                                if (CurrentToken != null && CurrentToken.Type == TokenType.COMMA)
                                {
                                    ConsumeToken();
                                    continue;
                                }
                                break;
                            }
                        }
                        ExpectToken(TokenType.RIGHT_PAREN);
                        ConsumeToken();
                    }
                    else if (CurrentToken.Type == TokenType.RETURN)
                    {
                        ConsumeToken();
                        ExpectToken(TokenType.TO);
                        ConsumeToken();
                        ExpectToken(TokenType.LEFT_CURLY_BRACKET);
                        ConsumeToken();
                        ExpectToken(TokenType.IDENTIFIER);
                        stmt.ReturnVariable = CurrentToken.Value;
                        ConsumeToken();
                        ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                        ConsumeToken();
                    }
                    else
                    {
                        throw new Exception($"Unexpected token '{CurrentToken.Type}' inside CALL/INVOKE AGENT block. Expected WITH or RETURN.");
                    }
                }
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }
            else
            {
                ParseInlineCallClauses(stmt.Arguments, name => stmt.ReturnVariable = name);
            }

            return stmt;
        }

        /// <summary>
        /// The first token is consumed without a type check, so the caller must already have
        /// matched the loop keyword. Without an INDENT the body stays empty and UNTIL must come
        /// next.
        /// </summary>
        public ASTNode ParseRepeatUntil()
        {
            //consume the 'REPEAT' keyword.
            ConsumeToken();

            //init the list to hold the statements inside the REPEAT-UNTIL block.
            var statements = new List<ASTNode>();

            //start collecting the statements inside the REPEAT-UNTIL block.
            if (CurrentToken.Type == TokenType.INDENT)
            {
                // ParseBlock returns either at an UNTIL inside the body, with the flag set, or
                // after the body's DEDENT, with the flag cleared. In the second case, if the next
                // token is still not UNTIL, ParseBlock runs again and its statements are appended
                // to the same body.
                while (CurrentToken != null && CurrentToken.Type != TokenType.UNTIL)
                {
                    var newStatements = ParseBlock();

                    if (newStatements != null)
                    {
                        foreach (var newStatement in newStatements)
                        {
                            statements.Add(newStatement);
                        }
                    }
                }
            }

            // The flag must be read now, before anything else calls ParseBlock and overwrites it.
            // An UNTIL indented with the body leaves it true, so the DEDENT after the condition is
            // consumed below. An UNTIL at the loop's own indentation leaves it false, since that
            // DEDENT was already consumed.
            bool untilInsideBlock = _blockEndedAtUntil;
            ExpectToken(TokenType.UNTIL);
            ConsumeToken();

            // The condition is a full expression, so UNTIL a > 1 AND b parses as (a > 1) AND b.
            var condition = ParseExpression();

            // When UNTIL sits inside the loop's indented block, the DEDENT after the condition
            // closes the indentation opened for the loop.
            if (untilInsideBlock && CurrentToken?.Type == TokenType.DEDENT)
            {
                ConsumeToken();
            }

            //return the AST node for the REPEAT-UNTIL expression.
            return new RepeatExpression(condition, statements);
        }

        /// <summary>
        /// Builds one IfStatement per IF or ELSE_IF, and an ELSE_IF becomes a nested IfStatement in
        /// ElseIfStatement. IF a ... ELSE_IF b ... ELSE ... yields IF a whose ElseIfStatement is IF
        /// b, which carries the ELSE body. The flag is true only on those recursive calls, because
        /// the caller has already consumed ELSE_IF and no IF keyword follows.
        /// </summary>
        public IfStatement ParseIfStatement(bool elseIfStatementComputation = false)
        {
            //consume IF if this is the first time parsing the IF (not after ELSE_IF)
            if (!elseIfStatementComputation)
                ConsumeToken();

            var condition = ParseExpression();

            IfStatement elseIfStatement = null;
            List<ASTNode> trueBody = null;
            // FalseBody starts as an empty list, not null, so it stays empty when there is no ELSE
            // or when an ELSE_IF takes the else path; TrueBody is always assigned below.
            List<ASTNode> falseBody = new List<ASTNode>();

            // expect THEN after the condition
            ExpectToken(TokenType.THEN);
            ConsumeToken(); // consume THEN

            // An INDENT after THEN selects the block form; otherwise the true branch is one
            // expression.
            if (CurrentToken.Type == TokenType.INDENT)
            {

                // ParseBlock consumes both the INDENT and the closing DEDENT, so an ELSE_IF or
                // ELSE written at the IF's own indentation is the next token checked here.
                trueBody = ParseBlock();

                // check for optional ELSE/ELSE_IF
                if (CurrentToken != null && CurrentToken.Type == TokenType.ELSE_IF)
                {
                    ConsumeToken();                
                    elseIfStatement = ParseIfStatement(elseIfStatementComputation: true);
                }
                else if (CurrentToken != null && CurrentToken.Type == TokenType.ELSE)
                {
                    ConsumeToken();
                    if (CurrentToken.Type == TokenType.INDENT)
                    {
                        falseBody = ParseBlock();
                    }
                    else
                    {
                        // A non-indented ELSE takes one expression, and a statement keyword such
                        // as SET is still accepted there because ParsePrimaryExpression hands
                        // statement keywords to ParseStatement.
                        falseBody = new List<ASTNode> { ParseExpression() };
                    }
                }
            }
            else
            {
                //single-line IF...THEN EXPR || EXPR...ELSE EXPR || ELSE_IF EXPR || ELSE EXPR
                trueBody = new List<ASTNode> { ParseExpression() };

                // In the one-line form an ELSE_IF or ELSE must come right after the true
                // expression, as in IF x > 1 THEN a ELSE b.
                if (CurrentToken != null && CurrentToken.Type == TokenType.ELSE_IF)
                {
                    ConsumeToken();
                    elseIfStatement = ParseIfStatement(elseIfStatementComputation: true);
                }
                else if (CurrentToken != null && CurrentToken.Type == TokenType.ELSE)
                {
                    ConsumeToken();
                    if (CurrentToken.Type == TokenType.INDENT)
                    {
                        // ParseBlock would skip this INDENT itself, so consuming it first has the
                        // same effect as in the block form.
                        ConsumeToken();
                        falseBody = ParseBlock();
                    }
                    else
                    {
                        falseBody = new List<ASTNode> { ParseExpression() };
                    }
                }
            }

            return new IfStatement { Condition = condition, TrueBody = trueBody, ElseIfStatement = elseIfStatement, FalseBody = falseBody };
        }

        /// <summary>
        /// PERCENTAGE counts as arithmetic here, matching its place beside MULTIPLY and DIVIDE in
        /// ParseMultiplicativeExpression.
        /// </summary>
        private bool IsArithmeticOperator(TokenType operatorType)
        {
            return operatorType == TokenType.PLUS || operatorType == TokenType.MINUS ||
                   operatorType == TokenType.MULTIPLY || operatorType == TokenType.PERCENTAGE ||
                   operatorType == TokenType.DIVIDE;
        }

        /// <summary>
        /// Infers the value type of an expression tree, looking variables up in the container's
        /// Fields and throwing on undefined variables or incompatible operands. None means unknown.
        /// Literal, variable and binary results are stored on the node's Acumulator; a None result
        /// is recomputed on every call.
        /// </summary>
        private ExpressionVarHolder.KeywordType DetermineType(ASTNode node, IModelContainer container, HashSet<string> variablesBeingDetermined = null)
        {
            if (variablesBeingDetermined == null)
                variablesBeingDetermined = new HashSet<string>();

            if (node == null)
                return ExpressionVarHolder.KeywordType.None;

            // A node whose Acumulator already holds a type, cached earlier or set elsewhere,
            // returns it without its children being inspected.
            if (node.Acumulator.Type != ExpressionVarHolder.KeywordType.None)
                return node.Acumulator.Type;

            if (node is LiteralExpression literalExpr)
            {
                if (literalExpr.Value.Type == TokenType.STRING)
                {
                    // Quoted text that bool.TryParse accepts, ignoring case, counts as BOOL:
                    // "true" and "False" give BOOL, while "yes" gives STRING.
                    var normalString = literalExpr.Value.Value.Trim('"');
                    if (bool.TryParse(normalString, out _))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    else
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.STRING;
                }
                else if (literalExpr.Value.Type == TokenType.NUMBER)
                {
                    // A NUMBER literal flagged empty is rewritten to 0, and one flagged null has
                    // its text cleared, which fails both parses below and leaves it None. Tokens
                    // typed EMPTY, NULL or NOTHING match none of these branches and also stay
                    // None.
                    if (literalExpr.isEmpty)
                    {
                        literalExpr.Value.Value = "0";
                    }
                    else if (literalExpr.isNull)
                    {
                        literalExpr.Value.Value = null; 
                    }
   
                    // int is tried before double: "42" gives INT, "4.5" gives DOUBLE, and
                    // "3000000000", too large for int, falls through to DOUBLE.
                    if (int.TryParse(literalExpr.Value.Value, out _))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    else if (double.TryParse(literalExpr.Value.Value, out _))
                        node.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                }
                else if (literalExpr.Value.Type == TokenType.TRUE || literalExpr.Value.Type == TokenType.FALSE)
                {
                    node.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                }
                return node.Acumulator.Type;
            }

            if (node is VariableExpression variableExpression)
            {
                // A variable takes the type already recorded on the field of that name in this
                // container; if that field is still None, so is the variable.
                if (container.Fields.TryGetValue(variableExpression.Name, out var recursiveField))
                {
                    variableExpression.Acumulator.Type = recursiveField.SpecificType.Type;
                    return variableExpression.Acumulator.Type;
                }

                throw new Exception($"Variable '{variableExpression.Name}' is not defined.");
            }

            if (node is BinaryExpression binExpr)
            {
                // Both operands are typed first, so an undefined variable or a mismatch anywhere
                // in either subtree throws before this operator is checked.
                var leftType = DetermineType(binExpr.Left, container, variablesBeingDetermined);
                var rightType = DetermineType(binExpr.Right, container, variablesBeingDetermined);

                if (IsArithmeticOperator(binExpr.Operator))
                {
                    // Order matters: DOUBLE or None on either side makes the result DOUBLE before
                    // any other rule runs. 1 + 2.5 and 1 + (untyped field) are DOUBLE, 2 * 3 is
                    // INT, TIME_STRING + 5 is TIME_STRING, but TIME_STRING + 2.5 is DOUBLE because
                    // the first rule wins, and "a" + "b" throws.
                    if (leftType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.None || rightType == ExpressionVarHolder.KeywordType.None)
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.DOUBLE;
                    }
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.None) && (rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.None))
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    }
                    else if ((leftType == ExpressionVarHolder.KeywordType.TIME_STRING) &&
                             (rightType == ExpressionVarHolder.KeywordType.TIME_STRING || rightType == ExpressionVarHolder.KeywordType.INT || rightType == ExpressionVarHolder.KeywordType.DOUBLE))
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else if ((leftType == ExpressionVarHolder.KeywordType.INT || leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.TIME_STRING) && (rightType == ExpressionVarHolder.KeywordType.TIME_STRING))
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.TIME_STRING;
                    }
                    else
                    {
                        throw new Exception($"Type mismatch in arithmetic expression: cannot operate {leftType} with {rightType}");
                    }
                }
                else if (IsComparisonOperator(binExpr.Operator))
                {
                    // Comparisons need two numbers (INT and DOUBLE may mix) or two STRINGs. Unlike
                    // in arithmetic, a None side is not allowed, so comparing an untyped field
                    // throws.
                    if ((leftType == ExpressionVarHolder.KeywordType.DOUBLE || leftType == ExpressionVarHolder.KeywordType.INT) &&
                        (rightType == ExpressionVarHolder.KeywordType.DOUBLE || rightType == ExpressionVarHolder.KeywordType.INT))
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else if (leftType == ExpressionVarHolder.KeywordType.STRING && rightType == ExpressionVarHolder.KeywordType.STRING)
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else
                    {
                        throw new Exception($"Invalid operator '{binExpr.Operator}' for types {leftType} and {rightType}.");
                    }
                }
                else if (IsLogicalOperator(binExpr.Operator))
                {
                    // Logical operators accept only BOOL on both sides; an INT beside a BOOL
                    // throws.
                    if (leftType == ExpressionVarHolder.KeywordType.BOOL && rightType == ExpressionVarHolder.KeywordType.BOOL)
                    {
                        binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    }
                    else
                    {
                        throw new Exception($"Type mismatch in logical expression: cannot operate {leftType} with {rightType}");
                    }
                }
                else
                {
                    // An operator outside the three groups gives None, which is not cached and
                    // makes enclosing arithmetic DOUBLE.
                    binExpr.Acumulator.Type = ExpressionVarHolder.KeywordType.None;
                }
                return binExpr.Acumulator.Type;
            }

            if (node is TimestampExpression timestampExpr)
            {
                // Timestamp types depend only on the format and are not cached: UNIX gives
                // seconds, UNIX_MS milliseconds, and ISO, UTC and custom formats give STRING.
                switch (timestampExpr.FormatType)
                {
                    case TimestampExpression.TimestampFormat.ISO: return ExpressionVarHolder.KeywordType.STRING;
                    case TimestampExpression.TimestampFormat.UTC: return ExpressionVarHolder.KeywordType.STRING;
                    case TimestampExpression.TimestampFormat.UNIX: return ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS;
                    case TimestampExpression.TimestampFormat.UNIX_MS: return ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS;
                    case TimestampExpression.TimestampFormat.Custom: return ExpressionVarHolder.KeywordType.STRING;
                    default: return ExpressionVarHolder.KeywordType.None;
                }
            }

            if (node is IfStatement ifStatement)
            {
                // Only the first node of each branch decides its type, and the ELSE_IF chain is
                // not inspected; an IF without ELSE has an empty FalseBody and takes the true
                // branch's type.
                var trueType = ifStatement.TrueBody.Count > 0
                    ? DetermineType(ifStatement.TrueBody.First(), container, variablesBeingDetermined)
                    : ExpressionVarHolder.KeywordType.None;

                var falseType = ifStatement.FalseBody.Count > 0
                    ? DetermineType(ifStatement.FalseBody.First(), container, variablesBeingDetermined)
                    : ExpressionVarHolder.KeywordType.None;

                if (trueType == falseType)
                    return trueType;
                if (trueType == ExpressionVarHolder.KeywordType.None)
                    return falseType;
                if (falseType == ExpressionVarHolder.KeywordType.None)
                    return trueType;

                // An INT branch beside a DOUBLE branch yields None rather than DOUBLE, so
                // arithmetic on the IF becomes DOUBLE while a comparison with it throws.
                if (trueType == ExpressionVarHolder.KeywordType.DOUBLE && falseType == ExpressionVarHolder.KeywordType.INT)
                    return ExpressionVarHolder.KeywordType.None;
                if (trueType == ExpressionVarHolder.KeywordType.INT && falseType == ExpressionVarHolder.KeywordType.DOUBLE)
                    return ExpressionVarHolder.KeywordType.None;

                throw new Exception($"Type mismatch in IF statement branches: {trueType} and {falseType}");
            }

            if (node is UnaryOperationExpression unaryExpr)
            {
                // Unary operators keep their operand's type, so -x is typed as x and NOT over a
                // comparison stays BOOL.
                return DetermineType(unaryExpr.Operand, container, variablesBeingDetermined);
            }

            if (node is ArrayExpression arrayExpr)
            {
                // Arrays are ARRAY whatever their elements hold, and the elements are neither
                // typed nor checked.
                return ExpressionVarHolder.KeywordType.ARRAY;
            }

            // Any node kind not matched above is None, and that result is not cached.
            return ExpressionVarHolder.KeywordType.None;
        }

        /// <summary>
        /// Fills SpecificType for a field that has none yet; a type already set, declared or
        /// inferred earlier, is kept and not derived again.
        /// </summary>
        private void DetermineFieldType(ModelField field, IModelContainer container)
        {
            if (field.SpecificType.Type != ExpressionVarHolder.KeywordType.None)
                return;

            // Each child of a nested field is typed with the nested field itself as container, so
            // its variables resolve only among its siblings; the nested field's own type stays
            // None.
            if (field.IsNested)
            {
                foreach (var childField in field.Fields.Values)
                {
                    DetermineFieldType(childField, field);
                }
            }
            else if (field.MappedTopic != null)
            {
                // A field with a MappedTopic is left None even when it also has a Value, because
                // this branch is checked first.
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            }
            else if (field.Value != null)
            {
                // Variables in the value resolve against the container's fields, so a reference to
                // a field that is still None adds an unknown operand, which arithmetic turns into
                // DOUBLE and a comparison rejects.
                field.SpecificType.Type = DetermineType(field.Value, container, null);
            }
            else
            {
                field.SpecificType.Type = ExpressionVarHolder.KeywordType.None;
            }

            if (field.isTypeScripted && field.SpecificType.Type != ExpressionVarHolder.KeywordType.None && field.SpecificType.Type != field.SpecificType.Type)
            {
                throw new Exception($"Field '{field.Name}' type mismatch: declared as {field.SpecificType}, inferred as {field.SpecificType}.");
            }
        }

        /// <summary>
        /// Copies the parent model's fields and publish settings into childModel. The parent is the
        /// first entry of ModelHandler.Models with that name, so it must already be registered
        /// there.
        /// </summary>
        private void InheritFieldsFromParentModel(ModelProvider childModel, string parentModelName)
        {
            var parentModel = ModelHandler.Models.FirstOrDefault(m => m.Name == parentModelName);
            if (parentModel == null)
            {
                throw new Exception($"Parent model '{parentModelName}' not found. Make sure the parent model is defined before the child model '{childModel.Name}'.");
            }

            foreach (var parentField in parentModel.Fields)
            {
                // Fields the child already declares win: a parent field is copied only when its
                // key is missing from the child.
                if (!childModel.Fields.ContainsKey(parentField.Key))
                {
                    // The copy gets its own ExpressionVarHolder and a new Transformations list
                    // holding the same elements, so changing the child's type or list leaves the
                    // parent alone; MqttClientID is switched to the child's.
                    var copiedField = new ModelField
                    {
                        Name = parentField.Value.Name,
                        Description = parentField.Value.Description,
                        SpecificType = new ExpressionVarHolder(parentField.Value.SpecificType.Type, parentField.Value.SpecificType.ExpressionTypeAdditionalInfo),
                        Value = parentField.Value.Value,
                        MappedTopic = parentField.Value.MappedTopic,
                        IsNested = parentField.Value.IsNested,
                        IsCollection = parentField.Value.IsCollection,
                        IsDeclaredField = parentField.Value.IsDeclaredField,
                        DeclaredModelName = parentField.Value.DeclaredModelName,
                        isUsedInTrigger = parentField.Value.isUsedInTrigger,
                        TriggerCondition = parentField.Value.TriggerCondition,
                        isTypeScripted = parentField.Value.isTypeScripted,
                        isTrigger = parentField.Value.isTrigger,
                        MqttClientID = childModel.MqttClientID,
                        Transformations = new List<TransformationNode>(parentField.Value.Transformations),
                        Fields = new Dictionary<string, ModelField>()
                    };

                    // Nested children are copied recursively so that the whole subtree carries the
                    // child's client id.
                    foreach (var nestedField in parentField.Value.Fields)
                    {
                        copiedField.Fields[nestedField.Key] = DeepCopyModelField(nestedField.Value, childModel.MqttClientID);
                    }

                    childModel.Fields[parentField.Key] = copiedField;
                }
            }

            // Topic, QoS and retain fall back to the parent only while the child holds the
            // default: an empty BaseTopic, Qos 0 or Retain false. A child with Qos 0 under a
            // parent with Qos 1 ends at 1.
            if (string.IsNullOrEmpty(childModel.BaseTopic) && !string.IsNullOrEmpty(parentModel.BaseTopic))
            {
                childModel.BaseTopic = parentModel.BaseTopic;
            }
            if (childModel.Qos == 0 && parentModel.Qos != 0)
            {
                childModel.Qos = parentModel.Qos;
            }
            if (!childModel.Retain && parentModel.Retain)
            {
                childModel.Retain = parentModel.Retain;
            }
        }

        /// <summary>
        /// Recursive copy for nested fields: the same property values with a fresh type holder, a
        /// new Transformations list and a new Fields dictionary at every level, and clientId
        /// written into each copy.
        /// </summary>
        private ModelField DeepCopyModelField(ModelField source, string clientId)
        {
            var copy = new ModelField
            {
                Name = source.Name,
                Description = source.Description,
                SpecificType = new ExpressionVarHolder(source.SpecificType.Type, source.SpecificType.ExpressionTypeAdditionalInfo),
                Value = source.Value,
                MappedTopic = source.MappedTopic,
                IsNested = source.IsNested,
                IsCollection = source.IsCollection,
                IsDeclaredField = source.IsDeclaredField,
                DeclaredModelName = source.DeclaredModelName,
                isUsedInTrigger = source.isUsedInTrigger,
                TriggerCondition = source.TriggerCondition,
                isTypeScripted = source.isTypeScripted,
                isTrigger = source.isTrigger,
                MqttClientID = clientId,
                Transformations = new List<TransformationNode>(source.Transformations),
                Fields = new Dictionary<string, ModelField>()
            };

            foreach (var nested in source.Fields)
            {
                copy.Fields[nested.Key] = DeepCopyModelField(nested.Value, clientId);
            }

            return copy;
        }

        /// <summary>
        /// Entry point of the precedence ladder, loosest first: OR, AND, equality, relational with
        /// CONTAINS, additive, multiplicative, then primaries with unary operators and postfix
        /// casts. a OR b AND c + 1 * 2 &gt; 3 parses as a OR (b AND ((c + (1 * 2)) &gt; 3)).
        /// </summary>
        public ASTNode ParseExpression()
        {
            return ParseLogicalOrExpression();
        }

        private ASTNode ParseLogicalOrExpression()
        {
            var left = ParseLogicalAndExpression();
            // Each loop folds to the left, so a OR b OR c becomes (a OR b) OR c; the same holds at
            // every level below.
            while (CurrentToken != null && CurrentToken.Type == TokenType.OR)
            {
                var op = CurrentToken.Type;
                ConsumeToken();
                var right = ParseLogicalAndExpression();
                left = new BinaryExpression { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        private ASTNode ParseLogicalAndExpression()
        {
            var left = ParseEqualityExpression();
            while (CurrentToken != null && CurrentToken.Type == TokenType.AND)
            {
                var op = CurrentToken.Type;
                ConsumeToken();
                var right = ParseEqualityExpression();
                left = new BinaryExpression { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        private ASTNode ParseEqualityExpression()
        {
            var left = ParseRelationalExpression();
            // EQUALS, NOT_EQUALS and EQUALS_EQUALS share one level, so a == b == c becomes (a ==
            // b) == c.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.EQUALS || CurrentToken.Type == TokenType.NOT_EQUALS || CurrentToken.Type == TokenType.EQUALS_EQUALS))
            {
                var op = CurrentToken.Type;
                ConsumeToken();

                // Handle ==PROTO and ==JSON payload type checks
                if (op == TokenType.EQUALS_EQUALS && CurrentToken != null && CurrentToken.Type == TokenType.PROTO_KEY)
                {
                    // After ==, a PROTO or JSON keyword makes the left side a payload format check
                    // with no right operand: PAYLOAD ==JSON becomes a PayloadTypeCheckExpression
                    // with IsProto false.
                    ConsumeToken();
                    left = new PayloadTypeCheckExpression { Source = left, IsProto = true };
                }
                else if (op == TokenType.EQUALS_EQUALS && CurrentToken != null && CurrentToken.Type == TokenType.JSON_KEY)
                {
                    ConsumeToken();
                    left = new PayloadTypeCheckExpression { Source = left, IsProto = false };
                }
                else
                {
                    var right = ParseRelationalExpression();
                    left = new BinaryExpression { Left = left, Operator = op, Right = right };
                }
            }
            return left;
        }

        private ASTNode ParseRelationalExpression()
        {
            var left = ParseAdditiveExpression();
            // Relational operators fold left too, so a < b < c becomes (a < b) < c, which
            // DetermineType rejects as a BOOL compared with a number.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.GREATER_THAN ||
                                            CurrentToken.Type == TokenType.LOWER_THAN ||
                                            CurrentToken.Type == TokenType.GREATER_THAN_OR_EQUAL ||
                                            CurrentToken.Type == TokenType.LOWER_THAN_OR_EQUAL ||
                                            CurrentToken.Type == TokenType.CONTAINS))
            {
                var op = CurrentToken.Type;
                ConsumeToken();
                var right = ParseAdditiveExpression();
                if (op == TokenType.CONTAINS)
                {
                    // CONTAINS shares the relational level but builds its own node, with the left
                    // side as Object and the right side as Item; a + b CONTAINS c takes a + b as
                    // Object.
                    left = new ContainsExpression { Object = left, Item = right };
                }
                else
                {
                    left = new BinaryExpression { Left = left, Operator = op, Right = right };
                }
            }
            return left;
        }

        private ASTNode ParseAdditiveExpression()
        {
            var left = ParseMultiplicativeExpression();
            // PLUS and MINUS bind tighter than comparisons and looser than the multiplicative
            // operators: 10 - 2 - 3 is (10 - 2) - 3, which is 5.
            while (CurrentToken != null && (CurrentToken.Type == TokenType.PLUS || CurrentToken.Type == TokenType.MINUS))
            {
                var op = CurrentToken.Type;
                ConsumeToken();
                var right = ParseMultiplicativeExpression();
                left = new BinaryExpression { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        /// <summary>
        /// Statements of one indented block, from INDENT through its DEDENT. The INDENT may already
        /// have been consumed by the caller. An UNTIL inside the block ends it without its DEDENT:
        /// that UNTIL closes a LOOP body, and ParseRepeatUntil reads the DEDENT after the condition.
        /// </summary>
        public List<ASTNode> ParseBlock()
        {
            var statements = new List<ASTNode>();
            if (CurrentToken?.Type == TokenType.INDENT)
                ConsumeToken();

            // End of input also ends the loop, and no DEDENT is consumed then.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                if (CurrentToken.Type == TokenType.UNTIL)
                {
                    // The UNTIL and the block's DEDENT are both left unconsumed for
                    // ParseRepeatUntil.
                    _blockEndedAtUntil = true;
                    return statements;
                }
                statements.Add(ParseStatement());
            }

            if (CurrentToken?.Type == TokenType.DEDENT)
                ConsumeToken();
            // Cleared on a normal close so that an UNTIL exit from an earlier block is not
            // reported for this one; the flag only ever describes the latest block.
            _blockEndedAtUntil = false;
            return statements;
        }

        /// <summary>
        /// Literals, variables, parentheses and the keyword expressions (GET, TIMESTAMP, PAYLOAD ...),
        /// followed by any AS type casts and AND_THEN transformations. A statement keyword here (the
        /// body of a one-line IF) is parsed as that statement.
        /// </summary>
        private ASTNode ParsePrimaryExpression()
        {
            var token = CurrentToken;
            if (token == null)
                ExpectToken(TokenType.STRING, TokenType.NUMBER, TokenType.IDENTIFIER, TokenType.LEFT_CURLY_BRACKET);

            ASTNode node;
            switch (token.Type)
            {
                case TokenType.STRING:
                case TokenType.NUMBER:
                case TokenType.TRUE:
                case TokenType.FALSE:
                    node = new LiteralExpression { Value = token };
                    ConsumeToken();
                    break;
                case TokenType.EMPTY:
                    // EMPTY, NULL and NOTHING keep their own token as Value and are marked only by
                    // flags; DetermineType leaves all three untyped.
                    node = new LiteralExpression { Value = token, isEmpty = true };
                    ConsumeToken();
                    break;
                case TokenType.NULL:
                case TokenType.NOTHING:
                    node = new LiteralExpression { Value = token, isNull = true };
                    ConsumeToken();
                    break;
                case TokenType.IDENTIFIER:
                    node = new VariableExpression { Name = token.Value };
                    ConsumeToken();
                    break;
                // {name} builds the same VariableExpression as a bare name, so {x} and x are
                // interchangeable.
                case TokenType.LEFT_CURLY_BRACKET:
                    ConsumeToken();
                    node = new VariableExpression { Name = ExpectToken(TokenType.IDENTIFIER).Value };
                    ConsumeToken();
                    ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                    ConsumeToken();
                    break;
                case TokenType.LEFT_PAREN:
                    ConsumeToken();
                    // Parentheses restart at the loosest level, so (a OR b) AND c groups as
                    // written.
                    node = ParseExpression();
                    ExpectToken(TokenType.RIGHT_PAREN);
                    ConsumeToken();
                    break;
                case TokenType.LEFT_SQUARE_BRACKET:
                    ConsumeToken();
                    var array = new ArrayExpression();
                    // Elements are comma-separated full expressions: [] is empty, a trailing comma
                    // as in [1, 2,] is accepted, and a missing comma as in [1 2] ends the loop
                    // early and meets the closing bracket check on 2.
                    while (CurrentToken != null && CurrentToken.Type != TokenType.RIGHT_SQUARE_BRACKET)
                    {
                        array.Elements.Add(ParseExpression());
                        if (CurrentToken?.Type != TokenType.COMMA)
                            break;
                        ConsumeToken();
                    }
                    ExpectToken(TokenType.RIGHT_SQUARE_BRACKET);
                    ConsumeToken();
                    node = array;
                    break;
                case TokenType.MINUS:
                    ConsumeToken();
                    // Unary minus takes only a primary, so -a * b is (-a) * b.
                    node = new UnaryOperationExpression { Operator = token.Type, Operand = ParsePrimaryExpression() };
                    break;
                case TokenType.NOT:
                    // NOT takes the whole comparison after it: NOT a == b is NOT (a == b).
                    ConsumeToken();
                    // It stops before AND and OR, so NOT a == b AND c is (NOT (a == b)) AND c.
                    node = new UnaryOperationExpression { Operator = token.Type, Operand = ParseEqualityExpression() };
                    break;
                case TokenType.GET:
                    node = ParseGetValueExpression();
                    break;
                case TokenType.PAYLOAD:
                case TokenType.CLIENTID:
                case TokenType.RESULT:
                    // PAYLOAD, CLIENTID and RESULT become bare keyword nodes with no argument.
                    node = new KeywordExpression { Keyword = token.Type };
                    ConsumeToken();
                    break;
                case TokenType.TOPIC:
                    ConsumeToken();
                    // IS arrives as an identifier and is matched with exact case; TOPIC IS "x"
                    // builds a topic check, and any other token after TOPIC must be POSITION.
                    if (CurrentToken?.Type == TokenType.IDENTIFIER && CurrentToken.Value == "IS")
                    {
                        ConsumeToken();
                        node = new UserCheckExpression { Subject = TokenType.TOPIC, Check = "IS", Value = ExpectToken(TokenType.STRING).Value.Trim('"') };
                        ConsumeToken();
                        break;
                    }
                    ExpectToken(TokenType.POSITION);
                    ConsumeToken();
                    // The position argument is a single primary, so TOPIC POSITION 2 + 1 is (TOPIC
                    // POSITION 2) + 1.
                    node = new KeywordExpression { Keyword = TokenType.POSITION, Argument = ParsePrimaryExpression() };
                    break;
                case TokenType.TIMESTAMP:
                    ConsumeToken();
                    // Without a format string the timestamp is ISO. Names match ignoring case, so
                    // "unix-ms" and "UNIX_MS" both select UNIX_MS, and any other string stays in
                    // Format with type Custom.
                    var format = "ISO";
                    if (CurrentToken?.Type == TokenType.STRING)
                    {
                        format = CurrentToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    node = new TimestampExpression
                    {
                        Format = format,
                        FormatType = format.ToUpperInvariant() switch
                        {
                            "ISO" => TimestampExpression.TimestampFormat.ISO,
                            "UTC" => TimestampExpression.TimestampFormat.UTC,
                            "UNIX" => TimestampExpression.TimestampFormat.UNIX,
                            "UNIX-MS" or "UNIX_MS" => TimestampExpression.TimestampFormat.UNIX_MS,
                            _ => TimestampExpression.TimestampFormat.Custom
                        }
                    };
                    break;
                case TokenType.RANDOM:
                    node = ParseRandomExpression();
                    break;
                case TokenType.FILTER:
                case TokenType.REPLACE:
                case TokenType.TRIM:
                case TokenType.SPLIT:
                    var step = ParseTransformation(out var source);
                    // When ParseTransformation reports no source, the RESULT keyword becomes the
                    // source of the transformation.
                    var transform = new TransformExpression { Source = source ?? new KeywordExpression { Keyword = TokenType.RESULT } };
                    transform.Steps.Add(step);
                    node = transform;
                    break;
                case TokenType.USER:
                case TokenType.CLIENT:
                    node = ParseUserCheckExpression();
                    break;
                case TokenType.ALLOW:
                case TokenType.DENY:
                case TokenType.SET:
                case TokenType.PUBLISH:
                case TokenType.KEEP:
                case TokenType.DELETE:
                case TokenType.CALL:
                case TokenType.INVOKE:
                case TokenType.TRIGGER:
                case TokenType.IF:
                case TokenType.LOOP:
                case TokenType.SWITCH:
                    // Statement keywords return at once and skip the AS and AND_THEN loop below;
                    // this is how one-line IF and ELSE bodies hold statements.
                    return ParseStatement();
                default:
                    ExpectToken(TokenType.STRING, TokenType.NUMBER, TokenType.IDENTIFIER, TokenType.LEFT_CURLY_BRACKET,
                        TokenType.LEFT_PAREN, TokenType.GET, TokenType.PAYLOAD, TokenType.TIMESTAMP);
                    return null;
            }

            // The topic of GET TOPIC takes no casts or transformations of its own: they belong to
            // the GET.
            while (_noPostfix == 0 && CurrentToken != null)
            {
                // Casts and transformations apply left to right to this primary only: a + b AS T
                // casts just b, and x AS T AND_THEN TRIM trims the cast value.
                if (CurrentToken.Type == TokenType.AS)
                {
                    ConsumeToken();
                    node = new CastExpression { Operand = node, TargetType = ParseTypeName() };
                }
                else if (CurrentToken.Type == TokenType.AND_THEN)
                {
                    ConsumeToken();
                    var chained = ParseTransformation(out _);
                    // Consecutive AND_THEN steps join one chain: x AND_THEN TRIM AND_THEN SPLIT is
                    // one TransformExpression with two steps, and a FILTER, REPLACE, TRIM or SPLIT
                    // primary is extended in place. After a cast, a new chain wraps the cast.
                    if (node is not TransformExpression chain)
                    {
                        chain = new TransformExpression { Source = node };
                        node = chain;
                    }
                    chain.Steps.Add(chained);
                }
                else
                {
                    break;
                }
            }
            return node;
        }

        /// <summary>
        /// Tightest binary level: MULTIPLY, DIVIDE and PERCENTAGE fold left over primaries, so 8 /
        /// 4 * 2 is (8 / 4) * 2.
        /// </summary>
        private ASTNode ParseMultiplicativeExpression()
        {
            var left = ParsePrimaryExpression();
            while (CurrentToken != null && (CurrentToken.Type == TokenType.MULTIPLY ||
                                            CurrentToken.Type == TokenType.DIVIDE ||
                                            CurrentToken.Type == TokenType.PERCENTAGE))
            {
                var op = CurrentToken.Type;
                ConsumeToken();
                var right = ParsePrimaryExpression();
                left = new BinaryExpression { Left = left, Operator = op, Right = right };
            }
            return left;
        }
    }
}

using System.Globalization;
using System.Text;
using TalroTix.Serialization;

namespace TalroTix.LOT;

/// <summary>
/// Turns a parsed LOT tree into the C# text LOTScript compiles, calling LOTGlobals at run time.
/// The text is the body of Execute(LOTGlobals globals): LOT variables become object locals
/// declared at the top (prefixed v_), and a few local functions convert between text, numbers and
/// booleans the way LOT compares and adds values.
/// </summary>
public class CSharpGenerator
{
    private readonly StringBuilder _code = new StringBuilder();
    private int _level;
    private int _counter;
    private string _entityName = "";
    private bool _isModel;
    private bool _isRule;
    private bool _throwOnRunActionMissing;
    private readonly HashSet<string> _inlinedActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A rule: its statements with ALLOW and DENY as the return value; a rule that does not cover
    /// the topic or reaches neither returns null and does not decide.
    /// </summary>
    public string Generate(Script script)
    {
        if (script?.RunActions is not RuleProvider rule)
            throw new Exception("Cannot generate a rule: the script holds no rule definition.");

        _isRule = true;
        _entityName = rule.Name;
        EmitPrelude();
        if (!string.IsNullOrEmpty(rule.Topic) && rule.Topic != "#")
            Line($"if (!globals.CheckTopicRule({Str(rule.Topic)})) return null;");
        EmitStatements(rule.Body);
        Line("return null;");
        return _code.ToString();
    }

    /// <summary>
    /// An action, a model, or a single statement. maxCallDepth limits how deep CALL ACTION may
    /// inline called actions (callers pass int.MaxValue: no limit but recursion). isIIFE gives an
    /// action as a function of its inputs returning its outputs, for CALL ACTION.
    /// throwOnRunActionMissing makes a PUBLISH MODEL of an unknown model fail here instead of
    /// logging when it runs.
    /// </summary>
    public string Generate(ASTNode node, int maxCallDepth, bool isIIFE, bool throwOnRunActionMissing)
    {
        _throwOnRunActionMissing = throwOnRunActionMissing;
        _maxCallDepth = maxCallDepth;
        switch (node)
        {
            case ActionNode action when isIIFE:
                return GenerateActionFunction(action);
            case ActionNode action:
                _entityName = action.Name;
                EmitPrelude();
                DeclareVariables(action.Body, action.Inputs.Select(i => i.Name).Concat(action.Outputs));
                EmitStatements(action.Body);
                break;
            case ModelProvider model:
                _entityName = model.Name;
                _isModel = true;
                EmitModel(model);
                break;
            default:
                EmitPrelude();
                DeclareVariables(new List<ASTNode> { node }, Enumerable.Empty<string>());
                EmitStatement(node);
                break;
        }
        return _code.ToString();
    }

    private int _maxCallDepth = int.MaxValue;

    // ── layout ──

    private void Line(string text)
    {
        _code.Append(' ', _level * 4).Append(text).Append('\n');
    }

    private string Temp(string prefix) => $"__{prefix}{++_counter}";

    /// <summary>
    /// A C# string literal holding the LOT text. LOT strings keep \", \\, \n, \r and \t escapes;
    /// any other backslash is kept as written (regex patterns).
    /// </summary>
    internal static string Str(string text)
    {
        var sb = new StringBuilder("\"");
        for (int i = 0; i < (text ?? "").Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                char next = text[i + 1];
                string? escaped = next switch { '"' => "\\\"", '\\' => "\\\\", 'n' => "\\n", 'r' => "\\r", 't' => "\\t", _ => null };
                if (escaped != null)
                {
                    sb.Append(escaped);
                    i++;
                    continue;
                }
                sb.Append("\\\\");
                continue;
            }
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c.ToString() });
        }
        return sb.Append('"').ToString();
    }

    private static string Var(string name) => "v_" + new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    private void EmitPrelude()
    {
        Line("object __result = null;");
        Line("string __Str(object v) => v == null ? \"\" : v is string s ? s : v is bool b ? (b ? \"true\" : \"false\") : v is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : (v is System.Collections.IEnumerable || v is Newtonsoft.Json.Linq.JToken) ? JsonConvert.SerializeObject(v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);");
        Line("bool __IsNum(object v) => v is double || v is int || v is long || (v is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _));");
        Line("double __Num(object v) => v == null ? 0 : globals.ConvertToDouble(v);");
        Line("bool __Bool(object v) => v != null && globals.ConvertToBool(v);");
        Line("object __Add(object a, object b) => __IsNum(a) && __IsNum(b) ? (object)(__Num(a) + __Num(b)) : __Str(a) + __Str(b);");
        Line("bool __Eq(object a, object b) => __IsNum(a) && __IsNum(b) ? __Num(a) == __Num(b) : string.Equals(__Str(a), __Str(b), StringComparison.Ordinal);");
        Line("bool __Contains(object o, object i) => o is string s ? s.Contains(__Str(i)) : o is System.Collections.IEnumerable e ? System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>(e), x => __Eq(x, i)) : __Str(o).Contains(__Str(i));");
        Line("object __As(object v, string t) => v == null ? null : t switch { \"INT\" => globals.ConvertToInt(v), \"DOUBLE\" => __Num(v), \"BOOL\" => __Bool(v), \"STRING\" => __Str(v), \"ARRAY\" or \"OBJECT\" => v is string s ? JsonConvert.DeserializeObject(s) : v, _ => v };");
    }

    /// <summary>
    /// Every variable the statements set or read, plus the given names, declared once at the top
    /// so IF and LOOP bodies share them.
    /// </summary>
    private void DeclareVariables(List<ASTNode> statements, IEnumerable<string> extra)
    {
        var names = new List<string>();
        foreach (var name in extra)
            if (!names.Contains(name)) names.Add(name);
        CollectVariables(statements, names);
        foreach (var name in names)
            Line($"object {Var(name)} = null;");
    }

    private void CollectVariables(IEnumerable<ASTNode?> nodes, List<string> names)
    {
        foreach (var node in nodes)
        {
            if (node == null) continue;
            void Add(string? name) { if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name); }
            switch (node)
            {
                case SetStatement set: Add(set.VariableName); CollectVariables(new[] { set.Value }, names); break;
                case VariableExpression variable: Add(variable.Name); break;
                case CallActionStatement call: call.ReturnVariables.ForEach(Add); CollectVariables(call.Arguments.Values, names); break;
                case CallMcpToolStatement mcp: Add(mcp.ReturnVariable); CollectVariables(mcp.Arguments.Values, names); break;
                case CallLlmStatement llm: Add(llm.ReturnVariable); CollectVariables(llm.Arguments.Values, names); break;
                case CallAgentStatement agent: Add(agent.ReturnVariable); CollectVariables(agent.Arguments.Values, names); break;
                case CallPythonStatement python: Add(python.ReturnVariable); CollectVariables(python.Arguments, names); break;
                case IfStatement ifStatement:
                    CollectVariables(new[] { ifStatement.Condition }, names);
                    CollectVariables(ifStatement.TrueBody ?? new List<ASTNode>(), names);
                    CollectVariables(ifStatement.FalseBody ?? new List<ASTNode>(), names);
                    CollectVariables(new[] { ifStatement.ElseIfStatement }, names);
                    break;
                case RepeatExpression repeat: CollectVariables(repeat.Statements, names); CollectVariables(new[] { repeat.Condition }, names); break;
                case SwitchStatement switchStatement:
                    CollectVariables(new[] { switchStatement.Subject }, names);
                    foreach (var (value, body) in switchStatement.Cases) { CollectVariables(new[] { value }, names); CollectVariables(body, names); }
                    CollectVariables(switchStatement.DefaultBody ?? new List<ASTNode>(), names);
                    break;
                case BinaryExpression binary: CollectVariables(new[] { binary.Left, binary.Right }, names); break;
                case UnaryOperationExpression unary: CollectVariables(new[] { unary.Operand }, names); break;
                case CastExpression cast: CollectVariables(new[] { cast.Operand }, names); break;
                case ContainsExpression contains: CollectVariables(new[] { contains.Object, contains.Item }, names); break;
                case PayloadTypeCheckExpression check: CollectVariables(new[] { check.Source }, names); break;
                case GetExpression get: CollectVariables(new[] { get.TopicExpr }, names); break;
                case GetValueExpression getValue: CollectVariables(new[] { getValue.Name, getValue.Source }, names); break;
                case KeywordExpression keyword: CollectVariables(new[] { keyword.Argument }, names); break;
                case RandomExpression random: CollectVariables(new[] { random.Min, random.Max }, names); break;
                case TransformExpression transform: CollectVariables(new[] { transform.Source }, names); break;
                case ArrayExpression array: CollectVariables(array.Elements, names); break;
                case PublishStatement publish: CollectVariables(new[] { publish.Topic, publish.Message }, names); break;
                case PublishModelStatement publishModel: CollectVariables(publishModel.Assignments.Values.Append(publishModel.Topic), names); break;
                case EnvStatement env: CollectVariables(new[] { env.Value }, names); break;
                case TriggerStatement trigger: CollectVariables(new[] { trigger.Data }, names); break;
            }
        }
    }

    // ── statements ──

    private void EmitStatements(IEnumerable<ASTNode>? statements)
    {
        foreach (var statement in statements ?? Enumerable.Empty<ASTNode>())
            EmitStatement(statement);
    }

    private void EmitBlock(IEnumerable<ASTNode>? statements)
    {
        Line("{");
        _level++;
        EmitStatements(statements);
        _level--;
        Line("}");
    }

    private void EmitStatement(ASTNode node)
    {
        switch (node)
        {
            case SetStatement set:
                Line($"{Var(set.VariableName)} = {Obj(set.Value)};");
                break;

            case PublishStatement publish:
                Line($"globals.PublishAsync({AsString(publish.Topic)}, {AsString(publish.Message)}, \"\", {Bool(publish.Retain)}, {publish.Qos});");
                break;

            case PublishModelStatement publishModel:
                EmitPublishModel(publishModel);
                break;

            case EnvStatement env:
                var target = env.IsSecret ? "Secret" : "Env";
                if (env.IsDelete)
                    Line($"globals.Delete{target}({Str(env.Name)});");
                else
                    Line($"globals.Set{target}({Str(env.Name)}, {AsString(env.Value)});");
                break;

            case IfStatement ifStatement:
                EmitIf(ifStatement);
                break;

            case RepeatExpression repeat:
                Line("do");
                EmitBlock(repeat.Statements);
                Line($"while (!{AsBool(repeat.Condition)});");
                break;

            case SwitchStatement switchStatement:
                var subject = Temp("switch");
                Line("{");
                _level++;
                Line($"var {subject} = {Obj(switchStatement.Subject)};");
                var keyword = "if";
                foreach (var (value, body) in switchStatement.Cases)
                {
                    Line($"{keyword} (__Eq({subject}, {Obj(value)}))");
                    EmitBlock(body);
                    keyword = "else if";
                }
                if (switchStatement.DefaultBody != null)
                {
                    if (switchStatement.Cases.Count > 0)
                        Line("else");
                    EmitBlock(switchStatement.DefaultBody);
                }
                _level--;
                Line("}");
                break;

            case CallActionStatement call:
                EmitCallAction(call);
                break;

            case CallMcpToolStatement mcp:
                EmitRouteCall($"globals.CallMcpTool({Str(mcp.RouteName)}, {Str(mcp.ToolName)}, {Arguments(mcp.Arguments)})", mcp.ReturnVariable);
                break;

            case CallLlmStatement llm:
                EmitRouteCall($"globals.CallLlm({Str(llm.RouteName)}, {Str(llm.Method)}, {Arguments(llm.Arguments)})", llm.ReturnVariable);
                break;

            case CallAgentStatement agent:
                EmitRouteCall($"globals.CallAgent({Str(agent.RouteName)}, {Str(agent.Method)}, {Arguments(agent.Arguments)})", agent.ReturnVariable);
                break;

            case CallPythonStatement python:
                var pythonArguments = string.Join(", ", python.Arguments.Select(Obj));
                EmitRouteCall($"globals.CallPython({Str(python.ScriptName)}, {Str(python.FunctionName)}, new object[] {{ {pythonArguments} }})", python.ReturnVariable);
                break;

            case TriggerStatement trigger:
                Line($"globals.TriggerRoute({Str(trigger.RouteName)}, {Str(trigger.MappingName)}, {(trigger.Data == null ? "\"\"" : AsString(trigger.Data))});");
                break;

            case PermissionStatement permission:
                if (_isRule)
                    Line(permission.Allow ? "return true;" : "return false;");
                else
                    Line($"globals.LogInfo({Str((permission.Allow ? "ALLOW" : "DENY") + " only decides in a rule; ignored in " + _entityName)});");
                break;

            default:
                Line($"_ = {Obj(node)};");
                break;
        }
    }

    private void EmitIf(IfStatement ifStatement)
    {
        Line($"if ({AsBool(ifStatement.Condition)})");
        EmitBlock(ifStatement.TrueBody);
        if (ifStatement.ElseIfStatement != null)
        {
            Line("else");
            Line("{");
            _level++;
            EmitIf(ifStatement.ElseIfStatement);
            _level--;
            Line("}");
        }
        else if (ifStatement.FalseBody != null && ifStatement.FalseBody.Count > 0)
        {
            Line("else");
            EmitBlock(ifStatement.FalseBody);
        }
    }

    private void EmitRouteCall(string call, string? returnVariable)
    {
        Line(returnVariable == null ? $"{call};" : $"{Var(returnVariable)} = {call};");
    }

    private string Arguments(Dictionary<string, ASTNode> arguments)
    {
        if (arguments.Count == 0)
            return "new Dictionary<string, object>()";
        return "new Dictionary<string, object> { " + string.Join(", ", arguments.Select(a => $"[{Str(a.Key)}] = {Obj(a.Value)}")) + " }";
    }

    /// <summary>
    /// CALL ACTION compiles the called action's body into the caller as a function of its inputs
    /// that returns its outputs; RETURN names take the outputs in order (by name past the
    /// outputs' count).
    /// </summary>
    private void EmitCallAction(CallActionStatement call)
    {
        var callee = TalroTix.Actions.ActionHandler.Actions.FirstOrDefault(a => string.Equals(a.Name, call.ActionName, StringComparison.OrdinalIgnoreCase));
        if (callee == null)
            throw new Exception($"Callable action '{call.ActionName}' not found.");
        if (_inlinedActions.Contains(callee.Name))
            throw new Exception($"Action '{callee.Name}' calls itself through CALL ACTION.");
        if (_maxCallDepth <= 0)
            throw new Exception($"CALL ACTION '{callee.Name}' is nested too deep.");

        var outputs = Temp("outputs");
        Line($"var {outputs} = {GenerateActionFunction(callee)}({Arguments(call.Arguments)});");
        for (int i = 0; i < call.ReturnVariables.Count; i++)
        {
            var output = i < callee.Outputs.Count ? callee.Outputs[i] : call.ReturnVariables[i];
            Line($"{Var(call.ReturnVariables[i])} = {outputs}.TryGetValue({Str(output)}, out var {Temp("out")}) ? {outputs}[{Str(output)}] : null;");
        }
    }

    /// <summary>
    /// The action as a C# lambda from its inputs to its outputs.
    /// </summary>
    private string GenerateActionFunction(ActionNode action)
    {
        var inner = new CSharpGenerator
        {
            _level = 1,
            _counter = _counter + 1000,
            _entityName = action.Name,
            _throwOnRunActionMissing = _throwOnRunActionMissing,
            _maxCallDepth = _maxCallDepth == int.MaxValue ? int.MaxValue : _maxCallDepth - 1
        };
        foreach (var name in _inlinedActions)
            inner._inlinedActions.Add(name);
        inner._inlinedActions.Add(action.Name);

        foreach (var input in action.Inputs)
            inner.Line($"object {Var(input.Name)} = __in.TryGetValue({Str(input.Name)}, out var __in_{Var(input.Name)}) ? __in_{Var(input.Name)} : null;");
        inner.Line("object __result = null;");
        var names = new List<string>(action.Outputs.Where(o => !action.Inputs.Any(i => i.Name == o)));
        inner.CollectVariables(action.Body, names);
        foreach (var name in names.Where(n => !action.Inputs.Any(i => i.Name == n)))
            inner.Line($"object {Var(name)} = null;");
        inner.EmitStatements(action.Body);
        inner.Line("return new Dictionary<string, object> { " + string.Join(", ", action.Outputs.Select(o => $"[{Str(o)}] = {Var(o)}")) + " };");

        return "new Func<Dictionary<string, object>, Dictionary<string, object>>(__in =>\n{\n" + inner._code + "})";
    }

    private void EmitPublishModel(PublishModelStatement statement)
    {
        var model = TalroTix.Models.ModelHandler.Models.FirstOrDefault(m => string.Equals(m.Name, statement.ModelName, StringComparison.OrdinalIgnoreCase));
        if (model == null)
        {
            if (_throwOnRunActionMissing)
                throw new Exception($"Cannot generate PUBLISH MODEL: model '{statement.ModelName}' not found.");
            Line($"globals.LogInfo({Str($"PUBLISH MODEL skipped: model '{statement.ModelName}' not found when '{_entityName}' was compiled.")});");
            return;
        }

        var values = Temp("values");
        var topic = Temp("topic");
        Line("{");
        _level++;
        Line($"var {values} = new Dictionary<string, object>();");
        foreach (var assignment in statement.Assignments)
        {
            // A value takes the type of the model field it is assigned to.
            var type = model.Fields.TryGetValue(assignment.Key, out var field) ? CastName(field.SpecificType.Type) : null;
            Line($"{values}[{Str(assignment.Key)}] = {(type == null ? Obj(assignment.Value) : $"__As({Obj(assignment.Value)}, {Str(type)})")};");
        }
        Line($"var {topic} = {(statement.Topic == null ? Str(model.BaseTopic ?? "") : AsString(statement.Topic))};");
        EmitModelOutput(model, values, topic, Str(model.MqttClientID ?? model.Name));
        _level--;
        Line("}");
    }

    /// <summary>
    /// Publishes a model's values: each field on its sub-topic (expanded models), the whole model
    /// as JSON on the base topic, and protobuf there when the model asks for it.
    /// </summary>
    private void EmitModelOutput(ModelProvider model, string values, string topic, string clientId)
    {
        var retain = Bool(model.Retain);
        if (model.Behaviour == ModelProvider.ModelTypeBehaviour.Expanded)
        {
            var publishFields = Temp("publishFields");
            Line($"void {publishFields}(string prefix, Dictionary<string, object> fields)");
            Line("{");
            _level++;
            Line("foreach (var field in fields)");
            Line("{");
            _level++;
            Line($"if (field.Value is Dictionary<string, object> nested) {publishFields}(prefix + \"/\" + field.Key, nested);");
            Line($"else if (field.Value != null) globals.PublishAsync(prefix + \"/\" + field.Key, __Str(field.Value), {clientId}, {retain}, {model.Qos});");
            _level--;
            Line("}");
            _level--;
            Line("}");
            Line($"{publishFields}({topic}, {values});");
        }
        if (model.OutputFormat != ModelOutputFormat.PROTOBUF)
            Line($"globals.PublishAsync({topic}, JsonConvert.SerializeObject({values}), {clientId}, {retain}, {model.Qos});");
        if (model.OutputFormat != ModelOutputFormat.JSON)
            Line($"globals.PublishBytesAsync({topic}, TalroTix.Serialization.ProtobufService.SerializeToProtobuf(TalroTix.Models.ModelHandler.Models.First(m => m.Name == {Str(model.Name)}), {values}), {clientId}, {retain}, {model.Qos});");
    }

    // ── models ──

    /// <summary>
    /// A model's script runs when one of its topics updates: it reads each field's topic (resolving
    /// wildcards against the topic that triggered it), computes VALUE fields, checks the fields'
    /// WHEN conditions, publishes the model, and stores it through its STORE routes.
    /// </summary>
    private void EmitModel(ModelProvider model)
    {
        Line("var __values = new Dictionary<string, object>();");
        Line("object __Field(string name) => __values.TryGetValue(name, out var value) ? value : null;");
        EmitPrelude();
        EmitModelFields(model.Fields, "__values");

        // A FETCH clause reads through its route as ModelHandler builds the call (its definitions
        // are registered first, and the condition's LOT strings become SQL strings); the first
        // row gives the model's fields of the same names.
        TalroTix.Models.ModelHandler.RegisterModelFetchDefinitions(model.Name, model.FetchClauses);
        foreach (var fetch in model.FetchClauses)
        {
            var fetchCall = TalroTix.Models.ModelHandler.GenerateFetchFunctionCode(model.Name, fetch.ConnectionName, (fetch.Condition ?? "").Replace('"', '\''));
            Line($"foreach (var __fetched in JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(((Func<System.Threading.Tasks.Task<string>>)(async () => {fetchCall}))().Result).Take(1).SelectMany(row => row))");
            _level++;
            Line("if (__values.ContainsKey(__fetched.Key)) __values[__fetched.Key] = __fetched.Value;");
            _level--;
        }

        foreach (var field in model.Fields.Values.Where(f => f.TriggerCondition != null))
            Line($"if (!{AsBool(field.TriggerCondition)}) return;");

        Line($"var __topic = globals.ResolveWildcardTopic({Str(model.BaseTopic ?? "")}, globals.TriggeredTopicSchema, globals.TriggeredTopic);");
        if (!string.IsNullOrEmpty(model.BaseTopic))
            EmitModelOutput(model, "__values", "__topic", Str(model.MqttClientID ?? model.Name));
        foreach (var store in model.StoreClauses)
        {
            var storeCall = $"globals.StoreDataByRoute({Str(store.ConnectionName)}, {Str(store.TableName ?? model.Name)}, JsonConvert.SerializeObject(__values));";
            Line(store.Condition == null ? storeCall : $"if ({AsBool(store.Condition)}) {storeCall}");
        }
    }

    private void EmitModelFields(Dictionary<string, ModelProvider.ModelField> fields, string target)
    {
        foreach (var field in fields.Values)
        {
            if (field.IsNested && field.Fields.Count > 0 && field.MappedTopic == null && field.Value == null)
            {
                var nested = Temp("nested");
                Line($"var {nested} = new Dictionary<string, object>();");
                EmitModelFields(field.Fields, nested);
                Line($"{target}[{Str(field.Name)}] = {nested};");
                continue;
            }

            string value;
            if (field.MappedTopic != null)
            {
                value = $"globals.GetTopicPayload(globals.ResolveWildcardTopic({Str(field.MappedTopic)}, globals.TriggeredTopicSchema, globals.TriggeredTopic), true)";
                foreach (var step in field.Transformations)
                    value = Transformation(value, step);
            }
            else if (field.Value != null)
            {
                value = Obj(field.Value);
            }
            else
            {
                value = "null";
            }

            var type = CastName(field.SpecificType.Type);
            Line($"{target}[{Str(field.Name)}] = {(type == null ? value : $"__As({value}, {Str(type)})")};");
        }
    }

    private static string? CastName(ExpressionVarHolder.KeywordType type) => type switch
    {
        ExpressionVarHolder.KeywordType.INT => "INT",
        ExpressionVarHolder.KeywordType.DOUBLE or ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS or ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => "DOUBLE",
        ExpressionVarHolder.KeywordType.BOOL => "BOOL",
        ExpressionVarHolder.KeywordType.STRING or ExpressionVarHolder.KeywordType.TIME_STRING => "STRING",
        ExpressionVarHolder.KeywordType.ARRAY => "ARRAY",
        ExpressionVarHolder.KeywordType.OBJECT => "OBJECT",
        _ => null
    };

    // ── expressions ──

    private static string Bool(bool value) => value ? "true" : "false";

    private enum Kind { Text, Number, Boolean, Object }

    private string Obj(ASTNode node) => Expr(node).Code;

    private string AsString(ASTNode? node)
    {
        if (node == null) return "\"\"";
        var (code, kind) = Expr(node);
        return kind == Kind.Text ? code : $"__Str({code})";
    }

    private string AsNumber(ASTNode node)
    {
        var (code, kind) = Expr(node);
        return kind == Kind.Number ? code : $"__Num({code})";
    }

    private string AsBool(ASTNode node)
    {
        var (code, kind) = Expr(node);
        return kind == Kind.Boolean ? code : $"__Bool({code})";
    }

    private (string Code, Kind Kind) Expr(ASTNode node)
    {
        switch (node)
        {
            case LiteralExpression literal:
                if (literal.isEmpty) return ("\"\"", Kind.Text);
                if (literal.isNull) return ("(object)null", Kind.Object);
                switch (literal.Value.Type)
                {
                    case TokenType.STRING:
                        var text = literal.Value.Value;
                        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                            text = text.Substring(1, text.Length - 2);
                        return (Str(text), Kind.Text);
                    case TokenType.NUMBER:
                        return (double.Parse(literal.Value.Value ?? "0", CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture) + "d", Kind.Number);
                    case TokenType.TRUE:
                        return ("true", Kind.Boolean);
                    case TokenType.FALSE:
                        return ("false", Kind.Boolean);
                }
                return (Str(literal.Value.Value), Kind.Text);

            case VariableExpression variable:
                return (_isModel ? $"__Field({Str(variable.Name)})" : Var(variable.Name), Kind.Object);

            case BinaryExpression binary:
                return Binary(binary);

            case UnaryOperationExpression unary:
                return unary.Operator == TokenType.NOT ? ($"(!{AsBool(unary.Operand)})", Kind.Boolean) : ($"(-{AsNumber(unary.Operand)})", Kind.Number);

            case CastExpression cast:
                if (cast.Operand is GetExpression typedGet)
                    return ($"globals.GetTopicPayloadAsType({AsString(typedGet.TopicExpr)}, ExpressionVarHolder.KeywordType.{cast.TargetType}, {Str(_entityName)}, {Bool(_isModel)})", Kind.Object);
                return ($"__As({Obj(cast.Operand)}, {Str(CastName(cast.TargetType) ?? "")})", Kind.Object);

            case GetExpression get:
                return ($"globals.GetTopicPayload({AsString(get.TopicExpr)})", Kind.Text);

            case GetValueExpression getValue:
                return GetValue(getValue);

            case KeywordExpression keyword:
                switch (keyword.Keyword)
                {
                    case TokenType.PAYLOAD: return ("globals.TopicSnapshot.GetValueOrDefault(globals.TriggeredTopic ?? \"\")", Kind.Text);
                    case TokenType.CLIENTID: return ("globals.GetClientId()", Kind.Text);
                    case TokenType.POSITION: return ($"globals.GetTopicPosition(globals.TriggeredTopic, (int){AsNumber(keyword.Argument!)})", Kind.Text);
                    default: return ("__result", Kind.Object);
                }

            case TimestampExpression timestamp:
                return ($"globals.GetFormattedTimestamp({Str(timestamp.Format ?? timestamp.FormatType.ToString())})", Kind.Text);

            case RandomExpression random:
                switch (random.Kind)
                {
                    case "UUID": return ("globals.Random_Next_UUID()", Kind.Text);
                    case "GUID": return ("globals.Random_Next_GUID()", Kind.Text);
                    case "ULID": return ("globals.Random_Next_ULID()", Kind.Text);
                    case "DOUBLE": return ($"globals.Random_Next_Double({AsNumber(random.Min!)}, {AsNumber(random.Max!)})", Kind.Number);
                    default: return ($"(double)globals.Random_Next_Int((int){AsNumber(random.Min!)}, (int){AsNumber(random.Max!)})", Kind.Number);
                }

            case TransformExpression transform:
                var value = AsString(transform.Source);
                foreach (var step in transform.Steps)
                    value = Transformation(value, step);
                return ($"(string)(__result = {value})", Kind.Text);

            case ContainsExpression contains:
                return ($"__Contains({Obj(contains.Object)}, {Obj(contains.Item)})", Kind.Boolean);

            case PayloadTypeCheckExpression check:
                return ($"globals.{(check.IsProto ? "IsProtobuf" : "IsJson")}({AsString(check.Source)})", Kind.Boolean);

            case ArrayExpression array:
                return ("new List<object> { " + string.Join(", ", array.Elements.Select(Obj)) + " }", Kind.Object);

            case UserCheckExpression check:
                return (check.Subject, check.Check) switch
                {
                    (TokenType.CLIENT, _) => ($"string.Equals(globals.GetClientId(), {Str(check.Value)}, StringComparison.Ordinal)", Kind.Boolean),
                    (TokenType.TOPIC, _) => ($"globals.CheckTopicRule({Str(check.Value)})", Kind.Boolean),
                    (_, "HAS") => ($"globals.CheckUserProperty({Str(check.Value)})", Kind.Boolean),
                    (_, "GROUP") => ($"globals.IsUserInGroup({Str(check.Value)})", Kind.Boolean),
                    _ => ($"string.Equals(globals.GetUser(), {Str(check.Value)}, StringComparison.OrdinalIgnoreCase)", Kind.Boolean)
                };

            case IfStatement ifExpression:
                // A one-line IF used as a value: the first expression of each branch.
                var whenTrue = ifExpression.TrueBody?.FirstOrDefault();
                var whenFalse = ifExpression.ElseIfStatement ?? ifExpression.FalseBody?.FirstOrDefault();
                return ($"({AsBool(ifExpression.Condition)} ? {(whenTrue == null ? "(object)null" : $"(object){Obj(whenTrue)}")} : {(whenFalse == null ? "(object)null" : $"(object){Obj(whenFalse)}")})", Kind.Object);

            default:
                throw new Exception($"Cannot generate C# for {node?.GetType().Name ?? "an empty expression"} in '{_entityName}'.");
        }
    }

    private (string Code, Kind Kind) Binary(BinaryExpression binary)
    {
        var left = Expr(binary.Left);
        var right = Expr(binary.Right);
        string Num((string Code, Kind Kind) e) => e.Kind == Kind.Number ? e.Code : $"__Num({e.Code})";
        string Text((string Code, Kind Kind) e) => e.Kind == Kind.Text ? e.Code : $"__Str({e.Code})";
        string Truth((string Code, Kind Kind) e) => e.Kind == Kind.Boolean ? e.Code : $"__Bool({e.Code})";

        switch (binary.Operator)
        {
            case TokenType.PLUS:
                if (left.Kind == Kind.Number && right.Kind == Kind.Number)
                    return ($"({left.Code} + {right.Code})", Kind.Number);
                if (left.Kind == Kind.Text || right.Kind == Kind.Text)
                    return ($"({Text(left)} + {Text(right)})", Kind.Text);
                return ($"__Add({left.Code}, {right.Code})", Kind.Object);
            case TokenType.MINUS: return ($"({Num(left)} - {Num(right)})", Kind.Number);
            case TokenType.MULTIPLY: return ($"({Num(left)} * {Num(right)})", Kind.Number);
            case TokenType.DIVIDE: return ($"({Num(left)} / {Num(right)})", Kind.Number);
            case TokenType.PERCENTAGE: return ($"({Num(left)} % {Num(right)})", Kind.Number);
            case TokenType.EQUALS:
            case TokenType.EQUALS_EQUALS: return ($"__Eq({left.Code}, {right.Code})", Kind.Boolean);
            case TokenType.NOT_EQUALS: return ($"(!__Eq({left.Code}, {right.Code}))", Kind.Boolean);
            case TokenType.GREATER_THAN: return ($"({Num(left)} > {Num(right)})", Kind.Boolean);
            case TokenType.LOWER_THAN: return ($"({Num(left)} < {Num(right)})", Kind.Boolean);
            case TokenType.GREATER_THAN_OR_EQUAL: return ($"({Num(left)} >= {Num(right)})", Kind.Boolean);
            case TokenType.LOWER_THAN_OR_EQUAL: return ($"({Num(left)} <= {Num(right)})", Kind.Boolean);
            case TokenType.AND: return ($"({Truth(left)} && {Truth(right)})", Kind.Boolean);
            case TokenType.OR: return ($"({Truth(left)} || {Truth(right)})", Kind.Boolean);
            default: throw new Exception($"Cannot generate C# for operator {binary.Operator} in '{_entityName}'.");
        }
    }

    private (string Code, Kind Kind) GetValue(GetValueExpression get)
    {
        switch (get.Kind)
        {
            case TokenType.JSON:
                return ($"globals.GetJsonKeyValue({AsString(get.Source)}, {AsString(get.Name)})", Kind.Text);
            case TokenType.PROTO_KEY:
                var model = Str(get.ModelName ?? "");
                if (get.Source is KeywordExpression { Keyword: TokenType.PAYLOAD })
                    return ($"globals.GetProtoFieldValue(globals.GetTopicPayloadBytes(globals.TriggeredTopic), {AsString(get.Name)}, {model})", Kind.Text);
                return ($"globals.GetProtoFieldFromBase64({AsString(get.Source)}, {AsString(get.Name)}, {model})", Kind.Text);
            case TokenType.ENV:
                return ($"globals.GetEnv({AsString(get.Name)})", Kind.Text);
            case TokenType.SECRET:
                return ($"globals.GetSecret({AsString(get.Name)})", Kind.Text);
            default:
                return ($"globals.GetModelDataAsync({Str(get.ModelName ?? "")}, {Str(get.RouteName ?? "")}, {Str(get.Where ?? "")}).GetAwaiter().GetResult()", Kind.Object);
        }
    }

    private string Transformation(string input, TransformationNode step)
    {
        return step.Kind switch
        {
            TransformationKind.Filter when step.Method == FilterMethod.RegexFirstMatch => $"globals.ApplyRegexFirstMatch({input}, {Str(step.Pattern ?? "")})",
            TransformationKind.Filter => $"globals.ApplyRegexFilter({input}, {Str(step.Pattern ?? "")})",
            TransformationKind.Replace => $"globals.ApplyReplace({input}, {Str(step.Pattern ?? "")}, {Str(step.Replacement ?? "")})",
            TransformationKind.Trim => $"globals.ApplyTrim({input})",
            _ => $"globals.ApplySplitCsv({input}, {Str(step.Separator)}, {Bool(step.HasHeaders)}, globals.TriggeredTopic ?? \"\", globals.ClientId ?? \"\", true)"
        };
    }
}

using System.Collections.Concurrent;
using System.Text;
using TalroTix.Actions;
using TalroTix.Models;

namespace TalroTix.LOT;

/// <summary>
/// The station's topic store and dispatch hub: last payload per topic, the topics scripts may
/// read, the topic-to-entity routing map, and running the rules of a permission check.
/// A publish enters LOT through UpdateTopicPayload: allowed topics keep their payload, the models
/// routed on the topic are recomputed, and EventController runs the actions and route events
/// registered on it. Topics no script watches are kept only as observed topics.
/// </summary>
public static class ScriptManager
{
    /// <summary>
    /// The last payload seen on a topic that no script watches, and when it was seen.
    /// </summary>
    public record ObservedTopic(string Payload, DateTime LastSeenUtc);

    private static readonly ConcurrentDictionary<string, string> _topicPayloads = new();
    private static readonly ConcurrentDictionary<string, byte[]> _topicPayloadBytes = new();
    private static readonly ConcurrentDictionary<string, ObservedTopic> _observedTopics = new();

    /// <summary>
    /// Allowed topics and topic filters (with + or #) whose payloads are kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _allowedTopics = new();

    /// <summary>
    /// Topic or topic filter → the entities routed on it. A model is recomputed when a topic
    /// matching one of its keys updates.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<(string Name, bool IsModel), byte>> _topicRoutingMap = new();

    public static void UpdateTopicPayload(ReadOnlySpan<char> topic, ReadOnlySpan<byte> payload, bool internalTrigger, string clientId)
    {
        var topicText = topic.ToString();
        var payloadText = Encoding.UTF8.GetString(payload);

        if (!IsTopicAllowed(topicText))
        {
            // $SYS traffic is not kept as observed.
            if (!topicText.StartsWith("$SYS", StringComparison.Ordinal))
                _observedTopics[topicText] = new ObservedTopic(payloadText, DateTime.UtcNow);
            return;
        }

        var changed = !_topicPayloads.TryGetValue(topicText, out var previous) || previous != payloadText;
        _topicPayloads[topicText] = payloadText;
        _topicPayloadBytes[topicText] = payload.ToArray();
        _observedTopics.TryRemove(topicText, out _);

        RunModelsForTopic(topicText, clientId);

        _ = EventController.DispatchTopicEvent(topicText, GetTopicSnapshot(), changed);
    }

    /// <summary>
    /// Recomputes every compiled model routed on the topic. A model's own publishes (sent with the
    /// model's client id) do not recompute that model again.
    /// </summary>
    private static void RunModelsForTopic(string topic, string clientId)
    {
        Dictionary<string, string>? snapshot = null;
        var done = new HashSet<string>();
        foreach (var route in _topicRoutingMap)
        {
            if (!Helpers.Helpers.IsAllowedTopic(route.Key, topic))
                continue;
            foreach (var entity in route.Value.Keys)
            {
                if (!entity.IsModel || !done.Add(entity.Name))
                    continue;
                var model = ModelHandler.Models.FirstOrDefault(m => m.Name == entity.Name);
                if (model == null || model.MqttClientID == clientId || !ModelHandler.CompiledModelScripts.TryGetValue(model.Name, out var script))
                    continue;

                snapshot ??= GetTopicSnapshot();
                var globals = new LOTGlobals("ModelScript", snapshot, null, model.BaseTopic, topic, route.Key, Guid.NewGuid(), clientId);
                globals.TopicSnapshot = snapshot;
                script.RunModelOrAction(globals, true);
            }
        }
    }

    public static bool TryGetTopicPayload(string topic, out string payload)
    {
        return _topicPayloads.TryGetValue(topic ?? "", out payload);
    }

    public static bool TryGetObservedTopicPayload(string topic, out string payload, out DateTime lastSeenUtc)
    {
        if (_observedTopics.TryGetValue(topic ?? "", out var observed))
        {
            payload = observed.Payload;
            lastSeenUtc = observed.LastSeenUtc;
            return true;
        }
        payload = null;
        lastSeenUtc = default;
        return false;
    }

    /// <summary>
    /// Stores a payload as the topic's current value without running anything on it.
    /// </summary>
    public static void InjectTopicPayload(string topic, string payload)
    {
        _topicPayloads[topic] = payload;
        _topicPayloadBytes[topic] = Encoding.UTF8.GetBytes(payload ?? "");
    }

    /// <summary>
    /// The raw bytes last received on the topic, or null when it has none.
    /// </summary>
    public static byte[] GetTopicPayloadBytes(string topic)
    {
        return _topicPayloadBytes.TryGetValue(topic ?? "", out var bytes) ? bytes : null;
    }

    public static Dictionary<string, string> GetTopicSnapshot()
    {
        return new Dictionary<string, string>(_topicPayloads);
    }

    public static Dictionary<string, ObservedTopic> GetObservedTopicSnapshot()
    {
        return new Dictionary<string, ObservedTopic>(_observedTopics);
    }

    public static void AddAllowedTopic(ReadOnlySpan<char> topic)
    {
        if (topic.IsEmpty)
            return;
        _allowedTopics.TryAdd(topic.ToString(), 0);
    }

    /// <summary>
    /// True when the topic is allowed itself or matches an allowed topic filter.
    /// </summary>
    public static bool IsTopicAllowed(string topic)
    {
        if (string.IsNullOrEmpty(topic))
            return false;
        if (_allowedTopics.ContainsKey(topic))
            return true;
        foreach (var allowed in _allowedTopics.Keys)
        {
            if ((allowed.Contains('+') || allowed.Contains('#')) && Helpers.Helpers.IsAllowedTopic(allowed, topic))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Allows every topic the registered models and actions read or trigger on.
    /// </summary>
    public static void RegisterTopics()
    {
        foreach (var model in ModelHandler.Models.ToList())
            RegisterModelTopics(model);
        foreach (var action in ActionHandler.Actions.ToList())
            RegisterActionTopics(action);
    }

    /// <summary>
    /// Allows the model's field topics, and its base topic and the topics below it, where it
    /// publishes.
    /// </summary>
    public static void RegisterModelTopics(ModelProvider model)
    {
        foreach (var dependent in CollectDependentTopics(model))
            AddAllowedTopic(dependent.Topic);
        if (!model.IsDeclaredModel && !string.IsNullOrEmpty(model.BaseTopic))
        {
            AddAllowedTopic(model.BaseTopic);
            AddAllowedTopic(model.BaseTopic.TrimEnd('/') + "/#");
        }
    }

    public static void RegisterActionTopics(ActionNode action)
    {
        if (!string.IsNullOrEmpty(action.Topic))
            AddAllowedTopic(action.Topic);
        foreach (var dependent in action.DependentTopics)
            AddAllowedTopic(dependent.Topic);
    }

    public static void RebuildTopicRoutingMap()
    {
        _topicRoutingMap.Clear();
        foreach (var model in ModelHandler.Models.ToList())
            AddModelToTopicMap(model);
        foreach (var action in ActionHandler.Actions.ToList())
            AddActionToTopicMap(action);
    }

    /// <summary>
    /// Routes the model on its trigger topics (fields marked AS TRIGGER), or on every field topic
    /// when it marks none. Declared models have no script and are not routed.
    /// </summary>
    public static void AddModelToTopicMap(ModelProvider model)
    {
        if (model.IsDeclaredModel)
            return;
        var topics = CollectDependentTopics(model);
        var routed = topics.Any(t => t.IsTrigger) ? topics.Where(t => t.IsTrigger) : topics;
        foreach (var dependent in routed)
            AddToMap(dependent.Topic, model.Name, true);
    }

    public static void AddActionToTopicMap(ActionNode action)
    {
        if (!string.IsNullOrEmpty(action.Topic))
            AddToMap(action.Topic, action.Name, false);
        foreach (var dependent in action.DependentTopics.Where(t => t.IsTrigger))
            AddToMap(dependent.Topic, action.Name, false);
    }

    private static void AddToMap(string topic, string entityName, bool isModel)
    {
        if (string.IsNullOrEmpty(topic))
            return;
        _topicRoutingMap.GetOrAdd(topic, _ => new ConcurrentDictionary<(string Name, bool IsModel), byte>())[(entityName, isModel)] = 0;
        AddAllowedTopic(topic);
    }

    /// <summary>
    /// Takes the entity off every topic; with removeOrphans, topics left with no entity leave the
    /// map.
    /// </summary>
    public static void RemoveEntityFromTopicMap(string entityName, bool isModel = false, bool removeOrphans = true)
    {
        foreach (var route in _topicRoutingMap)
        {
            route.Value.TryRemove((entityName, isModel), out _);
            if (removeOrphans && route.Value.IsEmpty)
                _topicRoutingMap.TryRemove(route.Key, out _);
        }
    }

    /// <summary>
    /// The topics a model or action depends on: a model's field topics (IsTrigger for AS TRIGGER
    /// fields); for an action its trigger topic, the literal topics it reads with GET TOPIC, the
    /// base topics of the models it reads or publishes, and those of the actions it calls.
    /// </summary>
    public static List<DependentTopic> CollectDependentTopics(ASTNode node, HashSet<string>? visited = null)
    {
        visited ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var topics = new List<DependentTopic>();
        void Add(string? topic, bool isTrigger)
        {
            if (string.IsNullOrEmpty(topic))
                return;
            var existing = topics.FindIndex(t => t.Topic == topic);
            if (existing < 0)
                topics.Add(new DependentTopic(topic, isTrigger));
            else if (isTrigger && !topics[existing].IsTrigger)
                topics[existing] = new DependentTopic(topic, true);
        }
        void AddModel(string name)
        {
            // A model publishes on its base topic and its fields below it.
            var model = ModelHandler.Models.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(model?.BaseTopic))
                return;
            Add(model.BaseTopic, false);
            Add(model.BaseTopic.TrimEnd('/') + "/#", false);
        }
        void Walk(IEnumerable<object?> items)
        {
            foreach (var item in items)
            {
                switch (item)
                {
                    case null:
                        break;
                    case ModelProvider.ModelField field:
                        Add(field.MappedTopic, field.isTrigger);
                        Walk(field.Fields.Values);
                        break;
                    case ModelProvider model:
                        Walk(model.Fields.Values);
                        break;
                    case ActionNode action:
                        if (!visited.Add(action.Name ?? ""))
                            break;
                        if (action.Trigger == triggerType.TOPIC_PUBLISH || action.Trigger == triggerType.TOPIC_PUBLISH_CHANGED)
                            Add(action.Topic, true);
                        Walk(action.Body);
                        break;
                    case GetExpression get:
                        if (get.TopicExpr is LiteralExpression { Value.Type: TokenType.STRING } literal)
                            Add(literal.Value.Value.Trim('"'), false);
                        Walk(new object?[] { get.TopicExpr });
                        break;
                    case GetValueExpression getValue:
                        if (getValue.Kind == TokenType.MODEL && getValue.ModelName != null)
                            AddModel(getValue.ModelName);
                        Walk(new object?[] { getValue.Name, getValue.Source });
                        break;
                    case PublishModelStatement publishModel:
                        AddModel(publishModel.ModelName);
                        Walk(publishModel.Assignments.Values);
                        break;
                    case CallActionStatement call:
                        var callee = ActionHandler.Actions.FirstOrDefault(a => string.Equals(a.Name, call.ActionName, StringComparison.OrdinalIgnoreCase));
                        if (callee != null && visited.Add(callee.Name))
                            Walk(callee.Body);
                        Walk(call.Arguments.Values);
                        break;
                    case SetStatement set: Walk(new object?[] { set.Value }); break;
                    case PublishStatement publish: Walk(new object?[] { publish.Topic, publish.Message }); break;
                    case IfStatement ifStatement:
                        Walk(new object?[] { ifStatement.Condition, ifStatement.ElseIfStatement });
                        Walk(ifStatement.TrueBody ?? new List<ASTNode>());
                        Walk(ifStatement.FalseBody ?? new List<ASTNode>());
                        break;
                    case RepeatExpression repeat: Walk(repeat.Statements); Walk(new object?[] { repeat.Condition }); break;
                    case SwitchStatement switchStatement:
                        Walk(new object?[] { switchStatement.Subject });
                        foreach (var (value, body) in switchStatement.Cases) { Walk(new object?[] { value }); Walk(body); }
                        Walk(switchStatement.DefaultBody ?? new List<ASTNode>());
                        break;
                    case BinaryExpression binary: Walk(new object?[] { binary.Left, binary.Right }); break;
                    case UnaryOperationExpression unary: Walk(new object?[] { unary.Operand }); break;
                    case CastExpression cast: Walk(new object?[] { cast.Operand }); break;
                    case ContainsExpression contains: Walk(new object?[] { contains.Object, contains.Item }); break;
                    case TransformExpression transform: Walk(new object?[] { transform.Source }); break;
                    case EnvStatement env: Walk(new object?[] { env.Value }); break;
                    case TriggerStatement trigger: Walk(new object?[] { trigger.Data }); break;
                }
            }
        }
        Walk(new object?[] { node });
        return topics;
    }

    /// <summary>
    /// Runs the rules in the order given (descending priority): the first rule that reaches ALLOW
    /// or DENY decides; when none decides, the operation is denied.
    /// </summary>
    public static bool RunRulesSequentially(Span<LOTScript> rules, LOTGlobals globals)
    {
        foreach (var rule in rules)
        {
            var decision = rule?.RunRule(globals);
            if (decision.HasValue)
                return decision.Value;
        }
        return false;
    }
}

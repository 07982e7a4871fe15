using System.Collections.Concurrent;
using TalroTix.LOT;

namespace TalroTix.Serialization;

/// <summary>
/// Protobuf encoding of model values: the schema registered for each model topic, and
/// serialising and deserialising a model's field values with DynamicProtoBuilder, numbered as
/// ProtoSchemaCache lays the model out.
/// </summary>
public static class ProtobufService
{
    private static readonly ConcurrentDictionary<string, ModelProvider> TopicSchemas = new();

    public static void RegisterTopicSchema(string topic, ModelProvider model)
    {
        TopicSchemas[topic] = model;
    }

    /// <summary>
    /// The model registered for the topic, or for a topic filter (+, #) that matches it; null when
    /// none is.
    /// </summary>
    public static ModelProvider? GetModelForTopic(string topic)
    {
        if (TopicSchemas.TryGetValue(topic, out var model))
            return model;
        foreach (var entry in TopicSchemas)
        {
            if ((entry.Key.Contains('+') || entry.Key.Contains('#')) && Helpers.Helpers.IsAllowedTopic(entry.Key, topic))
                return entry.Value;
        }
        return null;
    }

    public static byte[] SerializeToProtobuf(ModelProvider model, Dictionary<string, object> values)
    {
        return CreateBuilder(model).Serialize(values);
    }

    public static Dictionary<string, object> DeserializeFromProtobuf(ModelProvider model, byte[] data)
    {
        return CreateBuilder(model).Deserialize(data);
    }

    private static DynamicProtoBuilder CreateBuilder(ModelProvider model)
    {
        var builder = new DynamicProtoBuilder(model.Name);
        foreach (var (field, fieldNumber) in ProtoSchemaCache.ResolveProtobufFieldLayout(model))
        {
            var nestedModel = field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL ? field.DeclaredModelName : null;
            builder.AddField(field.Name, field.SpecificType.Type, fieldNumber, field.IsCollection, nestedModel);
        }
        return builder;
    }
}

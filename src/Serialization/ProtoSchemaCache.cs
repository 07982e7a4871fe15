using System.Runtime.CompilerServices;
using TalroTix.LOT;

namespace TalroTix.Serialization;

/// <summary>
/// The protobuf field numbering of each model, shared by the schema text and the encoder: the
/// model's top-level fields in declaration order, numbered from 1. The layout is worked out once
/// per parsed model.
/// </summary>
public static class ProtoSchemaCache
{
    private static readonly ConditionalWeakTable<ModelProvider, List<(ModelProvider.ModelField Field, int FieldNumber)>> Layouts = new();

    public static IEnumerable<(ModelProvider.ModelField Field, int FieldNumber)> ResolveProtobufFieldLayout(ModelProvider model)
    {
        return Layouts.GetValue(model, m => m.Fields.Values.Select((field, index) => (field, index + 1)).ToList());
    }
}

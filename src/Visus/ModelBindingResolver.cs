/*
 * Turns a `Model.Field` reference into the broker topic to read from, finding the model by name,
 * case-insensitively, in `ModelHandler.Models`. A bare model name resolves to the model's base
 * topic, but only when the caller consumes it as JSON. A field reference resolves in one of two
 * ways: for collapsed models it becomes a JSON path inside the base topic, and otherwise it
 * becomes a sub-topic. A field the model does not declare still resolves, but the result carries a
 * warning.
 */
using System;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Models;

namespace TalroTix.Visus
{
    /// <summary>Result of resolving a <c>Model.Field</c> reference to a broker topic.</summary>
    public sealed class ModelBindingResolution
    {
        public string Topic { get; init; }
        public string JsonPath { get; init; }
        public string Warning { get; init; }
    }

    /// <summary>Maps <c>ModelName[.FieldPath]</c> references onto the topics a model publishes to.</summary>
    public static class ModelBindingResolver
    {
        public static ModelBindingResolution Resolve(string reference, string asType)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;

            // Splits into at most two parts, so "Pump.Status.Code" gives model "Pump" and field
            // path "Status.Code".
            var segments = reference.Split('.', 2);
            var modelName = segments[0];
            var fieldPath = segments.Length > 1 ? segments[1] : null;

            var model = ModelHandler.Models?.FirstOrDefault(m =>
                m != null && string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase));
            if (model == null || string.IsNullOrEmpty(model.BaseTopic)) return null;

            // Trimming trailing slashes keeps the joined topic free of a double slash.
            var baseTopic = model.BaseTopic.TrimEnd('/');

            // A bare model reference is only meaningful when the whole object is consumed as JSON.
            if (string.IsNullOrEmpty(fieldPath))
            {
                if (!string.Equals(asType, "JSON", StringComparison.OrdinalIgnoreCase)) return null;
                return new ModelBindingResolution { Topic = baseTopic };
            }

            string warning = null;
            if (!TryFindField(model, fieldPath, out _))
                warning = $"field '{fieldPath}' not declared on model '{modelName}' — resolved by convention";

            // Collapsed models publish a single JSON document; the field is addressed inside it.
            if (model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed)
                return new ModelBindingResolution { Topic = baseTopic, JsonPath = "$." + fieldPath, Warning = warning };

            // With base topic "plant/pump/" and field "Status.Code", the resulting topic is
            // "plant/pump/Status/Code".
            var subTopic = fieldPath.Replace('.', '/');
            return new ModelBindingResolution { Topic = baseTopic + "/" + subTopic, Warning = warning };
        }

        private static bool TryFindField(ModelProvider model, string fieldPath, out ModelProvider.ModelField field)
        {
            field = null;
            if (string.IsNullOrEmpty(fieldPath)) return false;

            IModelContainer container = model;
            foreach (var segment in fieldPath.Split('.'))
            {
                // Each segment must be a declared field of the current container, and the field
                // found becomes the container for the next segment.
                if (!container.Fields.TryGetValue(segment, out field)) return false;
                container = field;
            }
            return field != null;
        }
    }
}

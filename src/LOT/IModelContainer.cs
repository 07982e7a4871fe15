/*
 * Declares a named model with an MQTT client id and fields keyed by name; only Name is settable.
 */
using System.Collections.Generic;

namespace TalroTix.LOT;

public interface IModelContainer
{
    string Name { get; set; }
    string MqttClientID { get; }
    Dictionary<string, ModelProvider.ModelField> Fields { get; }
}

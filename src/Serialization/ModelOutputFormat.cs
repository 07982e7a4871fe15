/*
 * Lists the output formats for models: JSON, Protobuf or both.
 */
namespace TalroTix.Serialization;

public enum ModelOutputFormat
{
    JSON,
    PROTOBUF,
    BOTH
}

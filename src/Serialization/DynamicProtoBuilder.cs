/*
 * Builds proto3 schema text and encodes and decodes protobuf wire-format bytes for messages whose
 * fields are declared at runtime. A builder instance holds field descriptors keyed by name, filled
 * by AddField, and GenerateSchema, Serialize and Deserialize all read that one set, ordered by
 * field number where order matters. The static BuildProtoSchema instead works from a
 * ModelProvider, taking field numbers from ProtoSchemaCache.ResolveProtobufFieldLayout. Nested
 * MODEL fields are encoded and decoded by looking the named model up in ModelHandler.Models and
 * calling ProtobufService, and fall back to JSON bytes when that lookup or conversion yields
 * nothing. GenerateSchema caches its text on first call, so AddField calls must come before it to
 * appear in the schema.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.LOT;
using TalroTix.Models;

namespace TalroTix.Serialization
{
    /// <summary>
    /// Dynamic Protobuf message builder for runtime-generated protobuf messages
    /// Provides programmatic protobuf serialization/deserialization for dynamically created models
    /// </summary>
    public class DynamicProtoBuilder
    {
        /// <summary>
        /// Used only as the message name in GenerateSchema's output.
        /// </summary>
        private readonly string _messageName;
        /// <summary>
        /// Keyed by field name, so adding a name twice replaces the earlier descriptor; field
        /// numbers are not checked for uniqueness here.
        /// </summary>
        private readonly Dictionary<string, FieldDescriptor> _fields = new Dictionary<string, FieldDescriptor>();
        /// <summary>
        /// Null until GenerateSchema first runs; nothing clears it afterwards.
        /// </summary>
        private string _protoSchema;

        /// <summary>
        /// Creates a new dynamic proto message builder
        /// </summary>
        /// <param name="messageName">The name of the proto message</param>
        public DynamicProtoBuilder(string messageName)
        {
            // A null name throws at construction, so GenerateSchema never has to handle it.
            _messageName = messageName ?? throw new ArgumentNullException(nameof(messageName));
        }

        /// <summary>
        /// Adds a field to the dynamic message
        /// </summary>
        public void AddField(string name, ExpressionVarHolder.KeywordType type, int fieldNumber, bool isRepeated = false, string nestedModelName = null)
        {
            // ProtoType takes the nested model name when one is given, whatever the type;
            // otherwise it comes from MapToProtoType, so INT gives "int64" and MODEL without a
            // name gives "bytes".
            _fields[name] = new FieldDescriptor
            {
                Name = name,
                Type = type,
                FieldNumber = fieldNumber,
                IsRepeated = isRepeated,
                ProtoType = !string.IsNullOrEmpty(nestedModelName) ? nestedModelName : MapToProtoType(type),
                NestedModelName = nestedModelName
            };
        }

        /// <summary>
        /// Builds a .proto schema from a ModelProvider
        /// </summary>
        public static string BuildProtoSchema(ModelProvider model)
        {
            // Writes the same header as GenerateSchema, then one line per field of the model.
            var schema = new StringBuilder();
            schema.AppendLine("syntax = \"proto3\";");
            schema.AppendLine();
            schema.AppendLine("package calrorel.models;");
            schema.AppendLine();
            schema.AppendLine("import \"google/protobuf/timestamp.proto\";");
            schema.AppendLine("import \"google/protobuf/any.proto\";");
            schema.AppendLine();
            schema.AppendLine($"message {model.Name} {{");

            // Field numbers come from the layout helper, not from the field objects, so the schema
            // and the wire format agree only if both use that helper.
            foreach (var (field, fieldNumber) in ProtoSchemaCache.ResolveProtobufFieldLayout(model))
            {
                var protoType = MapToProtoType(field.SpecificType.Type);
                // Only a MODEL field with a declared model name gets that name as its type; any
                // other field keeps the mapped scalar type even if a model name is set.
                if (!string.IsNullOrEmpty(field.DeclaredModelName) && field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL)
                {
                    protoType = field.DeclaredModelName;
                }

                // Collection fields are prefixed "repeated" regardless of element type.
                var repeated = field.IsCollection ? "repeated " : "";
                // A non-empty description is appended after the field as a trailing proto comment.
                var comment = !string.IsNullOrEmpty(field.Description) ? $" // {field.Description}" : "";

                // A null name falls back to "field"; for example a field "OrderId" numbered 3
                // gives "  int64 order_id = 3;" when its type is INT.
                schema.AppendLine($"  {repeated}{protoType} {ToSnakeCase(field.Name ?? "field")} = {fieldNumber};{comment}");
            }

            schema.AppendLine("}");
            return schema.ToString();
        }

        /// <summary>
        /// Generates the .proto schema as a string
        /// </summary>
        public string GenerateSchema()
        {
            // Returns the cached text, so fields added after the first call are not reflected.
            if (_protoSchema != null)
                return _protoSchema;

            var schema = new StringBuilder();
            schema.AppendLine("syntax = \"proto3\";");
            schema.AppendLine();
            schema.AppendLine("package calrorel.models;");
            schema.AppendLine();
            
            // Add google.protobuf.Timestamp import for time fields
            schema.AppendLine("import \"google/protobuf/timestamp.proto\";");
            schema.AppendLine("import \"google/protobuf/any.proto\";");
            schema.AppendLine();

            schema.AppendLine($"message {_messageName} {{");

            // Ordering by number makes the output independent of the order AddField was called in.
            foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
            {
                var modifiers = field.IsRepeated ? "repeated " : "";
                schema.AppendLine($"  {modifiers}{field.ProtoType} {ToSnakeCase(field.Name)} = {field.FieldNumber};");
            }

            schema.AppendLine("}");

            _protoSchema = schema.ToString();
            return _protoSchema;
        }

        /// <summary>
        /// Serializes a dictionary to protobuf bytes
        /// </summary>
        public byte[] Serialize(Dictionary<string, object> data)
        {
            using (var stream = new MemoryStream())
            {
                // Fields are written in ascending number order; keys in data that match no field
                // are ignored, and a missing or null value writes nothing at all.
                foreach (var field in _fields.Values.OrderBy(f => f.FieldNumber))
                {
                    if (data.TryGetValue(field.Name, out var value) && value != null)
                    {
                        if (field.IsRepeated)
                        {
                            // IEnumerable<object> is split into elements. For scalar fields, a
                            // typed collection such as List<int> is split as well. A string is
                            // never split, so it stays whole.
                            var list = value as IEnumerable<object>;
                            if (list == null && value is System.Collections.IEnumerable typedList && !(value is string) && GetWireType(field.Type) != ProtobufWireType.LengthDelimited)
                                list = typedList.Cast<object>();
                            if (list != null)
                            {
                                foreach (var item in list)
                                {
                                    WriteField(stream, field, item);
                                }
                            }
                            else
                            {
                                // A repeated field given a single non-enumerable value, such as
                                // one long, is written as a one-element sequence.
                                WriteField(stream, field, value);
                            }
                        }
                        else
                        {
                            WriteField(stream, field, value);
                        }
                    }
                }

                // Repeated scalars are always written unpacked, one tag per element; Deserialize
                // accepts both this and the packed form.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes protobuf bytes to a dictionary
        /// </summary>
        public Dictionary<string, object> Deserialize(byte[] data)
        {
            // First pass: collect all values, grouping repeated fields
            var result = new Dictionary<string, object>();
            // Repeated values are gathered apart from scalars so that elements under the same tag
            // spread through the input end up in one list.
            var repeatedValues = new Dictionary<string, List<object>>();

            using (var stream = new MemoryStream(data))
            {
                // Runs until every byte is consumed; truncated input makes ReadVarint or
                // ReadLength throw.
                while (stream.Position < stream.Length)
                {
                    var tag = ReadVarint(stream);
                    // The low three bits are the wire type and the rest the field number; for
                    // example tag 0x1A (26) gives field 3, wire type 2.
                    var fieldNumber = (int)(tag >> 3);
                    var wireType = (ProtobufWireType)(tag & 0x07);

                    // Linear search by number; with duplicate numbers the first descriptor found
                    // wins.
                    var field = _fields.Values.FirstOrDefault(f => f.FieldNumber == fieldNumber);
                    if (field == null)
                    {
                        // Skip unknown field
                        SkipField(stream, wireType);
                        continue;
                    }

                    // Apart from packed repeated scalars, decoding follows the field's declared
                    // Type, not the wire type read from the tag.
                    var expectedWireType = GetWireType(field.Type);
                    if (field.IsRepeated && wireType == ProtobufWireType.LengthDelimited && expectedWireType != ProtobufWireType.LengthDelimited)
                    {
                        // Packed example: for repeated INT field 4, bytes 22 03 01 02 03 give tag
                        // 34 (field 4, wire type 2), length 3, then varints 1, 2 and 3.
                        var packedLength = ReadLength(stream);
                        var packedEnd = stream.Position + packedLength;
                        if (!repeatedValues.TryGetValue(field.Name, out var packedList))
                        {
                            packedList = new List<object>();
                            repeatedValues[field.Name] = packedList;
                        }
                        while (stream.Position < packedEnd)
                        {
                            // Elements are decoded with the field's own wire type until the
                            // declared length is used up, and appended to any elements read
                            // earlier.
                            packedList.Add(ReadField(stream, field, expectedWireType));
                        }
                        continue;
                    }

                    var value = ReadField(stream, field, wireType);
                    
                    if (field.IsRepeated)
                    {
                        if (!repeatedValues.TryGetValue(field.Name, out var list))
                        {
                            list = new List<object>();
                            repeatedValues[field.Name] = list;
                        }
                        list.Add(value);
                    }
                    else
                    {
                        // A non-repeated field seen more than once keeps the last value read.
                        result[field.Name] = value;
                    }
                }
            }

            // Second pass: add repeated fields to result
            foreach (var kvp in repeatedValues)
            {
                // Repeated fields come out as List<object>; a repeated field absent from the input
                // gets no key.
                result[kvp.Key] = kvp.Value;
            }

            return result;
        }

        private void WriteField(MemoryStream stream, FieldDescriptor field, object value)
        {
            // The wire type in the tag comes from the declared type, not from the runtime type of
            // value.
            var wireType = GetWireType(field.Type);
            // For example field 3 with LengthDelimited (2) gives (3 << 3) | 2 = 26.
            var tag = (uint)((field.FieldNumber << 3) | (int)wireType);
            WriteVarint(stream, tag);

            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    // A null value is written as an empty string with length 0.
                    var stringBytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                    WriteVarint(stream, (uint)stringBytes.Length);
                    stream.Write(stringBytes, 0, stringBytes.Length);
                    break;

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    // BitConverter uses host byte order, which matches protobuf's little-endian
                    // fixed64 layout on little-endian hosts.
                    var doubleBytes = BitConverter.GetBytes(Convert.ToDouble(value));
                    stream.Write(doubleBytes, 0, 8);
                    break;

                case ExpressionVarHolder.KeywordType.INT:
                    var intValue = Convert.ToInt64(value);
                    // A negative value becomes a large unsigned number, so -1 takes ten varint
                    // bytes; ReadField casts it back to long and gets -1 again.
                    WriteVarint(stream, (ulong)intValue);
                    break;

                case ExpressionVarHolder.KeywordType.BOOL:
                    var boolValue = Convert.ToBoolean(value);
                    WriteVarint(stream, boolValue ? 1u : 0u);
                    break;

                case ExpressionVarHolder.KeywordType.MODEL:
                    // Handle nested MODEL type - serialize recursively
                    // Any other object (a JObject, say) is taken as its JSON object's fields, as the
                    // reader decodes a nested model's bytes as protobuf.
                    var nestedDict = value as Dictionary<string, object> ?? (value == null ? null : JToken.FromObject(value) as JObject)?.ToObject<Dictionary<string, object>>();
                    if (!string.IsNullOrEmpty(field.NestedModelName) && nestedDict != null)
                    {
                        // The first model whose name matches is used; without one the value is
                        // written as JSON.
                        var nestedModel = ModelHandler.Models.FirstOrDefault(m => m.Name == field.NestedModelName);
                        if (nestedModel != null)
                        {
                            // The nested message is length-prefixed like any length-delimited
                            // field.
                            var nestedBytes = ProtobufService.SerializeToProtobuf(nestedModel, nestedDict);
                            WriteVarint(stream, (uint)nestedBytes.Length);
                            stream.Write(nestedBytes, 0, nestedBytes.Length);
                            break;
                        }
                    }
                    // Fallthrough if nested model not found or value is not an object
                    goto case ExpressionVarHolder.KeywordType.ARRAY;

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    // A byte array is written raw; anything else, including null, is written as
                    // its JSON text.
                    var jsonBytes = value is byte[] bytes ? bytes : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
                    WriteVarint(stream, (uint)jsonBytes.Length);
                    stream.Write(jsonBytes, 0, jsonBytes.Length);
                    break;

                default:
                    // Types not listed above are written as their ToString text, matching the
                    // LengthDelimited wire type GetWireType gives them.
                    var defaultBytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                    WriteVarint(stream, (uint)defaultBytes.Length);
                    stream.Write(defaultBytes, 0, defaultBytes.Length);
                    break;
            }
        }

        private object ReadField(MemoryStream stream, FieldDescriptor field, ProtobufWireType wireType)
        {
            // The value is decoded by the declared type; the wire type from the tag does not
            // change the decoding.
            switch (field.Type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    // ReadLength has already checked that this many bytes remain.
                    var stringLength = ReadLength(stream);
                    var stringBytes = new byte[stringLength];
                    stream.Read(stringBytes, 0, stringLength);
                    return Encoding.UTF8.GetString(stringBytes);

                case ExpressionVarHolder.KeywordType.DOUBLE:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    var doubleBytes = new byte[8];
                    stream.Read(doubleBytes, 0, 8);
                    // Reads exactly the eight bytes WriteField wrote, in host byte order.
                    return BitConverter.ToDouble(doubleBytes, 0);

                case ExpressionVarHolder.KeywordType.INT:
                    // The cast back to long restores negative values written by WriteField.
                    return (long)ReadVarint(stream);

                case ExpressionVarHolder.KeywordType.BOOL:
                    // Any non-zero varint reads as true.
                    return ReadVarint(stream) != 0;

                case ExpressionVarHolder.KeywordType.MODEL:
                    // Handle nested MODEL type - deserialize recursively
                    if (!string.IsNullOrEmpty(field.NestedModelName))
                    {
                        var nestedModel = ModelHandler.Models.FirstOrDefault(m => m.Name == field.NestedModelName);
                        if (nestedModel != null)
                        {
                            // The length is read only after the model is found, so the fallback
                            // below still reads its own length prefix.
                            var length = ReadLength(stream);
                            var nestedBytes = new byte[length];
                            stream.Read(nestedBytes, 0, length);
                            // The nested bytes are decoded by ProtobufService against the model
                            // found by name.
                            return ProtobufService.DeserializeFromProtobuf(nestedModel, nestedBytes);
                        }
                    }
                    // Fallthrough if nested model not found
                    goto case ExpressionVarHolder.KeywordType.ARRAY;

                case ExpressionVarHolder.KeywordType.ARRAY:
                case ExpressionVarHolder.KeywordType.OBJECT:
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    var jsonLength = ReadLength(stream);
                    var jsonBytes = new byte[jsonLength];
                    stream.Read(jsonBytes, 0, jsonLength);
                    var jsonStr = Encoding.UTF8.GetString(jsonBytes);
                    
                    // Text that is not valid JSON comes back as the Base64 of its raw bytes, so a
                    // byte array written by WriteField returns as a Base64 string unless its bytes
                    // happen to form JSON.
                    try
                    {
                        // Objects and arrays come back as Newtonsoft tokens; input that parses to
                        // null, such as "null" or empty text, returns the raw text instead.
                        return JsonConvert.DeserializeObject<object>(jsonStr) ?? jsonStr;
                    }
                    catch
                    {
                        // Return as Base64 string if not valid JSON
                        return Convert.ToBase64String(jsonBytes);
                    }

                default:
                    var defaultLength = ReadLength(stream);
                    var defaultBytes = new byte[defaultLength];
                    stream.Read(defaultBytes, 0, defaultLength);
                    return Encoding.UTF8.GetString(defaultBytes);
            }
        }

        /// <summary>
        /// Advances past a field whose number has no descriptor, using only the wire type from its
        /// tag.
        /// </summary>
        private void SkipField(MemoryStream stream, ProtobufWireType wireType)
        {
            switch (wireType)
            {
                case ProtobufWireType.Varint:
                    ReadVarint(stream);
                    break;
                case ProtobufWireType.Fixed64:
                    // Fixed skips may move past the end; Deserialize's loop then stops, as
                    // Position is no longer below Length.
                    stream.Position += 8;
                    break;
                case ProtobufWireType.LengthDelimited:
                    var length = ReadLength(stream);
                    stream.Position += length;
                    break;
                case ProtobufWireType.Fixed32:
                    stream.Position += 4;
                    break;
                default:
                    // Wire types 3, 4, 6 and 7 cannot be skipped and abort the whole decode.
                    throw new InvalidDataException($"Unknown wire type: {wireType}");
            }
        }

        private static void WriteVarint(MemoryStream stream, ulong value)
        {
            // Emits seven bits per byte, low bits first, with the high bit marking more to come;
            // 300 becomes 0xAC 0x02.
            while (value > 0x7F)
            {
                stream.WriteByte((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        private static int ReadLength(MemoryStream stream)
        {
            var length = ReadVarint(stream);
            // Rejects a length larger than what remains, so buffers are never sized beyond the
            // input; a declared 50 with 10 bytes left throws.
            if (length > (ulong)(stream.Length - stream.Position))
                throw new InvalidDataException("Length-delimited field exceeds remaining data");
            // The check above keeps the value within the remaining stream length, so the cast to
            // int does not overflow.
            return (int)length;
        }

        private static ulong ReadVarint(MemoryStream stream)
        {
            ulong result = 0;
            int shift = 0;
            int b;

            do
            {
                b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("Unexpected end of stream while reading varint");

                // Each byte adds its low seven bits at the next higher position; 0xAC 0x02 gives
                // 44 + 2 × 128 = 300.
                result |= ((ulong)(b & 0x7F)) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);

            return result;
        }

        /// <summary>
        /// Only INT and BOOL use varints and only the double types use fixed64; every other type,
        /// listed or not, is length-delimited.
        /// </summary>
        private static ProtobufWireType GetWireType(ExpressionVarHolder.KeywordType type)
        {
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                    return ProtobufWireType.LengthDelimited;
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return ProtobufWireType.Fixed64;
                case ExpressionVarHolder.KeywordType.INT:
                    return ProtobufWireType.Varint;
                case ExpressionVarHolder.KeywordType.BOOL:
                    return ProtobufWireType.Varint;
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return ProtobufWireType.LengthDelimited;
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return ProtobufWireType.Fixed64;
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    return ProtobufWireType.Fixed64;
                case ExpressionVarHolder.KeywordType.OBJECT:
                    return ProtobufWireType.LengthDelimited;
                case ExpressionVarHolder.KeywordType.ARRAY:
                    return ProtobufWireType.LengthDelimited;
                case ExpressionVarHolder.KeywordType.MODEL:
                    return ProtobufWireType.LengthDelimited;
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    return ProtobufWireType.LengthDelimited;
                default:
                    return ProtobufWireType.LengthDelimited;
            }
        }

        /// <summary>
        /// Maps TalroTix KeywordType to protobuf scalar type
        /// </summary>
        public static string MapToProtoType(ExpressionVarHolder.KeywordType type)
        {
            // Matches GetWireType's choices: int64 and bool are varints, double is fixed64, and
            // every other type maps to "bytes".
            switch (type)
            {
                case ExpressionVarHolder.KeywordType.STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.DOUBLE:
                    return "double";
                case ExpressionVarHolder.KeywordType.INT:
                    return "int64";
                case ExpressionVarHolder.KeywordType.BOOL:
                    return "bool";
                case ExpressionVarHolder.KeywordType.TIME_STRING:
                    return "string";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS:
                    return "double";
                case ExpressionVarHolder.KeywordType.OBJECT:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.ARRAY:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.MODEL:
                    return "bytes";
                case ExpressionVarHolder.KeywordType.MODELARRAY:
                    return "bytes";
                default:
                    return "bytes";
            }
        }

        /// <summary>
        /// Puts an underscore before each uppercase letter after the first and lowercases
        /// everything, so "HTTPCode" becomes "h_t_t_p_code"; null or empty is returned unchanged.
        /// </summary>
        private static string ToSnakeCase(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            var result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (char.IsUpper(name[i]) && i > 0)
                    result.Append('_');
                result.Append(char.ToLowerInvariant(name[i]));
            }
            return result.ToString();
        }

        /// <summary>
        /// Descriptor for a dynamic field
        /// </summary>
        private class FieldDescriptor
        {
            public string Name { get; set; } = "";
            /// <summary>
            /// AddField always sets ProtoType, so this default shows only on descriptors built
            /// elsewhere.
            /// </summary>
            public string ProtoType { get; set; } = "bytes";
            public ExpressionVarHolder.KeywordType Type { get; set; }
            public int FieldNumber { get; set; }
            public bool IsRepeated { get; set; }
            /// <summary>
            /// Read by WriteField and ReadField only when Type is MODEL.
            /// </summary>
            public string NestedModelName { get; set; }
        }
    }
}

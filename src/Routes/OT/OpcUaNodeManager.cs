using TalroTix.Station;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OPC UA node manager for an industrial data route.
    /// It maintains an address space of OT tags whose values track the MQTT topics
    /// they are bound to, and reports value changes as OPC UA data change notifications.
    /// </summary>
    public class OpcUaNodeManager : CustomNodeManager2
    {
        private readonly string _routeName;
        private readonly string _rootFolderName;
        private readonly IEnumerable<OTTag> _tags;
        private readonly Action<OTTag, object> _onExternalWrite;

        private FolderState _rootFolder;

        // MQTT topic -> OPC UA variable
        private readonly ConcurrentDictionary<string, BaseDataVariableState> _topicToVariable = new ConcurrentDictionary<string, BaseDataVariableState>();

        // MQTT topic -> structure members, for OTDataType.STRUCT tags whose value
        // arrives as a single JSON object on one topic and must be decomposed into
        // one OPC UA variable per member
        private readonly ConcurrentDictionary<string, List<StructFieldBinding>> _topicToStructFields = new ConcurrentDictionary<string, List<StructFieldBinding>>();

        /// <summary>
        /// A structure member mapped to its OPC UA address-space variable: the member's
        /// JSON key and its declared type.
        /// </summary>
        private sealed class StructFieldBinding
        {
            public string JsonKey { get; init; } = string.Empty;
            public OTDataType Type { get; init; }
            public BaseDataVariableState Variable { get; init; }
        }

        // dynamically discovered folders keyed by their full topic path
        private readonly ConcurrentDictionary<string, FolderState> _dynamicFolders = new ConcurrentDictionary<string, FolderState>();

        public OpcUaNodeManager(IServerInternal server, ApplicationConfiguration configuration,
            string namespaceUri, string routeName, string rootFolderName,
            IEnumerable<OTTag> tags, Action<OTTag, object> onExternalWrite)
            : base(server, configuration, namespaceUri)
        {
            _routeName = routeName;
            _rootFolderName = rootFolderName;
            _tags = tags;
            _onExternalWrite = onExternalWrite;

            // Node ids are assigned through this manager, which the custom NodeIds below rely on.
            SystemContext.NodeIdFactory = this;
        }

        /// <summary>
        /// Builds the static address space: a root folder holding one variable per tag.
        /// </summary>
        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (Lock)
            {
                if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out IList<IReference> references))
                {
                    externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
                }

                _rootFolder = new FolderState(null)
                {
                    SymbolicName = _rootFolderName,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    TypeDefinitionId = ObjectTypeIds.FolderType,
                    NodeId = new NodeId(_rootFolderName, NamespaceIndex),
                    BrowseName = new QualifiedName(_rootFolderName, NamespaceIndex),
                    DisplayName = _rootFolderName,
                    EventNotifier = EventNotifiers.None
                };

                // Both directions of the Organizes link are needed: the inverse on the folder, and
                // the forward reference from the standard Objects folder so clients can browse to
                // it.
                _rootFolder.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, _rootFolder.NodeId));

                foreach (var tag in _tags)
                {
                    CreateTagVariable(tag);
                }

                // Only the root is registered here. Tag variables and struct members are children
                // created earlier, so they must be attached before this call.
                AddPredefinedNode(SystemContext, _rootFolder);
            }
        }

        private void CreateTagVariable(OTTag tag)
        {
            // a struct tag has no values of its own: its value is assembled from one
            // variable per structure member, all fed from the tag's topic
            if (tag.DataType == OTDataType.STRUCT)
            {
                CreateStructNode(tag);
                return;
            }

            // the node id is the tag's address, or its path under the root folder
            var nodeId = !string.IsNullOrEmpty(tag.Address)
                ? tag.Address
                : _rootFolderName + "/" + tag.Name;

            // A tag counts as an array if either the IsArray flag or the ARRAY type is set. Either
            // way the OPC UA data type comes from the element type, not from ARRAY.
            var arrayDataType = tag.IsArray || tag.DataType == OTDataType.ARRAY;

            var variable = new BaseDataVariableState(_rootFolder)
            {
                SymbolicName = tag.Name,
                ReferenceTypeId = ReferenceTypeIds.HasComponent,
                TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                NodeId = new NodeId(nodeId, NamespaceIndex),
                BrowseName = new QualifiedName(tag.Name, NamespaceIndex),
                DisplayName = tag.Name,
                Description = tag.Description ?? string.Empty,
                DataType = arrayDataType ? GetOpcUaDataTypeId(tag.ArrayElementType) : GetOpcUaDataTypeId(tag.DataType),
                ValueRank = arrayDataType ? ValueRanks.OneDimension : ValueRanks.Scalar,
                Value = null,
                StatusCode = StatusCodes.BadWaitingForInitialData,
                Timestamp = DateTime.UtcNow,
                Historizing = false
            };

            if (arrayDataType)
            {
                // A negative ArraySize is clamped to 0, which OPC UA reads as an unknown length
                // for that dimension.
                variable.ArrayDimensions = new ReadOnlyList<uint>(new[] { (uint)Math.Max(tag.ArraySize, 0) });
            }

            byte accessLevel = AccessLevels.CurrentRead;
            if (tag.Writable)
            {
                accessLevel |= AccessLevels.CurrentWrite;
                var capturedTag = tag;
                // The tag is captured per iteration, so each variable forwards writes under its
                // own tag. The raw client value is passed on with no coercion to the tag type.
                variable.OnSimpleWriteValue = (context, node, ref value) => HandleExternalWrite(capturedTag, value);
            }

            variable.AccessLevel = accessLevel;
            variable.UserAccessLevel = accessLevel;

            _rootFolder.AddChild(variable);

            if (!string.IsNullOrEmpty(tag.SourceTopic))
            {
                // Tags without a SourceTopic still appear but never leave
                // BadWaitingForInitialData. A duplicate topic keeps only the last tag's variable.
                _topicToVariable[tag.SourceTopic] = variable;
            }
        }

        /// <summary>
        /// Builds a struct tag as an OPC UA object node with one variable per structure
        /// member, and registers every member under the tag's topic for in-place
        /// decomposition of inbound JSON payloads.
        /// </summary>
        private void CreateStructNode(OTTag tag)
        {
            var nodeId = !string.IsNullOrEmpty(tag.Address)
                ? tag.Address
                : _rootFolderName + "/" + tag.Name;

            // the struct object is a plain container of its members' variables
            var structNode = new BaseObjectState(_rootFolder)
            {
                SymbolicName = tag.Name,
                ReferenceTypeId = ReferenceTypeIds.HasComponent,
                TypeDefinitionId = ObjectTypeIds.BaseObjectType,
                NodeId = new NodeId(nodeId, NamespaceIndex),
                BrowseName = new QualifiedName(tag.Name, NamespaceIndex),
                DisplayName = tag.Name,
                Description = tag.Description ?? string.Empty,
                EventNotifier = EventNotifiers.None
            };
            _rootFolder.AddChild(structNode);

            byte accessLevel = AccessLevels.CurrentRead;
            if (tag.Writable)
            {
                accessLevel |= AccessLevels.CurrentWrite;
            }

            var bindings = new List<StructFieldBinding>();
            foreach (var field in ParseStructFields(tag.StructFieldDefinitions))
            {
                string jsonKey = field.Name;
                var memberType = field.Type;
                var variable = new BaseDataVariableState(structNode)
                {
                    SymbolicName = jsonKey,
                    ReferenceTypeId = ReferenceTypeIds.HasComponent,
                    TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                    NodeId = new NodeId(nodeId + "." + jsonKey, NamespaceIndex),
                    BrowseName = new QualifiedName(jsonKey, NamespaceIndex),
                    DisplayName = jsonKey,
                    DataType = GetOpcUaDataTypeId(memberType),
                    ValueRank = ValueRanks.Scalar,
                    AccessLevel = accessLevel,
                    UserAccessLevel = accessLevel,
                    Value = null,
                    StatusCode = StatusCodes.BadWaitingForInitialData,
                    Timestamp = DateTime.UtcNow,
                    Historizing = false
                };
                structNode.AddChild(variable);

                bindings.Add(new StructFieldBinding { JsonKey = jsonKey, Type = memberType, Variable = variable });
            }

            if (tag.Writable)
            {
                var capturedTag = tag;
                var capturedBindings = bindings;
                foreach (var binding in bindings)
                {
                    // The member key is copied per binding so each closure knows which member was
                    // written. All closures share one bindings list, so a write reads its
                    // siblings' current values.
                    var writtenKey = binding.JsonKey;
                    binding.Variable.OnSimpleWriteValue = (context, node, ref value) =>
                        HandleStructFieldWrite(capturedTag, capturedBindings, writtenKey, value);
                }
            }

            if (!string.IsNullOrEmpty(tag.SourceTopic))
            {
                // A later tag with the same SourceTopic replaces this binding list. Its nodes stay
                // in the address space but no longer update.
                _topicToStructFields[tag.SourceTopic] = bindings;
            }
        }

        /// <summary>
        /// Publishes a client write on a single struct member back to the device as the
        /// whole struct. The written member carries the new value; every other member
        /// is read back from its variable, so the serialised payload carries one
        /// snapshot of the struct.
        /// </summary>
        private ServiceResult HandleStructFieldWrite(OTTag tag, List<StructFieldBinding> bindings, string writtenKey, object writtenValue)
        {
            try
            {
                var fields = new List<(string Name, object Value)>(bindings.Count);
                foreach (var binding in bindings)
                {
                    // Siblings are read from their variables. A member that has not yet received a
                    // value is still null and is left out of the published object by
                    // SerializeStructPayload.
                    object value = string.Equals(binding.JsonKey, writtenKey, StringComparison.Ordinal)
                        ? writtenValue
                        : binding.Variable.Value;
                    fields.Add((binding.JsonKey, value));
                }

                // The whole struct is published as JSON text, not the single member. The written
                // variable's own value is not set here.
                _onExternalWrite?.Invoke(tag, SerializeStructPayload(fields));
                return ServiceResult.Good;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, $"CalrorelNodeManager ({_routeName})", "HandleStructFieldWrite",
                    $"Failed to publish client write on struct tag '{tag.Name}' field '{writtenKey}': {ex.Message}").Wait();
                return new ServiceResult(StatusCodes.BadInternalError);
            }
        }

        /// <summary>
        /// Invoked when an OPC UA client writes a value directly on a writable tag;
        /// forwards the value through the route's write callback.
        /// </summary>
        private ServiceResult HandleExternalWrite(OTTag tag, object value)
        {
            try
            {
                _onExternalWrite?.Invoke(tag, value);
                return ServiceResult.Good;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, $"CalrorelNodeManager ({_routeName})", "HandleExternalWrite",
                    $"Failed to publish client write on tag '{tag.Name}': {ex.Message}").Wait();
                return new ServiceResult(StatusCodes.BadInternalError);
            }
        }

        /// <summary>
        /// Updates the OPC UA variable bound to an MQTT topic with a new device value.
        /// For array tags the payload is a JSON array; for scalars the raw payload is coerced
        /// to the tag's declared type.
        /// </summary>
        public void UpdateTagValue(OTTag tag, string payload)
        {
            if (tag.DataType == OTDataType.STRUCT)
            {
                UpdateStructValue(tag, payload);
                return;
            }

            // An unbound or unknown topic is ignored silently. Coercion failures below are not
            // caught and reach the caller.
            if (string.IsNullOrEmpty(tag.SourceTopic) || !_topicToVariable.TryGetValue(tag.SourceTopic, out var variable))
            {
                return;
            }

            object value = tag.IsArray || tag.DataType == OTDataType.ARRAY
                ? CoerceArray(tag.ArrayElementType, payload)
                : CoercePayload(tag.DataType, payload);

            SetVariableValue(variable, value);
        }

        /// <summary>
        /// Decomposes a struct tag's JSON payload into its member variables. Each member
        /// is looked up in the payload by its name, ignoring case; a missing or null key
        /// leaves that member's variable untouched.
        /// </summary>
        private void UpdateStructValue(OTTag tag, string payload)
        {
            if (string.IsNullOrEmpty(tag.SourceTopic) || !_topicToStructFields.TryGetValue(tag.SourceTopic, out var bindings))
            {
                return;
            }

            // A non-object or empty payload throws here before any member is touched, so the
            // struct stays all-or-nothing on bad JSON.
            var document = JObject.Parse(payload?.Trim() ?? string.Empty);

            foreach (var binding in bindings)
            {
                // Members are matched by key ignoring case. A missing or null key leaves the
                // member's last value and status as they were.
                if (!document.TryGetValue(binding.JsonKey, StringComparison.OrdinalIgnoreCase, out var field) ||
                    field.Type == JTokenType.Null)
                {
                    continue;
                }

                SetVariableValue(binding.Variable, CoercePayload(binding.Type, JTokenToInvariantString(field)));
            }
        }

        /// <summary>
        /// Updates (or creates) a dynamically discovered node whose topic has no defined
        /// tag binding: the address space mirrors whatever the route publishes.
        /// </summary>
        public void UpdateDynamicNode(string topic, string payload)
        {
            // Fast path without the lock. It runs only when the topic already has a node, so only
            // new topics pay for the lock and the folder build.
            if (_topicToVariable.TryGetValue(topic, out var existing))
            {
                // coerce to the variable's pinned data type, never to a payload-inferred
                // guess, so a later payload cannot change an existing node's type
                object coerced = CoerceToPinnedType(existing.DataType, payload);
                SetVariableValue(existing, coerced);
                return;
            }

            lock (Lock)
            {
                // Checked again under the lock: two payloads for a new topic can both miss the
                // fast path, and only the first may create the node.
                if (_topicToVariable.TryGetValue(topic, out existing))
                {
                    SetVariableValue(existing, CoerceToPinnedType(existing.DataType, payload));
                    return;
                }

                var segments = topic.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0)
                {
                    return;
                }

                // build folders for each leading segment underneath the root folder
                var parentFolder = EnsureDynamicFolderChain(segments);

                // The type is inferred once, from the first payload, and then pinned. "true" gives
                // Boolean, "22.5" or "1e3" gives Double, anything else gives String. A first
                // payload of "1" therefore pins Double, not Boolean.
                object value = InferDynamicValue(payload, out NodeId dataType);

                var variable = new BaseDataVariableState(parentFolder)
                {
                    SymbolicName = segments[segments.Length - 1],
                    ReferenceTypeId = ReferenceTypeIds.HasComponent,
                    TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                    // A folder made earlier for a deeper topic may already hold this path as its id;
                    // the variable then takes a generated id.
                    NodeId = _dynamicFolders.ContainsKey(topic) ? new NodeId(Guid.NewGuid(), NamespaceIndex) : new NodeId(topic, NamespaceIndex),
                    BrowseName = new QualifiedName(segments[segments.Length - 1], NamespaceIndex),
                    DisplayName = segments[segments.Length - 1],
                    DataType = dataType,
                    ValueRank = ValueRanks.Scalar,
                    AccessLevel = AccessLevels.CurrentRead,
                    UserAccessLevel = AccessLevels.CurrentRead,
                    Value = value,
                    StatusCode = StatusCodes.Good,
                    Timestamp = DateTime.UtcNow
                };

                parentFolder.AddChild(variable);
                // Dynamic nodes are added after the address space is built, so each one is
                // registered on its own. Registering only the root would not make later children
                // browsable by NodeId.
                AddPredefinedNode(SystemContext, variable);
                _topicToVariable[topic] = variable;
            }
        }

        private FolderState EnsureDynamicFolderChain(string[] segments)
        {
            FolderState parent = _rootFolder;
            string path = string.Empty;

            // The last segment is the variable itself, so folders are made only for
            // segments[0..Length-2]. A one-segment topic returns the root folder.
            for (int i = 0; i < segments.Length - 1; i++)
            {
                path = i == 0 ? segments[0] : path + "/" + segments[i];

                if (_dynamicFolders.TryGetValue(path, out var folder))
                {
                    parent = folder;
                    continue;
                }

                var newFolder = new FolderState(parent)
                {
                    SymbolicName = segments[i],
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    TypeDefinitionId = ObjectTypeIds.FolderType,
                    // The path is the node id unless a variable already holds it (a value published on
                    // this very topic); the folder then takes a generated id.
                    NodeId = _topicToVariable.TryGetValue(path, out var clash) && clash.NodeId == new NodeId(path, NamespaceIndex)
                        ? new NodeId(Guid.NewGuid(), NamespaceIndex)
                        : new NodeId(path, NamespaceIndex),
                    BrowseName = new QualifiedName(segments[i], NamespaceIndex),
                    DisplayName = segments[i],
                    EventNotifier = EventNotifiers.None
                };

                parent.AddChild(newFolder);
                AddPredefinedNode(SystemContext, newFolder);
                _dynamicFolders[path] = newFolder;

                parent = newFolder;
            }

            return parent;
        }

        private void SetVariableValue(BaseDataVariableState variable, object value)
        {
            lock (Lock)
            {
                // Change suppression: an equal value on a Good variable raises no notification. A
                // variable still at BadWaitingForInitialData always takes its first value, even a
                // null one. Equals compares boxed values, so arrays never match by content and
                // every array payload notifies again.
                if (variable.Value != null && variable.Value.Equals(value) && variable.StatusCode == StatusCodes.Good)
                {
                    return;
                }

                variable.Value = value;
                variable.StatusCode = StatusCodes.Good;
                variable.Timestamp = DateTime.UtcNow;
                // ClearChangeMasks is what reports the change to monitored items. Without it a new
                // value would sit in the node and subscribed clients would not see it.
                variable.ClearChangeMasks(SystemContext, false);
            }
        }

        /// <summary>
        /// Coerces a device-supplied raw payload into the native type declared for the tag.
        /// A JSON object envelope with a "value" member is unwrapped first; types without
        /// a native mapping are returned as the trimmed text.
        /// </summary>
        internal static object CoercePayload(OTDataType dataType, string payload)
        {
            payload = payload?.Trim() ?? string.Empty;

            // some equipment wraps scalars in a JSON envelope, e.g. {"value":22.5}
            if (payload.StartsWith("{"))
            {
                try
                {
                    var obj = JObject.Parse(payload);
                    if (obj.TryGetValue("value", StringComparison.OrdinalIgnoreCase, out var inner))
                    {
                        payload = JTokenToInvariantString(inner);
                    }
                }
                catch
                {
                    // leave the payload untouched if it is not parseable JSON
                }
            }

            return dataType switch
            {
                OTDataType.BOOL => payload == "1" ? true : (payload == "0" ? false : bool.Parse(payload)),
                OTDataType.INT8 => sbyte.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.UINT8 => byte.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.INT16 => short.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.UINT16 or OTDataType.WORD => ushort.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.INT32 or OTDataType.TIME => int.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.UINT32 or OTDataType.DWORD => uint.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.INT64 => long.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.UINT64 or OTDataType.LWORD => ulong.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.FLOAT => float.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.DOUBLE => double.Parse(payload, CultureInfo.InvariantCulture),
                OTDataType.DATE or OTDataType.DATETIME => DateTime.Parse(payload, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                _ => payload
            };
        }

        /// <summary>
        /// Coerces a device-supplied JSON array payload into a typed array matching the
        /// tag's array element type.
        /// </summary>
        internal static Array CoerceArray(OTDataType elementType, string payload)
        {
            payload = payload?.Trim() ?? string.Empty;

            JArray jArray;
            if (payload.StartsWith("{"))
            {
                // Unlike CoercePayload, an envelope here must hold a "value" array, or the call
                // throws. A bare JSON array is parsed directly.
                var obj = JObject.Parse(payload);
                if (obj.TryGetValue("value", StringComparison.OrdinalIgnoreCase, out var inner) && inner is JArray innerArray)
                {
                    jArray = innerArray;
                }
                else
                {
                    throw new FormatException("Array tag payload object has no 'value' array member.");
                }
            }
            else
            {
                jArray = JArray.Parse(payload);
            }

            object[] elements = new object[jArray.Count];
            for (int i = 0; i < jArray.Count; i++)
            {
                // Elements go through the scalar path, so each one may itself be a {"value":...}
                // envelope. A null element becomes "" and fails numeric parsing.
                elements[i] = CoercePayload(elementType, JTokenToInvariantString(jArray[i]));
            }

            return BuildTypedArray(elementType, elements);
        }

        /// <summary>
        /// Renders a JSON token as its invariant-culture scalar text: JValue primitives
        /// unwrap to the raw value (null to an empty string). Composite tokens (nested
        /// objects, arrays) keep their compact JSON text.
        /// </summary>
        private static string JTokenToInvariantString(JToken token)
        {
            // Invariant culture keeps 22.5 as "22.5" whatever the host locale, so the invariant
            // Parse calls read it back.
            return token is JValue jValue
                ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture) ?? string.Empty
                : token.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static Array BuildTypedArray(OTDataType elementType, object[] elements)
        {
            switch (elementType)
            {
                case OTDataType.BOOL: return CopyTo(new bool[elements.Length], elements);
                case OTDataType.INT8: return CopyTo(new sbyte[elements.Length], elements);
                case OTDataType.UINT8: return CopyTo(new byte[elements.Length], elements);
                case OTDataType.INT16: return CopyTo(new short[elements.Length], elements);
                case OTDataType.UINT16: case OTDataType.WORD: return CopyTo(new ushort[elements.Length], elements);
                case OTDataType.INT32: case OTDataType.TIME: return CopyTo(new int[elements.Length], elements);
                case OTDataType.UINT32: case OTDataType.DWORD: return CopyTo(new uint[elements.Length], elements);
                case OTDataType.INT64: return CopyTo(new long[elements.Length], elements);
                case OTDataType.UINT64: case OTDataType.LWORD: return CopyTo(new ulong[elements.Length], elements);
                case OTDataType.FLOAT: return CopyTo(new float[elements.Length], elements);
                case OTDataType.DOUBLE: return CopyTo(new double[elements.Length], elements);
                case OTDataType.DATE: case OTDataType.DATETIME: return CopyTo(new DateTime[elements.Length], elements);
                default: return CopyTo(new string[elements.Length], elements);
            }
        }

        private static T[] CopyTo<T>(T[] target, object[] elements)
        {
            for (int i = 0; i < elements.Length; i++)
            {
                // The elements already have the target type from CoercePayload, so ChangeType only
                // unboxes. The shared default branch makes string elements for every unmapped
                // type.
                target[i] = (T)Convert.ChangeType(elements[i], typeof(T), CultureInfo.InvariantCulture);
            }
            return target;
        }

        /// <summary>
        /// Parses a structure tag's field definitions: colon-separated entries with a
        /// comma between entries. The first part is the member's name; the type is the
        /// second part, or the third part when an entry has three or more parts.
        /// Field order is declaration order. Entries without at least two parts are skipped.
        /// </summary>
        internal static List<(string Name, OTDataType Type)> ParseStructFields(string definitions)
        {
            var fields = new List<(string Name, OTDataType Type)>();
            if (string.IsNullOrWhiteSpace(definitions))
            {
                return fields;
            }

            foreach (var entry in definitions.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Empty parts are dropped, so "a::REAL" has two parts. With three or more parts
                // the third is the type: "speed:x:REAL" has type REAL, and any parts after that
                // are ignored.
                var parts = entry.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }

                var typeName = parts.Length == 2 ? parts[1] : parts[2];
                fields.Add((parts[0].Trim(), ParseStructFieldType(typeName.Trim())));
            }

            return fields;
        }

        /// <summary>
        /// Maps a structure member's type name to a route data type. IEC 61131-3
        /// aliases are accepted alongside the C-style names; DWORD, LWORD and WORD
        /// map onto UINT32/UINT64/UINT16. An unrecognised member type is carried
        /// as a string rather than rejected.
        /// </summary>
        private static OTDataType ParseStructFieldType(string typeName)
        {
            return typeName.ToUpperInvariant() switch
            {
                "BOOL" or "BOOLEAN" => OTDataType.BOOL,
                "SINT" or "INT8" => OTDataType.INT8,
                "BYTE" or "USINT" or "UINT8" => OTDataType.UINT8,
                "INT16" or "SHORT" or "INT" => OTDataType.INT16,
                "UINT" or "WORD" or "UINT16" => OTDataType.UINT16,
                "DINT" or "INT32" => OTDataType.INT32,
                "UDINT" or "DWORD" or "UINT32" => OTDataType.UINT32,
                "LINT" or "INT64" => OTDataType.INT64,
                "LWORD" or "ULINT" or "UINT64" => OTDataType.UINT64,
                "REAL" or "FLOAT" => OTDataType.FLOAT,
                "LREAL" or "DOUBLE" => OTDataType.DOUBLE,
                "STRING" => OTDataType.STRING,
                _ => OTDataType.STRING
            };
        }

        /// <summary>
        /// Serialises an ordered set of struct members into a compact JSON object,
        /// each member under its name. Members without a value are left out.
        /// </summary>
        internal static string SerializeStructPayload(IReadOnlyList<(string Name, object Value)> fields)
        {
            var json = new JObject();
            foreach (var field in fields)
            {
                if (field.Value != null)
                {
                    // FromObject turns a DateTime or float through Newtonsoft's default
                    // serialiser, so its output is the device-side format.
                    json[field.Name] = JToken.FromObject(field.Value);
                }
            }

            return json.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Coerces a raw payload to the C# type matching the variable's PINNED OPC UA
        /// data type. Used for topics that already have a node - the payload never
        /// re-decides a variable's type.
        /// </summary>
        private static object CoerceToPinnedType(NodeId pinnedDataType, string payload)
        {
            payload = payload?.Trim() ?? string.Empty;

            // Must stay in step with InferDynamicValue: only Boolean, Double and String are ever
            // pinned for dynamic nodes. A payload that does not parse under the pinned type throws
            // here, and the caller sees the error.
            if (pinnedDataType == DataTypeIds.Boolean)
            {
                return payload == "1" ? true
                    : payload == "0" ? false
                    : bool.Parse(payload);
            }

            if (pinnedDataType == DataTypeIds.Double)
            {
                return double.Parse(payload, CultureInfo.InvariantCulture);
            }

            // String-pinned nodes take the trimmed text as is, so a later numeric payload stays a
            // string.
            return payload;
        }

        private static object InferDynamicValue(string payload, out NodeId dataType)
        {
            payload = payload?.Trim() ?? string.Empty;

            if (bool.TryParse(payload, out bool boolValue))
            {
                dataType = DataTypeIds.Boolean;
                return boolValue;
            }

            if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
            {
                dataType = DataTypeIds.Double;
                return doubleValue;
            }

            dataType = DataTypeIds.String;
            return payload;
        }

        /// <summary>
        /// Must cover the same types as CoercePayload and BuildTypedArray. Otherwise a variable's
        /// declared DataType and the CLR type of its value disagree. Unmapped types, STRING
        /// included, become String.
        /// </summary>
        internal static NodeId GetOpcUaDataTypeId(OTDataType dataType) => dataType switch
        {
            OTDataType.BOOL => DataTypeIds.Boolean,
            OTDataType.INT8 => DataTypeIds.SByte,
            OTDataType.UINT8 => DataTypeIds.Byte,
            OTDataType.INT16 => DataTypeIds.Int16,
            OTDataType.UINT16 => DataTypeIds.UInt16,
            OTDataType.WORD => DataTypeIds.UInt16,
            OTDataType.INT32 => DataTypeIds.Int32,
            OTDataType.TIME => DataTypeIds.Int32,
            OTDataType.UINT32 => DataTypeIds.UInt32,
            OTDataType.DWORD => DataTypeIds.UInt32,
            OTDataType.INT64 => DataTypeIds.Int64,
            OTDataType.UINT64 => DataTypeIds.UInt64,
            OTDataType.LWORD => DataTypeIds.UInt64,
            OTDataType.FLOAT => DataTypeIds.Float,
            OTDataType.DOUBLE => DataTypeIds.Double,
            OTDataType.DATETIME => DataTypeIds.DateTime,
            OTDataType.DATE => DataTypeIds.DateTime,
            _ => DataTypeIds.String,
        };
    }
}

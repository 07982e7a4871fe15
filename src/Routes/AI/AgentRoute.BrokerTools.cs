/*
 * Builds, for one agent session, the catalogue of broker tools offered to a function-calling
 * model. The catalogue is a list of anonymous objects, each with type "function", a name, a
 * description and a JSON Schema for its arguments. The session's mode, read once through
 * IsInsightMode, splits the catalogue. Insight sessions get lookups, visualization and
 * inspect-only error and trace tools. Other sessions can also get publishing, add/remove deploy
 * tools, approvals, credential forms and Python tools. ArtifactFormat, BrokerToolsEnabled and a
 * Python availability check gate further groups, and entries are appended in a fixed order to one
 * list that is returned.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using TalroTix.Routes.Base;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace TalroTix.Routes.AI;

public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
{
    /// <summary>
    /// Returns a new list on every call, so no state is shared between sessions or calls. The
    /// result depends on three inputs: the mode of sessionId, the two _config values ArtifactFormat
    /// and BrokerToolsEnabled, and PythonExecutor.IsPythonAvailable(). With every gate open, agent
    /// mode yields 37 entries and insight mode yields 19. With every gate closed, agent mode yields
    /// 26 and insight mode yields 13. The list is built here but never executed here; each entry
    /// only declares a name, a description and an argument schema.
    /// </summary>
    private List<object> GetBuiltInBrokerTools(string sessionId)
    {
        // Evaluated once and reused by every mode-dependent branch below. This keeps the tool set,
        // the trace enum and the description texts consistent within one call, even if the
        // session's mode were to change while the list is being built.
        var isInsight = IsInsightMode(sessionId);
        // These nine entries are the base for both modes: skill loading, route templates, topic
        // listing and reading, the four list_* inventories, and camera capture. None of them takes
        // a definition or deploys anything. Every later branch appends to this same list instance.
        var readOnlyFunctions = new List<object>
        {
            new
            {
                // Every entry follows this shape, and each parameters block is a JSON Schema
                // object. The argument names sit as keys in a Dictionary, so they appear exactly
                // as written, for example "name" or "wait_seconds". A required array lists the
                // arguments the model must supply. An empty array, as used by the list_* tools,
                // means every argument is optional or there are none.
                type = "function",
                function = new
                {
                    name = "broker.load_skill",
                    description = "Load detailed LOT syntax instructions for writing actions, models, routes, rules, or Python scripts. ALWAYS call this before using broker.add_action, broker.add_model, broker.add_route, broker.add_rule, or broker.add_python to get correct syntax.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["name"] = new { type = "string", description = "Skill to load: 'lot-actions', 'lot-models', 'lot-routes', 'lot-rules', 'python-scripts', 'hub-hyperlinks', etc." }
                        },
                        required = new[] { "name" }
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.get_route_template",
                    description = "Get the authoritative LOT template for a specific route type. Returns the exact syntax with all available config settings and parameter metadata. Use this BEFORE writing a DEFINE ROUTE block to ensure correct syntax. Parameter placeholders use the format #Name,type,Description,regex,required# — replace each placeholder with a real value.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["route_type"] = new { type = "string", description = "Route type to get the template for (e.g. POSTGRESQL, MODBUS_TCP, SIEMENS_S7, OPCUA, ETHERNETIP, MCP, LLM, AGENT, REST_API, MONGODB, EMAIL, etc.)." }
                        },
                        required = new[] { "route_type" }
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.list_topics",
                    description = "List MQTT topics the broker knows about, with their last payloads. Each entry has a 'source' field: 'cache' (subscribed by some LOT artifact, payload is authoritative for triggers) or 'observed' (broker has seen the topic flow through but no LOT artifact subscribes — payload is informational, last_seen_utc included). $SYS topics are excluded from the observed cache. Use 'filter' to narrow results by topic prefix.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["filter"] = new { type = "string", description = "Optional topic prefix filter (e.g. 'sensors/'). If omitted, all topics are returned." }
                        },
                        required = new string[0]
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.get_topic_payload",
                    description = "Get the current payload of a specific MQTT topic. Resolution order: LOT cache -> wide observed-topics cache (any topic the broker has ever processed) -> broker's retained-message store -> wait up to wait_seconds for the next live publish. Returns { topic, payload, source } where source is 'cache' | 'observed' | 'retained' | 'live' | 'timeout' | 'miss'. Works for any topic, including ones published once with retain=false.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["topic"] = new { type = "string", description = "The MQTT topic to read (e.g. 'sensors/temperature/value'). Exact match only — no '+' or '#' wildcards." },
                            ["wait_seconds"] = new { type = "integer", description = "How long to wait for a live publish if the cache + retained store both miss. Default 5, max 30. Use 0 to skip the live wait (cache + retained only)." }
                        },
                        required = new[] { "topic" }
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.list_routes",
                    description = "List all routes configured in the broker with their name, type, connection health (Green/Yellow/Red), events, and mappings. Use this to discover available database, OT, and API integrations before querying or triggering events.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object> { },
                        required = new string[0]
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.list_actions",
                    description = "List all LOT actions deployed in the broker with their name and trigger type (CYCLIC, TOPIC_PUBLISH, TOPIC_PUBLISH_CHANGED, DATE_TIME, CALLED). Route-event handlers are excluded — those appear under broker.list_routes. Use this to discover user-defined automation logic before adding or removing an action.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object> { },
                        required = new string[0]
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.list_models",
                    description = "List all LOT models deployed in the broker with their name and base MQTT topic. Use this to understand how raw MQTT topics are projected into structured records.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object> { },
                        required = new string[0]
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.list_rules",
                    description = "List all LOT permission rules with their name, scope (Subscribe / Publish / SystemConfiguration / ...), and priority. Use this to inspect the broker's MQTT authorization model.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object> { },
                        required = new string[0]
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.capture_image",
                    description = "Capture a single image frame from a camera or video source. The image is returned for visual analysis. Use this to inspect what a camera sees.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["topic"] = new { type = "string", description = "The MQTT topic where the camera publishes frames (e.g. 'factory/camera/frame')." }
                        },
                        required = new[] { "topic" }
                    }
                }
            },
        };

        // Assigned in both branches below, and in both cases to the readOnlyFunctions instance.
        // The name tools marks the point from which mode- and config-dependent entries are added.
        List<object> tools;
        // Agent mode: the first mode-dependent block. It appends publish_topic and then eight
        // definition and removal tools (add/remove for route, action, model and rule). After this
        // block, the list holds 18 entries, against 9 in insight mode.
        if (!isInsight)
        {
            // This is a reference to the same list, not a copy. Every Add below therefore also
            // grows readOnlyFunctions, and from this point that name no longer describes the
            // contents. This is harmless only because the list is local to this call.
            tools = readOnlyFunctions;
            // publish_topic is added on its own before the mutating group. It takes a topic and a
            // payload, both required and both plain strings, so any JSON payload arrives as text.
            // It sits outside insight mode, which has no tool for writing to MQTT.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.publish_topic",
                    description = "Publish a message payload to an MQTT topic. Use this to trigger LOT actions or route events listening on that topic.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["topic"] = new { type = "string", description = "The MQTT topic to publish to." },
                            ["payload"] = new { type = "string", description = "The message payload to publish." }
                        },
                        required = new[] { "topic", "payload" }
                    }
                }
            });
            // ── Mutating tools (agent mode only) ─────────────────────
            tools.AddRange(new object[]
            {
                new
                {
                    // The four add_* entries each take a single required "definition" string
                    // holding a full LOT block. The four remove_* entries each take a single
                    // required "name". The order is route, action, model, rule, with each add
                    // followed by its remove. The text in each description refers to the matching
                    // load_skill skill, so those names should stay in step with what
                    // broker.load_skill accepts.
                    type = "function",
                    function = new
                    {
                        name = "broker.add_route",
                        description = "Add a new route to the broker using LOT syntax. Call broker.load_skill('lot-routes') first for correct syntax. Supported types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MODBUS_TCP, SIEMENS_S7, OPCUA, ETHERNETIP, REST_API, MCP, LLM, AGENT, EMAIL, MQTT_BRIDGE, and more.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["definition"] = new { type = "string", description = "Full LOT route definition. Format: DEFINE ROUTE \"<name>\" WITH TYPE <TYPE> followed by ADD <CONFIG_TYPE> with settings, then ADD EVENT/MAPPING blocks. Use GET ENV/GET SECRET for sensitive values." }
                            },
                            required = new[] { "definition" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_route",
                        description = "Remove an existing route from the broker by name. This stops the route, disconnects from the external system, and removes all its events and mappings.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "The name of the route to remove (case-insensitive). Use broker.list_routes to see available routes." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.add_action",
                        description = "Add a new LOT action to the broker. Call broker.load_skill('lot-actions') first for correct syntax. Actions automate logic triggered by MQTT topics (ON TOPIC), timers (ON EVERY), startup (ON START), or other actions (CALLED). Pass exactly ONE DEFINE ACTION block per call. To deploy multiple actions, call broker.add_action separately for each one - never bundle multiple DEFINE ACTION blocks into a single definition string. After each call, run broker.action_errors to verify it compiled before deploying the next one.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["definition"] = new { type = "string", description = "Full LOT action definition - exactly ONE DEFINE ACTION block. Format: DEFINE ACTION \"<name>\" followed by trigger (ON EVERY/ON TOPIC/ON START) DO, then indented body with SET, GET TOPIC, PUBLISH TOPIC, IF/THEN, CALL PYTHON, etc. For multiple actions, make multiple broker.add_action calls - one per action." }
                            },
                            required = new[] { "definition" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_action",
                        description = "Remove an existing action from the broker by name. This stops any running timers or topic triggers associated with the action.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "The name of the action to remove (as defined in DEFINE ACTION \"<name>\")." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.add_model",
                        description = "Add a new LOT model to the broker. Call broker.load_skill('lot-models') first for correct syntax. Models map MQTT topics to structured data schemas with typed fields (STRING, INT, DOUBLE, BOOL, ARRAY), triggers, and optional database storage.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["definition"] = new { type = "string", description = "Full LOT model definition. Format: DEFINE MODEL \"<name>\" WITH TOPIC \"<base_topic>\" followed by ADD <TYPE> \"<field>\" WITH TOPIC/VALUE lines. Use AS TRIGGER on fields that should re-trigger the model. Use COLLAPSED for single-JSON output." }
                            },
                            required = new[] { "definition" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_model",
                        description = "Remove an existing model from the broker by name. This stops any topic subscriptions and storage bindings associated with the model.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "The name of the model to remove (as defined in DEFINE MODEL \"<name>\")." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.add_rule",
                        description = "Add a new LOT permission rule to the broker. Call broker.load_skill('lot-rules') first for correct syntax. Rules control MQTT topic access with ALLOW/DENY based on user identity, permissions, and topic patterns.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["definition"] = new { type = "string", description = "Full LOT rule definition. Format: DEFINE RULE \"<name>\" WITH PRIORITY <N> FOR <scope> [TO TOPIC \"<pattern>\"] followed by IF/THEN ALLOW/DENY blocks. Scopes: Subscribe, Publish, SystemConfiguration, etc." }
                            },
                            required = new[] { "definition" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_rule",
                        description = "Remove an existing permission rule from the broker by name. The rule is immediately deactivated.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "The name of the rule to remove (as defined in DEFINE RULE \"<name>\")." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
            });
        }
        else
        {
            // Insight mode keeps only the nine base entries at this point. There is no
            // publish_topic and no add/remove tool for routes, actions, models or rules. Later
            // blocks may still add visualization, trace and error tools.
            tools = readOnlyFunctions;
        }

        // ── Interactive artifacts ──
        // Lets the user see (and intervene in) what the agent is doing.
        if (_config.ArtifactFormat.Equals("tool", StringComparison.OrdinalIgnoreCase))
        {
            // Interactive artifact tools are offered only when ArtifactFormat equals "tool",
            // compared without regard to case, so "Tool" and "TOOL" also match. Any other value
            // skips this whole block in both modes, leaving out create_artifact, show_option_list,
            // show_progress and show_code, plus the two agent-only cards. create_artifact requires
            // title, code and description, and its code is a self-contained HTML string.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.create_artifact",
                    description = "Create a custom HTML artifact when no other tool fits. Use broker.show_code, broker.show_progress, broker.show_approval, or broker.show_option_list first if the use case matches.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["title"] = new { type = "string", description = "Title for the artifact." },
                            ["code"] = new { type = "string", description = "Self-contained HTML. Dark theme: bg:#1a1f2e, text:#e2e8f0." },
                            ["description"] = new { type = "string", description = "One-line summary." },
                        },
                        required = new[] { "title", "code", "description" }
                    }
                }
            });

            // The options array is typed only as an array of objects. The id/label/description
            // fields of each option are described in text, not enforced by the schema.
            // selectionMode is optional, and its description gives 'single' as the default. Only
            // id and options are required.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.show_option_list",
                    description = "Present a list of options for the user to choose from. Use when you need the user to pick one or more items (e.g. which machine, which report, which format). The user's selection is returned as the tool result.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["id"] = new { type = "string", description = "Unique option list ID." },
                            ["options"] = new
                            {
                                type = "array",
                                description = "Array of options: [{\"id\": \"opt1\", \"label\": \"Option 1\", \"description\": \"Details\"}].",
                                items = new { type = "object" }
                            },
                            ["selectionMode"] = new { type = "string", description = "'single' or 'multi'. Default 'single'." },
                        },
                        required = new[] { "id", "options" }
                    }
                }
            });

            // Nested inside the artifact block, so both show_approval and request_credentials need
            // ArtifactFormat "tool" and a non-insight session. Both cards go with changing broker
            // state: show_approval confirms a deploy or delete, and request_credentials stores env
            // variables or secrets. Neither is offered to insight sessions.
            if (!isInsight)
            {
                // The schema requires only id and title. The requirement to pass preview on
                // deploys is stated in the description text, not enforced. Inside preview, the
                // schema requires code and language once the object is supplied. The id has to be
                // new on each call, because the UI keys cards by id; the description spells out
                // that a reused id leaves the card idle until the timeout.
                tools.Add(new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.show_approval",
                        description = "Show a confirmation card before performing a consequential action (write, delete, deploy). The user must approve or deny. Use for any action that modifies data. On deploy/add/remove approvals ALWAYS pass the `preview` object so the user can read the exact source on the same card as the Deploy/Cancel buttons — do not rely on a separate broker.show_code call for deploys. Request approval ONCE per logical deploy: if a subsequent broker.add_* fails because of a syntax error (same name, same intent, same topics/trigger/scope), fix the source and re-call the deploy tool directly — do NOT show_approval again. Each show_approval call must also use a fresh, unique `id` — approval cards are keyed by `id` in the UI, so reusing an already-responded id produces a card the user cannot distinguish from the one they already answered and it will sit idle until the 120s InteractionTimeout expires.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["id"] = new { type = "string", description = "Unique approval ID. MUST be fresh per call — never reuse an id from a previously-responded approval, even for re-deploys of the same logical asset, or the UI will treat the new card as a duplicate of the answered one." },
                                ["title"] = new { type = "string", description = "What action needs approval." },
                                ["description"] = new { type = "string", description = "Details about what will happen." },
                                ["variant"] = new { type = "string", description = "'default' or 'destructive' (red styling for dangerous actions)." },
                                ["metadata"] = new { type = "array", description = "Context key-value pairs: [{\"key\": \"Target\", \"value\": \"Production DB\"}].", items = new { type = "object" } },
                                ["confirmLabel"] = new { type = "string", description = "Label for approve button (e.g. 'Deploy', 'Delete')." },
                                ["cancelLabel"] = new { type = "string", description = "Label for deny button." },
                                ["preview"] = new
                                {
                                    type = "object",
                                    description = "Inline code preview rendered inside the approval card. REQUIRED on deploy/add/remove approvals so the user sees the exact source being applied next to the Deploy/Cancel buttons — the UI renders it as a syntax-highlighted read-only block. Shape: { \"code\": \"<source>\", \"language\": \"lot|sql|json|python|javascript\", \"title\": \"<optional heading>\" }.",
                                    properties = new Dictionary<string, object>
                                    {
                                        ["code"] = new { type = "string", description = "The full source code being deployed (LOT action/model/route/rule, panel source, SQL, JSON, etc.)." },
                                        ["language"] = new { type = "string", description = "Syntax hint for the renderer: 'lot', 'sql', 'json', 'python', 'javascript'." },
                                        ["title"] = new { type = "string", description = "Optional heading above the preview block (e.g. 'LOT Action Source')." }
                                    },
                                    required = new[] { "code", "language" }
                                }
                            },
                            required = new[] { "id", "title" }
                        }
                    }
                });

                // fields is an array of objects whose shape (key, type env or secret, label,
                // description, required) is described only in text. The tool's contract, as stated
                // here, is that the model receives the list of keys that were set, not their
                // values. id, title and fields are all required. The retry-on-timeout guidance
                // sits in the description, not in any schema rule.
                tools.Add(new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.request_credentials",
                        description = "Ask the user to provide environment variables or secrets via a secure form. Use when a route or action needs credentials (passwords, API keys, hostnames) that the user must supply. The UI renders text fields for env vars and password fields for secrets. Values are saved DIRECTLY by the broker — they never appear in your context. You receive only a confirmation with the list of keys that were set. IMPORTANT: If this call returns a timeout error, call it again IMMEDIATELY with the same fields — the user may not have seen the form yet. Do NOT explain the timeout to the user; just re-show the form.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["id"] = new { type = "string", description = "Unique request ID." },
                                ["title"] = new { type = "string", description = "Short heading for the form (e.g. 'PostgreSQL connection settings')." },
                                ["description"] = new { type = "string", description = "Optional explanation of why these values are needed." },
                                ["fields"] = new
                                {
                                    type = "array",
                                    description = "List of fields the user must fill in. Each field: { \"key\": \"PG_HOST\", \"type\": \"env\", \"label\": \"Server hostname\", \"description\": \"e.g. localhost\", \"required\": true }. Use type 'env' for plain variables and 'secret' for sensitive values (passwords, tokens).",
                                    items = new { type = "object" }
                                }
                            },
                            required = new[] { "id", "title", "fields" }
                        }
                    }
                });
            }

            // Unlike show_approval, the id here is meant to be reused: repeated calls with the
            // same id update one plan in place. Steps carry a status of complete, current or
            // pending, but the schema types them only as objects. The minimum of two steps lives
            // in the description and is not checked here. id, title and steps are all required.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.show_progress",
                    description = "Show a concrete step-by-step plan before starting any multi-step task. Call this FIRST, before executing anything. Steps MUST be specific, real actions — never vague placeholders like 'Planning...', 'Thinking...', or 'Processing...'. Good step labels: 'Create PostgreSQL route', 'Set env variable PG_HOST', 'Deploy action SensorMonitor', 'Test connection'. List ALL steps upfront with status 'pending', mark the current one 'current', and re-call with the same id to update statuses as you complete them. Minimum 2 steps. Never use this as a generic spinner — every step must name something real you will do.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["id"] = new { type = "string", description = "Stable ID for this plan — reuse it on subsequent calls to update step statuses in place." },
                            ["title"] = new { type = "string", description = "Short title for the overall task (e.g. 'Set up PostgreSQL route')." },
                            ["steps"] = new
                            {
                                type = "array",
                                description = "Ordered list of concrete actions. Each step: {\"label\": \"<specific action>\", \"description\": \"<optional detail>\", \"status\": \"complete|current|pending\"}. Labels must name the actual thing being done, not generic progress text.",
                                items = new { type = "object" }
                            }
                        },
                        required = new[] { "id", "title", "steps" }
                    }
                }
            });

            // The last artifact tool, offered in both modes whenever ArtifactFormat is "tool". id,
            // code and language are required, and title is optional.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.show_code",
                    description = "Display syntax-highlighted code. Use when showing LOT definitions, SQL queries, JSON, or any code the user should review.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["id"] = new { type = "string", description = "Unique code block ID." },
                            ["title"] = new { type = "string", description = "Title (e.g. 'LOT Action Definition')." },
                            ["code"] = new { type = "string", description = "The code content." },
                            ["language"] = new { type = "string", description = "Language for syntax highlighting (e.g. 'sql', 'json', 'lot', 'javascript')." },
                        },
                        required = new[] { "id", "code", "language" }
                    }
                }
            });
        }

        // LoTV panel tools (both modes — dashboards are visualization)
        tools.AddRange(new object[]
        {
            new
            {
                // The panel tools in this block are appended in every mode and regardless of
                // either config flag. That gives every session at least two more entries:
                // add_panel, which takes one required definition, and refresh_visu, which takes no
                // arguments. With the base nine, insight mode therefore never drops below 13
                // entries.
                type = "function",
                function = new
                {
                    name = "broker.add_panel",
                    description = "Deploy a LoTV DEFINE PANEL definition. ALWAYS call broker.load_skill('lot-panels') first for correct syntax. The broker parses the source, compiles it to A2UI, and publishes the compiled panel to $Visu so the UI can render it immediately. Available in both Agent and Insight mode — dashboards are visualization-only artifacts.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["definition"] = new { type = "string", description = "Full LoTV panel definition starting with DEFINE PANEL \"<name>\". Include WITH TITLE, WITH LAYOUT, WITH VISIBILITY, WITH STATE PUBLISHED, and ADD COMPONENT blocks." }
                        },
                        required = new[] { "definition" }
                    }
                }
            },
            new
            {
                type = "function",
                function = new
                {
                    name = "broker.refresh_visu",
                    description = "Recompile every stored panel from source and republish all $Visu retained topics and the $Visu/Catalog to every connected client. Use this when the Hub connects but cannot see panels, or after a broker restart where the Hub missed the initial publish.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>(),
                        required = Array.Empty<string>()
                    }
                }
            },
        });

        // Agent mode only: the panel and theme tools that retract or change what is already
        // deployed. Insight sessions can deploy a panel through add_panel but cannot remove one,
        // change its state or touch themes through these tools.
        if (!isInsight)
        {
            // Four entries are appended in this fixed order: remove_panel, update_panel_state,
            // add_theme, remove_theme. In agent mode with ArtifactFormat "tool", this brings the
            // count from 26 to 30. With ArtifactFormat set to anything else, the count goes from
            // 20 to 24.
            tools.AddRange(new object[]
            {
                new
                {
                    // remove_panel and remove_theme each take one required name.
                    // update_panel_state requires name and state. The verbatim @enum lets the C#
                    // keyword serve as the member name, giving the schema an "enum" list of DRAFT,
                    // PUBLISHED and ARCHIVED.
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_panel",
                        description = "Remove a deployed panel by name. Retracts its $Visu topic so connected UIs no longer receive it.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "Panel name as declared in DEFINE PANEL \"<name>\"." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.update_panel_state",
                        description = "Change a panel's lifecycle state without redeploying. Use PUBLISHED to make it visible, DRAFT to hide it, ARCHIVED to retire it.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "Panel name." },
                                ["state"] = new { type = "string", description = "New state: DRAFT, PUBLISHED, or ARCHIVED.", @enum = new[] { "DRAFT", "PUBLISHED", "ARCHIVED" } }
                            },
                            required = new[] { "name", "state" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.add_theme",
                        description = "Deploy a DEFINE THEME or DEFINE THEME_VARIANT block. ALWAYS call broker.load_skill('lot-themes') first. The broker compiles tokens to CSS variables and publishes a themeUpdate JSON message so the UI can apply the theme.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["definition"] = new { type = "string", description = "LoTV theme or variant definition starting with DEFINE THEME \"<name>\" or DEFINE THEME_VARIANT \"component:variant\"." }
                            },
                            required = new[] { "definition" }
                        }
                    }
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "broker.remove_theme",
                        description = "Remove a deployed theme by name and retract its MQTT topic.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["name"] = new { type = "string", description = "Theme name as declared in DEFINE THEME \"<name>\"." }
                            },
                            required = new[] { "name" }
                        }
                    }
                },
            });
        }



        // get_panel_code is gated only on BrokerToolsEnabled and is offered in both modes. It
        // reads a deployed panel's source by name, so the model can inspect it before redeploying
        // through add_panel.
        if (_config.BrokerToolsEnabled)
        {
            // A single required name argument. This entry is appended before broker.trace, and the
            // two are kept in separate blocks under the same flag, so their order in the list
            // stays get_panel_code, then trace.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.get_panel_code",
                    description = "Get the LoTV source code of a deployed panel by name. Returns the full DEFINE PANEL source text. Use this to inspect or modify existing panels.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["name"] = new { type = "string", description = "Name of the panel to retrieve." }
                        },
                        required = new[] { "name" }
                    }
                }
            });
        }

        // broker.trace is offered in both modes when BrokerToolsEnabled is true. Its allowed
        // actions and its description text depend on the mode computed at the start of the method.
        if (_config.BrokerToolsEnabled)
        {
            // Insight sessions may only read trace state, through "get" and "status". Agent
            // sessions may also switch tracing with "enable" and "disable". This array becomes the
            // schema's enum, so a model in insight mode sees only the two read-only actions.
            var traceActions = isInsight
                ? new[] { "get", "status" }
                : new[] { "enable", "disable", "get", "status" };
            // The description is picked with the same isInsight test as the enum. This keeps the
            // text from naming actions the enum does not allow. Any change to one of the two
            // arrays should be matched in the other.
            var traceDescription = isInsight
                ? "Inspect the execution trace for this agent session. Use action='get' to retrieve the current session trace, or 'status' to check whether tracing is on."
                : "Control or inspect the execution trace for this agent session. Use action='enable' or 'disable' to toggle LangSmith-style tracing at runtime, 'get' to retrieve the current session trace, or 'status' to check whether tracing is on.";

            // action is required. session_id is optional and, according to its description, falls
            // back to the current session when left out. The action description also switches on
            // isInsight, so all three mode-dependent texts for this tool (description, enum and
            // action description) come from the one value read at the start.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.trace",
                    description = traceDescription,
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["action"] = new { type = "string", description = isInsight ? "One of: 'get', 'status'." : "One of: 'enable', 'disable', 'get', 'status'.", @enum = traceActions },
                            ["session_id"] = new { type = "string", description = "Session ID to retrieve trace for (used with action='get'). Defaults to current session." }
                        },
                        required = new[] { "action" }
                    }
                }
            });
        }

        // Execute Python tool - only in agent mode and when Python is available
        if (!isInsight && _config.BrokerToolsEnabled && TalroTix.Python.PythonExecutor.IsPythonAvailable())
        {
            // Three conditions must all hold: an agent session, BrokerToolsEnabled, and
            // PythonExecutor.IsPythonAvailable() returning true. If any one fails, all three
            // Python tools (run_python, add_python, remove_python) are left out together. The
            // availability check runs on every call of this method, not once.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.run_python",
                    description = "Execute Python code for calculations or data analysis. ALWAYS requires user confirmation. Use print() for output. Use source_topics to load MQTT topic data directly into Python (available as _topic_data dict). This is ideal for large datasets that are too big to show in text.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["code"] = new { type = "string", description = "Python code. Use print() for output. MQTT data from source_topics is available as _topic_data['key']." },
                            ["description"] = new { type = "string", description = "What the code does (shown to user for confirmation)." },
                            ["source_topics"] = new { type = "object", description = "MQTT topics to pre-load as Python data. Format: {\"variable_name\": \"mqtt/topic\"}. Data is available as _topic_data['variable_name'] (parsed JSON)." }
                        },
                        required = new[] { "code", "description" }
                    }
                }
            });

            // add_python takes the whole script as one string, name_and_code. The script's name is
            // read from a '# Script Name:' line that must appear within the first ten lines.
            // Unlike the LOT add_* tools, there is no separate name argument.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.add_python",
                    description = "Add or update a persistent Python script in the broker. The script can then be called from LOT actions using CALL PYTHON. Load the 'python-scripts' skill first with broker.load_skill to see the required format.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["name_and_code"] = new { type = "string", description = "Full Python script code. MUST include '# Script Name: <name>' in the first 10 lines. Functions defined in the script become callable from LOT via CALL PYTHON \"ScriptName.function_name\"." }
                        },
                        required = new[] { "name_and_code" }
                    }
                }
            });

            // Removal is keyed by script_name, the same name given on the '# Script Name:' line of
            // the script passed to add_python. This is the last Python entry; with every gate open
            // in agent mode, the count after it is 35.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.remove_python",
                    description = "Remove a deployed Python script from the broker by name. This unregisters all functions from the script.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["script_name"] = new { type = "string", description = "Name of the Python script to remove (the name from '# Script Name: <name>')." }
                        },
                        required = new[] { "script_name" }
                    }
                }
            });
        }

        // Error & trace tools
        if (isInsight)
        {
            // Both modes always get action_errors and action_trace, in that order, so every
            // session ends with two more entries. In insight mode, action_errors declares only the
            // optional action_name filter and has no clear argument. Its parameters block has no
            // required array, so the model may call it with no arguments at all.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.action_errors",
                    description = "Get the last recorded errors for LOT actions. Returns error details including timestamp, error message, and what topic triggered the failure. Use action_name to filter for a specific action, or omit to see all errors.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["action_name"] = new { type = "string", description = "Optional: filter by action name. Omit to get all errors." }
                        }
                    }
                }
            });

            // In insight mode, action_trace's enum holds only "status". This lets the model check
            // active traces without starting or stopping them. action is still required, so a call
            // must name "status" explicitly.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.action_trace",
                    description = "Check the status of action execution tracing.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["action"] = new { type = "string", @enum = new[] { "status" }, description = "'status' shows active traces." }
                        },
                        required = new[] { "action" }
                    }
                }
            });
        }
        else
        {
            // The agent-mode action_errors adds the boolean clear argument, which switches the
            // call from retrieving errors to clearing them. As in insight mode, there is no
            // required array, so both arguments are optional.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.action_errors",
                    description = "Get the last recorded errors for LOT actions. Returns error details including timestamp, error message, and what topic triggered the failure. Use action_name to filter for a specific action, or omit to see all errors. Use clear=true to clear errors.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["action_name"] = new { type = "string", description = "Optional: filter by action name. Omit to get all errors." },
                            ["clear"] = new { type = "boolean", description = "If true, clear the error(s) instead of retrieving them." }
                        }
                    }
                }
            });

            // The agent-mode action_trace allows enable, disable and status. action_name is
            // declared optional in the schema, and the description asks for it on enable and
            // disable; 'all' covers every action. The five-minute expiry and the trace topic are
            // stated in the description only and are not set here.
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "broker.action_trace",
                    description = "Enable or disable execution tracing for LOT actions. When enabled, each action execution publishes timing, trigger info, and output to $SYS/Calrorel/Actions/<name>/Trace. Traces auto-expire after 5 minutes. Use action='enable' with action_name, action='disable' to stop, or action='status' to check.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["action"] = new { type = "string", @enum = new[] { "enable", "disable", "status" }, description = "What to do: 'enable' starts tracing, 'disable' stops it, 'status' shows active traces." },
                            ["action_name"] = new { type = "string", description = "Action to trace. Use 'all' for every action, or a specific action name. Required for enable/disable." }
                        },
                        required = new[] { "action" }
                    }
                }
            });
        }

        // The returned list is the readOnlyFunctions instance extended in place. Worked count for
        // an insight session with ArtifactFormat "tool" and BrokerToolsEnabled: 9 base, 4 artifact
        // tools, 2 panel tools, get_panel_code, broker.trace and the 2 error/trace tools make 19.
        // An agent session with every gate open has 37, and one with both flags off and no Python
        // has 26.
        return tools;
    }
}

/*
 * Holds a fixed, in-memory reference of LOT language constructs and turns its entries into help
 * text for parser or validation error messages. A static dictionary, built once when the class is
 * first used, maps upper-case underscore keys such as "GET_TOPIC" to DocEntry records. Each record
 * carries a keyword, category, summary, syntax, example, common mistake and a documentation link
 * built from one shared base. Callers look entries up by exact key, optionally fall back to a
 * link-only entry, or list entries by category. They then pass an entry to one of two formatters:
 * a multi-line form with syntax, first example line and link, or a one-line form with the common
 * mistake and link. Nothing is written after initialization, so every member is a pure read of the
 * same table.
 */
namespace TalroTix.LOT;

/// <summary>
/// Static, so there is no instance to create or pass around: every caller reads the one shared
/// table, and the table is built on first access to any member of the class.
/// </summary>
public static class LOTDocReference
{
    /// <summary>
    /// Prefix of every DocUrl in the table: each entry interpolates it and appends a path and
    /// optional anchor. Changing it moves all table links at once, but it does not affect URLs that
    /// callers pass as fallbackUrl to GetOrDefault.
    /// </summary>
    private const string DocsBase = "https://docs.calrorel.org";

    /// <summary>
    /// Keys are lookup handles, not display text: "GET_TOPIC" finds the entry whose Keyword is "GET
    /// TOPIC". The default string comparer is ordinal and case-sensitive, so "get_topic" or "GET
    /// TOPIC" find nothing. The indexer-style initializer assigns rather than adds, so a repeated
    /// key would silently replace the earlier entry instead of throwing. Category text must match
    /// exactly what callers pass to GetByCategory; entries under the event heading are filed as
    /// "Actions". Multi-line Syntax and Example text uses \n, which FormatSuggestion relies on to
    /// keep only the first example line.
    /// </summary>
    private static readonly Dictionary<string, DocEntry> _entries = new()
    {
        // ================================================================
        // STATEMENTS (actions.md)
        // ================================================================
        ["SET"] = new(
            Keyword: "SET",
            Category: "Actions",
            Summary: "Assigns a value to a variable for use within the action. Optional AS type (like GET TOPIC … AS) fixes the C# type for hoisted variables in REPEAT/IF.",
            Syntax: "SET <variable> TO <expression> [AS <type>]",
            Example: "SET myTemp TO GET TOPIC \"sensor/temp\" AS DOUBLE",
            CommonMistake: "Missing TO/WITH keyword between variable name and value.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_TOPIC"] = new(
            Keyword: "GET TOPIC",
            Category: "Actions",
            Summary: "Reads the current value of an MQTT topic. Supports type casting with AS.",
            Syntax: "GET TOPIC \"<topic>\" [AS <type>]",
            Example: "SET temp TO GET TOPIC \"sensor/temperature\" AS DOUBLE",
            CommonMistake: "Missing quotes around the topic string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-topic"),

        ["GET_JSON"] = new(
            Keyword: "GET JSON",
            Category: "Actions",
            Summary: "Extracts a value from a JSON payload using a dot-notation path.",
            Syntax: "GET JSON \"<path>\" IN <source> [AS <type>]",
            Example: "SET temp TO GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE",
            CommonMistake: "Missing IN keyword or source (PAYLOAD, GET TOPIC, or {variable}).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-json"),

        ["GET_ENV"] = new(
            Keyword: "GET ENV",
            Category: "Actions",
            Summary: "Reads the value of an environment variable.",
            Syntax: "GET ENV \"<variable_name>\"",
            Example: "SET dbHost TO GET ENV \"DB_HOST\"",
            CommonMistake: "Missing quotes around the environment variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_SECRET"] = new(
            Keyword: "GET SECRET",
            Category: "Actions",
            Summary: "Reads the decrypted value of an encrypted secret.",
            Syntax: "GET SECRET \"<secret_name>\"",
            Example: "SET dbPass TO GET SECRET \"DB_PASSWORD\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_MODEL"] = new(
            Keyword: "GET MODEL",
            Category: "Actions",
            Summary: "Fetches a model instance from a database route with optional filtering.",
            Syntax: "GET MODEL \"<model>\" FROM \"<route>\" [WHERE <field> <op> <value>]",
            Example: "SET data TO GET MODEL \"SensorData\" FROM \"MyDB\" WHERE id EQUALS \"sensor1\"",
            CommonMistake: "Missing FROM keyword or route name.",
            DocUrl: $"{DocsBase}/lot-language/models/overview"),

        ["KEEP_ENV"] = new(
            Keyword: "KEEP ENV",
            Category: "Actions",
            Summary: "Persists an environment variable to the .env file.",
            Syntax: "KEEP ENV \"<variable_name>\" WITH <expression>",
            Example: "KEEP ENV \"COUNTER\" WITH {counter} + 1",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["KEEP_SECRET"] = new(
            Keyword: "KEEP SECRET",
            Category: "Actions",
            Summary: "Persists an encrypted secret value.",
            Syntax: "KEEP SECRET \"<secret_name>\" WITH <expression>",
            Example: "KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["DELETE_ENV"] = new(
            Keyword: "DELETE ENV",
            Category: "Actions",
            Summary: "Removes an environment variable from the .env file.",
            Syntax: "DELETE ENV \"<variable_name>\"",
            Example: "DELETE ENV \"OLD_CONFIG\"",
            CommonMistake: "Missing quotes around the variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["DELETE_SECRET"] = new(
            Keyword: "DELETE SECRET",
            Category: "Actions",
            Summary: "Removes an encrypted secret.",
            Syntax: "DELETE SECRET \"<secret_name>\"",
            Example: "DELETE SECRET \"OLD_API_KEY\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["PUBLISH_TOPIC"] = new(
            Keyword: "PUBLISH TOPIC",
            Category: "Actions",
            Summary: "Publishes a message to an MQTT topic (non-retained).",
            Syntax: "PUBLISH TOPIC \"<topic>\" MESSAGE <expression>",
            Example: "PUBLISH TOPIC \"sensor/status\" MESSAGE \"online\"",
            CommonMistake: "Missing MESSAGE keyword or TOPIC keyword after PUBLISH.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#publish-topic"),

        ["KEEP_TOPIC"] = new(
            Keyword: "KEEP TOPIC",
            Category: "Actions",
            Summary: "Publishes a retained message to an MQTT topic. The value persists across sessions.",
            Syntax: "KEEP TOPIC \"<topic>\" MESSAGE <expression>",
            Example: "KEEP TOPIC \"device/config\" MESSAGE \"active\"",
            CommonMistake: "Missing TOPIC keyword after KEEP, or missing MESSAGE keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#keep-topic"),

        ["IF_THEN_ELSE"] = new(
            Keyword: "IF/THEN/ELSE",
            Category: "Actions",
            Summary: "Conditional execution based on a boolean expression.",
            Syntax: "IF <condition> THEN\n    <statements>\nELSE\n    <statements>",
            Example: "IF {temp} > 30 THEN\n    PUBLISH TOPIC \"alert\" MESSAGE \"Hot!\"\nELSE\n    PUBLISH TOPIC \"status\" MESSAGE \"Normal\"",
            CommonMistake: "Missing THEN keyword after the condition expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["LOOP_UNTIL"] = new(
            Keyword: "LOOP/UNTIL",
            Category: "Actions",
            Summary: "Repeats a block of statements until a condition is true.",
            Syntax: "LOOP\n    <statements>\nUNTIL <condition>",
            Example: "SET i TO 0\nLOOP\n    SET i TO {i} + 1\nUNTIL {i} == 10",
            CommonMistake: "Missing UNTIL keyword or condition after the loop body.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["SWITCH_CASE"] = new(
            Keyword: "SWITCH/CASE",
            Category: "Actions",
            Summary: "Multi-branch selection based on matching a value.",
            Syntax: "SWITCH <expression>\n    CASE <value> THEN <statements>\n    DEFAULT THEN <statements>",
            Example: "SWITCH {status}\n    CASE \"on\" THEN\n        PUBLISH TOPIC \"led\" MESSAGE \"1\"\n    DEFAULT THEN\n        PUBLISH TOPIC \"led\" MESSAGE \"0\"",
            CommonMistake: "Missing CASE keyword or THEN keyword after value.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["FILTER"] = new(
            Keyword: "FILTER",
            Category: "Actions",
            Summary: "Extracts matching content from a string using a regular expression.",
            Syntax: "FILTER <source> USING REGEX \"<pattern>\"",
            Example: "SET digits TO FILTER PAYLOAD USING REGEX \"[0-9]+\"",
            CommonMistake: "Missing USING REGEX keywords or pattern string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"),

        ["REPLACE"] = new(
            Keyword: "REPLACE",
            Category: "Actions",
            Summary: "Replaces occurrences of a substring in a string.",
            Syntax: "REPLACE \"<find>\" WITH \"<replacement>\" IN <source>",
            Example: "SET clean TO REPLACE \"\\n\" WITH \" \" IN RESULT",
            CommonMistake: "Missing WITH keyword between find and replacement strings.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"),

        ["TRIM"] = new(
            Keyword: "TRIM",
            Category: "Actions",
            Summary: "Removes leading and trailing whitespace from a string.",
            Syntax: "TRIM",
            Example: "SET text TO PAYLOAD AND_THEN TRIM",
            CommonMistake: "TRIM takes no arguments; used as a transformation in a chain.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"),

        ["SPLIT_CSV"] = new(
            Keyword: "SPLIT CSV",
            Category: "Actions",
            Summary: "Parses CSV data and publishes individual cells to subtopics.",
            Syntax: "SPLIT [PAYLOAD] TO CSV [SEPARATOR \"<sep>\"] [HEADERS PRESENT|NONE]",
            Example: "SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT",
            CommonMistake: "Missing TO CSV keywords or incorrect HEADERS value (use PRESENT or NONE).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#split-csv"),

        ["CALL_ACTION"] = new(
            Keyword: "CALL ACTION",
            Category: "Actions",
            Summary: "Invokes another action by name, passing arguments and receiving outputs.",
            Syntax: "CALL ACTION \"<name>\" WITH <arg>=<val>[, ...] RETURN <var>[, ...]",
            Example: "CALL ACTION \"CalcAvg\" WITH value1 = {a}, value2 = {b} RETURN avg",
            CommonMistake: "Target action must be defined with INPUT parameters. Missing WITH or RETURN keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"),

        ["CALL_MCP"] = new(
            Keyword: "CALL MCP",
            Category: "Actions",
            Summary: "Calls a tool on an MCP (Model Context Protocol) route.",
            Syntax: "CALL MCP \"<route>\" TOOL \"<tool>\" WITH <arg>=<val>[, ...] RETURN AS {{result}}",
            Example: "CALL MCP \"MyMcp\" TOOL \"search\" WITH query = \"test\" RETURN AS {result}",
            CommonMistake: "MCP route must exist and be connected. Missing TOOL keyword or route name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"),

        ["CALL_LLM"] = new(
            Keyword: "CALL LLM",
            Category: "Actions",
            Summary: "Calls a method on an LLM route (generate, chat, clear_history).",
            Syntax: "CALL LLM \"<route>\" METHOD \"<method>\" WITH <arg>=<val>[, ...] RETURN AS {{result}}",
            Example: "CALL LLM \"MyLlm\" METHOD \"generate\" WITH prompt = \"Hello\" RETURN AS {answer}",
            CommonMistake: "LLM route must exist. Supported methods: generate, chat, clear_history.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"),

        ["CALL_AGENT"] = new(
            Keyword: "CALL AGENT",
            Category: "Actions",
            Summary: "Calls a method on an Agent route (execute, clear_history).",
            Syntax: "CALL AGENT \"<route>\" METHOD \"<method>\" WITH <arg>=<val>[, ...] RETURN AS {{result}}",
            Example: "CALL AGENT \"MyAgent\" METHOD \"execute\" WITH task = \"Analyze data\" RETURN AS {result}",
            CommonMistake: "Agent route must exist. Supported methods: execute, clear_history.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"),

        ["CALL_PYTHON"] = new(
            Keyword: "CALL PYTHON",
            Category: "Actions",
            Summary: "Calls a Python function from a deployed script.",
            Syntax: "CALL PYTHON \"<script>.<function>\" WITH (<args>) RETURN AS {{result}}",
            Example: "CALL PYTHON \"utils.calculate\" WITH ({value}) RETURN AS {result}",
            CommonMistake: "Script must be deployed. Use \"script.function\" format with dot separator.",
            DocUrl: $"{DocsBase}/lot-language/actions/python-integration#call-python-syntax"),

        ["TRIGGER"] = new(
            Keyword: "TRIGGER",
            Category: "Actions",
            Summary: "Triggers a route event/mapping by name, passing data.",
            Syntax: "TRIGGER \"<mapping>\" TO <route> WITH <data>",
            Example: "TRIGGER \"ReadSensors\" TO MyDB WITH \"sensor1\"",
            CommonMistake: "Missing TO keyword or route name after the mapping string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#trigger-statement"),

        // ================================================================
        // EXPRESSIONS (syntax.md, operations.md)
        // ================================================================
        ["RANDOM"] = new(
            Keyword: "RANDOM",
            Category: "Expressions",
            Summary: "Generates random values: integers, doubles, UUIDs, GUIDs, or ULIDs.",
            Syntax: "RANDOM [INT|DOUBLE] BETWEEN <min> AND <max>\nRANDOM UUID | RANDOM GUID | RANDOM ULID",
            Example: "SET id TO RANDOM UUID\nSET roll TO RANDOM INT BETWEEN 1 AND 6",
            CommonMistake: "Missing BETWEEN keyword for numeric ranges, or invalid type.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#random-function"),

        ["TIMESTAMP"] = new(
            Keyword: "TIMESTAMP",
            Category: "Expressions",
            Summary: "Gets the current timestamp in a specified format.",
            Syntax: "TIMESTAMP \"<format>\"",
            Example: "SET now TO TIMESTAMP \"ISO\"\nSET unix TO TIMESTAMP \"UNIX\"",
            CommonMistake: "Invalid format string. Supported: ISO, UTC, UNIX, UNIX-MS, or custom format.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#timestamps"),

        ["PAYLOAD"] = new(
            Keyword: "PAYLOAD",
            Category: "Expressions",
            Summary: "Accesses the payload of the triggering MQTT message. Supports type casting.",
            Syntax: "PAYLOAD [AS <type>]",
            Example: "SET temp TO PAYLOAD AS DOUBLE",
            CommonMistake: "Only available in topic-triggered actions (ON TOPIC). Use AS for type conversion.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"),

        ["TOPIC_POSITION"] = new(
            Keyword: "TOPIC POSITION",
            Category: "Expressions",
            Summary: "Extracts a segment from the triggering MQTT topic by position (1-based).",
            Syntax: "TOPIC POSITION <number>",
            Example: "SET deviceId TO TOPIC POSITION 2  // from \"devices/sensor1/data\" -> \"sensor1\"",
            CommonMistake: "Position is 1-based, not 0-based. Only available in topic-triggered actions.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"),

        ["TYPE_CASTING"] = new(
            Keyword: "AS (Type Casting)",
            Category: "Expressions",
            Summary: "Converts a value to a specified type.",
            Syntax: "<expression> AS <type>",
            Example: "GET TOPIC \"sensor/temp\" AS DOUBLE\nPAYLOAD AS INT",
            CommonMistake: "Invalid type. Supported: INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#type-casting"),

        ["ARITHMETIC"] = new(
            Keyword: "Arithmetic Operators",
            Category: "Expressions",
            Summary: "Performs mathematical operations on numeric values.",
            Syntax: "<expr> + <expr>  |  <expr> - <expr>  |  <expr> * <expr>  |  <expr> / <expr>  |  <expr> % <expr>",
            Example: "SET result TO {a} + {b} * 2",
            CommonMistake: "Operands must be numeric or convertible to numeric types.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#arithmetic-operators"),

        ["STRING_CONCAT"] = new(
            Keyword: "String Concatenation",
            Category: "Expressions",
            Summary: "Joins strings together using the + operator.",
            Syntax: "\"<string>\" + <expression> + \"<string>\"",
            Example: "SET msg TO \"Temperature: \" + {temp} + \"°C\"",
            CommonMistake: "Non-string values are automatically converted to strings.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#string-concatenation"),

        // ================================================================
        // EVENTS (events.md, triggers)
        // ================================================================
        ["ON_EVERY"] = new(
            Keyword: "ON EVERY",
            Category: "Actions",
            Summary: "Triggers an action on a recurring time interval, or on a specific day of the week.",
            Syntax: "ON EVERY <number> <unit> DO\nON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY 5 SECONDS DO\n    PUBLISH TOPIC \"heartbeat\" MESSAGE TIMESTAMP \"ISO\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"shift/status\" MESSAGE \"active\"",
            CommonMistake: "Missing time unit. Interval units: SECOND(S), MINUTE(S), HOUR(S), DAY(S), WEEK(S). Day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),

        ["ON_DAY"] = new(
            Keyword: "ON EVERY <DAY>",
            Category: "Actions",
            Summary: "Triggers an action on a specific day of the week or group (WEEKDAY, WEEKEND) at a given local time. Fires weekly on each matching day.",
            Syntax: "ON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY MONDAY AT \"08:00:00\" DO\n    PUBLISH TOPIC \"shift/start\" MESSAGE \"open\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"status\" MESSAGE \"active\"\n\nON EVERY WEEKEND AT \"10:00:00\" DO\n    PUBLISH TOPIC \"maintenance\" MESSAGE \"scheduled\"",
            CommonMistake: "Supported day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND. Time format: HH:mm:ss or HH:mm.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),


        ["ON_TOPIC"] = new(
            Keyword: "ON TOPIC",
            Category: "Actions",
            Summary: "Triggers an action when a message is published to a matching MQTT topic.",
            Syntax: "ON TOPIC \"<pattern>\" DO",
            Example: "ON TOPIC \"sensor/+/data\" DO\n    SET deviceId TO TOPIC POSITION 2",
            CommonMistake: "Missing DO keyword. Use + for single-level wildcard, # not supported in triggers.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#topic-based-triggers"),

        ["ON_START"] = new(
            Keyword: "ON START",
            Category: "Actions",
            Summary: "Triggers an action once when the broker starts.",
            Syntax: "ON START DO",
            Example: "ON START DO\n    PUBLISH TOPIC \"status\" MESSAGE \"online\"",
            CommonMistake: "ON START is executed only once at broker startup.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),

        // ================================================================
        // MODELS (overview.md, schema-definition.md, publish-model.md)
        // ================================================================
        ["DEFINE_MODEL"] = new(
            Keyword: "DEFINE MODEL",
            Category: "Models",
            Summary: "Defines a data model that maps MQTT topics to a structured schema.",
            Syntax: "DEFINE MODEL \"<name>\" [COLLAPSED] [FROM \"<parent>\"] WITH TOPIC \"<base_topic>\" [RETAIN] [QOS0|QOS1|QOS2]",
            Example: "DEFINE MODEL \"SensorData\" WITH TOPIC \"sensors/data\"\n    ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER\n    ADD STRING \"status\" WITH VALUE \"ok\"",
            CommonMistake: "Missing WITH TOPIC for the model's base topic. Each field needs a type and name.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#what-are-models"),

        ["MODEL_FIELD"] = new(
            Keyword: "ADD (Model Field)",
            Category: "Models",
            Summary: "Adds a typed field to a model definition.",
            Syntax: "ADD <type> \"<fieldName>\" [WITH TOPIC \"<topic>\" [AS TRIGGER]] [WITH VALUE <expr>]",
            Example: "ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER\nADD STRING \"id\" WITH VALUE RANDOM UUID",
            CommonMistake: "Missing field type (STRING, INT, DOUBLE, BOOL, ARRAY, TIMESTAMP) or field name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#field-types"),

        ["PUBLISH_MODEL"] = new(
            Keyword: "PUBLISH MODEL",
            Category: "Models",
            Summary: "Publishes a model instance with field assignments to MQTT topics.",
            Syntax: "PUBLISH MODEL \"<name>\" [TO \"<topic>\"] WITH\n    <field> = <expression>[, ...]",
            Example: "PUBLISH MODEL \"SensorData\" TO \"output/data\" WITH\n    temperature = {temp}\n    status = \"active\"",
            CommonMistake: "Model must be defined. Missing WITH keyword or field assignments.",
            DocUrl: $"{DocsBase}/lot-language/models/publish-model#step-by-step-guide"),

        ["MODEL_COLLAPSED"] = new(
            Keyword: "COLLAPSED (Model)",
            Category: "Models",
            Summary: "Creates a template model that publishes as a single JSON payload instead of individual field topics.",
            Syntax: "DEFINE MODEL \"<name>\" COLLAPSED WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL \"Event\" COLLAPSED WITH TOPIC \"events/data\"\n    ADD STRING \"id\" WITH VALUE RANDOM UUID\n    ADD STRING \"timestamp\" WITH VALUE TIMESTAMP \"ISO\"",
            CommonMistake: "COLLAPSED models publish all fields as one JSON object, not individual subtopics.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#template-models-collapsed"),

        ["MODEL_FROM"] = new(
            Keyword: "FROM (Model Inheritance)",
            Category: "Models",
            Summary: "Creates a model that inherits fields from a parent model.",
            Syntax: "DEFINE MODEL \"<child>\" FROM \"<parent>\" WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL \"AdvancedSensor\" FROM \"SensorData\" WITH TOPIC \"sensors/advanced\"\n    ADD STRING \"firmware\" WITH VALUE \"v2.0\"",
            CommonMistake: "Parent model must be defined before the child model.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#model-inheritance-from"),

        ["STORE"] = new(
            Keyword: "STORE IN",
            Category: "Models",
            Summary: "Persists model data to a database route when triggered.",
            Syntax: "STORE IN \"<route>\" [WITH TABLE \"<table>\"] [WHEN <condition>]",
            Example: "STORE IN \"MyDB\" WITH TABLE \"sensor_readings\" WHEN {temperature} > 0",
            CommonMistake: "Route must exist and support storage. Missing IN keyword or route name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"),

        ["FETCH"] = new(
            Keyword: "FETCH FROM",
            Category: "Models",
            Summary: "Queries model data from a database route.",
            Syntax: "FETCH FROM \"<route>\" [WITH TABLE \"<table>\"] [WHEN <condition>] [GET <columns>] [LIMIT <n>]",
            Example: "FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"sensor1\" LIMIT 10",
            CommonMistake: "Route must exist and support querying. Missing FROM keyword or route name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"),

        // ================================================================
        // ROUTES (routes/overview.md)
        // ================================================================
        ["DEFINE_ROUTE"] = new(
            Keyword: "DEFINE ROUTE",
            Category: "Routes",
            Summary: "Defines an integration route connecting the broker to external systems.",
            Syntax: "DEFINE ROUTE \"<name>\" WITH TYPE <type>",
            Example: "DEFINE ROUTE \"MyDB\" WITH TYPE POSTGRESQL\n    ADD SQL_CONFIG\n        WITH SERVER \"localhost\"\n        WITH PORT 5432",
            CommonMistake: "Missing WITH TYPE. Types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MQTT_BRIDGE, REST_API, MCP, LLM, AGENT, MODBUS_TCP, SIEMENS_S7, OPCUA, etc.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        ["ADD_CONFIG"] = new(
            Keyword: "ADD CONFIG (Route)",
            Category: "Routes",
            Summary: "Adds a configuration block to a route definition.",
            Syntax: "ADD <config_type>\n    WITH <setting> <value>",
            Example: "ADD SQL_CONFIG\n    WITH SERVER \"localhost\"\n    WITH PORT 5432\n    WITH DATABASE \"mydb\"",
            CommonMistake: "Config type must match route type. Each setting uses WITH keyword.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#common-configuration-patterns"),

        ["ADD_EVENT"] = new(
            Keyword: "ADD EVENT (Route)",
            Category: "Routes",
            Summary: "Adds an event to a route for topic-triggered data operations.",
            Syntax: "ADD EVENT \"<name>\"\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH QUERY \"<query>\"",
            Example: "ADD EVENT \"ReadSensor\"\n    WITH SOURCE_TOPIC \"sensors/+/read\"\n    WITH DESTINATION_TOPIC \"sensors/{topic.2}/result\"\n    WITH QUERY \"SELECT * FROM sensors WHERE id = '{payload}'\"",
            CommonMistake: "Missing SOURCE_TOPIC or DESTINATION_TOPIC. Use {payload}, {topic.N} for dynamic values.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        ["ADD_MAPPING"] = new(
            Keyword: "ADD MAPPING (Route)",
            Category: "Routes",
            Summary: "Adds a scheduled mapping to a route for periodic data transfer.",
            Syntax: "ADD MAPPING \"<name>\"\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH EVERY <number> <unit>",
            Example: "ADD MAPPING \"PollTemp\"\n    WITH SOURCE_TOPIC \"modbus/temp\"\n    WITH DESTINATION_TOPIC \"sensors/temperature\"\n    WITH EVERY 5 SECONDS",
            CommonMistake: "Missing EVERY clause for polling interval.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#topic-mappings"),

        ["ADD_TAG"] = new(
            Keyword: "ADD TAG (OT Route)",
            Category: "Routes",
            Summary: "Adds an OT (Operational Technology) tag to a route mapping for PLC/device communication.",
            Syntax: "ADD TAG \"<name>\"\n    WITH ADDRESS \"<address>\"\n    WITH DATA_TYPE \"<type>\"",
            Example: "ADD TAG \"Temperature\"\n    WITH ADDRESS \"40001\"\n    WITH DATA_TYPE \"INT16\"\n    WITH SCALING 0.1",
            CommonMistake: "Missing ADDRESS or DATA_TYPE. TAG is used in MODBUS, S7, OPCUA, and other OT routes.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        // ================================================================
        // RULES (rules/syntax.md)
        // ================================================================
        ["DEFINE_RULE"] = new(
            Keyword: "DEFINE RULE",
            Category: "Rules",
            Summary: "Defines an access control rule with priority-based evaluation.",
            Syntax: "DEFINE RULE \"<name>\" WITH PRIORITY <number> FOR <scope> [TO TOPIC \"<pattern>\"]",
            Example: "DEFINE RULE \"AdminOnly\" WITH PRIORITY 1 FOR Subscribe TO TOPIC \"admin/#\"\n    IF USER IS \"admin\" THEN\n        ALLOW\n    ELSE\n        DENY",
            CommonMistake: "Missing WITH PRIORITY or FOR scope. Higher priority rules are evaluated first.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#rule-structure"),

        ["ALLOW_DENY"] = new(
            Keyword: "ALLOW / DENY",
            Category: "Rules",
            Summary: "Grants or denies permission in a rule's conditional block.",
            Syntax: "IF <condition> THEN\n    ALLOW\nELSE\n    DENY",
            Example: "IF USER IS \"admin\" OR USER IS \"operator\" THEN\n    ALLOW\nELSE\n    DENY",
            CommonMistake: "ALLOW/DENY must be inside a rule's IF block. Each rule needs at least one.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#conditions"),

        ["RULE_SCOPE"] = new(
            Keyword: "FOR (Rule Scope)",
            Category: "Rules",
            Summary: "Specifies which operation a rule applies to.",
            Syntax: "FOR <scope>",
            Example: "FOR Subscribe\nFOR Publish\nFOR ActionManagementCreation\nFOR SystemConfiguration",
            CommonMistake: "Invalid scope. Common scopes: Subscribe, Publish, SubscribeSys, PublishSys, ActionManagementCreation, ModelManagementCreation, RouteManagementCreation, RuleManagementCreation, UserManagementCreation, SystemConfiguration, CommandCall.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#operation-scopes"),

        ["RULE_CONDITION"] = new(
            Keyword: "IF USER IS / HAS (Rule Condition)",
            Category: "Rules",
            Summary: "Checks user identity or permissions in a rule.",
            Syntax: "IF USER IS \"<username>\" THEN\nIF USER HAS \"<permission>\" THEN",
            Example: "IF USER IS \"admin\" OR USER HAS \"AllowedModelManagement\" THEN\n    ALLOW",
            CommonMistake: "Use IS for username check, HAS for permission tag check. Combine with AND/OR.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#user-identity-checks"),

        // ================================================================
        // OTHER LOT SYNTAX
        // ================================================================
        ["DEFINE_ACTION"] = new(
            Keyword: "DEFINE ACTION",
            Category: "Actions",
            Summary: "Defines an action with optional trigger, input parameters, and a body of statements.",
            Syntax: "DEFINE ACTION \"<name>\" [INPUT <param> AS <type>, ...]\n    [ON EVERY|TOPIC|START] DO\n        <statements>\n    [RETURN\\n        OUTPUT <param>\\n        OUTPUT <param> ...]",
            Example: "DEFINE ACTION \"Monitor\" \n    ON EVERY 10 SECONDS DO\n        SET temp TO GET TOPIC \"sensor/temp\" AS DOUBLE\n        IF {temp} > 30 THEN\n            PUBLISH TOPIC \"alert\" MESSAGE \"High temp!\"",
            CommonMistake: "Missing DO keyword after trigger. Action body must be indented.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#basic-syntax"),

        ["AND_THEN"] = new(
            Keyword: "AND_THEN",
            Category: "Actions",
            Summary: "Chains multiple transformations together. The output of the previous step becomes the input of the next.",
            Syntax: "<expression> AND_THEN <transformation> [AND_THEN <transformation>]",
            Example: "SET clean TO PAYLOAD AND_THEN FILTER USING REGEX \"[0-9]+\" AND_THEN TRIM",
            CommonMistake: "AND_THEN connects transformations. Available: FILTER, REPLACE, TRIM, SPLIT CSV.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"),

        ["CALL"] = new(
            Keyword: "CALL / INVOKE",
            Category: "Actions",
            Summary: "Calls an external function or service. Must be followed by a target type.",
            Syntax: "CALL ACTION|MCP|LLM|AGENT|PYTHON \"<target>\" ...",
            Example: "CALL ACTION \"MyAction\" WITH x = 10 RETURN result\nCALL MCP \"MyRoute\" TOOL \"search\" WITH q = \"test\" RETURN AS {r}",
            CommonMistake: "Missing target type after CALL. Must be one of: ACTION, MCP, LLM, AGENT, PYTHON.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"),

        ["DELETE"] = new(
            Keyword: "DELETE",
            Category: "Actions",
            Summary: "Deletes an environment variable or secret.",
            Syntax: "DELETE ENV \"<name>\" | DELETE SECRET \"<name>\"",
            Example: "DELETE ENV \"OLD_VAR\"\nDELETE SECRET \"OLD_KEY\"",
            CommonMistake: "Must be followed by ENV or SECRET keyword, then a quoted name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),
    };

    // ================================================================
    // PUBLIC API
    // ================================================================

    public static DocEntry? Get(string key)
    {
        // Exact-key lookup with no fallback: a missing key yields null, while a null key makes
        // Dictionary.TryGetValue throw ArgumentNullException instead of returning null. The record
        // returned is the instance stored in the table, so two calls with one key give
        // reference-equal results. A miss chains harmlessly into the formatters: Get("NOPE")
        // returns null and FormatSuggestion(null) returns an empty string.
        return _entries.TryGetValue(key, out var entry) ? entry : null;
    }

    /// <summary>
    /// Behaves like Get, but on a miss it can build a link-only entry, so an error message can
    /// still point somewhere when no table entry matches the key.
    /// </summary>
    public static DocEntry? GetOrDefault(string key, string? fallbackUrl = null)
    {
        // A known key wins even when fallbackUrl is supplied, so the fallback is consulted only on
        // a miss and never overrides a table entry's own link.
        if (_entries.TryGetValue(key, out var entry))
            return entry;

        // Builds a new record on every miss and does not store it, so the table never grows and
        // two identical misses return distinct but value-equal records. Keyword takes the key as
        // passed, Category is "Unknown", the four text fields are empty and DocUrl is the
        // fallback. Example: GetOrDefault("FOO", "x") yields an entry that FormatSuggestion
        // renders as just "Docs: x". An empty-string fallback still passes the null check and
        // produces an entry that both formatters render as an empty string.
        if (fallbackUrl != null)
            return new DocEntry(key, "Unknown", "", "", "", "", fallbackUrl);

        // No entry and no fallback gives the same null as Get, so callers of either method must
        // handle null.
        return null;
    }

    /// <summary>
    /// Returns the table itself typed as read-only, not a copy, so the call is free and the keys
    /// seen are exactly the ones Get and GetOrDefault search. Entries created by GetOrDefault never
    /// show up here.
    /// </summary>
    public static IReadOnlyDictionary<string, DocEntry> GetAll() => _entries;

    /// <summary>
    /// Filters lazily with yield return: nothing is scanned until the caller enumerates, and each
    /// fresh enumeration rescans the whole table from the start.
    /// </summary>
    public static IEnumerable<DocEntry> GetByCategory(string category)
    {
        // Results come in the dictionary's enumeration order, which Dictionary does not promise to
        // match the order of the initializer.
        foreach (var kvp in _entries)
        {
            // String == is ordinal and case-sensitive: "Models" matches the model entries,
            // "models" matches none. A null category matches nothing, because every stored
            // Category is a non-null literal, so the result is an empty sequence rather than an
            // exception. The categories present are Actions, Expressions, Models, Routes and
            // Rules. The "Unknown" category given to GetOrDefault results never appears, since
            // those entries are not stored.
            if (kvp.Value.Category == category)
                yield return kvp.Value;
        }
    }

    /// <summary>
    /// Format a suggestion with syntax reference and docs link for display in error messages.
    /// </summary>
    public static string FormatSuggestion(DocEntry entry)
    {
        // A null argument returns an empty string rather than throwing, so callers can append the
        // result unconditionally, for example straight after a Get that missed.
        if (entry == null) return "";

        // Each part is added only when its field has text, so an empty field leaves no bare
        // "Syntax:" or "Example:" label in the output.
        var parts = new List<string>();
        // Syntax is copied whole, including any \n, so multi-line forms such as IF/THEN/ELSE or
        // LOOP/UNTIL spread the "Syntax:" part over several output lines.
        if (!string.IsNullOrEmpty(entry.Syntax))
            parts.Add($"Syntax: {entry.Syntax}");
        if (!string.IsNullOrEmpty(entry.Example))
        {
            // Only the first line of the example is kept, to keep messages short. For
            // IF_THEN_ELSE, splitting on \n leaves "IF {temp} > 30 THEN". For SET there is no \n,
            // so Split returns a one-element array and the whole example is used. Index 0 always
            // exists, because Split on a non-empty string returns at least one element.
            var firstLine = entry.Example.Split('\n')[0];
            // The label is added here, so the kept line is shown without the rest of the block;
            // for ON_DAY only the MONDAY line appears.
            parts.Add($"Example: {firstLine}");
        }
        // The link is added last, so the docs reference ends the message.
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");

        // For SET the output is three lines: "Syntax: SET <variable> TO <expression> [AS <type>]",
        // "Example: SET myTemp TO GET TOPIC \"sensor/temp\" AS DOUBLE", then "Docs:" followed by
        // the link. When all three fields are empty, the list is empty and Join returns an empty
        // string, matching the null case.
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Format a docs reference for a webui error, in a compact inline form.
    /// </summary>
    public static string FormatInlineSuggestion(DocEntry entry)
    {
        // Same null handling as FormatSuggestion: an empty string, so the inline form can be
        // concatenated without checks.
        if (entry == null) return "";

        // Summary, Syntax and Example are left out here. The one-line form carries only the
        // mistake hint and the link.
        var parts = new List<string>();
        // CommonMistake comes first, so the hint is read before the link. Entries built by
        // GetOrDefault have this field empty and contribute only the link.
        if (!string.IsNullOrEmpty(entry.CommonMistake))
            parts.Add(entry.CommonMistake);
        // The same "Docs:" label as the multi-line form, so both outputs end with an identically
        // formatted link.
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");

        // The " | " separator keeps the result on one line as long as neither field contains a
        // newline. For TRIM it yields "TRIM takes no arguments; used as a transformation in a
        // chain. | Docs: " plus the link. With both fields empty it returns an empty string.
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// A positional record, so equality compares all seven strings by value and the properties are
    /// init-only once built. The table uses named arguments, but GetOrDefault passes seven strings
    /// by position. Reordering or inserting a string parameter would still compile yet shift values
    /// into the wrong fields there. DocUrl holds a full link for table entries, but for entries
    /// built by GetOrDefault it holds whatever text the caller passed as fallbackUrl.
    /// </summary>
    public record DocEntry(
        string Keyword,
        string Category,
        string Summary,
        string Syntax,
        string Example,
        string CommonMistake,
        string DocUrl);
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes
{
    /// <summary>
    /// LOT templates of the route types, with their ADD METADATA (IMAGE, STATUS, DESCRIPTION,
    /// DOCLINK). The metadata sits in comment lines, so a template parses as written.
    /// </summary>
    public static class RouteTemplates
    {
        /// <summary>
        /// Other names RouteHandler accepts for a type, and the type whose template they share.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            { "SQLSERVER", "MSSQL" }, { "SQL_DB", "MSSQL" }, { "S7", "SIEMENS_S7" }, { "EIP", "ETHERNETIP" },
            { "OPC_UA", "OPCUA" }, { "ALLENBRADLEY", "ALLEN_BRADLEY" }, { "AB", "ALLEN_BRADLEY" },
            { "TWINCAT", "ADS" }, { "BECKHOFF", "ADS" }, { "OMRON", "FINS" }, { "OMRONFINS", "FINS" },
            { "BACNET_IP", "BACNET" }, { "BACNET_MSTP", "BACNET" }
        };

        private static readonly Dictionary<string, string> Templates = new(StringComparer.OrdinalIgnoreCase)
        {
            ["POSTGRESQL"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as rows in PostgreSQL and publishes query results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantPostgres WITH TYPE POSTGRESQL
                    ADD SQL_CONFIG
                        WITH SERVER "localhost"
                        WITH PORT 5432
                        WITH DATABASE "plant"
                        WITH USERNAME "calrorel"
                        WITH PASSWORD GET SECRET "DB_PASSWORD"
                        WITH USE_SSL "false"
                        WITH TRUST_SERVER_CERTIFICATE "false"
                        WITH CONNECTION_TIMEOUT 30
                        WITH COMMAND_TIMEOUT 30
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "SELECT topic, value FROM readings ORDER BY id DESC LIMIT 10"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["MARIADB"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as rows in MariaDB and publishes query results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantMariaDb WITH TYPE MARIADB
                    ADD SQL_CONFIG
                        WITH SERVER "localhost"
                        WITH PORT 3306
                        WITH DATABASE "plant"
                        WITH USERNAME "calrorel"
                        WITH PASSWORD GET SECRET "DB_PASSWORD"
                        WITH USE_SSL "false"
                        WITH TRUST_SERVER_CERTIFICATE "false"
                        WITH CONNECTION_TIMEOUT 30
                        WITH COMMAND_TIMEOUT 30
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "SELECT topic, value FROM readings ORDER BY id DESC LIMIT 10"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["MYSQL"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as rows in MySQL and publishes query results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantMySql WITH TYPE MYSQL
                    ADD SQL_CONFIG
                        WITH SERVER "localhost"
                        WITH PORT 3306
                        WITH DATABASE "plant"
                        WITH USERNAME "calrorel"
                        WITH PASSWORD GET SECRET "DB_PASSWORD"
                        WITH USE_SSL "false"
                        WITH TRUST_SERVER_CERTIFICATE "false"
                        WITH CONNECTION_TIMEOUT 30
                        WITH COMMAND_TIMEOUT 30
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "SELECT topic, value FROM readings ORDER BY id DESC LIMIT 10"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["MSSQL"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as rows in Microsoft SQL Server and publishes query results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantSqlServer WITH TYPE MSSQL
                    ADD SQL_CONFIG
                        WITH SERVER "localhost"
                        WITH PORT 1433
                        WITH DATABASE "plant"
                        WITH USERNAME "calrorel"
                        WITH PASSWORD GET SECRET "DB_PASSWORD"
                        WITH USE_SSL "false"
                        WITH TRUST_SERVER_CERTIFICATE "false"
                        WITH CONNECTION_TIMEOUT 30
                        WITH COMMAND_TIMEOUT 30
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "SELECT topic, value FROM readings ORDER BY id DESC LIMIT 10"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["CRATEDB"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes in CrateDB over its PostgreSQL interface."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantCrate WITH TYPE CRATEDB
                    ADD CRATEDB_CONFIG
                        WITH HOST "localhost"
                        WITH PORT 5432
                        WITH DATABASE "doc"
                        WITH USERNAME "crate"
                        WITH PASSWORD GET SECRET "CRATE_PASSWORD"
                """,
            ["SNOWFLAKE"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as rows in Snowflake and publishes query results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantSnowflake WITH TYPE SNOWFLAKE
                    ADD SNOWFLAKE_CONFIG
                        WITH CONNECTION_STRING "account=myaccount;user=calrorel;password=;db=PLANT;schema=PUBLIC;warehouse=COMPUTE_WH"
                        WITH QUERY_TIMEOUT 60
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                """,
            ["MONGODB"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Stores publishes as documents in MongoDB."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantMongo WITH TYPE MONGODB
                    ADD MONGODB_CONFIG
                        WITH CONNECTION_STRING "mongodb://localhost:27017"
                        WITH DATABASE "plant"
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "CLEAN:{collection: readings, document: {payload}}"
                """,
            ["OPENSEARCH"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Indexes publishes as documents in OpenSearch and publishes search results."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantSearch WITH TYPE OPENSEARCH
                    ADD OPENSEARCH_CONFIG
                        WITH BASE_URL "https://localhost:9200"
                        WITH USERNAME "admin"
                        WITH PASSWORD GET SECRET "OPENSEARCH_PASSWORD"
                        WITH USE_SSL "true"
                        WITH IGNORE_CERT_ERRORS "false"
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "CLEAN:{index: readings, body: {payload}}"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "CLEAN:{size: 10}"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["FILE_STORAGE"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Writes publishes to JSON or CSV files in a folder and reads them back."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantFiles WITH TYPE FILE_STORAGE
                    ADD FILE_STORAGE_CONFIG
                        WITH STORAGE_DIR "data/files"
                        WITH FORMAT "JSON"
                        WITH FILE_PATTERN "{0}.json"
                        WITH APPEND "true"
                        WITH DATE_FORMAT "yyyy-MM-dd HH:mm:ss"
                        WITH CSV_DELIMITER ","
                        WITH INCLUDE_TIMESTAMP "true"
                        WITH MAX_RECORDS 10000
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "CLEAN:{table: readings, data: {payload}}"
                    ADD MAPPING LatestReadings
                        WITH EVERY 10 SECONDS
                        WITH QUERY "CLEAN:{table: readings}"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """,
            ["REST_API"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Calls a REST API on publishes (client) or serves REST endpoints that publish on topics (ENABLE_SERVER)."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantApi WITH TYPE REST_API
                    ADD REST_API_CONFIG
                        WITH BASE_ADDRESS "http://localhost:8081"
                        WITH ENABLE_SERVER "false"
                        WITH SERVER_PORT 8080
                        WITH USE_SSL "false"
                        WITH USERNAME ""
                        WITH PASSWORD ""
                        WITH DEFAULT_CONTENT_TYPE "application/json"
                        WITH REQUEST_TIMEOUT 30
                    ADD MAPPING PostReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH METHOD "POST"
                        WITH ENDPOINT "/readings"
                        WITH BODY "{payload}"
                        WITH DESTINATION_TOPIC "plant/readings/answer"
                """,
            ["EMAIL"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Sends an e-mail through an SMTP server for each publish on a topic."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantMail WITH TYPE EMAIL
                    ADD SMTP_CONFIG
                        WITH HOST "localhost"
                        WITH PORT 587
                        WITH USERNAME "alerts@example.com"
                        WITH PASSWORD GET SECRET "SMTP_PASSWORD"
                        WITH USE_TLS "true"
                    ADD MAPPING AlarmMail
                        WITH SOURCE_TOPIC "plant/+/alarm"
                        WITH SUBJECT "Alarm: {payload}"
                        WITH RECIPIENT "operator@example.com"
                        WITH TEMPLATE_PATH "templates/alarm.html"
                """,
            ["MQTT_BRIDGE"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Bridges topics between this station (BROKER SELF) and another MQTT broker, in, out or both ways."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantBridge WITH TYPE MQTT_BRIDGE
                    ADD SOURCE_CONFIG
                        WITH BROKER "SELF"
                    ADD DESTINATION_CONFIG
                        WITH BROKER_ADDRESS "localhost"
                        WITH BROKER_PORT 1883
                        WITH CLIENT_ID "calrorel-bridge"
                        WITH USERNAME ""
                        WITH PASSWORD ""
                        WITH RECONNECTION_RETRIES 5
                        WITH USE_TLS "false"
                        WITH ALLOW_UNTRUSTED_CERTS "false"
                    ADD MAPPING Telemetry
                        WITH SOURCE_TOPIC "plant/#"
                        WITH DESTINATION_TOPIC "site1/plant/#"
                        WITH DIRECTION "Both"
                """,
            ["MQTT_CLUSTER"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Shares the publishes of this station with the other stations of a cluster through an MQTT broker."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantCluster WITH TYPE MQTT_CLUSTER
                    ADD CLUSTER_CONFIG
                        WITH BROKER_ADDRESS "localhost"
                        WITH BROKER_PORT 1883
                        WITH CLIENT_ID "calrorel-cluster"
                        WITH USERNAME ""
                        WITH PASSWORD ""
                        WITH RECONNECTION_RETRIES 5
                        WITH USE_TLS "false"
                        WITH ALLOW_UNTRUSTED_CERTS "false"
                        WITH SECRET_KEY GET SECRET "CLUSTER_KEY"
                        WITH MESSAGE_VALIDITY_SEC 30
                """,
            ["MQTT_TO_KAFKA"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Hands the publishes on an MQTT broker's topics to Kafka topics."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantKafka WITH TYPE MQTT_TO_KAFKA
                    ADD MQTT_CONFIG
                        WITH BROKER_ADDRESS "localhost"
                        WITH BROKER_PORT 1883
                        WITH CLIENT_ID "calrorel-kafka"
                        WITH USERNAME ""
                        WITH PASSWORD ""
                        WITH RECONNECTION_RETRIES 5
                        WITH USE_TLS "false"
                        WITH ALLOW_UNTRUSTED_CERTS "false"
                    ADD KAFKA_CONFIG
                        WITH BROKER_ADDRESS "localhost:9092"
                        WITH GROUP_ID "calrorel"
                        WITH USE_SSL "false"
                    ADD MAPPING Telemetry
                        WITH SOURCE_TOPIC "plant/line1/temperature"
                        WITH DESTINATION_TOPIC "plant-telemetry"
                """,
            ["MQTT_TO_REST"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Sends the publishes on an MQTT broker's topics to REST endpoints."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantRest WITH TYPE MQTT_TO_REST
                    ADD MQTT_CONFIG
                        WITH BROKER_ADDRESS "localhost"
                        WITH BROKER_PORT 1883
                        WITH CLIENT_ID "calrorel-rest"
                        WITH USERNAME ""
                        WITH PASSWORD ""
                        WITH RECONNECTION_RETRIES 5
                        WITH USE_TLS "false"
                        WITH ALLOW_UNTRUSTED_CERTS "false"
                    ADD REST_API_CONFIG
                        WITH BASE_ADDRESS "http://localhost:8081"
                        WITH USE_SSL "false"
                    ADD MAPPING Telemetry
                        WITH SOURCE_TOPIC "plant/line1/temperature"
                        WITH DESTINATION_ENDPOINT "/telemetry"
                """,
            ["VIDEO_INPUT"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads frames from a camera, stream or file with ffmpeg and publishes them on a topic."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantCamera WITH TYPE VIDEO_INPUT
                    ADD VIDEO_INPUT_CONFIG
                        WITH SOURCE "rtsp://localhost:8554/camera1"
                        WITH DESTINATION_TOPIC "plant/camera1/frame"
                        WITH FORMAT "JPEG"
                        WITH FRAME_RATE 5
                        WITH WIDTH 640
                        WITH HEIGHT 480
                        WITH QUALITY 80
                """,
            ["VIDEO_OUTPUT"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Serves the frames published on a topic as an MJPEG stream over HTTP."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantRecorder WITH TYPE VIDEO_OUTPUT
                    ADD VIDEO_OUTPUT_CONFIG
                        WITH SOURCE_TOPIC "plant/camera1/frame"
                        WITH OUTPUT_PROTOCOL "http"
                        WITH OUTPUT_PATH "8090"
                    ADD MAPPING Show
                        WITH SOURCE_TOPIC "plant/camera1/frame"
                        WITH QUERY "START"
                """,
            ["BARCODE"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Decodes barcodes from published images, or encodes published text as barcodes."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantBarcode WITH TYPE BARCODE
                    ADD BARCODE_CONFIG
                        WITH SUPPORTED_FORMATS "QR_CODE,CODE_128,EAN_13"
                    ADD MAPPING ReadCode
                        WITH SOURCE_TOPIC "plant/scanner/image"
                        WITH MODE "DECODE"
                        WITH DESTINATION_TOPIC "plant/scanner/code"
                """,
            ["MCP"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Connects to a Model Context Protocol server and offers its tools to LLM and agent routes."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantTools WITH TYPE MCP
                    ADD MCP_CONFIG
                        WITH SERVER_URL "http://localhost:3001/sse"
                        WITH SERVER_COMMAND ""
                        WITH SERVER_ARGUMENTS ""
                        WITH CLIENT_NAME "Calrorel"
                """,
            ["MCP_SERVER"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Serves the station's tools to MCP clients over SSE."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantMcpServer WITH TYPE MCP_SERVER
                    ADD MCP_CONFIG
                        WITH SERVER_NAME "Calrorel"
                        WITH TRANSPORT_TYPE "sse"
                        WITH HTTP_HOST "127.0.0.1"
                        WITH HTTP_PORT 6278
                        WITH SSE_ENDPOINT "/sse"
                        WITH MESSAGE_ENDPOINT "/message"
                        WITH DEFAULT_USER "root"
                        WITH ENABLE_ALL_TOOLS "true"
                """,
            ["LLM"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Sends published prompts to a chat model (Ollama and compatible) and publishes the answers."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantLlm WITH TYPE LLM
                    ADD LLM_CONFIG
                        WITH BASE_URL "http://localhost:11434"
                        WITH MODEL "llama3.2"
                        WITH SYSTEM_PROMPT "You answer questions about the plant."
                        WITH TEMPERATURE 0.7
                        WITH MAX_TOKENS 1024
                        WITH MCP_ROUTES ""
                """,
            ["AGENT"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Runs an LLM agent that uses the station's tools to act on published requests."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantAgent WITH TYPE AGENT
                    ADD AGENT_CONFIG
                        WITH BASE_URL "http://localhost:11434"
                        WITH MODEL "llama3.2"
                        WITH SYSTEM_PROMPT "You operate the plant's station."
                        WITH HISTORY_MODE "messages"
                        WITH TOOL_EXECUTION_MODE "auto"
                        WITH CONFIRM_TOPIC ""
                        WITH TEMPERATURE 0.2
                        WITH MAX_ITERATIONS 10
                        WITH MAX_HISTORY_MESSAGES 20
                        WITH MCP_ROUTES ""
                """,
            ["MODBUS_TCP"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Modbus registers and coils over TCP or a serial line."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantModbusTcp WITH TYPE MODBUS_TCP
                    ADD MODBUS_CONFIG
                        WITH CONNECTION_TYPE "TCP"
                        WITH IP "127.0.0.1"
                        WITH PORT 502
                        WITH SLAVE_ID 1
                        WITH CONNECTION_TIMEOUT 5000
                        WITH READ_TIMEOUT 1000
                        WITH WRITE_TIMEOUT 1000
                        WITH RETRY_COUNT 3
                        WITH RETRY_DELAY 100
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "0"
                            WITH ADDRESS_TYPE "HOLDING_REGISTER"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["MODBUS_SERIAL"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Modbus registers and coils over a serial line (RTU)."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantModbusSerial WITH TYPE MODBUS_SERIAL
                    ADD MODBUS_CONFIG
                        WITH CONNECTION_TYPE "SERIAL"
                        WITH COM_PORT "/dev/ttyUSB0"
                        WITH BAUD_RATE 9600
                        WITH PARITY "None"
                        WITH DATA_BITS 8
                        WITH STOP_BITS "One"
                        WITH SLAVE_ID 1
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "0"
                            WITH ADDRESS_TYPE "HOLDING_REGISTER"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["SIEMENS_S7"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Siemens S7 PLC data blocks and memory."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantSiemensS7 WITH TYPE SIEMENS_S7
                    ADD S7_CONFIG
                        WITH IP "127.0.0.1"
                        WITH CPU_TYPE "S71500"
                        WITH RACK 0
                        WITH SLOT 1
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "DB1.DBD0"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["ETHERNETIP"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes EtherNet/IP (CIP) tags."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantEthernetip WITH TYPE ETHERNETIP
                    ADD ETHERNETIP_CONFIG
                        WITH IP "127.0.0.1"
                        WITH PORT 44818
                        WITH POLLING_MS 1000
                        WITH CONNECTION_TIMEOUT 5000
                        WITH READ_WRITE_TIMEOUT 2000
                        WITH RETRY_ATTEMPTS 3
                        WITH RETRY_TIME_SECONDS 5
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "4.100.3.0"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["OPCUA"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads, writes and subscribes to OPC UA nodes."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantOpcua WITH TYPE OPCUA
                    ADD OPCUA_CONFIG
                        WITH ENDPOINT_URL "opc.tcp://localhost:4840"
                        WITH AUTH_MODE 0
                        WITH USE_SECURITY "false"
                        WITH SECURITY_POLICY 0
                        WITH MESSAGE_SECURITY 0
                        WITH AUTO_ACCEPT_UNTRUSTED_CERTIFICATES "false"
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "ns=2;s=Temperature"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["ALLEN_BRADLEY"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Allen-Bradley (Logix, PLC5, SLC, Micro800) tags."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantAllenBradley WITH TYPE ALLEN_BRADLEY
                    ADD ALLEN_BRADLEY_CONFIG
                        WITH IP "127.0.0.1"
                        WITH PORT 44818
                        WITH DEVICE_FAMILY 0
                        WITH SLOT 0
                        WITH TIMEOUT 5000
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "Temperature"
                            WITH DATA_TYPE "REAL"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["ADS"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Beckhoff TwinCAT variables over ADS."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantAds WITH TYPE ADS
                    ADD ADS_CONFIG
                        WITH TARGET_IP "127.0.0.1"
                        WITH TARGET_NET_ID "127.0.0.1.1.1"
                        WITH TARGET_PORT 851
                        WITH LOCAL_NET_ID "127.0.0.1.1.2"
                        WITH TIMEOUT 5000
                        WITH AUTO_DISCOVERY "false"
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "MAIN.Temperature"
                            WITH ADDRESS_TYPE "SYMBOL"
                            WITH DATA_TYPE "REAL"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["FINS"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads and writes Omron PLC memory areas over FINS."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantFins WITH TYPE FINS
                    ADD FINS_CONFIG
                        WITH IP "127.0.0.1"
                        WITH PORT 9600
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "D100"
                            WITH DATA_TYPE "FLOAT"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
            ["BACNET"] = """
                // ADD METADATA
                //     WITH IMAGE ""
                //     WITH STATUS "STABLE"
                //     WITH DESCRIPTION "Reads, writes and subscribes to BACnet objects over IP or MS/TP."
                //     WITH DOCLINK ""
                DEFINE ROUTE PlantBacnet WITH TYPE BACNET
                    ADD BACNET_CONFIG
                        WITH TRANSPORT "IP"
                        WITH IP "127.0.0.1"
                        WITH PORT 47808
                        WITH DEVICE_ID 1234
                        WITH TIMEOUT 3
                        WITH RETRIES 3
                    ADD MAPPING ReadValues
                        WITH EVERY 1 SECONDS
                        ADD TAG Temperature
                            WITH ADDRESS "analog-input:1"
                            WITH DATA_TYPE "REAL"
                            WITH SOURCE_TOPIC "plant/line1/temperature"
                """,
        };

        public static IEnumerable<string> GetSupportedTypes()
        {
            return Templates.Keys;
        }

        /// <summary>
        /// The template of the route type, or null when the type has none.
        /// </summary>
        public static string GetTemplate(string routeType)
        {
            if (string.IsNullOrWhiteSpace(routeType)) return null;
            return Templates.GetValueOrDefault(Aliases.GetValueOrDefault(routeType, routeType));
        }

        /// <summary>
        /// The template without its metadata comment lines, which an agent does not need.
        /// </summary>
        public static string GetTemplateForAgent(string routeType)
        {
            var template = GetTemplate(routeType);
            return template == null ? null
                : string.Join("\n", template.Split('\n').Where(line => !line.TrimStart().StartsWith("//")));
        }
    }
}

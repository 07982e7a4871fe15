/*
 * Checks a route's configuration blocks and records every problem in the CommandResult passed in.
 * Each method handles one route kind and starts the same way: it sets Success to true, looks in
 * route.Configs for a block whose ConfigType matches one or two accepted names (ignoring case),
 * and returns with a single error if none is found. After that, each rule runs on its own, so one
 * call can add several messages to result.Errors, and any failed rule sets Success to false.
 * Success is reset to true on entry while Errors is only appended to, so a caller that passes one
 * result through several methods keeps all the errors but sees only the last method's Success.
 */
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.OT;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Requires SOURCE_TOPIC, OUTPUT_PROTOCOL and OUTPUT_PATH to be present and not blank in
        /// VIDEO_OUTPUT_CONFIG, and the protocol must be one of four names. All three checks run
        /// even after one fails, so a block with none of the keys yields three errors.
        /// </summary>
        private static void ValidateVideoOutputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;
            // FirstOrDefault takes the first matching block in Configs order, so any later block
            // with the same type is not checked.
            RouteConfig? videoConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (videoConfig == null)
            {
                result.Errors.Add("Missing VIDEO_OUTPUT_CONFIG block.");
                result.Success = false;
                // Nothing else can be checked without the block, so the method stops with this one
                // error.
                return;
            }

            // ContainsKey is tested first so the indexer is read only when the key exists. A key
            // whose value is only spaces counts as missing.
            if (!videoConfig.Settings.ContainsKey("SOURCE_TOPIC") || string.IsNullOrWhiteSpace(videoConfig.Settings["SOURCE_TOPIC"]))
            {
                result.Errors.Add("Missing required parameter 'SOURCE_TOPIC' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }

            if (!videoConfig.Settings.ContainsKey("OUTPUT_PROTOCOL") || string.IsNullOrWhiteSpace(videoConfig.Settings["OUTPUT_PROTOCOL"]))
            {
                result.Errors.Add("Missing required parameter 'OUTPUT_PROTOCOL' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
            else
            {
                // The value is upper-cased before the lookup, so 'rtsp' passes. The error message
                // shows the upper-cased form, e.g. 'ftp' is reported as 'FTP'.
                string proto = videoConfig.Settings["OUTPUT_PROTOCOL"].ToUpper();
                string[] supported = new string[] { "HTTP", "RTSP", "UDP", "TCP" };
                if (!supported.Contains(proto))
                {
                    result.Errors.Add($"Unsupported OUTPUT_PROTOCOL '{proto}'. Supported protocols: {string.Join(", ", supported)}");
                    result.Success = false;
                }
            }

            if (!videoConfig.Settings.ContainsKey("OUTPUT_PATH") || string.IsNullOrWhiteSpace(videoConfig.Settings["OUTPUT_PATH"]))
            {
                result.Errors.Add("Missing required parameter 'OUTPUT_PATH' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Only checks that a BARCODE_CONFIG block exists and does not read its settings. The real
        /// test is over route.Mappings: the route passes if at least one mapping has MODE set to
        /// DECODE or ENCODE, ignoring case.
        /// </summary>
        private static void ValidateBarcodeRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? barcodeConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (barcodeConfig == null)
            {
                result.Errors.Add("Missing BARCODE_CONFIG block.");
                result.Success = false;
                return;
            }

            // Check that at least one mapping has a valid MODE (DECODE or ENCODE)
            bool hasValidMode = false;
            // The loop stops at the first mapping with a valid MODE, e.g. modes 'copy' then
            // 'decode' pass on the second mapping. Mappings with no MODE key or another value are
            // skipped. An empty Mappings list leaves hasValidMode false and produces the error
            // below.
            foreach (var mapping in route.Mappings)
            {
                if (mapping.Settings.ContainsKey("MODE"))
                {
                    string mode = mapping.Settings["MODE"].ToUpper();
                    if (mode == "DECODE" || mode == "ENCODE")
                    {
                        hasValidMode = true;
                        break;
                    }
                }
            }

            if (!hasValidMode)
            {
                result.Errors.Add($"No valid events found in route {route.Name}. Events must have MODE parameter set to 'DECODE' or 'ENCODE'");
                result.Success = false;
            }
        }

        /// <summary>
        /// Accepts one of two transport setups: a non-blank SERVER_URL on its own, or else both
        /// SERVER_COMMAND and SERVER_ARGUMENTS. The numeric and boolean tuning settings are
        /// optional, and each default fed to the parse passes its own rule, so leaving them out
        /// never adds an error.
        /// </summary>
        private static void ValidateMcpRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;
            
            // Without this block the method stops, and the tuning settings below are never
            // evaluated.
            RouteConfig? mcpConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mcpConfig == null)
            {
                result.Errors.Add("Missing MCP_CONFIG block.");
                result.Success = false;
                return;
            }

            // Check for SERVER_URL first (HTTP/SSE transport)
            bool hasServerUrl = mcpConfig.Settings.ContainsKey("SERVER_URL") && !string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_URL"]);
            
            // If no SERVER_URL, then SERVER_COMMAND and SERVER_ARGUMENTS are required (stdio transport)
            if (!hasServerUrl)
            {
                // This check is reached only when SERVER_URL is absent or blank. When SERVER_URL
                // is set, these two keys are not examined, even if they hold bad values.
                if (!mcpConfig.Settings.ContainsKey("SERVER_COMMAND") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_COMMAND"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_COMMAND' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }

                if (!mcpConfig.Settings.ContainsKey("SERVER_ARGUMENTS") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_ARGUMENTS"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_ARGUMENTS' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }
            }

            // Validate optional parameters
            string clientName = mcpConfig.Settings.GetValueOrDefault("CLIENT_NAME", "");
            // An absent CLIENT_NAME becomes an empty string and passes. A name of 100 characters
            // passes and one of 101 fails.
            if (!string.IsNullOrEmpty(clientName) && clientName.Length > 100)
            {
                result.Errors.Add("CLIENT_NAME parameter is too long (max 100 characters).");
                result.Success = false;
            }

            // GetValueOrDefault uses '30' only when the key is absent. A key that is present but
            // empty or non-numeric fails TryParse and reports this error, as do '0' and '-5'.
            if (!int.TryParse(mcpConfig.Settings.GetValueOrDefault("CONNECTION_TIMEOUT", "30"), out int connectionTimeout) 
                || connectionTimeout <= 0)
            {
                result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                result.Success = false;
            }

            // Same rule as CONNECTION_TIMEOUT with a default of '5': the value must be at least 1.
            if (!int.TryParse(mcpConfig.Settings.GetValueOrDefault("RECONNECT_DELAY", "5"), out int reconnectDelay) 
                || reconnectDelay <= 0)
            {
                result.Errors.Add("RECONNECT_DELAY must be a positive integer.");
                result.Success = false;
            }

            // Same rule again with a default of '10', so '0' fails even though '10' passes.
            if (!int.TryParse(mcpConfig.Settings.GetValueOrDefault("MAX_RECONNECT_ATTEMPTS", "10"), out int maxReconnectAttempts) 
                || maxReconnectAttempts <= 0)
            {
                result.Errors.Add("MAX_RECONNECT_ATTEMPTS must be a positive integer.");
                result.Success = false;
            }

            // bool.TryParse ignores case and surrounding whitespace, so 'TRUE' and ' false ' pass
            // while 'yes' and '1' fail.
            if (!bool.TryParse(mcpConfig.Settings.GetValueOrDefault("AUTO_RECONNECT", "true"), out bool autoReconnect))
            {
                result.Errors.Add("AUTO_RECONNECT must be 'true' or 'false'.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Looks for a block named MCP_SERVER_CONFIG or MCP_CONFIG and takes whichever comes first
        /// in Configs, though the error message names only the first. No connection settings are
        /// required here, and every key has a default that passes its own rule.
        /// </summary>
        private static void ValidateMcpServerRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;
            
            // Accept either MCP_SERVER_CONFIG or MCP_CONFIG as the config type
            RouteConfig? mcpServerConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("MCP_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (mcpServerConfig == null)
            {
                result.Errors.Add("Missing MCP_SERVER_CONFIG block.");
                result.Success = false;
                return;
            }

            // Validate server name
            string serverName = mcpServerConfig.Settings.GetValueOrDefault("SERVER_NAME", "");
            // An absent or empty SERVER_NAME passes. Only a length over 100 characters fails.
            if (!string.IsNullOrEmpty(serverName) && serverName.Length > 100)
            {
                result.Errors.Add("SERVER_NAME parameter is too long (max 100 characters).");
                result.Success = false;
            }

            // Validate transport type - stdio, http, or sse
            string transportType = mcpServerConfig.Settings
                .GetValueOrDefault("TRANSPORT_TYPE", "sse").ToLowerInvariant();
            // The value is lower-cased with the invariant culture first, so 'SSE' and 'Http' pass.
            // A present but empty value fails.
            if (transportType != "stdio" && transportType != "http" && transportType != "sse")
            {
                result.Errors.Add("TRANSPORT_TYPE must be 'sse', 'http', or 'stdio'. Use 'sse' for remote access.");
                result.Success = false;
            }

            // Validate HTTP port
            if (!int.TryParse(mcpServerConfig.Settings.GetValueOrDefault("HTTP_PORT", "6278"), out int httpPort) 
                || httpPort <= 0 || httpPort > 65535)
            {
                // The range is inclusive: 1 and 65535 pass, 0 and 65536 fail. An absent key is
                // read as 6278, which passes.
                result.Errors.Add("HTTP_PORT must be a valid port number (1-65535).");
                result.Success = false;
            }

            // Validate enable all tools
            if (!bool.TryParse(mcpServerConfig.Settings.GetValueOrDefault("ENABLE_ALL_TOOLS", "true"), out bool enableAllTools))
            {
                result.Errors.Add("ENABLE_ALL_TOOLS must be 'true' or 'false'.");
                result.Success = false;
            }

            // Validate default user
            string defaultUser = mcpServerConfig.Settings.GetValueOrDefault("DEFAULT_USER", "admin");
            // The 'admin' default applies only when the key is absent. A DEFAULT_USER that is
            // present but blank fails here.
            if (string.IsNullOrWhiteSpace(defaultUser))
            {
                result.Errors.Add("DEFAULT_USER cannot be empty.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Requires a non-blank MODEL in LLM_CONFIG. BASE_URL, TEMPERATURE and MAX_TOKENS are
        /// optional and are checked only when present.
        /// </summary>
        private static void ValidateLlmRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? llmConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("LLM_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (llmConfig == null)
            {
                result.Errors.Add("Missing LLM_CONFIG block.");
                result.Success = false;
                return;
            }

            // Validate required parameters
            if (!llmConfig.Settings.ContainsKey("MODEL") || string.IsNullOrWhiteSpace(llmConfig.Settings["MODEL"]))
            {
                result.Errors.Add("Missing required parameter 'MODEL' in LLM_CONFIG.");
                result.Success = false;
            }

            // Validate optional parameters
            string baseUrl = llmConfig.Settings.GetValueOrDefault("BASE_URL", "http://localhost:11434");
            // An empty BASE_URL skips the URL test and passes. A value made of spaces reaches
            // Uri.TryCreate and fails, and so does a relative value such as '/api', because an
            // absolute URI is required.
            if (!string.IsNullOrEmpty(baseUrl) && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            {
                result.Errors.Add("BASE_URL parameter must be a valid URL.");
                result.Success = false;
            }

            // TryGetValue is used instead of a default, so an absent TEMPERATURE adds no error and
            // only a present value is parsed.
            if (llmConfig.Settings.TryGetValue("TEMPERATURE", out string? tempStr))
            {
                // The number is read with the invariant culture, so "0.7" is accepted on every
                // machine. The range is inclusive, so 0 and 2 both pass.
                if (!double.TryParse(tempStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double temp) || temp < 0 || temp > 2)
                {
                    result.Errors.Add("TEMPERATURE parameter must be a number between 0 and 2.");
                    result.Success = false;
                }
            }

            if (llmConfig.Settings.TryGetValue("MAX_TOKENS", out string? maxTokensStr))
            {
                // Zero and negative values fail. So does a number beyond the int range, e.g.
                // '3000000000', because the parse itself fails.
                if (!int.TryParse(maxTokensStr, out int maxTok) || maxTok < 1)
                {
                    result.Errors.Add("MAX_TOKENS parameter must be a positive integer.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Checks AGENT_CONFIG with the same MODEL and BASE_URL rules as the LLM validator, then
        /// checks the agent's mode settings and limits.
        /// </summary>
        private static void ValidateAgentRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? agentConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("AGENT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (agentConfig == null)
            {
                result.Errors.Add("Missing AGENT_CONFIG block.");
                result.Success = false;
                return;
            }

            // Validate required parameters
            if (!agentConfig.Settings.ContainsKey("MODEL") || string.IsNullOrWhiteSpace(agentConfig.Settings["MODEL"]))
            {
                result.Errors.Add("Missing required parameter 'MODEL' in AGENT_CONFIG.");
                result.Success = false;
            }

            // Validate optional parameters
            string baseUrl = agentConfig.Settings.GetValueOrDefault("BASE_URL", "http://localhost:11434");
            if (!string.IsNullOrEmpty(baseUrl) && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            {
                result.Errors.Add("BASE_URL parameter must be a valid URL.");
                result.Success = false;
            }

            string historyMode = agentConfig.Settings.GetValueOrDefault("HISTORY_MODE", "messages");
            // Compared case-sensitively with no trimming, so 'Messages' and 'tokens ' both fail.
            if (historyMode != "messages" && historyMode != "tokens")
            {
                result.Errors.Add("HISTORY_MODE must be 'messages' or 'tokens'.");
                result.Success = false;
            }

            string execMode = agentConfig.Settings.GetValueOrDefault("TOOL_EXECUTION_MODE", "auto");
            // Also exact and case-sensitive. An absent key is read as 'auto', which passes.
            if (execMode != "auto" && execMode != "confirm")
            {
                result.Errors.Add("TOOL_EXECUTION_MODE must be 'auto' or 'confirm'.");
                result.Success = false;
            }

            // Runs after the mode check and only for the exact value 'confirm', in which case an
            // absent or empty CONFIRM_TOPIC fails. A mode such as 'Confirm' gets only the mode
            // error above, not this one.
            if (execMode == "confirm" && string.IsNullOrEmpty(agentConfig.Settings.GetValueOrDefault("CONFIRM_TOPIC", "")))
            {
                result.Errors.Add("CONFIRM_TOPIC is required when TOOL_EXECUTION_MODE is 'confirm'.");
                result.Success = false;
            }

            if (agentConfig.Settings.TryGetValue("MAX_ITERATIONS", out string? maxIterStr))
            {
                // The range is inclusive: 1 and 50 pass, 0 and 51 fail.
                if (!int.TryParse(maxIterStr, out int maxIter) || maxIter < 1 || maxIter > 50)
                {
                    result.Errors.Add("MAX_ITERATIONS must be between 1 and 50.");
                    result.Success = false;
                }
            }

            if (agentConfig.Settings.TryGetValue("MAX_HISTORY_TOKENS", out string? maxHistStr))
            {
                // Checked whenever present, whatever HISTORY_MODE is set to. 99 fails and 100
                // passes.
                if (!int.TryParse(maxHistStr, out int maxHist) || maxHist < 100)
                {
                    result.Errors.Add("MAX_HISTORY_TOKENS must be at least 100.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Checks MODBUS_CONFIG by connection type. TCP needs a host and allows a port. SERIAL
        /// needs a COM port and allows a baud rate and parity. SLAVE_ID is checked afterwards for
        /// any connection type.
        /// </summary>
        private static void ValidateModbusRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? modbusConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (modbusConfig == null)
            {
                result.Errors.Add("Missing MODBUS_CONFIG block.");
                result.Success = false;
                return;
            }

            // Validate Connection Type
            string connType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", "TCP").ToUpper();
            // An unknown type such as 'UDP' adds this error and matches neither branch below, so
            // no host or serial settings are checked for it.
            if (connType != "TCP" && connType != "SERIAL")
            {
                result.Errors.Add("CONNECTION_TYPE must be 'TCP' or 'SERIAL'.");
                result.Success = false;
            }

            if (connType == "TCP")
            {
                // Either IP or HOST meets the requirement, and both may be set. Only when both are
                // absent or blank is the error added.
                bool hasIP = modbusConfig.Settings.ContainsKey("IP") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["IP"]);
                bool hasHost = modbusConfig.Settings.ContainsKey("HOST") && !string.IsNullOrWhiteSpace(modbusConfig.Settings["HOST"]);
                if (!hasIP && !hasHost)
                {
                    result.Errors.Add("Missing required parameter 'IP' or 'HOST' for MODBUS_TCP connection.");
                    result.Success = false;
                }

                string? portStr;
                // PORT is optional. '502' passes, while '0' and '65536' fail.
                if (modbusConfig.Settings.TryGetValue("PORT", out portStr))
                {
                    if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
                    {
                        result.Errors.Add("PORT must be between 1 and 65535.");
                        result.Success = false;
                    }
                }
            }
            else if (connType == "SERIAL")
            {
                // COM_PORT is the only required serial key. BAUD_RATE and PARITY fall back to no
                // check and 'NONE' respectively.
                if (!modbusConfig.Settings.ContainsKey("COM_PORT") || string.IsNullOrWhiteSpace(modbusConfig.Settings["COM_PORT"]))
                {
                    result.Errors.Add("Missing required parameter 'COM_PORT' for MODBUS_SERIAL connection.");
                    result.Success = false;
                }

                string? baudRateStr;
                if (modbusConfig.Settings.TryGetValue("BAUD_RATE", out baudRateStr))
                {
                    // There is only a lower bound: 300 passes, 299 fails, and any larger int
                    // passes.
                    if (!int.TryParse(baudRateStr, out int baud) || baud < 300)
                    {
                        result.Errors.Add("BAUD_RATE must be at least 300.");
                        result.Success = false;
                    }
                }

                string[] validParities = new string[] { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
                // The value is upper-cased before comparison, so 'even' passes. An absent PARITY
                // is read as 'NONE'.
                string parity = modbusConfig.Settings.GetValueOrDefault("PARITY", "NONE").ToUpper();
                if (!validParities.Contains(parity))
                {
                    result.Errors.Add($"PARITY must be one of: {string.Join(", ", validParities)}.");
                    result.Success = false;
                }
            }

            // Global Unit ID validation
            string? unitIdStr;
            if (modbusConfig.Settings.TryGetValue("SLAVE_ID", out unitIdStr))
            {
                // byte.TryParse limits the value to 0..255, so '256' and '-1' fail here for any
                // connection type.
                if (!byte.TryParse(unitIdStr, out byte unitId))
                {
                    result.Errors.Add("SLAVE_ID must be a valid number (0-255 for TCP, 1-247 for Serial).");
                    result.Success = false;
                }
                else
                {
                    // The type is re-read the same way as connType. Any type other than TCP,
                    // including an invalid one, gets the narrower 1..247 range. With SERIAL, 0 and
                    // 248 fail while 1 and 247 pass; with TCP, all of 0..255 pass.
                    string actualConnType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", "TCP").ToUpper();
                    if (actualConnType != "TCP" && (unitId < 1 || unitId > 247))
                    {
                        result.Errors.Add("SLAVE_ID must be between 1 and 247 for Serial connections.");
                        result.Success = false;
                    }
                }
            }
        }

        /// <summary>
        /// Requires a non-blank IP in S7_CONFIG and checks CPU type, rack, slot and connection
        /// type. Absent optional keys either take a default from the accepted list or are skipped.
        /// </summary>
        private static void ValidateSiemensS7RouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? s7Config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (s7Config == null)
            {
                result.Errors.Add("Missing S7_CONFIG block.");
                result.Success = false;
                return;
            }

            if (!s7Config.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(s7Config.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in S7_CONFIG.");
                result.Success = false;
            }

            // The value is upper-cased before the list lookup, so 's7-1500' passes. Both dashed
            // and undashed spellings of the last two families are listed.
            string cpuType = s7Config.Settings.GetValueOrDefault("CPU_TYPE", "S71200").ToUpper();
            string[] validCpuTypes = new string[] { "S7200", "S7300", "S7400", "S71200", "S7-1200", "S71500", "S7-1500" };
            if (!validCpuTypes.Contains(cpuType))
            {
                result.Errors.Add($"CPU_TYPE must be one of: {string.Join(", ", validCpuTypes)}.");
                result.Success = false;
            }

            string? rackStr;
            if (s7Config.Settings.TryGetValue("RACK", out rackStr))
            {
                // short.TryParse rejects values outside -32768..32767, so '40000' fails as a parse
                // error. The extra test rejects negatives, which leaves 0..32767.
                if (!short.TryParse(rackStr, out short rack) || rack < 0)
                {
                    result.Errors.Add("RACK must be a non-negative integer.");
                    result.Success = false;
                }
            }

            string? slotStr;
            if (s7Config.Settings.TryGetValue("SLOT", out slotStr))
            {
                // Same rule as RACK: 0 passes, '-1' fails.
                if (!short.TryParse(slotStr, out short slot) || slot < 0)
                {
                    result.Errors.Add("SLOT must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // The default 'PG' is in the list. 'S7BASIC' and 'S7_BASIC' are both accepted after
            // upper-casing.
            string connectionType = s7Config.Settings.GetValueOrDefault("CONNECTION_TYPE", "PG").ToUpper();
            string[] validConnectionTypes = new string[] { "PG", "OP", "S7BASIC", "S7_BASIC" };
            if (!validConnectionTypes.Contains(connectionType))
            {
                result.Errors.Add($"CONNECTION_TYPE must be one of: {string.Join(", ", validConnectionTypes)}.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Accepts ETHERNETIP_CONFIG or EIP_CONFIG and requires an IP. It checks the optional port,
        /// polling and I/O mode settings, then checks the join fields on every tag of every
        /// mapping.
        /// </summary>
        private static void ValidateEthernetIPRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? eipConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase)
                || c.ConfigType.Equals("EIP_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (eipConfig == null)
            {
                result.Errors.Add("Missing ETHERNETIP_CONFIG (or EIP_CONFIG) block.");
                result.Success = false;
                return;
            }

            if (!eipConfig.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(eipConfig.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in ETHERNETIP_CONFIG.");
                result.Success = false;
            }

            // PORT
            string? portStr;
            if (eipConfig.Settings.TryGetValue("PORT", out portStr))
            {
                if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
                {
                    result.Errors.Add("PORT must be a valid port number (1-65535).");
                    result.Success = false;
                }
            }

            // POLLING_MS must be positive
            string? pollingStr;
            if (eipConfig.Settings.TryGetValue("POLLING_MS", out pollingStr))
            {
                // '0' and negative values fail; 1 and above pass.
                if (!int.TryParse(pollingStr, out int polling) || polling < 1)
                {
                    result.Errors.Add("POLLING_MS must be a positive integer.");
                    result.Success = false;
                }
            }

            // IO_MODE
            string? ioModeStr;
            if (eipConfig.Settings.TryGetValue("IO_MODE", out ioModeStr))
            {
                // Trimmed and upper-cased with the invariant culture, so ' implicit ' counts as
                // IMPLICIT. An empty value fails.
                string? ioMode = ioModeStr?.Trim().ToUpperInvariant();
                if (ioMode != "EXPLICIT" && ioMode != "IMPLICIT")
                {
                    result.Errors.Add("IO_MODE must be EXPLICIT or IMPLICIT.");
                    result.Success = false;
                }

                // The size and RPI settings are checked only in IMPLICIT mode. With EXPLICIT, an
                // invalid mode or no IO_MODE key, they are ignored however they are set.
                if (ioMode == "IMPLICIT")
                {
                    string? inputSizeStr;
                    if (eipConfig.Settings.TryGetValue("INPUT_SIZE", out inputSizeStr))
                    {
                        // The range is inclusive: 1 and 65535 pass, 0 and 70000 fail. OUTPUT_SIZE
                        // below follows the same rule.
                        if (!int.TryParse(inputSizeStr, out int inputSize) || inputSize < 1 || inputSize > 65535)
                        {
                            result.Errors.Add("INPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    string? outputSizeStr;
                    if (eipConfig.Settings.TryGetValue("OUTPUT_SIZE", out outputSizeStr))
                    {
                        if (!int.TryParse(outputSizeStr, out int outputSize) || outputSize < 1 || outputSize > 65535)
                        {
                            result.Errors.Add("OUTPUT_SIZE must be a positive integer (1-65535).");
                            result.Success = false;
                        }
                    }

                    string? rpiStr;
                    if (eipConfig.Settings.TryGetValue("RPI", out rpiStr))
                    {
                        // Values above 2147483647 already fail int.TryParse, so in practice the
                        // rule is at least 1000. For example, 100000 passes and 999 fails.
                        if (!int.TryParse(rpiStr, out int rpi) || rpi < 1000 || rpi > int.MaxValue)
                        {
                            result.Errors.Add("RPI must be in microseconds (e.g. 100000 for 100ms), between 1000 and 2147483647.");
                            result.Success = false;
                        }
                    }
                }
            }

            // Validate join fields only when the join feature is enabled on a tag.
            foreach (RouteMapping mapping in route.Mappings)
            {
                // Mappings with a null Tags list are skipped rather than reported.
                if (mapping.Tags == null) continue;
                foreach (OTTag tag in mapping.Tags)
                {
                    // Tags without the join flag are skipped, so their join fields may hold any
                    // value.
                    if (!tag.EnableJoinAttribute) continue;

                    // Built once per tag to start each message, e.g. TAG 'Speed' in MAPPING
                    // 'Line1'.
                    string prefix = $"TAG '{tag.Name}' in MAPPING '{mapping.Name}'";

                    // The four fields are tested independently and each must be at least 1. A
                    // flagged tag with all four at 0 therefore adds four errors.
                    if (tag.JoinClassId <= 0)
                    {
                        result.Errors.Add($"{prefix}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_CLASS_ID is missing or <= 0.");
                        result.Success = false;
                    }

                    if (tag.JoinInstanceId <= 0)
                    {
                        result.Errors.Add($"{prefix}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_INSTANCE_ID is missing or <= 0.");
                        result.Success = false;
                    }

                    if (tag.JoinAttributeId <= 0)
                    {
                        result.Errors.Add($"{prefix}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_ATTRIBUTE_ID is missing or <= 0.");
                        result.Success = false;
                    }

                    if (tag.JoinLength <= 0)
                    {
                        result.Errors.Add($"{prefix}: ENABLE_JOIN_ATTRIBUTE is true but JOIN_LENGTH must be > 0.");
                        result.Success = false;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts OPCUA_CONFIG or OPC_UA_CONFIG and requires a non-blank ENDPOINT_URL. Every other
        /// setting is optional and, when present, must be an integer within a fixed range.
        /// </summary>
        private static void ValidateOpcUaRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            RouteConfig? opcuaConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase)
                || c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (opcuaConfig == null)
            {
                result.Errors.Add("Missing OPCUA_CONFIG (or OPC_UA_CONFIG) block.");
                result.Success = false;
                return;
            }

            if (!opcuaConfig.Settings.ContainsKey("ENDPOINT_URL") || string.IsNullOrWhiteSpace(opcuaConfig.Settings["ENDPOINT_URL"]))
            {
                result.Errors.Add("Missing required parameter 'ENDPOINT_URL' in OPCUA_CONFIG.");
                result.Success = false;
            }

            string? authModeStr;
            if (opcuaConfig.Settings.TryGetValue("AUTH_MODE", out authModeStr))
            {
                // The range is inclusive, 0..2. '3' fails, and so does a name such as 'none',
                // because only numbers are accepted.
                if (!int.TryParse(authModeStr, out int authMode) || authMode < 0 || authMode > 2)
                {
                    result.Errors.Add("AUTH_MODE must be 0 (Anonymous), 1 (UserPassword), or 2 (Certificate).");
                    result.Success = false;
                }
            }

            string? securityPolicyStr;
            if (opcuaConfig.Settings.TryGetValue("SECURITY_POLICY", out securityPolicyStr))
            {
                // Only the numeric range 0..5 is checked here.
                if (!int.TryParse(securityPolicyStr, out int secPolicy) || secPolicy < 0 || secPolicy > 5)
                {
                    result.Errors.Add("SECURITY_POLICY must be between 0 and 5.");
                    result.Success = false;
                }
            }

            string? messageSecurityStr;
            if (opcuaConfig.Settings.TryGetValue("MESSAGE_SECURITY", out messageSecurityStr))
            {
                if (!int.TryParse(messageSecurityStr, out int msgSec) || msgSec < 0 || msgSec > 2)
                {
                    result.Errors.Add("MESSAGE_SECURITY must be 0 (None), 1 (Sign), or 2 (SignAndEncrypt).");
                    result.Success = false;
                }
            }

            string? timeoutStr;
            if (opcuaConfig.Settings.TryGetValue("TIMEOUT", out timeoutStr))
            {
                // There is only a lower bound: 999 fails and 1000 passes.
                if (!int.TryParse(timeoutStr, out int timeout) || timeout < 1000)
                {
                    result.Errors.Add("TIMEOUT must be at least 1000 milliseconds.");
                    result.Success = false;
                }
            }

            string? connTimeoutStr;
            if (opcuaConfig.Settings.TryGetValue("CONNECTION_TIMEOUT", out connTimeoutStr))
            {
                // Any value of 1 or more passes; 0 fails. READ_WRITE_TIMEOUT below uses the same
                // rule.
                if (!int.TryParse(connTimeoutStr, out int connTimeout) || connTimeout < 1)
                {
                    result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            string? rwTimeoutStr;
            if (opcuaConfig.Settings.TryGetValue("READ_WRITE_TIMEOUT", out rwTimeoutStr))
            {
                if (!int.TryParse(rwTimeoutStr, out int rwTimeout) || rwTimeout < 1)
                {
                    result.Errors.Add("READ_WRITE_TIMEOUT must be a positive integer.");
                    result.Success = false;
                }
            }

            string? retryAttemptsStr;
            if (opcuaConfig.Settings.TryGetValue("RETRY_ATTEMPTS", out retryAttemptsStr))
            {
                // Zero is allowed here, unlike the timeouts and RETRY_TIME_SECONDS, which must be
                // at least 1.
                if (!int.TryParse(retryAttemptsStr, out int retryAttempts) || retryAttempts < 0)
                {
                    result.Errors.Add("RETRY_ATTEMPTS must be a non-negative integer.");
                    result.Success = false;
                }
            }

            string? retryTimeStr;
            if (opcuaConfig.Settings.TryGetValue("RETRY_TIME_SECONDS", out retryTimeStr))
            {
                if (!int.TryParse(retryTimeStr, out int retryTime) || retryTime < 1)
                {
                    result.Errors.Add("RETRY_TIME_SECONDS must be a positive integer.");
                    result.Success = false;
                }
            }
        }
    }
}

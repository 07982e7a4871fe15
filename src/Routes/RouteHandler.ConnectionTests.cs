/*
 * Connection probes for configured routes, one per protocol family, plus a lookup that returns a
 * route type's template as JSON. Each probe finds its protocol's entry in route.Configs by a
 * case-insensitive ConfigType match and reads values from that entry's Settings, using fallback
 * keys and defaults, to echo back in the result. The Modbus, S7, EtherNet/IP, FINS, OPC UA and ADS
 * probes build the matching adapter from that client's config helper, connect with a bounded wait
 * and disconnect again after a success. REST issues one GET, SMTP only builds a client, and MQTT
 * connects once per broker through MqttBridgeClient. Every probe returns an anonymous object with
 * success, routeName, routeType, message and a config object (adsConfig plus responseTimeMs for
 * ADS) that is left empty when the config is missing or an exception is caught. GetRouteTemplate
 * reports its problems through a CommandResult in the same way.
 */
using TalroTix.LOT;
using TalroTix.Commands;
using TalroTix.Routes.OT;
using TalroTix.Routes.Structural;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using MongoDB.Driver;
using System.Text.Json.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Data.Common;
using System.Diagnostics;


namespace TalroTix.Routes
{
    /// <summary>
    /// Provides the foundational logic for registering, managing, and handling route configurations for system specific tasks.
    /// </summary>
    public static partial class RouteHandler
    {

        #region MODBUS Routes

        /// <summary>
        /// Tests if a MODBUS connection can be established using route configuration.
        /// Returns the MODBUS config (host, port, slave ID) needed to establish connection.
        /// </summary>
        /// <param name="route">The route to extract MODBUS configuration from.</param>
        /// <returns>An object indicating whether the connection can be established and the MODBUS config.</returns>
        private static object TestModbusConnection(RouteProvider route)
        {
                // The whole probe sits in one try, so a missing key, a connect failure or an
                // exception surfacing through connectTask.Result all come back as a success =
                // false object rather than escaping to the caller.
                try
                {
                    // FirstOrDefault takes the first entry whose ConfigType matches, ignoring
                    // case, so "modbus_config" also matches and any later duplicate entries are
                    // ignored.
                    var modbusConfig = route.Configs.FirstOrDefault(c => 
                        c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));

                    // Without a MODBUS_CONFIG entry there is nothing to connect to, so the probe
                    // returns at once with an empty config object.
                    if (modbusConfig == null)
                    {
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = "MODBUS_CONFIG not found in route configuration.",
                            config = new { }
                        };
                    }

                    // Check if TCP or Serial
                    string connectionType = modbusConfig.Settings.GetValueOrDefault("CONNECTION_TYPE", "TCP").ToUpper();

                    // CONNECTION_TYPE defaults to "TCP" and is upper-cased first, so "tcp" or a
                    // missing key take this branch. Any other value, such as "RTU" or "SERIAL",
                    // goes to the serial branch below.
                    if (connectionType == "TCP")
                    {
                        // IP is preferred and HOST is only the fallback, with "" when neither is
                        // set. These values are read here only to echo them in the result; the
                        // adapter gets its own settings from ModbusClient.GetModbusConfig(route).
                        var host = modbusConfig.Settings.GetValueOrDefault("IP", 
                                   modbusConfig.Settings.GetValueOrDefault("HOST", ""));
                        // PORT and SLAVE_ID stay strings and are never parsed here, so a
                        // non-numeric value is echoed back unchanged.
                        var port = modbusConfig.Settings.GetValueOrDefault("PORT", "502");
                        var slaveId = modbusConfig.Settings.GetValueOrDefault("SLAVE_ID", "1");

                        // Test connection with timeout
                        var modbusAdapter = new ModbusAdapter(ModbusClient.GetModbusConfig(route), route.Name);
                        // Wait gives the connect up to 10 seconds. The Result read on the next
                        // check then yields the connect outcome, and any exception it raises
                        // arrives wrapped in an AggregateException that the outer catch reports.
                        var connectTask = modbusAdapter.ConnectAsync();
                        connectTask.Wait(TimeSpan.FromSeconds(10));

                        // Both the task's true result and the adapter's IsConnected flag are
                        // needed before the probe counts as a success.
                        if (connectTask.Result && modbusAdapter.IsConnected)
                        {
                            // The probe closes the connection it opened and waits for the
                            // disconnect to finish before returning, so a successful test does not
                            // leave a live connection behind.
                            modbusAdapter.DisconnectAsync().Wait();
                            return new
                            {
                                success = true,
                                routeName = route.Name,
                                routeType = route.Type,
                                message = "MODBUS TCP connection successful.",
                                config = new
                                {
                                    host = host,
                                    port = port,
                                    slaveId = slaveId
                                }
                            };
                        }
                        else
                        {
                            // The failure result still echoes host, port and slaveId, which lets
                            // the caller see which target was tried.
                            return new
                            {
                                success = false,
                                routeName = route.Name,
                                routeType = route.Type,
                                message = "MODBUS TCP connection failed.",
                                config = new
                                {
                                    host = host,
                                    port = port,
                                    slaveId = slaveId
                                }
                            };
                        }
                    }
                    else
                    {
                        // Serial MODBUS: if route is already running and connected, report success (route exists and works)
                        var comPort = modbusConfig.Settings.GetValueOrDefault("COM_PORT", "COM1");
                        // COM_PORT, BAUD_RATE and SLAVE_ID fall back to COM1, 9600 and 1 when
                        // absent. Like the TCP values, they are only echoed back.
                        var baudRate = modbusConfig.Settings.GetValueOrDefault("BAUD_RATE", "9600");
                        var slaveId = modbusConfig.Settings.GetValueOrDefault("SLAVE_ID", "1");

                        // Before opening anything, the probe looks up a route already registered
                        // under the same name.
                        if (RouteEventController.GetRegisteredRoutes().TryGetValue(route.Name, out var existingRoute))
                        {
                            // The as cast yields null for a registered route that is not an
                            // OTRouteBase. Such a route, like an unregistered name, falls through
                            // to the adapter test below.
                            var otRoute = existingRoute as OTRouteBase;
                            if (otRoute != null)
                            {
                                // A running OT route is judged by its own IsConnected flag, so no
                                // second adapter is opened. Its IsRunning value is echoed
                                // alongside the serial settings.
                                if (otRoute.IsConnected)
                                {
                                    return new
                                    {
                                        success = true,
                                        routeName = route.Name,
                                        routeType = route.Type,
                                        message = "MODBUS Serial connection successful (route is running and connected).",
                                        config = new { comPort, baudRate, slaveId, isRunning = otRoute.IsRunning }
                                    };
                                }
                                else
                                {
                                    return new
                                    {
                                        success = false,
                                        routeName = route.Name,
                                        routeType = route.Type,
                                        message = "MODBUS Serial route is running but not connected. Check COM port and simulator.",
                                        config = new { comPort, baudRate, slaveId, isRunning = otRoute.IsRunning }
                                    };
                                }
                            }
                        }

                        // Route not running: fallback to Modbus client test only
                        var modbusAdapter = new ModbusAdapter(ModbusClient.GetModbusConfig(route), route.Name);
                        // This path is reached only when no OTRouteBase is registered under
                        // route.Name. It uses the same 10-second connect, check and disconnect
                        // sequence as the TCP branch.
                        var connectTask = modbusAdapter.ConnectAsync();
                        connectTask.Wait(TimeSpan.FromSeconds(10));

                        if (connectTask.Result && modbusAdapter.IsConnected)
                        {
                            // The disconnect happens only after a confirmed connection. The
                            // failure branch does not call it.
                            modbusAdapter.DisconnectAsync().Wait();
                            return new
                            {
                                success = true,
                                routeName = route.Name,
                                routeType = route.Type,
                                message = "MODBUS Serial connection successful.",
                                config = new { comPort, baudRate, slaveId }
                            };
                        }
                        else
                        {
                            return new
                            {
                                success = false,
                                routeName = route.Name,
                                routeType = route.Type,
                                message = "MODBUS Serial connection failed.",
                                config = new { comPort, baudRate, slaveId }
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // In this catch the config is empty even when the settings had already been
                    // read, because those locals are out of scope here.
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = $"MODBUS connection failed: {ex.Message}",
                        config = new { }
                    };
                }
        }

        #endregion

        #region Siemens S7 Routes

        /// <summary>
        /// Tests if a Siemens S7 connection can be established.
        /// </summary>
        private static object TestSiemensS7Connection(RouteProvider route)
        {
            try
            {
                // Only the first S7_CONFIG entry, matched without regard to case, is used.
                var s7Config = route.Configs.FirstOrDefault(c => 
                    c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (s7Config == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "S7_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                // Same lookup as the Modbus TCP branch: IP first, then HOST, otherwise "". The
                // adapter itself is configured by SiemensS7Client.GetS7Config(route).
                var host = s7Config.Settings.GetValueOrDefault("IP",
                           s7Config.Settings.GetValueOrDefault("HOST", ""));
                // RACK and SLOT default to "0" and "1" and are kept as strings purely for the
                // echoed config.
                var rack = s7Config.Settings.GetValueOrDefault("RACK", "0");
                var slot = s7Config.Settings.GetValueOrDefault("SLOT", "1");

                // Test connection with timeout
                var s7Adapter = new SiemensS7Adapter(SiemensS7Client.GetS7Config(route), route.Name);
                // The connect gets up to 10 seconds through Wait. Result and IsConnected must both
                // be true for success.
                var connectTask = s7Adapter.ConnectAsync();
                connectTask.Wait(TimeSpan.FromSeconds(10));

                if (connectTask.Result && s7Adapter.IsConnected)
                {
                    // The test connection is closed before the success result is built.
                    s7Adapter.DisconnectAsync().Wait();
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Siemens S7 connection successful.",
                        config = new
                        {
                            host = host,
                            rack = rack,
                            slot = slot
                        }
                    };
                }
                else
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Siemens S7 connection failed.",
                        config = new
                        {
                            host = host,
                            rack = rack,
                            slot = slot
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the config lookup, the adapter constructor or the connect all
                // end here with an empty config.
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"Siemens S7 connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region EtherNet/IP Routes

        /// <summary>
        /// Tests if an EtherNet/IP connection can be established.
        /// </summary>
        private static object TestEtherNetIPConnection(RouteProvider route)
        {
            try
            {
                // Only the first ETHERNETIP_CONFIG entry, matched without regard to case, is used.
                var eipConfig = route.Configs.FirstOrDefault(c => 
                    c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (eipConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "ETHERNETIP_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                // Host resolution is IP, then HOST, then "". Both host and port are only echoed;
                // EthernetIPClient.GetEIPConfig(route) supplies the adapter's own settings.
                var host = eipConfig.Settings.GetValueOrDefault("IP",
                           eipConfig.Settings.GetValueOrDefault("HOST", ""));
                // The default PORT string here is "44818". It is never parsed.
                var port = eipConfig.Settings.GetValueOrDefault("PORT", "44818");

                // Test connection with timeout
                var eipAdapter = new EthernetIPAdapter(EthernetIPClient.GetEIPConfig(route), route.Name);
                // Uses the same pattern as the other adapters: connect, wait up to 10 seconds,
                // then require both Result and IsConnected.
                var connectTask = eipAdapter.ConnectAsync();
                connectTask.Wait(TimeSpan.FromSeconds(10));

                if (connectTask.Result && eipAdapter.IsConnected)
                {
                    eipAdapter.DisconnectAsync().Wait();
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "EtherNet/IP connection successful.",
                        config = new
                        {
                            host = host,
                            port = port
                        }
                    };
                }
                else
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "EtherNet/IP connection failed.",
                        config = new
                        {
                            host = host,
                            port = port
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"EtherNet/IP connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region OMRON FINS Routes

        /// <summary>
        /// Tests if an OMRON FINS connection can be established.
        /// </summary>
        private static object TestFinsConnection(RouteProvider route)
        {
            try
            {
                // Only the first FINS_CONFIG entry, matched without regard to case, is used.
                var finsConfig = route.Configs.FirstOrDefault(c => 
                    c.ConfigType.Equals("FINS_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (finsConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "FINS_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                var host = finsConfig.Settings.GetValueOrDefault("IP",
                           finsConfig.Settings.GetValueOrDefault("HOST", ""));
                // PORT defaults to "9600" and is echoed as a string.
                var port = finsConfig.Settings.GetValueOrDefault("PORT", "9600");

                // Test connection with timeout
                var finsAdapter = new FinsAdapter(FinsClient.GetFinsConfig(route), route.Name);
                // The connect gets up to 10 seconds, and success again needs both Result and
                // IsConnected.
                var connectTask = finsAdapter.ConnectAsync();
                connectTask.Wait(TimeSpan.FromSeconds(10));

                // FINS is the only probe here that also disconnects on the failure path. That
                // cleanup waits at most 2 seconds and swallows its own exceptions, so the failure
                // result below is still returned.
                if (connectTask.Result && finsAdapter.IsConnected)
                {
                    finsAdapter.DisconnectAsync().Wait();
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "OMRON FINS connection successful.",
                        config = new
                        {
                            host = host,
                            port = port
                        }
                    };
                }
                else
                {
                    // Ensure we clean up even if connection is in bad state
                    try { finsAdapter.DisconnectAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
                    
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "OMRON FINS connection failed.",
                        config = new
                        {
                            host = host,
                            port = port
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"OMRON FINS connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region OPC UA Routes

        /// <summary>
        /// Tests if an OPC UA connection can be established.
        /// </summary>
        private static object TestOpcUaConnection(RouteProvider route)
        {
            try
            {
                // Either OPCUA_CONFIG or OPC_UA_CONFIG is accepted, ignoring case. If both are
                // present, whichever comes first in route.Configs wins.
                var uaConfig = route.Configs.FirstOrDefault(c => 
                    c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                    c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (uaConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "OPCUA_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                // ENDPOINT_URL, AUTH_MODE and USER are echoed in the result. Password-style
                // settings are not read here, so they never appear in it.
                var endpointUrl = uaConfig.Settings.GetValueOrDefault("ENDPOINT_URL", "");
                var authMode = uaConfig.Settings.GetValueOrDefault("AUTH_MODE", "Anonymous");
                var user = uaConfig.Settings.GetValueOrDefault("USER", "");

                // Test connection with timeout
                var opcUaAdapter = new OpcUaAdapter(OpcUaClient.GetOpcUaConfig(route), route.Name);
                var connectTask = opcUaAdapter.ConnectAsync();
                // OPC UA gets up to 15 seconds, compared with 10 for the other adapters.
                connectTask.Wait(TimeSpan.FromSeconds(15));

                // Success requires a true connect result and IsConnected. The connection is then
                // closed before returning.
                if (connectTask.Result && opcUaAdapter.IsConnected)
                {
                    opcUaAdapter.DisconnectAsync().Wait();
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "OPC UA connection successful.",
                        config = new
                        {
                            endpointUrl = endpointUrl,
                            authMode = authMode,
                            user = user
                        }
                    };
                }
                else
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "OPC UA connection failed.",
                        config = new
                        {
                            endpointUrl = endpointUrl,
                            authMode = authMode,
                            user = user
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"OPC UA connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region ADS Routes

        /// <summary>
        /// Tests if an ADS connection can be established using route configuration.
        /// Returns the ADS config (target NET ID, IP and port) needed to establish connection.
        /// </summary>
        /// <param name="route">The route to extract ADS configuration from.</param>
        /// <returns>An object indicating whether the connection can be established and the ADS config.</returns>
        private static object TestAdsConnection(RouteProvider route)
        {
            // The stopwatch starts before the config lookup, so responseTimeMs covers validation
            // and adapter setup as well as the connect wait.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                var adsConfig = route.Configs.FirstOrDefault(c => 
                    c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase));

                // The missing-config result reports a literal 0.0 instead of the elapsed time.
                // Later failures report the stopwatch value.
                if (adsConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "ADS_CONFIG not found in route configuration.",
                        adsConfig = new { },
                        responseTimeMs = 0.0
                    };
                }

                // TARGET_NET_ID and TARGET_IP default to "" and are validated just below.
                // TARGET_PORT defaults to "851" and stays a string until the result is built.
                var targetNetId = adsConfig.Settings.GetValueOrDefault("TARGET_NET_ID", "");
                var targetIp = adsConfig.Settings.GetValueOrDefault("TARGET_IP", "");
                var targetPort = adsConfig.Settings.GetValueOrDefault("TARGET_PORT", "851");
                
                // An empty or missing NET ID stops the test before any adapter is created. The
                // TARGET_IP check below behaves the same way.
                if (string.IsNullOrEmpty(targetNetId))
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "TARGET_NET_ID is required in ADS_CONFIG.",
                        adsConfig = new { },
                        responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                    };
                }
                
                if (string.IsNullOrEmpty(targetIp))
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "TARGET_IP is required in ADS_CONFIG.",
                        adsConfig = new { },
                        responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                    };
                }

                // Test connection with timeout
                var adsAdapter = new AdsAdapter(AdsClient.GetAdsConfig(route), route.Name);
                // The adapter is configured from AdsClient.GetAdsConfig(route). The values read
                // above are used only for validation and for echoing.
                var connectTask = adsAdapter.ConnectAsync();
                connectTask.Wait(TimeSpan.FromSeconds(10));

                // The stopwatch stops right after the bounded wait, so neither the disconnect nor
                // building the result is counted in responseTimeMs.
                stopwatch.Stop();

                // Both the connect result and IsConnected must be true. A non-numeric TARGET_PORT
                // makes the int.Parse in either result throw, which lands in the general catch.
                if (connectTask.Result && adsAdapter.IsConnected)
                {
                    adsAdapter.DisconnectAsync().Wait();
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "ADS connection successful.",
                        adsConfig = new
                        {
                            targetNetId = targetNetId,
                            targetIp = targetIp,
                            targetPort = int.Parse(targetPort)
                        },
                        responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                    };
                }
                else
                {
                    // The failure result still echoes the target with the port parsed to an int.
                    // An unparsable port therefore turns this result into the general-catch result
                    // instead.
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "ADS connection failed. Could not establish connection to target PLC.",
                        adsConfig = new
                        {
                            targetNetId = targetNetId,
                            targetIp = targetIp,
                            targetPort = int.Parse(targetPort)
                        },
                        responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                    };
                }
            }
            catch (TimeoutException)
            {
                // A TimeoutException gets this fixed message and an empty adsConfig, without the
                // exception's own text.
                stopwatch.Stop();
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = "ADS connection timeout. Target PLC did not respond within 10 seconds.",
                    adsConfig = new { },
                    responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // The raw message is mapped to a hint by case-sensitive substring checks, in
                // order, and the first match wins. For example, "Route timeout" contains "Route",
                // so it gets the route hint, not the timeout hint.
                string errorMessage = ex.Message;
                
                // Provide helpful error messages
                if (errorMessage.Contains("route") || errorMessage.Contains("Route"))
                {
                    // This hint applies when the text contains "route" or "Route".
                    errorMessage = "ADS route not configured on target or local system. Please check AMS route configuration.";
                }
                else if (errorMessage.Contains("1861") || errorMessage.Contains("port"))
                {
                    // This hint applies when the text contains the substring "1861" or a lowercase
                    // "port", and only if no route match came first.
                    errorMessage = "ADS service not responding. Verify TwinCAT is running on target and port is correct.";
                }
                else if (errorMessage.Contains("timeout") || errorMessage.Contains("Timeout"))
                {
                    // This hint applies to "timeout" or "Timeout" and is checked last. A message
                    // matching none of the three is passed through unchanged.
                    errorMessage = "Connection timeout. Check network connectivity and target IP address.";
                }
                
                // The final message has the form "ADS connection test failed: " followed by either
                // the mapped hint or the original exception text.
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"ADS connection test failed: {errorMessage}",
                    adsConfig = new { },
                    responseTimeMs = stopwatch.Elapsed.TotalMilliseconds
                };
            }
        }

        #endregion

        #region REST API Routes

        /// <summary>
        /// Probes a REST route by sending one GET to BASE_ADDRESS from REST_API_CONFIG. Success
        /// follows the HTTP status. Parse errors, network errors and timeouts all come back as
        /// failure results from the catch.
        /// </summary>
        private static object TestRestApiConnection(RouteProvider route)
        {
            try
            {
                var restApiConfig = route.Configs.FirstOrDefault(c =>
                    c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (restApiConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "REST_API_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                // BASE_ADDRESS is used as-is as the test URL. No path is appended.
                var testUrl = restApiConfig.Settings.GetValueOrDefault("BASE_ADDRESS", "");
                var username = restApiConfig.Settings.GetValueOrDefault("USERNAME", "");
                // bool.Parse accepts "true" or "false" in any case. Any other value throws before
                // the BASE_ADDRESS check runs, and the catch reports it.
                var ignoreCertErrors = bool.Parse(restApiConfig.Settings.GetValueOrDefault("IGNORE_CERT_ERRORS", "false"));

                // An empty or missing BASE_ADDRESS returns early, before any HttpClient is
                // created.
                if (string.IsNullOrEmpty(testUrl))
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "BASE_ADDRESS not configured.",
                        config = new { }
                    };
                }

                // A fresh handler and client are created per test, so certificate settings from
                // one route do not carry over to another.
                HttpClientHandler handler = new HttpClientHandler();
                if (ignoreCertErrors)
                {
                    // With IGNORE_CERT_ERRORS set, this callback returns true for every server
                    // certificate, whatever validation errors it has.
                    handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
                }

                using (HttpClient client = new HttpClient(handler))
                {
                    // The 10-second timeout applies to this one GET.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // Result blocks until the response arrives. A timeout or connection error
                    // surfaces here as an exception and is reported by the catch.
                    var response = client.GetAsync(testUrl).Result;

                    // Success means IsSuccessStatusCode, i.e. a 2xx status. A 404, for example,
                    // gives success = false with the message "REST API returned error. Status: 404
                    // NotFound" and statusCode 404 in the config.
                    return new
                    {
                        success = response.IsSuccessStatusCode,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = response.IsSuccessStatusCode ?
                            $"REST API connection successful. Status: {(int)response.StatusCode} {response.StatusCode}" :
                            $"REST API returned error. Status: {(int)response.StatusCode} {response.StatusCode}",
                        config = new
                        {
                            testUrl = testUrl,
                            username = username,
                            statusCode = (int)response.StatusCode
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"REST API connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region Email/SMTP Routes

        /// <summary>
        /// Checks SMTP settings without contacting the server. The client is built and configured
        /// but nothing is sent, so success only means PORT and USE_TLS parsed and the client could
        /// be constructed. The password is read for the credentials but is never echoed.
        /// </summary>
        private static object TestEmailConnection(RouteProvider route)
        {
            try
            {
                var smtpConfig = route.Configs.FirstOrDefault(c =>
                    c.ConfigType.Equals("SMTP_CONFIG", StringComparison.OrdinalIgnoreCase));

                if (smtpConfig == null)
                {
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "SMTP_CONFIG not found in route configuration.",
                        config = new { }
                    };
                }

                // HOST defaults to "". An empty host is not checked here.
                var host = smtpConfig.Settings.GetValueOrDefault("HOST", "");
                // PORT defaults to "587". A non-numeric value makes int.Parse throw, and the catch
                // reports it as a connection failure.
                int port = int.Parse(smtpConfig.Settings.GetValueOrDefault("PORT", "587"));
                var username = smtpConfig.Settings.GetValueOrDefault("USERNAME", "");
                var password = smtpConfig.Settings.GetValueOrDefault("PASSWORD", "");
                // USE_TLS defaults to "true". Only "true" or "false" in any case parse; any other
                // value goes to the catch.
                bool useTls = bool.Parse(smtpConfig.Settings.GetValueOrDefault("USE_TLS", "true"));

                // Test SMTP connection
                using (var smtpClient = new System.Net.Mail.SmtpClient(host, port))
                {
                    // EnableSsl mirrors USE_TLS, and the credentials are built from USERNAME and
                    // PASSWORD even when both are empty.
                    smtpClient.EnableSsl = useTls;
                    smtpClient.Credentials = new System.Net.NetworkCredential(username, password);
                    smtpClient.Timeout = 10000; // 10 seconds

                    // Note: Actual sending test would require valid FROM/TO addresses
                    // For now, we just validate configuration parameters
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Email (SMTP) configuration appears valid. Full test requires sending an email.",
                        config = new
                        {
                            host = host,
                            port = port,
                            username = username,
                            useTls = useTls
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"Email (SMTP) connection failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region MQTT Routes

        private static MqttConfig CreateLocalBrokerMqttConfigForTest()
        {
            // The port comes from the process-wide MQTT config when one is set. If MQTTConfig is
            // null, the port falls back to 1883.
            var port = TalroTix.MQTT.Config.MQTTConfig?.Port ?? 1883;
            return new MqttConfig
            {
                BrokerAddress = "127.0.0.1",
                BrokerPort = port,
                ClientId = "selfBroker",
                UseTls = false,
                Self = false
            };
        }

        /// <summary>
        /// Tests if an MQTT broker connection can be established. Supports MQTT_BRIDGE (both brokers) and MQTT_CLUSTER (single broker).
        /// </summary>
        private static object TestMqttConnection(RouteProvider route)
        {
            // Type is upper-cased with the invariant culture and null becomes "", so "mqtt_bridge"
            // selects the bridge branch and a null type falls through to the not-found result.
            var typeUpper = route.Type?.ToUpperInvariant() ?? "";
            try
            {
                // Bridge routes test the source broker first and the destination second. The
                // destination is tried only if the source connects.
                if (typeUpper == "MQTT_BRIDGE")
                {
                    MqttConfig sourceConfig;
                    MqttConfig destConfig;
                    try
                    {
                        // The GetMqttConfig calls sit in their own try, so a config error is
                        // reported as a configuration error instead of a connection failure.
                        sourceConfig = GetMqttConfig(route, "SOURCE_CONFIG");
                        destConfig = GetMqttConfig(route, "DESTINATION_CONFIG");
                    }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = $"MQTT bridge configuration error: {ex.Message}",
                            config = new { }
                        };
                    }

                    var timeout = TimeSpan.FromSeconds(10);
                    // A side flagged Self is tested against the local broker config above instead
                    // of its own settings. The message prefix then says "(local)".
                    var sourceTestConfig = sourceConfig.Self ? CreateLocalBrokerMqttConfigForTest() : sourceConfig;
                    // The client id combines route name, side and a GUID in "N" format (32 hex
                    // digits), so repeated or parallel tests never reuse an id. The call blocks
                    // through GetAwaiter().GetResult(), and up to 10 seconds is passed in as the
                    // timeout.
                    var (sourceSuccess, sourceError) = MqttBridgeClient.TryConnectOnceAsync(sourceTestConfig, timeout, $"BridgeTest_{route.Name}_source_{Guid.NewGuid():N}").GetAwaiter().GetResult();
                    if (!sourceSuccess)
                    {
                        var prefix = sourceConfig.Self ? "Source broker (local) unreachable: " : "Source broker unreachable: ";
                        // When the source fails, the destination was never tried, so
                        // destinationStatus is explicitly null.
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = prefix + sourceError,
                            config = new { sourceStatus = "unreachable", sourceError = sourceError, destinationStatus = (string)null }
                        };
                    }

                    var destTestConfig = destConfig.Self ? CreateLocalBrokerMqttConfigForTest() : destConfig;
                    var (destSuccess, destError) = MqttBridgeClient.TryConnectOnceAsync(destTestConfig, timeout, $"BridgeTest_{route.Name}_dest_{Guid.NewGuid():N}").GetAwaiter().GetResult();
                    if (!destSuccess)
                    {
                        var prefix = destConfig.Self ? "Destination broker (local) unreachable: " : "Destination broker unreachable: ";
                        // The source status is "connected" here because this point is reached only
                        // after the source succeeded. sourceError is the value that call returned.
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = prefix + destError,
                            config = new { sourceStatus = "connected", sourceError = sourceError, destinationStatus = "unreachable", destinationError = destError }
                        };
                    }

                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Both brokers connected successfully.",
                        config = new { sourceStatus = "connected", sourceError = sourceError, destinationStatus = "connected", destinationError = destError }
                    };
                }

                // A cluster route is tested as one broker. Its settings are copied into a plain
                // MqttConfig so the same one-shot connect helper can be used.
                if (typeUpper == "MQTT_CLUSTER")
                {
                    MqttClusterConfig clusterConfig;
                    try
                    {
                        clusterConfig = GetMqttClusterConfig(route);
                    }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = $"MQTT cluster configuration error: {ex.Message}",
                            config = new { }
                        };
                    }

                    // Every connection-relevant field, including TLS, certificates and client key
                    // password, is copied over. The Self flag is not set.
                    var singleConfig = new MqttConfig
                    {
                        BrokerAddress = clusterConfig.BrokerAddress,
                        BrokerPort = clusterConfig.BrokerPort,
                        ClientId = clusterConfig.ClientId,
                        Username = clusterConfig.Username,
                        Password = clusterConfig.Password,
                        UseTls = clusterConfig.UseTls,
                        AllowUntrustedCertificates = clusterConfig.AllowUntrustedCertificates,
                        Certificates = clusterConfig.Certificates,
                        ClientCertificatePath = clusterConfig.ClientCertificatePath,
                        ClientKeyPassword = clusterConfig.ClientKeyPassword
                    };
                    var timeout = TimeSpan.FromSeconds(10);
                    // The client id gets a fresh GUID per test, the same as on the bridge side.
                    var (success, error) = MqttBridgeClient.TryConnectOnceAsync(singleConfig, timeout, $"ClusterTest_{route.Name}_{Guid.NewGuid():N}").GetAwaiter().GetResult();
                    if (success)
                    {
                        // On success the config echoes the address, port and username. The failure
                        // result below omits the username.
                        return new
                        {
                            success = true,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = "Broker connected successfully.",
                            config = new { brokerAddress = clusterConfig.BrokerAddress, brokerPort = clusterConfig.BrokerPort, username = clusterConfig.Username }
                        };
                    }
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Broker unreachable: " + error,
                        config = new { brokerAddress = clusterConfig.BrokerAddress, brokerPort = clusterConfig.BrokerPort }
                    };
                }

                // Any type other than MQTT_BRIDGE or MQTT_CLUSTER ends here without attempting a
                // connection.
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = "MQTT configuration not found in route.",
                    config = new { }
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"MQTT connection test failed: {ex.Message}",
                    config = new { }
                };
            }
        }

        #endregion

        #region Route Templates
        /// <summary>
        /// Returns route template with Markdown documentation for a specific route type.
        /// </summary>
        public static CommandResult GetRouteTemplate(string routeType)
        {
            // Errors is added to without being created here, so it is assumed to be initialised by
            // CommandResult itself.
            var result = new CommandResult();

            try
            {
                // A null, empty or whitespace type fails before any lookup. Errors then carries a
                // hint and the list from GetSupportedRouteTypes().
                if (string.IsNullOrWhiteSpace(routeType))
                {
                    result.Success = false;
                    result.Message = "Route type cannot be empty.";
                    result.Errors.Add("Please specify a route type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, etc.)");
                    result.Errors.Add("Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                    return result;
                }

                // Lookup and the echoed routeType use the upper-cased name, so "modbus_tcp"
                // returns routeType "MODBUS_TCP". The not-found message quotes the caller's
                // original spelling.
                string upperCaseType = routeType.ToUpper();
                
                // Get template from RouteTemplates class (single source of truth)
                var rawTemplate = RouteTemplates.GetTemplate(upperCaseType);
                // A null template from RouteTemplates means the type is unknown. Errors again
                // lists the supported types.
                if (rawTemplate == null)
                {
                    result.Success = false;
                    result.Message = $"No template found for route type '{routeType}'.";
                    result.Errors.Add($"Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                    return result;
                }

                // The template object is embedded as returned. The metadata fields are pulled out
                // of it by ExtractMetadataField under the keys IMAGE, STATUS, DESCRIPTION and
                // DOCLINK, and the name comes from GetRouteTypeFriendlyName.
                var templateResult = new
                {
                    routeType = upperCaseType,
                    template = rawTemplate,  // Direct reference - single source of truth
                    metadata = new
                    {
                        name = GetRouteTypeFriendlyName(upperCaseType),
                        image = ExtractMetadataField(rawTemplate, "IMAGE"),
                        status = ExtractMetadataField(rawTemplate, "STATUS"),
                        description = ExtractMetadataField(rawTemplate, "DESCRIPTION"),
                        docLink = ExtractMetadataField(rawTemplate, "DOCLINK")
                    }
                };

                result.Success = true;
                result.Message = System.Text.Json.JsonSerializer.Serialize(templateResult, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error getting route template: {ex.Message}";
                // Errors gets ex.ToString(), which includes the exception type and stack trace,
                // while Message holds only the short text.
                result.Errors.Add(ex.ToString());
            }

            return result;
        }

        #endregion
    }
}

/*
 * Hosts the MQTT broker inside an ASP.NET Core application in two phases. ConfigureServices loads
 * or creates the broker configuration and the user list, publishes them to shared static state
 * (Config.MQTTConfig, MQTTUsers), and registers the hosted MQTTnet server together with the
 * MqttService singleton. Configure then maps the "/mqtt" WebSocket endpoint and attaches
 * MqttService handlers to the server's events. ConfigureServices has to run first, because
 * Configure resolves the service it registers. The private static wrappers forward server events
 * to the resolved service and return a completed task when there is none.
 */
using System;
using System.Net;
using TalroTix.MQTT;
using TalroTix.Station;
using TalroTix.Users;
using Newtonsoft.Json;
using Serilog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Server;

namespace TalroTix.MQTT
{
    /// <summary>
    /// MQTT Broker configurator
    /// </summary>
    public class MQTTServiceStartup
    {
        /// <summary>
        /// <see cref="MqttService"/> is singleton which is used to control the broker 
        /// </summary>
        private static MqttService dataHub;

        /// <summary>
        /// Starts as the basepath argument and is replaced by the configured ProjectPath when that
        /// override applies below.
        /// </summary>
        private static string _basePath;
        public static string CFBasePath { get => _basePath; set => _basePath = value; }

        /// <summary>
        /// Configures the MQTT Broker. Reading configurations and adding <see cref="MqttServiceConfiguration"/>, <see cref="Users.Users"/> and <see cref="MqttService"/> to the service collection
        /// to be injected so it can be used by Startup.
        /// </summary>
        /// <param name="services">Services collections to be injected on WebBuilder instance</param>
        /// <param name="configuration">Configuration instance</param>
        /// <param name="basepath">The directory where the broker's binaries are located</param>
        /// <exception cref="Exception">throws execptions if config is not valid</exception>
        public static void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration, string basepath)
        {
            CFBasePath = basepath;

            MqttServiceConfiguration mqttConfig = new MqttServiceConfiguration();
            Users.Users users = new Users.Users();

            if (System.IO.File.Exists(StationRuntime.ConfigPathBroker) is false)
            {
                // First run: write the broker configuration with defaults.
                mqttConfig = new MqttServiceConfiguration
                {
                    Name                       = "Calrorel DataHub",
                    AnonymousLogin             = true,
                    BindIPForMQTT              = "0.0.0.0",
                    BindIPForMQTTwithTls       = "0.0.0.0",
                    BindIpForWebSockets        = "0.0.0.0",
                    BindIpForWebSocketsTls     = "0.0.0.0",
                    FullDebugLog               = false,
                    ClientCertificationValidation = false,
                    Port                       = 1883,
                    TlsPort                    = 8883,
                    MaxPendingMessagesPerClient = 20000,
                    CleanSession                = false,
                    SessionExpiryInterval       = 0
                };
                StationRuntime.CreateOrUpdateConfig(mqttConfig, StationRuntime.ConfigPathBroker, true);
            }
            else
            {
                mqttConfig = StationRuntime.ReadConfig<MqttServiceConfiguration>(StationRuntime.ConfigPathBroker, true);
            }
            // This has to happen before IsValidToLoad, because that method checks the static
            // Config.MQTTConfig rather than the instance it is called on.
            Config.MQTTConfig = mqttConfig;

            // Apply configured projectPath to StationRuntime unless an env var already overrides it.
            if (!string.IsNullOrWhiteSpace(mqttConfig.ProjectPath)
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALROREL_DATA_PATH")))
            {
                // ProjectPath is applied only when CALROREL_DATA_PATH is unset or empty. Both
                // StationRuntime's base path and this class's base path are moved together.
                StationRuntime.CFBasePath = mqttConfig.ProjectPath;
                CFBasePath = mqttConfig.ProjectPath;
            }

            // CloudLogging: switch to a stdout JSON sink, unless CALROREL_CLOUD_LOGGING=true is already set.
            if (mqttConfig.CloudLogging && string.Equals(Environment.GetEnvironmentVariable("CALROREL_CLOUD_LOGGING"), "true", StringComparison.OrdinalIgnoreCase) is false)
            {
                // Replaces the process-wide Serilog logger. This runs only when CloudLogging is
                // set and CALROREL_CLOUD_LOGGING is not already "true" (case-insensitive).
                Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                    .WriteTo.Console(new Serilog.Formatting.Json.JsonFormatter(renderMessage: true))
                    .WriteTo.Sink(new TalroTix.Station.TracePointSink())
                    .CreateLogger();
                Serilog.Log.Information("CloudLogging enabled via broker config — switched to stdout-only JSON logging.");
            }

            // IsValidToLoad either returns true or throws one exception that joins every error
            // with "; ". A configuration error therefore leaves ConfigureServices as that
            // exception.
            if (Config.MQTTConfig.IsValidToLoad() is false)
            {
                var msg = $"Invalid Configuration!";
                Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "ConfigLoad", msg, "Invalid Configuration!");
                Environment.Exit(-1);
            }

            // Users priority (highest to lowest):
            //   1. UsersFile — plaintext JSON array at a configurable path
            //   2. Encrypted users store (standard fallback)

            if (!string.IsNullOrWhiteSpace(mqttConfig.UsersFile) && System.IO.File.Exists(mqttConfig.UsersFile))
            {
                // A read or parse failure is caught and plaintext mode is cleared, so users come
                // from the encrypted store instead.
                try
                {
                    var fileUsers = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MQTTUser>>(
                        System.IO.File.ReadAllText(mqttConfig.UsersFile));
                    // A file that deserializes to null or to an empty array is treated as invalid.
                    // For example, "[]" gives Count 0 and falls through to the encrypted store.
                    if (fileUsers != null && fileUsers.Count > 0)
                    {
                        users.AddRange(fileUsers);
                        // Records the source file and the plaintext flag so other code can tell
                        // where the active users came from.
                        TalroTix.Users.MQTTUsers.UsersFilePath  = mqttConfig.UsersFile;
                        TalroTix.Users.MQTTUsers.IsPlaintextMode = true;
                        Serilog.Log.Information("Loaded {Count} users from plaintext file: {Path}", fileUsers.Count, mqttConfig.UsersFile);
                    }
                    else
                    {
                        Serilog.Log.Warning("UsersFile '{Path}' is empty or invalid — falling back to encrypted store.", mqttConfig.UsersFile);
                        TalroTix.Users.MQTTUsers.IsPlaintextMode = false;
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to load users from UsersFile '{Path}' — falling back to encrypted store.", mqttConfig.UsersFile);
                    TalroTix.Users.MQTTUsers.IsPlaintextMode = false;
                }
            }

            // The encrypted store is used whenever IsPlaintextMode is false. Every failure path
            // above sets it to false explicitly.
            if (!TalroTix.Users.MQTTUsers.IsPlaintextMode)
            {
                if (System.IO.File.Exists(StationRuntime.ConfigPathUsers) is false)
                {
                    // A default root user with system-configuration rights is created and written
                    // only when no users store file exists yet.
                    var rootUser = new MQTTUser();
                    rootUser.UserName = "root";
                    rootUser.Password = "calrorel";
                    rootUser.AllowedSystemConfiguration = true;
                    users.Add(rootUser);
                    StationRuntime.CreateOrUpdateConfig(users, StationRuntime.ConfigPathUsers, true);
                }
                else
                {
                    // Replaces the users object outright, so it does not merge with anything
                    // gathered earlier.
                    users = StationRuntime.ReadConfig<Users.Users>(StationRuntime.ConfigPathUsers, true);
                }
            }

            Users.MQTTUsers.Users = users;

            services.AddSingleton<string>("Calrorel MQTT Broker");

            // service Configuration
            services.AddHostedMqttServer(
            mqttServer =>
            {
                // Only the default TCP endpoint is configured here, bound to BindIPForMQTT on
                // Port. IPAddress.Parse would throw on a malformed address, which IsValidToLoad
                // checks beforehand. Sessions are persistent unless CleanSession is true. The
                // pending-message limit has already been held to 1..100000.
                mqttServer.WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Parse(mqttConfig.BindIPForMQTT)).WithDefaultEndpointPort(mqttConfig.Port).WithoutPacketFragmentation().WithMaxPendingMessagesPerClient(mqttConfig.MaxPendingMessagesPerClient).WithPersistentSessions(!mqttConfig.CleanSession);
            }
            )
                .AddMqttConnectionHandler()
                .AddConnections();

            // Registered once as a concrete singleton, so Configure can resolve it by its own
            // type.
            services.AddSingleton<MqttService>();

            // The factory returns the existing singleton, so the host starts and stops the same
            // instance that handles broker events, rather than a second copy.
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(p => p.GetRequiredService<MqttService>());
        }

        /// <summary>
        /// Provides the MQTT Broker necessary API hooks and services for it to be operational
        /// </summary>
        /// <param name="app">Instance of web api builder</param>
        public static void Configure(WebApplication app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                // For WebSocket clients, the first subprotocol offered is echoed back, or an empty
                // string when none is offered.
                endpoints.MapConnectionHandler<MqttConnectionHandler>(
                    "/mqtt",
                    httpConnectionDispatcherOptions => httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector =
                        protocolList => protocolList.FirstOrDefault() ?? string.Empty);
            });

            // GetService returns null if MqttService was never registered. The wrappers and
            // GetMqttService carry that null through without failing.
            dataHub = app.Services.GetService<MqttService>();

            // The empty catch below swallows any exception raised while attaching handlers, which
            // would leave the server with only some of its handlers.
            app.UseMqttServer(server => {
                try
                {
                    if (dataHub != null)
                    {
                        // Gives the service the running server instance, which it needs to act on
                        // the broker.
                        dataHub.mqttServer = server;
                        // These four events go through static wrappers that re-check dataHub on
                        // every call. The events below are bound straight to the instance already
                        // known to be non-null here.
                        server.ValidatingConnectionAsync += ValidateConnectionAsync;
                        server.InterceptingSubscriptionAsync += InterceptSubscriptionAsync;
                        server.InterceptingPublishAsync += InterceptApplicationMessagePublishAsync;
                        server.ClientDisconnectedAsync += DisconnectDetectedAsync;
                        server.InterceptingUnsubscriptionAsync += dataHub.InterceptUnsubscriptionAsync;
                        server.ClientSubscribedTopicAsync += dataHub.OnClientSubscribedTopicAsync;
                        server.InterceptingClientEnqueueAsync += dataHub.InterceptClientEnqueueAsync;
                        server.LoadingRetainedMessageAsync += dataHub.LoadRetainedMessagesAsync;
                        server.RetainedMessageChangedAsync += dataHub.StoreRetainedMessagesAsync;
                        server.RetainedMessagesClearedAsync += dataHub.ClearRetainedMessagesAsync;
                        server.StartedAsync += dataHub.OnServerStartedAsync;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Forwards disconnects to the service. Without a service, the event completes with no
        /// action.
        /// </summary>
        private static Task DisconnectDetectedAsync(ClientDisconnectedEventArgs arg)
        {
            if(dataHub is not null)
            {
                return dataHub.OnClientDisconnectedAsync(arg);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// With no service, the task completes without changing the arguments, so the publish goes
        /// ahead with MQTTnet's defaults.
        /// </summary>
        private static Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs arg)
        {
            if(dataHub is not null)
            {
                return dataHub.InterceptApplicationMessagePublishAsync(arg);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// With no service, the subscription passes through with the arguments unchanged.
        /// </summary>
        private static Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs arg)
        {
            if(dataHub is not null)
            {
                return dataHub.InterceptSubscriptionAsync(arg);
            }
            
            return Task.CompletedTask;
            
        }

        /// <summary>
        /// With no service, the connection keeps whatever result MQTTnet already set in the
        /// arguments.
        /// </summary>
        private static Task ValidateConnectionAsync(ValidatingConnectionEventArgs arg)
        {
            if(dataHub is not null)
            {
                return dataHub.ValidateConnectionAsync(arg);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Return the instance of MQTT Service 
        /// </summary>
        /// <returns>Instance of <see cref="MqttService"/></returns>
        public static MqttService GetMqttService()
        {
            // Stays null until Configure has run and resolved the service.
            return dataHub;
        }

    }
}

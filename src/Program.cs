/*
 * Boots an MQTT broker on an ASP.NET Core host. Command-line arguments go to the station runtime,
 * Serilog is set up, scheduled job types are registered and runtime state is prepared. It then
 * loads client-certificate trust material and an optional server certificate (PEM plus RSA key, or
 * PFX), checks that each required TCP port is free, and configures Kestrel listeners for plain
 * MQTT, WebSocket and their TLS variants. The built host gets middleware, a health endpoint,
 * fixed-interval jobs and a stop hook before app.Run blocks. Most setup failures log a fatal
 * message and exit with -1.
 */
using System;
using System.Linq;
using System.Net;
// dependencies
using McMaster.Extensions.CommandLineUtils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Formatting.Compact;
using Coravel;
// internal

using TalroTix.MQTT;
using static TalroTix.MQTT.Config;
using System.Diagnostics;
using Serilog.Formatting.Json;
using TalroTix.Schedulers;
using TalroTix.Requirements;
using TalroTix.Station;
using System.IO;
using Coravel.Scheduling.Schedule.Interfaces;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.StaticAssets;
using MQTTnet.AspNetCore;
using TalroTix.Licensing;
using TalroTix.Certificates;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using TalroTix.Assets;
using System.Net.NetworkInformation;



public class Program
{
    /// <summary>
    /// Expression-bodied, so every read goes back to the shared MQTTConfig object instead of
    /// caching it; values read after Prepare see whatever the startup steps stored there.
    /// </summary>
    private static MqttServiceConfiguration Config => TalroTix.MQTT.Config.MQTTConfig;

    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The null-forgiving operator only silences the compiler; an assembly with no version
        // would throw here, before logging is configured.
        StationRuntime.Version = typeof(Program).Assembly.GetName().Version!.ToString();
        // Runs before Log.Logger is assigned below, so it cannot rely on the sinks configured in
        // this method.
        StationRuntime.ProcessCommand(args, isTerminal: true);

        // Logging setup
        bool cloudLogging = string.Equals(
            Environment.GetEnvironmentVariable("CALROREL_CLOUD_LOGGING"),
            "true",
            StringComparison.OrdinalIgnoreCase
        );

        // The environment variable is compared case-insensitively, so "TRUE" or "True" enables
        // cloud mode; an unset variable or any other value falls to the file-logging branch.
        if (cloudLogging)
        {
            // Cloud mode writes only JSON to the console and the trace-point sink, with no local
            // log file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(new JsonFormatter(renderMessage: true))
                .WriteTo.Sink(new TracePointSink())
                .CreateLogger();
        }
        else
        {
            // Local mode adds status.log under the runtime log path, rolled daily (Serilog puts
            // the date into the file name) and keeping seven files. The size limit is
            // 1024*1024*1024 = 1,073,741,824 bytes; without rollOnFileSizeLimit, Serilog stops
            // writing that day's file once it reaches the limit.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .WriteTo.Sink(new TracePointSink())
                .WriteTo.File(
                    path: Path.Combine(StationRuntime.LogPath, "status.log"),
                    formatter: new CompactJsonFormatter(),
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7)
                .CreateLogger();
        }



        // Coravel resolves each scheduled job from the container, so every type scheduled at the
        // end of Main must be registered here. Transient registration gives each run a fresh
        // instance.
        builder.Services.AddScheduler();
        builder.Services.AddTransient<EverySecondChange>();

        builder.Services.AddTransient<StoreBrokerStats>();
        builder.Services.AddTransient<BlockChainCaptainSparrow>();
        builder.Services.AddTransient<AntiCaptainSparrow>();
        builder.Services.AddTransient<SendSystemInfo>();
        builder.Services.AddTransient<ProcessStartCheck>();
        builder.Services.AddTransient<GarbageCollectorCleanup>();
        builder.Services.AddTransient<CheckHealthOfComms>();
        builder.Services.AddTransient<StoreBrokerStatsFile>();



        MQTTServiceStartup.ConfigureServices(builder.Services,
            builder.Configuration,
            StationRuntime.CFBasePath);


        // The tier limits are set before Prepare parses the stored entities against them.
        LicenseManager.Initialize();

        StationRuntime.Prepare();

        try
        {
            // Ports and certificate paths are read only after Prepare, so they reflect the
            // configuration as it stands after that step.
            var mqttPort = Config.Port;
            var websocketPort = Config.WebsocketPort;
            var tlsPort = Config.TlsPort;
            var websocketTlsPort = Config.WebsocketPortTls;
            var certificateTrustedPath = Config.ClientCertificateSourcePath;
            var certificatRevocationPath = Config.ClientCertificateRevocationListPath;
            var rootCACertPath = Config.RootCACertificatePath;

            // Trust lists, revocation entries and the root CA are loaded before any listener
            // exists, so they are in place before a TLS handshake can call the validation
            // callbacks.
            CertificateValidator.LoadTrustedCertificates(certificateTrustedPath);
            CertificateValidator.LoadUntrustedCertificates(certificatRevocationPath);
            CertificateValidator.LoadRootCACertificate(rootCACertPath);



            // Any exception from certificate loading or from the port checks, including the
            // rethrow below, lands in the catch that logs and exits with -1.
            try
            {
                // Parse out the certificate from the path and password in the config
                X509Certificate2? Certificate = null;
                // Set to true only after a certificate has loaded successfully. It gates the TLS
                // port checks and every TLS listener.
                bool certificatePresent = false;
                bool websocketAssetPresent = false;


                // WebSocket support is detected from the configured assets by their asset type
                // string; without such an asset, the WebSocket port checks are skipped.
                websocketAssetPresent = StationRuntime.Assets.Any(asset => asset.AssetType == "calrorel_ws_broker");
                Log.Logger.Information($"Websocket set to {websocketAssetPresent}");



                Log.Logger.Information("Certificate check in " + Config.ServerCertificatePath);

                // A null or empty path, or a path to a missing file, leaves certificatePresent
                // false. The broker then starts with plain listeners only and does not exit.
                if (!string.IsNullOrEmpty(Config.ServerCertificatePath))
                {
                    if (File.Exists(Config.ServerCertificatePath))
                    {
                        var certPath = Config.ServerCertificatePath;
                        try
                        {
                            // The format is chosen by extension alone: only ".pem" (any case)
                            // takes the PEM branch, and any other extension, such as ".p12" or
                            // ".crt", is opened as PFX.
                            if (certPath.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Logger.Information("Detected a PEM certificate. Loading...");
                                var certPem = File.ReadAllText(certPath);
                                // The key comes from a separate path and must hold an RSA key;
                                // ImportFromPem throws if it finds no usable PEM block, and that
                                // is caught below.
                                var keyPem = File.ReadAllText(Config.ServerCertificateKeyPath);

                                var rsa = System.Security.Cryptography.RSA.Create();
                                rsa.ImportFromPem(keyPem.AsSpan());

                                var publicCert = new X509Certificate2(System.Text.Encoding.UTF8.GetBytes(certPem));
                                // CopyWithPrivateKey returns a new certificate that pairs the
                                // public certificate with the RSA key; publicCert itself stays
                                // without a private key.
                                Certificate = publicCert.CopyWithPrivateKey(rsa);
                            }
                            else
                            {
                                Log.Logger.Information("Detected a PFX certificate. Loading...");
                                // EphemeralKeySet keeps the PFX private key in memory instead of
                                // persisting it to a key store.
                                Certificate = new X509Certificate2(
                                certPath,
                                Config.ServerCertificatePassword,
                                X509KeyStorageFlags.EphemeralKeySet
                                );
                            }

                            Log.Logger.Information("Certificate loaded successfully.");
                            Log.Logger.Information("Certificate Subject: " + Certificate.Subject);
                            Log.Logger.Information("Certificate Issuer: " + Certificate.Issuer);
                            Log.Logger.Information($"Certificate Expiry: {Certificate.NotAfter}");
                            Log.Logger.Information($"Certificate Effective Date: {Certificate.NotBefore}");
                            Log.Logger.Information("Certificate Thumbprint: " + Certificate.Thumbprint);
                            certificatePresent = true;

                        }
                        catch (Exception ex)
                        {
                            Log.Logger.Fatal("Failed to load the certificate from " + certPath + " : " + ex.Message);
                            // Rethrowing sends the failure to the outer catch, which exits with -1
                            // instead of continuing without TLS.
                            throw; // rethrow to avoid silent misconfiguration
                        }

                    }
                    else
                    {
                        Log.Logger.Warning("Certificate file not found at " + Config.ServerCertificatePath);
                    }
                }


                if (Certificate == null && (certificatePresent == true))
                {
                    Log.Logger.Fatal("Certificate could not be loaded. Exiting...");
                    Environment.Exit(-1); // Exit if the certificate fails to load
                }

                // Check port availability and fail-fast if conflicts are found
                bool everythingFine = true;
                // Shared by all the checks below; each IsPortAvailable call overwrites it, so each
                // log line uses the value from its own check.
                string processInfo = string.Empty;

                // The plain MQTT port is always checked. The WebSocket port needs the asset, the
                // TLS port needs a certificate, and the WebSocket TLS port needs both. Every check
                // runs before exiting, so all conflicts are logged, not only the first. A listener
                // on the same port counts as a conflict on any local address, whatever bind IP is
                // configured.
                if (!IsPortAvailable(mqttPort, out processInfo))
                {
                    Log.Logger.Fatal($"MQTT Port {mqttPort} is in use by {processInfo}");
                    everythingFine = false;
                }
                if (websocketAssetPresent && !IsPortAvailable(websocketPort, out processInfo))
                {
                    Log.Logger.Fatal($"WebSocket Port {websocketPort} is in use by {processInfo}");
                    everythingFine = false;
                }

                if (certificatePresent && !IsPortAvailable(tlsPort, out processInfo))
                {
                    Log.Logger.Fatal($"TLS Port {tlsPort} is in use by {processInfo}");
                    everythingFine = false;
                }
                if ((websocketAssetPresent && certificatePresent) && !IsPortAvailable(websocketTlsPort, out processInfo))
                {
                    Log.Logger.Fatal($"WebSocket TLS Port {websocketTlsPort} is in use by {processInfo}");
                    everythingFine = false;
                }
                if (everythingFine == false)
                {
                    Log.Logger.Fatal("One or more required ports are unavailable. Exiting.");
                    Environment.Exit(-1); // Exit if any port checks fail
                }

                try
                {
                    // The lambda is stored as Kestrel options setup and runs when those options
                    // are resolved during host startup, so captured locals such as Certificate and
                    // certificatePresent are read at that point.
                    builder.WebHost.UseKestrel(options =>
                    {
                        // MQTT non-TLS Listener
                        options.Listen(IPAddress.Parse(Config.BindIPForMQTT), Config.Port, listenOptions =>
                        {
                            // Hands raw TCP connections on this endpoint to the MQTT connection
                            // handler instead of HTTP.
                            listenOptions.UseMqtt(); // Configure Kestrel for non-TLS MQTT
                        });
                        websocketAssetPresent = true;
                        // WebSocket non-TLS Listener (if applicable)
                        if (websocketAssetPresent)
                        {
                            // No connection handler is added here, so this endpoint serves the
                            // HTTP pipeline built below.
                            options.Listen(IPAddress.Parse(Config.BindIpForWebSockets), Config.WebsocketPort);
                        }

                        // Configure TLS listeners if certificate is present
                        if (certificatePresent)
                        {
                            // These HTTPS defaults apply to listeners that call UseHttps() without
                            // their own options, which is how the TLS listeners below get the
                            // server certificate and client-certificate rules.
                            options.ConfigureHttpsDefaults(httpsOptions =>
                            {
                                // RequireCertificate fails the handshake when a client sends no
                                // certificate. AllowCertificate admits such clients, and a
                                // certificate that is presented still goes through the validation
                                // callback.
                                httpsOptions.ClientCertificateMode = (Config.ClientCertificationValidation
                                                                      ? ClientCertificateMode.RequireCertificate
                                                                      : ClientCertificateMode.AllowCertificate);
                                httpsOptions.CheckCertificateRevocation = Config.CheckCertificateRevokationList;
                                httpsOptions.ClientCertificateValidation = (clientCertificate, validationChain, policyErrors) =>
                                {
                                    var validationOptions = new CertificateValidationOptions()
                                        .WithClientCheck(Config.ClientCertificationValidation)
                                        .WithChainValidation(Config.CheckCertificateChainValidation)
                                        .WithOfflineRevocationList(Config.ClientCertificateRevocationListPath);

                                    // Kestrel's validation callback is synchronous, so the async
                                    // validator is waited on here. LogSuccess and LogFailure log
                                    // and pass the result through unchanged, and false rejects the
                                    // handshake.
                                    return CertificateValidator.ValidateClientCertificateAsync(clientCertificate, validationOptions)
                                        .GetAwaiter()
                                        .GetResult() ? LogSuccess() : LogFailure();
                                };

                                // Use the server certificate
                                httpsOptions.ServerCertificate = Certificate;

                            });

                            // MQTT TLS Listener
                            options.Listen(IPAddress.Parse(Config.BindIPForMQTTwithTls), Config.TlsPort, listenOptions =>
                            {
                                listenOptions.KestrelServerOptions.ConfigureHttpsDefaults(httpsOptions =>
                                {

                                    httpsOptions.ClientCertificateMode = (Config.ClientCertificationValidation
                                                                       ? ClientCertificateMode.RequireCertificate
                                                                       : ClientCertificateMode.AllowCertificate);
                                    httpsOptions.CheckCertificateRevocation = Config.CheckCertificateRevokationList;
                                    httpsOptions.ClientCertificateValidation = (clientCertificate, chain, errors) =>
                                    {
                                        var validationOptions = new CertificateValidationOptions()
                                            .WithClientCheck(Config.ClientCertificationValidation)
                                            .WithChainValidation(Config.CheckCertificateChainValidation)
                                            .WithOfflineRevocationList(Config.ClientCertificateRevocationListPath);

                                        return CertificateValidator.ValidateClientCertificateAsync(clientCertificate, validationOptions)
                                                    .GetAwaiter()
                                                    .GetResult() ? LogSuccess() : LogFailure();
                                    };
                                    // Use the server certificate
                                    httpsOptions.ServerCertificate = Certificate;

                                });
                                // UseHttps without arguments picks up the HTTPS defaults
                                // configured above. It comes before UseMqtt so that TLS is
                                // terminated before the MQTT handler reads the stream.
                                listenOptions.UseHttps(); // Apply HTTPS to this port
                                listenOptions.UseMqtt(); // Configure Kestrel for TLS MQTT
                            });




                            // WebSocket TLS Listener (if applicable)
                            if (websocketAssetPresent)
                            {
                                // Only UseHttps is applied, without UseMqtt, so this endpoint
                                // serves the HTTP pipeline over TLS.
                                options.Listen(IPAddress.Parse(Config.BindIpForWebSocketsTls), Config.WebsocketPortTls, l =>
                                {
                                    l.KestrelServerOptions.ConfigureHttpsDefaults(httpsoptions =>
                                    {
                                        httpsoptions.ClientCertificateMode = (Config.ClientCertificationValidation
                                                                               ? ClientCertificateMode.RequireCertificate
                                                                               : ClientCertificateMode.AllowCertificate);

                                        httpsoptions.ClientCertificateValidation = (clientCertificate, validationChain, policyErrors) =>
                                        {
                                            var validationOptions = new CertificateValidationOptions()
                                                .WithClientCheck(Config.ClientCertificationValidation)
                                                .WithChainValidation(Config.CheckCertificateChainValidation)
                                                .WithOfflineRevocationList(Config.ClientCertificateRevocationListPath);

                                            return CertificateValidator.ValidateClientCertificateAsync(clientCertificate, validationOptions)
                                            .GetAwaiter()
                                            .GetResult() ? LogSuccess() : LogFailure();
                                        };



                                        // Use the server certificate
                                        httpsoptions.ServerCertificate = Certificate;
                                    });
                                    l.UseHttps();
                                });
                            }
                        }
                        // Declared as local functions inside the Kestrel lambda so that all three
                        // validation callbacks share the same logging.
                        bool LogSuccess()
                        {
                            Log.Logger.Information("Client certificate validation passed.");
                            return true;
                        }

                        bool LogFailure()
                        {
                            Log.Logger.Warning("Client certificate validation failed.");
                            return false;
                        }



                    });

                }
                catch (IOException ioEx) when (ioEx.InnerException is AddressInUseException)
                {
                    // An address-in-use error is only logged as a warning here; startup continues
                    // to the host build.
                    Log.Logger.Warning("Port is already in use. Please check if another instance is running or adjust the port configuration.");
                }
                catch (Exception ex)
                {
                    Log.Logger.Fatal("Fatal error during Kestrel configuration: " + ex.Message);
                    Environment.Exit(-1);
                }

            }
            catch (Exception ex)
            {
                Log.Logger.Fatal("Fatality while setting up Calrorel: " + ex.Message);
                Environment.Exit(-1);
            }



            // UseWindowsService and UseSystemd each take effect only when the process runs under
            // that service manager, so one binary can run under either or from a terminal. The
            // name is used only by the Windows service host.
            builder.Host.UseWindowsService(options =>
            {
                options.ServiceName = "Calrorel MQTT Broker";
            });

            builder.Services.AddConnections();
            builder.Host.UseSystemd();

            var app = builder.Build();


            // The MQTT setup is applied first, so its middleware and endpoints sit ahead of static
            // files and routing in the pipeline.
            MQTTServiceStartup.Configure(app);
            app.UseStaticFiles(); // Serve default static files
            app.UseRouting();     // Setup routing
            app.UseAuthorization();
            app.UseHttpsRedirection();
            // UseDefaultFiles only rewrites a directory request such as "/" to index.html. It
            // affects the static-file middleware registered after it, not the one registered
            // above.
            app.UseDefaultFiles(); // This will serve index.html by default





            app.UseStaticFiles(); // Serve any static files from wwwroot

            app.UseRouting();
            // The timestamp format puts T and Z in as literal characters. The version is the
            // assembly version set at the start of Main.
            app.MapGet("/health", () =>
            Results.Ok(
                new
                {
                    status = "healthy",
                    timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    version = StationRuntime.Version
                }));
            // Each PreventOverlapping key is unique, so a run is skipped only while the same job's
            // previous run is still active; one slow job does not block the others.
            app.Services.UseScheduler(scheduler =>
            {
                scheduler.Schedule<EverySecondChange>().EverySecond().PreventOverlapping("EverySecondChange");
                scheduler.Schedule<StoreBrokerStatsFile>().EveryFiveMinutes().PreventOverlapping("BrokerStats2");
                scheduler.Schedule<StoreBrokerStats>().EveryMinute().PreventOverlapping("BrokerStats");
                scheduler.Schedule<BlockChainCaptainSparrow>().EveryFifteenMinutes().PreventOverlapping("CalrorelBlockChainSparrow");
                scheduler.Schedule<AntiCaptainSparrow>().EveryFifteenMinutes().PreventOverlapping("CalrorelAntiSparrow");
                scheduler.Schedule<CheckHealthOfComms>().EveryMinute().PreventOverlapping("CalrorelCommsCheck");
                scheduler.Schedule<ProcessStartCheck>().EveryFifteenSeconds().PreventOverlapping("CalrorelAssetsControllerJob");
                scheduler.Schedule<SendSystemInfo>().EverySeconds(7).PreventOverlapping("SendSystemInfo");
                scheduler.Schedule<GarbageCollectorCleanup>().EveryFifteenSeconds().PreventOverlapping("GarbageCollectorCleanup");
            });


            // At the stop running assets are ended and the audit trail writes the day's checksum.
            app.Lifetime.ApplicationStopped.Register(() => { StationRuntime.KillAllAssets(); AuditLogger.Shutdown(); });
            try
            {
                // Blocks until the host shuts down; the ApplicationStopped hook registered above
                // then kills the running assets and shuts down the audit logger.
                app.Run();

            }
            catch (Exception ex)
            {
                Log.Logger.Error("Fatality while starting up Calrorel: " + ex.Message);
                Environment.Exit(-1);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Fatal("Calrorel Terminated due to : " + ex.Message);
            Environment.Exit(-1);

        }

    }


    /// <summary>
    /// Returns true when no active TCP listener, on any local address, uses the port. Otherwise it
    /// returns false at the first match and fills processInfo with a best-effort owner description;
    /// the method never throws for lookup failures.
    /// </summary>
    internal static bool IsPortAvailable(int port, out string processInfo)
    {
        processInfo = string.Empty;
        var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        var listeners = ipGlobalProperties.GetActiveTcpListeners();

        foreach (var endpoint in listeners)
        {
            if (endpoint.Port == port)
            {
                // Try to get process info (requires elevated permissions)
                try
                {
                    // Linux: the listening socket's inode (/proc/net/tcp*), then the process
                    // holding it among its file descriptors.
                    var sockets = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                        .SelectMany(f => File.ReadLines(f).Skip(1))
                        .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        .Where(c => c[3] == "0A" && Convert.ToInt32(c[1].Split(':')[1], 16) == port)
                        .Select(c => $"socket:[{c[9]}]").ToHashSet();
                    // Each /proc/net/tcp row splits into columns where column 1 is the local
                    // address "hexIP:hexPort", column 3 is the state (0A is LISTEN) and column 9
                    // is the socket inode. For example, port 1883 appears as ":075B", since 0x075B
                    // = 1883. Where these files do not exist, the set stays empty and no process
                    // matches.
                    var process = Process.GetProcesses()
                        .FirstOrDefault(p =>
                        {
                            // Each fd entry links to "socket:[inode]" for sockets; a null link
                            // becomes "", which never matches. A process whose fd directory cannot
                            // be read, for lack of permission or because /proc does not exist,
                            // counts as no match.
                            try { return Directory.GetFiles($"/proc/{p.Id}/fd").Any(fd => sockets.Contains(new FileInfo(fd).LinkTarget ?? "")); }
                            catch { return false; }
                        });

                    processInfo = process != null
                        ? $"{process.ProcessName} (PID {process.Id})"
                        : "unknown process (requires elevated privileges)";
                }
                catch (Exception ex)
                {
                    // Covers failures while reading the /proc tables themselves; the port is still
                    // reported as taken.
                    processInfo = $"unknown process: {ex.Message}";
                }

                // The port is known to be in use as soon as one listener matches, so the search
                // stops here.
                return false;
            }
        }

        return true;
    }
}

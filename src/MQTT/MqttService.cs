using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using TalroTix.Actions;
using TalroTix.Assets;
using TalroTix.Certificates;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Projects;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Routes.Structural;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.Visus;
using TalroTix.VoT;

namespace TalroTix.MQTT
{
    /// <summary>
    /// The broker's own service: connection checks, subscription and publish interception, and the
    /// station's publishes. A command published on <see cref="CommandTopic"/> is answered on
    /// <c>$SYS/Calrorel/Command/Response</c> (the base topic it came with, plus "/Response").
    /// </summary>
    public class MqttService : IHostedService
    {
        public const string CommandTopic = "$SYS/Calrorel/Command";
        private const string ResponseSuffix = "/Response";
        private const string CatalogTopic = "$Visu/Catalog";

        public MqttServer mqttServer { get; set; }

        /// <summary>
        /// Session items given to the station's own (injected) publishes, so the interceptor tells
        /// them from client publishes by reference.
        /// </summary>
        private static readonly Dictionary<object, object> StationSessionItems = new();

        private readonly MqttRateLimiter rateLimiter = new MqttRateLimiter();

        /// <summary>
        /// Connected clients (by client id) and the user each logged in as; an anonymous client
        /// is kept as a user with an empty name.
        /// </summary>
        private readonly ConcurrentDictionary<string, MQTTUser> connectedUsers = new();
        private readonly ConcurrentDictionary<string, string> clientEndpoints = new();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            StationRuntime.onUpdateTopicFromScripts += PublishFromScripts;
            StationRuntime.onUpdateTopicFromScriptsWithPayloadAsByteArray += Publish;
            StationRuntime.onUpdateLogTraceTopic += PublishLogTrace;
            StationRuntime.onUpdateCommandCloudConsoleTopic += PublishCommandResponse;
            StationRuntime.onUpdateCommandStationConsoleTopic += PublishStationCommandResponse;
            StationRuntime.onAssetsNeedUpdate += PublishAssets;
            StationRuntime.onAssetsIndividualFeedback += PublishAssetFeedback;
            StationRuntime.onCommHealthCheck += PublishCommHealth;
            StationRuntime.onUpdateMQTTStats += PublishMQTTStats;
            StationRuntime.onUpdateMQTTGlobalBrokerStats += PublishMQTTGlobalStats;
            VisusHandler.OnBroadcastCatalog = BroadcastCatalog;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            StationRuntime.onUpdateTopicFromScripts -= PublishFromScripts;
            StationRuntime.onUpdateTopicFromScriptsWithPayloadAsByteArray -= Publish;
            StationRuntime.onUpdateLogTraceTopic -= PublishLogTrace;
            StationRuntime.onUpdateCommandCloudConsoleTopic -= PublishCommandResponse;
            StationRuntime.onUpdateCommandStationConsoleTopic -= PublishStationCommandResponse;
            StationRuntime.onAssetsNeedUpdate -= PublishAssets;
            StationRuntime.onAssetsIndividualFeedback -= PublishAssetFeedback;
            StationRuntime.onCommHealthCheck -= PublishCommHealth;
            StationRuntime.onUpdateMQTTStats -= PublishMQTTStats;
            StationRuntime.onUpdateMQTTGlobalBrokerStats -= PublishMQTTGlobalStats;
            VisusHandler.OnBroadcastCatalog = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs once the broker is up, so the publishes of routes and ON START actions reach
        /// clients: publishes the panels and themes, loads the saved routes, runs the ON START
        /// actions and loads the project named at start.
        /// </summary>
        public Task OnServerStartedAsync(EventArgs eventArgs)
        {
            _ = Task.Run(() =>
            {
                // Panels and themes were loaded by Prepare, before the broker existed.
                VisusHandler.RefreshVisu();
                ThemeHandler.ListThemes();
                try
                {
                    RouteHandler.Initialize();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttService", "Loading the saved routes failed", ex.Message);
                }
                ActionHandler.RunStartupActions();
                if (!string.IsNullOrWhiteSpace(StationCommands.StartupProject))
                {
                    // A project added on an earlier start is already there under its folder name.
                    var added = ProjectManager.AddProject($"{StationCommands.StartupProject} {StationCommands.StartupBranch}".Trim());
                    var loaded = ProjectManager.LoadProject(added.Success ? added.Message : Path.GetFileNameWithoutExtension(StationCommands.StartupProject.TrimEnd('/', '\\')));
                    Logger.LogEventAsync(loaded.Success ? Logger.Level.Information : Logger.Level.Error, loaded.Success ? Logger.Outcome.Success : Logger.Outcome.Fail,
                        "MqttService", "Startup project " + StationCommands.StartupProject, loaded.Message ?? "");
                }
            });
            return Task.CompletedTask;
        }

        public async Task ValidateConnectionAsync(ValidatingConnectionEventArgs eventArgs)
        {
            MQTTUser? user;
            string endpoint = eventArgs.RemoteEndPoint?.ToString() ?? "unknown";
            if (string.IsNullOrEmpty(eventArgs.UserName))
                user = Config.MQTTConfig.AnonymousLogin ? new MQTTUser() : null;
            else
                user = MQTTUsers.Users.FirstOrDefault(u => u.UserName == eventArgs.UserName && u.Password == eventArgs.Password);

            bool accepted = user != null;
            if (accepted && Config.MQTTConfig.ClientCertificationValidation && eventArgs.ClientCertificate != null)
            {
                var validationOptions = new CertificateValidationOptions()
                    .WithClientCheck(Config.MQTTConfig.ClientCertificationValidation)
                    .WithChainValidation(Config.MQTTConfig.CheckCertificateChainValidation)
                    .WithOfflineRevocationList(Config.MQTTConfig.ClientCertificateRevocationListPath);
                accepted = await CertificateValidator.ValidateClientCertificateAsync(eventArgs.ClientCertificate, validationOptions);
            }

            AuditLogger.LogOperation("UserLogin", "Authentication", "MQTT", string.IsNullOrEmpty(eventArgs.UserName) ? "anonymous" : eventArgs.UserName,
                endpoint, accepted, $"ClientId: {eventArgs.ClientId}");

            if (!accepted)
            {
                eventArgs.ReasonCode = user == null ? MqttConnectReasonCode.BadUserNameOrPassword : MqttConnectReasonCode.NotAuthorized;
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttService", "Connection refused", "ClientId: {ClientId}, User: {User}", eventArgs.ClientId, eventArgs.UserName ?? "");
                return;
            }

            eventArgs.ReasonCode = MqttConnectReasonCode.Success;
            connectedUsers[eventArgs.ClientId] = user!;
            clientEndpoints[eventArgs.ClientId] = endpoint;
        }

        public Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs eventArgs)
        {
            var topic = eventArgs.TopicFilter.Topic;
            if (!rateLimiter.CheckRateLimit(eventArgs.ClientId, GetEndpoint(eventArgs.ClientId), out _))
            {
                eventArgs.ProcessSubscription = false;
                eventArgs.Response.ReasonCode = MqttSubscribeReasonCode.QuotaExceeded;
                return Task.CompletedTask;
            }

            var feedback = MQTTUsers.SubscribeTopic(string.IsNullOrEmpty(eventArgs.UserName) ? null : eventArgs.UserName, topic, topic.StartsWith("$SYS"));
            bool allowed = feedback == TopicRule.Feedback.Ok && (!connectedUsers.TryGetValue(eventArgs.ClientId, out var user) || user.CheckIfTopicAcessible(topic));
            AuditLogger.LogOperation("Subscribe", "MqttSubscribe", "MQTT", UserNameOf(eventArgs.UserName), GetEndpoint(eventArgs.ClientId), allowed, $"Topic: {topic}");

            if (!allowed)
            {
                eventArgs.ProcessSubscription = false;
                eventArgs.Response.ReasonCode = MqttSubscribeReasonCode.NotAuthorized;
                return Task.CompletedTask;
            }

            VisuInteractionHandler.RegisterPanelViewSubscription(eventArgs.ClientId, topic);
            return Task.CompletedTask;
        }

        public Task InterceptUnsubscriptionAsync(InterceptingUnsubscriptionEventArgs eventArgs)
        {
            VisuInteractionHandler.UnregisterPanelViewSubscription(eventArgs.ClientId, eventArgs.Topic);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A client that has just subscribed to the catalog gets its own catalog.
        /// </summary>
        public Task OnClientSubscribedTopicAsync(ClientSubscribedTopicEventArgs eventArgs)
        {
            if (eventArgs.TopicFilter.Topic == CatalogTopic && connectedUsers.TryGetValue(eventArgs.ClientId, out var user))
                BroadcastCatalog(new ConcurrentDictionary<string, MQTTUser>(new[] { KeyValuePair.Create(eventArgs.ClientId, user) }));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The catalog topic is shared by all users, so a catalog that VisusHandler sends (under its
        /// own client id) goes only to the clients of the user it names.
        /// </summary>
        public Task InterceptClientEnqueueAsync(InterceptingClientApplicationMessageEnqueueEventArgs eventArgs)
        {
            if (eventArgs.ApplicationMessage.Topic == CatalogTopic && eventArgs.SenderClientId == VisusHandler._brokerClientId)
                eventArgs.AcceptEnqueue = connectedUsers.TryGetValue(eventArgs.ReceiverClientId, out var user)
                    && (string?)Newtonsoft.Json.Linq.JObject.Parse(eventArgs.ApplicationMessage.ConvertPayloadToString())["username"] == user.UserName;
            return Task.CompletedTask;
        }

        public Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs eventArgs)
        {
            var message = eventArgs.ApplicationMessage;
            var topic = message.Topic;
            var payload = message.Payload.ToArray();
            bool fromStation = ReferenceEquals(eventArgs.SessionItems, StationSessionItems);

            if (!fromStation)
            {
                connectedUsers.TryGetValue(eventArgs.ClientId, out var user);
                MQTTUser? permissionUser = string.IsNullOrEmpty(user?.UserName) ? null : user;

                if (!rateLimiter.CheckRateLimit(eventArgs.ClientId, GetEndpoint(eventArgs.ClientId), out _))
                {
                    eventArgs.ProcessPublish = false;
                    eventArgs.Response.ReasonCode = MqttPubAckReasonCode.QuotaExceeded;
                    return Task.CompletedTask;
                }

                // A click or mail-slot publish the visu handler took is consumed, not forwarded; it
                // checks the user's rights itself.
                if (VisuInteractionHandler.TryHandlePublish(eventArgs, permissionUser))
                {
                    eventArgs.ProcessPublish = false;
                    return Task.CompletedTask;
                }

                bool allowed = (user == null || user.CheckIfTopicAcessible(topic)) && PermissionRules.CheckPermission(topic.StartsWith("$SYS") ? OperationType.PublishSys : OperationType.Publish,
                    permissionUser, topic, eventArgs.ClientId);
                AuditLogger.LogOperation("Publish", "MqttPublish", "MQTT", UserNameOf(eventArgs.UserName), GetEndpoint(eventArgs.ClientId), allowed, $"Topic: {topic}");
                if (!allowed)
                {
                    eventArgs.ProcessPublish = false;
                    eventArgs.Response.ReasonCode = MqttPubAckReasonCode.NotAuthorized;
                    return Task.CompletedTask;
                }

                if (topic == CommandTopic)
                {
                    // CLICommands.Main rejoins the parts it needs: option, first value, rest.
                    try { CLICommands.Main(Encoding.UTF8.GetString(payload).Split(' ', 3), CommandTopic, user?.UserName ?? ""); } catch (Exception ex) { Serilog.Log.Error(ex, "Command failed: {Topic}", topic); }
                }
            }

            BrokerStatsAccumulator.CountPublish(payload.Length);

            var payloadText = Encoding.UTF8.GetString(payload);
            if (AgentReplyRouter.HasPendingReplies)
                AgentReplyRouter.TryDeliverReply(topic, payloadText);
            if (RestApiReplyRouter.HasPendingReplies)
                RestApiReplyRouter.TryDeliverReply(topic, payloadText);
            if (LiveTopicListenerRouter.HasListeners)
                LiveTopicListenerRouter.TryDeliver(topic, payloadText);
            AgentCancelRouter.TryDeliverCancel(topic);

            ScriptManager.UpdateTopicPayload(topic, payload, fromStation, eventArgs.ClientId);
            RouteHandler.UpdateTopicPayload(topic, payload, fromStation, eventArgs.ClientId);
            RouteHandler.EnqueueClusterMessage(message);
            return Task.CompletedTask;
        }

        public Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs eventArgs)
        {
            VisuInteractionHandler.ClearClientSubscriptions(eventArgs.ClientId);
            connectedUsers.TryRemove(eventArgs.ClientId, out _);
            clientEndpoints.TryRemove(eventArgs.ClientId, out _);
            return Task.CompletedTask;
        }

        #region Retained messages kept in ConfigRetainData

        /// <summary>
        /// A retained message as kept on disk (the broker's message holds its payload as a sequence,
        /// which does not serialize).
        /// </summary>
        private class StoredRetainedMessage
        {
            public string Topic { get; set; }
            public byte[] Payload { get; set; }
            public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
            public string? ContentType { get; set; }
        }

        public Task LoadRetainedMessagesAsync(LoadingRetainedMessagesEventArgs eventArgs)
        {
            if (File.Exists(StationRuntime.ConfigRetainData))
            {
                var stored = StationRuntime.ReadConfig<List<StoredRetainedMessage>>(StationRuntime.ConfigRetainData, true) ?? new();
                eventArgs.LoadedRetainedMessages = stored.Select(m => new MqttApplicationMessageBuilder()
                    .WithTopic(m.Topic)
                    .WithPayload(m.Payload ?? Array.Empty<byte>())
                    .WithQualityOfServiceLevel(m.QualityOfServiceLevel)
                    .WithContentType(m.ContentType)
                    .WithRetainFlag()
                    .Build()).ToList();
            }
            return Task.CompletedTask;
        }

        public Task StoreRetainedMessagesAsync(RetainedMessageChangedEventArgs eventArgs)
        {
            var stored = eventArgs.StoredRetainedMessages.Select(m => new StoredRetainedMessage
            {
                Topic = m.Topic,
                Payload = m.Payload.ToArray(),
                QualityOfServiceLevel = m.QualityOfServiceLevel,
                ContentType = m.ContentType
            }).ToList();
            StationRuntime.CreateOrUpdateConfig(stored, StationRuntime.ConfigRetainData, true);
            return Task.CompletedTask;
        }

        public Task ClearRetainedMessagesAsync(EventArgs eventArgs)
        {
            StationRuntime.CreateOrUpdateConfig(new List<StoredRetainedMessage>(), StationRuntime.ConfigRetainData, true);
            return Task.CompletedTask;
        }

        #endregion

        #region Station publishes

        private void Publish(string topic, byte[] payload, string clientId, int qos, bool retain)
        {
            if (mqttServer is not { IsStarted: true })
                return;

            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload ?? Array.Empty<byte>())
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                .WithRetainFlag(retain)
                .Build();
            mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)
            {
                SenderClientId = string.IsNullOrEmpty(clientId) ? nameof(MqttService) : clientId,
                CustomSessionItems = StationSessionItems
            }).ContinueWith(t => Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttService", "Publish failed", "Topic: {Topic}, Error: {Error}", topic, t.Exception?.GetBaseException().Message ?? ""),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void Publish(string topic, string payload) => Publish(topic, Encoding.UTF8.GetBytes(payload ?? ""), nameof(MqttService), 0, false);

        private void PublishFromScripts(string topic, string payload, string clientId, int qos, bool retain)
            => Publish(topic, Encoding.UTF8.GetBytes(payload ?? ""), clientId, qos, retain);

        private void PublishLogTrace(string context, string topic) => Publish(topic, context);

        private void PublishCommandResponse(string commandResponse, string baseTopic)
            => Publish((string.IsNullOrEmpty(baseTopic) ? CommandTopic : baseTopic) + ResponseSuffix, commandResponse);

        private void PublishStationCommandResponse(string commandResponse) => Publish(CommandTopic + ResponseSuffix, commandResponse);

        private void PublishAssets(string assets) => Publish("$SYS/Calrorel/Assets", assets);

        private void PublishAssetFeedback(string assetId, object restartPolicy, object state, List<AssetEvent> events)
        {
            Publish($"$SYS/Calrorel/Assets/{assetId}/State", JsonConvert.SerializeObject(state));
            Publish($"$SYS/Calrorel/Assets/{assetId}/RestartPolicy", JsonConvert.SerializeObject(restartPolicy));
            Publish($"$SYS/Calrorel/Assets/{assetId}/Events", JsonConvert.SerializeObject(events));
        }

        private void PublishCommHealth(string state, StationRuntime.CommHealthObj obj) => Publish($"$SYS/Calrorel/Comms/{obj}", state);

        private async void PublishMQTTStats()
        {
            if (mqttServer is not { IsStarted: true })
                return;
            var clients = await mqttServer.GetClientsAsync();
            BrokerStatsAccumulator.UpdateMQTTStats(clients);
            Publish("$SYS/Calrorel/Broker/Clients", JsonConvert.SerializeObject(clients.Select(c => new
            {
                c.Id,
                RemoteEndPoint = c.RemoteEndPoint?.ToString(),
                ProtocolVersion = c.ProtocolVersion.ToString(),
                c.ConnectedTimestamp,
                c.LastPacketReceivedTimestamp,
                c.ReceivedApplicationMessagesCount,
                c.SentApplicationMessagesCount,
                c.BytesReceived,
                c.BytesSent
            })));
        }

        private async void PublishMQTTGlobalStats()
        {
            if (mqttServer is not { IsStarted: true })
                return;
            var clients = await mqttServer.GetClientsAsync();
            var sessions = await mqttServer.GetSessionsAsync();
            var retained = await mqttServer.GetRetainedMessagesAsync();
            Publish("$SYS/Calrorel/Broker/Stats", JsonConvert.SerializeObject(new
            {
                Timestamp = DateTime.UtcNow,
                ConnectedClients = clients.Count,
                Sessions = sessions.Count,
                RetainedMessages = retained.Count,
                RateLimiter = rateLimiter.GetStatistics()
            }));
        }

        /// <summary>
        /// Publishes <c>$Visu/Catalog</c> once for each user among the given clients, or among all
        /// connected clients when none are given.
        /// </summary>
        private void BroadcastCatalog(ConcurrentDictionary<string, MQTTUser>? users)
        {
            foreach (var user in (users ?? connectedUsers).Values.DistinctBy(u => u.UserName))
                VisusHandler.PublishCatalogForUser(user.UserName, string.IsNullOrEmpty(user.UserName) ? null : user);
        }

        #endregion

        private string GetEndpoint(string clientId) => clientEndpoints.TryGetValue(clientId, out var endpoint) ? endpoint : "unknown";

        private static string UserNameOf(string? userName) => string.IsNullOrEmpty(userName) ? "anonymous" : userName;
    }
}

/*
 * Abstract base for assets. It holds the JSON-persisted identity, state, config path, event
 * history and restart settings, and raises a Log event that tags each message with the asset's key
 * and name. AddEvent records every event and raises RestartCount; a Start event also arms a
 * one-minute timer that clears CurrentRetries, and a Stop event cancels it. HandleRestartPolicy
 * reads the state, that timer, the policy and the manual-stop flag to decide whether a restart may
 * happen, without changing any of them.
 */
using Newtonsoft.Json;

namespace TalroTix.Assets
{
    
    /// <summary>
    /// Only JsonProperty members are stored, so the timer, its flag and AssetProcess are not part
    /// of the saved state.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class RunningAsset
    {
        [JsonProperty]
        public Guid AssetSingleKey;
        [JsonProperty]
        public Guid AssetStationID;
        [JsonProperty]
        public string AssetType;
        [JsonProperty]
        public string AssetName;
        [JsonProperty]
        public string AssetColorImage;
        [JsonProperty]
        public string AssetBlackImage;

        [JsonProperty]
        public StatusFeedback CurrentState;
        [JsonProperty]
        public string ConfigLocation;

        [JsonProperty]
        public List<AssetEvent> EventHistory;

        /// <summary>
        /// RestartCount goes up by one for every event added, whatever its type, and each event
        /// stores the value it had just before.
        /// </summary>
        [JsonProperty]
        public int RestartCount;
        /// <summary>
        /// Under the OnFailureWithMaxRetries policy, CurrentRetries is compared with
        /// MaximumRetries, and the reset timer sets it back to 0 when it fires.
        /// </summary>
        [JsonProperty]
        public int CurrentRetries;
        [JsonProperty]
        public RebootPolicy RestartPolicy;
        [JsonProperty]
        public int MaximumRetries;

        /// <summary>
        /// The flag is true from a Start event until the timer fires or a Stop event cancels it,
        /// and while it is true HandleRestartPolicy returns false.
        /// </summary>
        private System.Timers.Timer _resetRetriesTimer;
        private bool _timerRunning;

        public abstract InstallFeedback Install(string assetId, string version);
        public abstract UninstallFeedback Uninstall(Guid assetId);
        public IAssetProcess AssetProcess { get; set; }
        public abstract void Run();
        public abstract void Stop();
        public abstract string RunGetSchema();
        public abstract string RunGetHelp();

        [JsonProperty]
        public bool WasStoppedManually { get; set; }

        public abstract string RunDefaultConfig(); 
        protected abstract void GuaranteeItIsClosed();
        public abstract void MakeConfig(object config, string configName);

        public abstract void VerifyStateAfterStart();

        /// <summary>
        /// Subscribers receive the level, the message, the asset key and the asset name; when
        /// nothing is subscribed, the Log methods drop the message.
        /// </summary>
        public event Action<LogFeedbackType,string,Guid,string> Log;
        public enum StatusFeedback {Running,Stopping,Waiting,InError,Starting}
        public enum LogFeedbackType{ Information, Warning, Error,Fatal}
        public enum UninstallFeedback{Success, FailedToRemoveArtifacts, FailedToRemoveFromList, FailedToGetAuthorization, FailedBecauseItIsRunning }
        public enum InstallFeedback{Success, FailedToCreateArtifacts, FailedToGetConfig, FailedToGetAuthorization}
        public void Dispose()
        {
        }
        public void LogWarning(string message)
        {
            this.Log?.Invoke(LogFeedbackType.Warning, message,this.AssetSingleKey,this.AssetName);
        }
        public void LogError(string message)
        {
            this.Log?.Invoke(LogFeedbackType.Error, message, this.AssetSingleKey, this.AssetName);
        }
        public void LogFatal(string message)
        {
            this.Log?.Invoke(LogFeedbackType.Fatal, message, this.AssetSingleKey, this.AssetName);
        }
        public void LogInfo(string message)
        {
            this.Log?.Invoke(LogFeedbackType.Information, message, this.AssetSingleKey, this.AssetName);
        }
        public bool HandleRestartPolicy()
        {
            // If the asset is running there is nothing to restart
            if(this.CurrentState == StatusFeedback.Running)
                return false;
            // If is it restarting already return false
            if (_timerRunning)
                return false;

            // If it will restart once more than break
            if(this.RestartPolicy==RebootPolicy.OnFailureWithMaxRetries && this.CurrentRetries>=this.MaximumRetries)
                return false;

            // If the restart policy doesn't allow reboots then return false
            if (this.RestartPolicy == RebootPolicy.Never)
                return false;

            // If it was stopped manually return false;
            if (WasStoppedManually)
                return false;



            // Any policy other than Never passes once the checks above hold. True only permits a
            // restart; nothing here counts it or changes state.
            return true;
        }

        /// <summary>
        /// Example: with RestartCount at 4, the new event stores 4 and the field becomes 5.
        /// EventHistory must already hold a list, or the Add call throws.
        /// </summary>
        public void AddEvent(AssetEventType eventType)
        {
            var assetEvent = new AssetEvent
            {
                EventType = eventType,
                EventTime = DateTime.Now,
                RestartCount = this.RestartCount
            };

            this.RestartCount++;
            EventHistory.Add(assetEvent);

            // Each Start stops and disposes the timer before it, then makes a new one.
            if (eventType == AssetEventType.Start)
            {
                _resetRetriesTimer?.Stop();
                _resetRetriesTimer?.Dispose();
                // Start a timer to reset restart count after 1 minute
                _resetRetriesTimer = new System.Timers.Timer(60000); // 60000ms = 1 minute
                // The handler runs on a timer thread rather than the caller's. It stops the timer
                // itself, so the timer fires only once despite its repeating default.
                _resetRetriesTimer.Elapsed += (sender, e) =>
                {
                    this.CurrentRetries = 0;
                    ((System.Timers.Timer)sender).Stop();
                    _timerRunning = false;
                };
                _resetRetriesTimer.Start();
                _timerRunning = true;
            }

            // A Stop only cancels a pending timer; CurrentRetries keeps its current value.
            if (eventType == AssetEventType.Stop && _timerRunning)
            {
                _resetRetriesTimer.Stop();
                _timerRunning = false;
            }
        }

        public string GetEventHistoryJson()
        {
            return JsonConvert.SerializeObject(EventHistory, Formatting.Indented);
        }

        /// <summary>
        /// Both bounds are inclusive and are compared against the stored local event times.
        /// </summary>
        public string GetFilteredEventHistoryJson(DateTime startDate, DateTime endDate)
        {
            var filteredEvents = EventHistory
                .Where(e => e.EventTime >= startDate && e.EventTime <= endDate)
                .ToList();

            return JsonConvert.SerializeObject(filteredEvents, Formatting.Indented);
        }


        /// <summary>
        /// Groups events by the calendar day of their local time. Days with no events get no key,
        /// and an empty history gives an empty dictionary.
        /// </summary>
        public Dictionary<DateTime, int> GetDailyEventCounts()
        {
            return EventHistory
                .GroupBy(e => e.EventTime.Date)
                .ToDictionary(g => g.Key, g => g.Count());
        }

    }
    /// <summary>
    /// One history entry. Its RestartCount is the asset's counter as it stood just before this
    /// event was added.
    /// </summary>
    public class AssetEvent
    {
        public AssetEventType EventType { get; set; }
        public DateTime EventTime { get; set; }
        public int RestartCount { get; set; }
    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Health counters of one route: its connection state, counts of successful and failed
    /// operations, an operational issue (e.g. a missing topic) kept apart from errors, and a
    /// history of the last events, at most historyMaxItems of them.
    /// </summary>
    public class RouteStatus
    {
        private readonly object _lock = new object();
        private readonly int _historyMaxItems;
        private readonly Queue<(DateTime Time, string Event)> _history = new Queue<(DateTime Time, string Event)>();
        private long _successCount;
        private long _errorCount;
        private long _consecutiveErrors;
        private DateTime? _lastSuccess;
        private DateTime? _lastError;
        private DateTime? _lastStateChange;
        private string _operationalIssue;

        public RouteStatus(int historyMaxItems)
        {
            _historyMaxItems = Math.Max(1, historyMaxItems);
        }

        public RouteConnectionState ConnectionState { get; private set; } = RouteConnectionState.Disconnected;

        public void RecordSuccess()
        {
            lock (_lock)
            {
                _successCount++;
                _consecutiveErrors = 0;
                _lastSuccess = DateTime.UtcNow;
                AddHistory("Success");
            }
        }

        public void RecordError()
        {
            lock (_lock)
            {
                _errorCount++;
                _consecutiveErrors++;
                _lastError = DateTime.UtcNow;
                AddHistory("Error");
            }
        }

        public void RecordConnected() => SetState(RouteConnectionState.Connected);
        public void RecordConnecting() => SetState(RouteConnectionState.Connecting);
        public void RecordDisconnected() => SetState(RouteConnectionState.Disconnected);
        public void RecordReconnecting() => SetState(RouteConnectionState.Reconnecting);

        /// <summary>
        /// Records a problem that is not a connection error (the route stays in its state), such
        /// as a topic that does not exist yet.
        /// </summary>
        public void RecordOperationalIssue(string issue)
        {
            lock (_lock)
            {
                _operationalIssue = issue;
                AddHistory("OperationalIssue: " + issue);
            }
        }

        public void ClearOperationalIssue()
        {
            lock (_lock)
            {
                if (_operationalIssue == null) return;
                _operationalIssue = null;
                AddHistory("OperationalIssueCleared");
            }
        }

        /// <summary>
        /// Green when connected with no error in the history and no operational issue, Red when
        /// disconnected, Yellow otherwise.
        /// </summary>
        private RouteHealthStatus GetHealth()
        {
            if (ConnectionState == RouteConnectionState.Disconnected)
                return RouteHealthStatus.Red;
            if (ConnectionState == RouteConnectionState.Connected && _operationalIssue == null && !_history.Any(h => h.Event == "Error"))
                return RouteHealthStatus.Green;
            return RouteHealthStatus.Yellow;
        }

        public string ToJsonPayload(string routeName, string routeType)
        {
            lock (_lock)
            {
                return JsonConvert.SerializeObject(new
                {
                    route = routeName,
                    type = routeType,
                    connectionState = ConnectionState.ToString(),
                    health = GetHealth().ToString(),
                    successCount = _successCount,
                    errorCount = _errorCount,
                    consecutiveErrors = _consecutiveErrors,
                    lastSuccess = _lastSuccess,
                    lastError = _lastError,
                    lastStateChange = _lastStateChange,
                    operationalIssue = _operationalIssue,
                    history = _history.Select(h => new { time = h.Time, @event = h.Event }).ToList()
                });
            }
        }

        private void SetState(RouteConnectionState state)
        {
            lock (_lock)
            {
                if (ConnectionState == state) return;
                ConnectionState = state;
                _lastStateChange = DateTime.UtcNow;
                AddHistory(state.ToString());
            }
        }

        private void AddHistory(string entry)
        {
            _history.Enqueue((DateTime.UtcNow, entry));
            while (_history.Count > _historyMaxItems)
                _history.Dequeue();
        }
    }
}

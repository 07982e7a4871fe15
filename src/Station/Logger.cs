/*
 * Wraps the global Serilog logger for event and action messages and keeps a shared list of trace
 * points that route matching log events to MQTT topics. Commands add, list and remove trace points
 * through Logger. TracePointSink, as a Serilog sink, runs for each log event it receives: it drops
 * expired points, tests each remaining point's MatchCondition and formats the event with that
 * point's formatter. The text is then passed to StationRuntime.SendTracePointData. Every access to
 * the list locks on the list itself, and the sink sends from a copy taken under that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalroTix.Station
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Serilog;
    using Serilog.Core;
    using Serilog.Events;
    using Serilog.Formatting;
    using Serilog.Formatting.Compact;
    using Serilog.Formatting.Json;
    using MQTTnet.Server;

    public static class Logger
    {
        /// <summary>
        /// A plain List shared by commands and the log sink; every access locks on the list itself.
        /// </summary>
        public static List<TracePoint> tracePoints = new List<TracePoint>();

        public enum Level
        {
            Information,
            Warning,
            Error,
            Fatal,
        }

        public enum Category
        {
            Event,
            Action,
        }

        public enum Outcome
        {
            Success,
            Fail,
        }

        /// <summary>
        /// Name and description are pasted into the template text, so any braces in them are read
        /// as placeholders. Logging is synchronous, and the returned task is already complete.
        /// </summary>
        public static Task LogEventAsync(Level level, Outcome outcome, string name, string description, string messageTemplate, params object[] args)
        {
            string eventMessage = $"Category: Event, Name: {name}, Outcome: {outcome}, Description: {description}, {messageTemplate}";
            LogCore(level, eventMessage, args);
            return Task.CompletedTask;
        }
        public static Task LogActionAsync(Level level, Outcome outcome, string name, string description, string messageTemplate, params object[] args)
        {
            string actionMessage = $"Category: Action, Name: {name}, Outcome: {outcome}, Description: {description}, {messageTemplate}";
            LogCore(level, actionMessage, args);
            return Task.CompletedTask;
        }


        /// <summary>
        /// Serilog exceptions are caught and logged once more at Error, so a logging failure
        /// doesn't reach the caller.
        /// </summary>
        private static void LogCore(Level level, string message, object[] args)
        {
            try
            {
                switch (level)
                {
                    case Level.Information:
                        Log.Information(message, args);
                        break;
                    case Level.Warning:
                        Log.Warning(message, args);
                        break;
                    case Level.Error:
                        Log.Error(message, args);
                        break;
                    case Level.Fatal:
                        Log.Fatal(message, args);
                        break;
                    // Catches values outside the four named levels, such as a cast integer, and
                    // logs them as Information.
                    default:
                        Log.Information(message, args);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An exception occurred while logging a message");
            }
        }
        

        /// <summary>
        /// Print all active trace points.
        /// </summary>
        public static string ListTracePoints()
        {
            lock (tracePoints)
            {
                if (!tracePoints.Any())
                {
                    return "No active trace points.";
                }

                var output = new System.Text.StringBuilder();
                output.AppendLine("Active Trace Points:");
                foreach (var tracePoint in tracePoints)
                {
                    // Expiry is printed with DateTime's default formatting.
                    output.AppendLine($"Topic: {tracePoint.MqttTopic}, Level: {tracePoint.LogLevel}, Format: {tracePoint.Format}, Expires: {tracePoint.ExpiryUtc}");
                }

                return output.ToString();
            }
        }

        /// <summary>
        /// Removes all trace points.
        /// </summary>
        public static string RemoveAllTracePoints()
        {
            lock (tracePoints) tracePoints.Clear();
            return "All trace points have been removed.";
        }

        /// <summary>
        /// Removes a trace point by its MQTT topic.
        /// </summary>
        /// <param name="mqttTopic">The MQTT topic of the trace point to remove.</param>
        public static string RemoveTracePoint(string mqttTopic)
        {
            int removedCount;
            // Matching here ignores case while AddTracePoint compares exactly. So after adding
            // "Broker" and "broker" both exist, and removing either one removes both.
            lock (tracePoints) removedCount = tracePoints.RemoveAll(tp => tp.MqttTopic.Equals(mqttTopic, StringComparison.OrdinalIgnoreCase));
            if (removedCount > 0)
            {
                return $"Removed trace point(s) for topic {mqttTopic}.";
            }
            else
            {
                return $"No trace point found for topic {mqttTopic}.";
            }
        }

        /// <summary>
        /// Adds or replaces a trace point.
        /// </summary>
        /// <param name="tracePoint">The trace point to add or replace.</param>
        public static void AddTracePoint(TracePoint tracePoint)
        {
            lock (tracePoints)
            {
                // Replacement keys on the exact topic text, so at most one point per exact topic
                // remains.
                tracePoints.RemoveAll(tp => tp.MqttTopic == tracePoint.MqttTopic);
                tracePoints.Add(tracePoint);
            }
        }

        /// <summary>
        /// Removes all expired trace points.
        /// </summary>
        public static void CheckAndRemoveExpiredTracePoints()
        {
            // A point whose ExpiryUtc was never set holds DateTime.MinValue and is dropped at the
            // first check. Emit calls this while already holding the lock; Monitor locks are
            // re-entrant, so that call doesn't block.
            lock (tracePoints) tracePoints.RemoveAll(tp => tp.ExpiryUtc < DateTime.UtcNow);
        }
    }
    /// <summary>
    /// One routing rule: a topic suffix, an expiry time, an output format and a predicate that
    /// picks which log events are sent.
    /// </summary>
    public class TracePoint
    {
        private const string Prefix = "$SYS/Calrorel/Log/Traces/";
        private string _mqttTopic;

        public enum LogFormat { CompactJson, Verbose, CalrorelHub }

        public LogFormat Format { get; set; }
        public Serilog.Events.LogEventLevel LogLevel { get; set; }

        public string MqttTopic
        {
            get { return _mqttTopic; }
            set { _mqttTopic = value; }
        }

        /// <summary>
        /// Example: topic "broker" publishes on $SYS/Calrorel/Log/Traces/broker.
        /// </summary>
        public string MqttTopicToPublish => Prefix + _mqttTopic;

        public DateTime ExpiryUtc { get; set; }
        /// <summary>
        /// Called by Emit for every log event while the point is live; returning true sends the
        /// event.
        /// </summary>
        public Func<LogContext, bool> MatchCondition { get; set; }
    }

    /// <summary>
    /// Built by the sink from each event with the rendered message and each property as "Key=Value"
    /// text, not the raw values.
    /// </summary>
    public class LogContext
    {
        public LogEventLevel Level { get; set; }
        public string Message { get; set; }
        public object[] Args { get; set; }
    }


    public class TracePointSink : ILogEventSink
    {
        // Define formatters
        private readonly ITextFormatter _compactFormatter = new CompactJsonFormatter();
        private readonly ITextFormatter _verboseFormatter = new JsonFormatter(renderMessage: true);
        private readonly ITextFormatter _calrorelHubFormatter = new HubJsonFormat(); // Custom formatter for CalrorelHub

        public void Emit(LogEvent logEvent)
        {
            // Early exit if there are no trace points to process
            if (Logger.tracePoints.Count == 0) return;

            List<TracePoint> snapshot;
            lock (Logger.tracePoints)
            {
                Logger.CheckAndRemoveExpiredTracePoints();
                // The copy lets the loop and the MQTT sends run with the lock released while other
                // threads change the list.
                snapshot = Logger.tracePoints.ToList();
            }

            foreach (var tracePoint in snapshot)
            {
                var logContext = new LogContext
                {
                    Level = logEvent.Level,
                    Message = logEvent.RenderMessage(),
                    Args = logEvent.Properties.Select(p => $"{p.Key}={p.Value}").ToArray()
                };

                if (tracePoint.MatchCondition(logContext))
                {
                    var writer = new StringWriter();
                    // A Format value outside the enum falls back to compact JSON.
                    ITextFormatter formatterToUse = tracePoint.Format switch
                    {
                        TracePoint.LogFormat.CompactJson => _compactFormatter,
                        TracePoint.LogFormat.Verbose => _verboseFormatter,
                        TracePoint.LogFormat.CalrorelHub => _calrorelHubFormatter,
                        _ => _compactFormatter
                    };

                    // Each matching point formats the event separately, so an event that matches
                    // two points is formatted twice.
                    formatterToUse.Format(logEvent, writer);
                    // Logic for sending the data through the specified MQTT topic
                    StationRuntime.SendTracePointData(writer.ToString(), tracePoint.MqttTopicToPublish);
                }
            }
        }
    }

    /// <summary>
    /// Writes one JSON object with Timestamp, Level as its name, and a Message object holding the
    /// template text (not the rendered message) plus each property as its string form.
    /// </summary>
    public class HubJsonFormat : ITextFormatter
    {
        public void Format(LogEvent logEvent, TextWriter output)
        {
            using var jsonWriter = new JsonTextWriter(output);
            jsonWriter.Formatting = Newtonsoft.Json.Formatting.None;

            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("Timestamp");
            jsonWriter.WriteValue(logEvent.Timestamp);

            jsonWriter.WritePropertyName("Level");
            jsonWriter.WriteValue(logEvent.Level.ToString());

            jsonWriter.WritePropertyName("Message");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("MessageText");
            jsonWriter.WriteValue(logEvent.MessageTemplate.Text);

            if (logEvent.Properties.Count > 0)
            {
                foreach (var prop in logEvent.Properties)
                {
                    jsonWriter.WritePropertyName(prop.Key);
                    jsonWriter.WriteValue(prop.Value.ToString());
                }
            }
            jsonWriter.WriteEndObject();

            jsonWriter.WriteEndObject();
        }
    }
}

/*
 * Serves frames from a source topic as an MJPEG stream over HTTP. A START event registers a
 * handler per config that queues payloads from its source topic, with at most 100 per topic. For
 * HTTP configs it also opens an HttpListener whose background loop sends queued frames to the
 * connected client as multipart parts. The queues are locked because topic handlers and serving
 * loops run concurrently. STOP or StopAsync cancels the shared token, closes the listeners and
 * unregisters the topic handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.Structural;

/// <summary>
/// OutputPath is used as the port in the listener prefix, and OutputProtocol must be non-null
/// whenever a source topic resolves.
/// </summary>
public class VideoOutputConfig
{
    public string? SourceTopic { get; set; }
    public string? OutputProtocol { get; set; }
    public string? OutputPath { get; set; }
}

public class VideoOutputRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
{
    private readonly List<VideoOutputConfig> _configs;
    /// <summary>
    /// One queue of frame bytes per source topic; every access, from handlers and serving loops
    /// alike, locks on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, Queue<byte[]>> _frameBuffers = new();
    /// <summary>
    /// A non-empty list is how ExecuteEventAsync tells that a stream is already running.
    /// </summary>
    private readonly List<HttpListener> _httpListeners = new();
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    private bool _isRunning = false;
    private CancellationTokenSource _cancellationTokenSource = new();
    public string Name { get; }

    public RouteStatus Status { get; } = new(historyMaxItems: 20);

    public VideoOutputRoute(List<VideoOutputConfig> configs, string name)
    {
        _configs = configs;
        Name = name;
    }

    public Task StartAsync()
    {
        if (_isRunning) return Task.CompletedTask;
        _isRunning = true;
        Status.RecordConnected();
        _cancellationTokenSource = new CancellationTokenSource();
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoOutput", "Start",
            $"Video output route '{Name}' is ready for events.").Wait();
        return Task.CompletedTask;
    }
    
    public async Task StopAsync()
    {
        if (!_isRunning) return;
        _isRunning = false;
        Status.RecordDisconnected();
        await StopAllStreamsAsync();
        await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoOutput", "Stop",
            $"Stopped video output route '{Name}'");
    }

    private async Task StopAllStreamsAsync()
    {
        // Cancelling first aborts pending writes and delays in the serving loops before the
        // listeners are stopped.
        _cancellationTokenSource.Cancel();
        foreach (var listener in _httpListeners)
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoOutput", "Stop Listener",
                    $"Error stopping HTTP listener: {ex.Message}");
            }
        }
        _httpListeners.Clear();
        foreach (var config in _configs)
        {
            // Removing the handlers stops frames from being queued after the stream ends.
            RouteHandler.UnregisterTopicHandler(config.SourceTopic!);
        }
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object?>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new ArgumentException($"Event '{eventName}' not found in video output route '{Name}'");
        }

        // The whole upper-cased query is the action, so a query with extra words falls to the
        // default case.
        var query = dbEvent.Query?.ToUpperInvariant() ?? string.Empty;
        switch (query)
        {
            case "START":
                // A running stream is kept: frames on the mapping topic trigger START again.
                if (_httpListeners.Count > 0) break;
                // Reached only when no listener is open; it clears leftover handlers before new
                // ones are registered.
                await StopAllStreamsAsync();
                await StartHttpStreamAsync(dbEvent);
                break;
            case "STOP":
                await StopAllStreamsAsync();
                break;
            default:
                await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoOutput", $"ExecuteEvent {eventName}",
                    $"Unknown action '{query}'");
                break;
        }
    }
    
    /// <summary>
    /// Handles triggering from subscribed topics
    /// </summary>
    public async Task TriggerAsync(string topic, string payload, string eventName)
    {
        var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
        await ExecuteEventAsync(eventName, parameters);
    }
    
    private async Task StartHttpStreamAsync(DatabaseEvent dbEvent)
    {
        if (!_isRunning)
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoOutput", "StartHttpStream",
                $"Route '{Name}' is not running.");
            return;
        }

        foreach (var config in _configs)
        {
            // The config's topic takes priority over the event's; a config with neither is
            // skipped.
            var sourceTopic = config.SourceTopic ?? dbEvent.SourceTopic;
            if (!string.IsNullOrEmpty(sourceTopic))
            {
                // Each start gives the topic a new, empty queue and drops frames that were queued
                // before.
                lock (_frameBuffers) _frameBuffers[sourceTopic] = new Queue<byte[]>();
                RouteHandler.RegisterTopicHandler(sourceTopic, (topic, payload) =>
                {
                    lock (_frameBuffers)
                    if (_frameBuffers.TryGetValue(topic, out var buffer))
                    {
                        buffer.Enqueue(payload);
                        // Dropping the oldest frame keeps at most 100, so a slow or absent client
                        // gets the newest frames instead of a growing backlog.
                        if (buffer.Count > 100) buffer.Dequeue(); // Cap buffer size
                    }
                });

                // A non-HTTP protocol still gets a topic handler and a queue, but no listener.
                if (config.OutputProtocol!.ToLower() == "http")
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add($"http://*:{config.OutputPath}/");
                    listener.Start();
                    _httpListeners.Add(listener);
                    _ = Task.Run(() => ServeHttpStream(listener, sourceTopic), _cancellationTokenSource.Token);
                }
            }
        }
    }

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    public void AddEvent(DatabaseEvent videoEvent)
    {
        if (string.IsNullOrEmpty(videoEvent.Name))
        {
            throw new ArgumentException("Event name cannot be null or empty");
        }

        _events[videoEvent.Name] = videoEvent;
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoOutput",
            "AddEvent", $"Added event '{videoEvent.Name}' to video output route '{Name}'").Wait();
    }

    public void RemoveEvent(string eventName)
    {
        if (string.IsNullOrEmpty(eventName))
        {
            throw new ArgumentException("Event name cannot be null or empty");
        }

        if (!_events.ContainsKey(eventName))
        {
            Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoOutput",
                "RemoveEvent", $"Event '{eventName}' not found in video output route '{Name}'").Wait();
            return;
        }

        _events.Remove(eventName);
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoOutput",
            "RemoveEvent", $"Removed event '{eventName}' from video output route '{Name}'").Wait();
    }
    
    /// <summary>
    /// Takes the oldest queued frame under the lock; with no queue or an empty one, it returns
    /// false and an empty array.
    /// </summary>
    private bool TryTakeFrame(string topic, out byte[] frame)
    {
        lock (_frameBuffers)
        {
            if (_frameBuffers.TryGetValue(topic, out var buffer) && buffer.Count > 0)
            {
                frame = buffer.Dequeue();
                return true;
            }
        }
        frame = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Serves one client at a time per listener: the inner loop holds a connection until it fails
    /// or the route stops, and only then is the next request accepted.
    /// </summary>
    private async Task ServeHttpStream(HttpListener listener, string topic)
    {
        while (listener.IsListening && _isRunning)
        {
            try
            {
                var context = await listener.GetContextAsync();
                context.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
                var stream = context.Response.OutputStream;

                // At most one frame is sent per 50 ms pass, so output stays near 20 frames per
                // second or less. Extra frames wait in the queue or are dropped at its cap.
                while (context.Response.IsClientConnected() && _isRunning)
                {
                    if (TryTakeFrame(topic, out var frame))
                    {
                        var boundary = Encoding.ASCII.GetBytes("--frame\r\nContent-Type: image/jpeg\r\n\r\n");
                        await stream.WriteAsync(boundary, 0, boundary.Length, _cancellationTokenSource.Token);
                        await stream.WriteAsync(frame, 0, frame.Length, _cancellationTokenSource.Token);
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("\r\n"), 0, 2, _cancellationTokenSource.Token);
                        await stream.FlushAsync(_cancellationTokenSource.Token);
                        Status.RecordSuccess();
                    }
                    await Task.Delay(50, _cancellationTokenSource.Token); // Smooth framerate
                }
                stream.Close();
            }
            catch (Exception ex)
            {
                // Failures after the route stops, such as from cancellation, are not counted or
                // logged.
                if (_isRunning)
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoOutput", "HTTP Stream",
                        $"Error serving HTTP stream: {ex.Message}");
                }
            }
        }
    }
}

public static class HttpListenerResponseExtensions
{
    /// <summary>
    /// Reports whether the response stream still accepts writes; any exception while checking
    /// counts as disconnected.
    /// </summary>
    public static bool IsClientConnected(this HttpListenerResponse response)
    {
        try
        {
            return response.OutputStream.CanWrite;
        }
        catch
        {
            return false;
        }
    }
}

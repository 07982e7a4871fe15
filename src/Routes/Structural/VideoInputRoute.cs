/*
 * Runs FFmpeg as a child process to capture video from a device, HTTP or RTSP source, and
 * republishes each JPEG frame as a base64 data URI on a topic. Events are registered by name
 * through AddEvent and run by ExecuteEventAsync, where the first word of the query selects START,
 * STOP or CAPTURE. StartAsync must run first, because StartCaptureAsync does nothing while the
 * route is not running. Each capture builds an argument string from its config and starts one
 * process per config. It hands that process's stdout to a background reader that splits the MJPEG
 * stream on JPEG markers. StopAllCapturesAsync ends captures through the shared cancellation
 * source and the process list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.Structural;

public class VideoInputRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
{
    /// <summary>
    /// One capture config per source; each START or CAPTURE launches one FFmpeg process for every
    /// entry.
    /// </summary>
    private readonly List<VideoInputConfig> _configs;
    /// <summary>
    /// Holds only processes started without a duration or frame limit, which are the ones
    /// StopAllCapturesAsync kills and disposes.
    /// </summary>
    private readonly List<Process> _ffmpegProcesses = new();
    /// <summary>
    /// Events keyed by name; adding an event whose name already exists replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    /// <summary>
    /// Gates StartCaptureAsync and the stderr logging handler, and makes repeated StartAsync or
    /// StopAsync calls no-ops.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Its token goes to every frame reader; it is cancelled and then replaced on each stop, so
    /// readers started afterwards get a token that is not yet cancelled.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();
    public string Name { get; }

    public RouteStatus Status { get; } = new(historyMaxItems: 20);

    public VideoInputRoute(List<VideoInputConfig> configs, string name)
    {
        _configs = configs;
        Name = name;
    }

    /// <summary>
    /// Only marks the route ready; no capture starts until an event runs. The log call is blocked
    /// on with Wait because the method is not async.
    /// </summary>
    public Task StartAsync()
    {
        if (_isRunning) return Task.CompletedTask;
        _isRunning = true;
        Status.RecordConnected();
        _cancellationTokenSource = new CancellationTokenSource();
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "Start",
            $"Video input route '{Name}' is ready for events.").Wait();
        return Task.CompletedTask;
    }
    
    public async Task StopAsync()
    {
        if (!_isRunning) return;
        _isRunning = false;
        Status.RecordDisconnected();
        // Captures are stopped after _isRunning is cleared, so the stderr handler no longer logs
        // lines from processes as they are killed.
        await StopAllCapturesAsync();
        await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "Stop",
            $"Stopped video input route '{Name}'");
    }

    private async Task StopAllCapturesAsync()
    {
        // Cancelling first ends every reader loop, including readers of bounded captures that are
        // not in the process list.
        _cancellationTokenSource.Cancel();
        foreach (var process in _ffmpegProcesses)
        {
            // A failure on one process is logged and the loop carries on with the rest.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoInput", "Stop Process",
                    $"Error stopping FFmpeg process: {ex.Message}");
            }
        }
        _ffmpegProcesses.Clear();
        // Replaced after cancelling so the next capture does not start with a token that is
        // already cancelled.
        _cancellationTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Looks up the event by name, throwing ArgumentException if it is unknown, and acts on the
    /// first word of its upper-cased query.
    /// </summary>
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object?>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new ArgumentException($"Event '{eventName}' not found in video input route '{Name}'");
        }

        await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "ExecuteEventAsync",
            $"Executing event '{eventName}' for route '{Name}' with query: {dbEvent.Query ?? "none"}");

        // A null query becomes empty, Split then yields one empty part, and the action falls to
        // the default case.
        var query = dbEvent.Query?.ToUpperInvariant() ?? string.Empty;
        var queryParts = query.Split(' ');
        var action = queryParts[0];

        await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "ExecuteEventAsync",
            $"Parsed action: '{action}' from query: '{query}'");

        switch (action)
        {
            // START replaces every running capture with one continuous capture per config that has
            // no time or frame limit.
            case "START":
                await StopAllCapturesAsync();
                await StartCaptureAsync(dbEvent);
                break;

            case "STOP":
                await StopAllCapturesAsync();
                break;

            // Unlike START, running captures are left alone. Example: "CAPTURE 2 MINUTES" gives
            // three parts, value 2 and unit MINUTES, so durationSeconds is 120. "CAPTURE 30" gives
            // frameCount 30. A unit that matches none of the prefixes leaves both limits null.
            case "CAPTURE":
                int? durationSeconds = null;
                int? frameCount = null;
                if (queryParts.Length > 2)
                {
                    if (int.TryParse(queryParts[1], out var value))
                    {
                        var unit = queryParts[2];
                        // Units are matched by prefix on the upper-cased query, so second, SECONDS
                        // and Seconds are all accepted.
                        if (unit.StartsWith("SECOND")) durationSeconds = value;
                        else if (unit.StartsWith("MINUTE")) durationSeconds = value * 60;
                        else if (unit.StartsWith("HOUR")) durationSeconds = value * 3600;
                        else if (unit.StartsWith("FRAME")) frameCount = value;
                    }
                }
                else if (queryParts.Length > 1 && int.TryParse(queryParts[1], out var defaultFrameCount))
                {
                    frameCount = defaultFrameCount;
                }
                // With both limits null, this starts continuous captures that are tracked like
                // those from START, but existing captures are not stopped first.
                await StartCaptureAsync(dbEvent, durationSeconds, frameCount);
                break;

            default:
                await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoInput", $"ExecuteEvent {eventName}",
                    $"Unknown action '{action}' in query '{dbEvent.Query}'");
                break;
        }
    }
    
    /// <summary>
    /// Handles triggering from subscribed topics
    /// </summary>
    public async Task TriggerAsync(string topic, string payload, string eventName)
    {
        // Turns the payload and topic into standard parameters, then runs the named event the same
        // way a direct call would.
        var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
        await ExecuteEventAsync(eventName, parameters);
    }
    
    /// <summary>
    /// Starts one FFmpeg process per config, all with the same limits, plus a background reader for
    /// each. It returns once the processes are started, not when capturing ends.
    /// </summary>
    private async Task StartCaptureAsync(DatabaseEvent dbEvent, int? durationSeconds = null, int? frameCount = null)
    {
        await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "StartCapture",
            $"Starting capture for route '{Name}' with duration: {durationSeconds ?? -1}s, frames: {frameCount ?? -1}");

        // Checked here rather than in ExecuteEventAsync, so START on a stopped route still stops
        // captures but starts none.
        if (!_isRunning)
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoInput", "StartCapture",
                $"Route '{Name}' is not running.");
            return;
        }

        foreach (var config in _configs)
        {
            var ffmpegArgs = BuildFfmpegArgs(config, durationSeconds, frameCount);
            await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "StartCapture",
                $"FFmpeg command: {FFmpegManager.FFmpegPath} {ffmpegArgs}");
            await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "StartCapture",
                $"FFmpeg path exists: {File.Exists(FFmpegManager.FFmpegPath)}");

            // Stdout is redirected because the frame reader takes JPEG data from it;
            // UseShellExecute must be false for redirection to work.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FFmpegManager.FFmpegPath,
                    Arguments = ffmpegArgs,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Since -loglevel error is set, stderr lines are FFmpeg errors; lines that arrive
            // after the route stops are dropped.
            process.ErrorDataReceived += async (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data) && _isRunning)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Outcome.Fail, "VideoInput", "FFmpeg Error",
                        $"FFmpeg error for route '{Name}': {e.Data}");
                }
            };

            process.Start();
            // Stderr is read through events, so it is drained and logged while the reader consumes
            // stdout.
            process.BeginErrorReadLine(); // Capture FFmpeg errors

            // FFmpeg exits on its own once a -t or -frames:v limit is reached, so only unlimited
            // captures are kept for StopAllCapturesAsync to kill.
            if (!durationSeconds.HasValue && !frameCount.HasValue)
            {
                _ffmpegProcesses.Add(process);
            }

            // The reader runs in the background and is not awaited, so its failures show only
            // through its own logging and Status.
            _ = Task.Run(() => ReadAndPublishFrames(process, config, dbEvent, _cancellationTokenSource.Token),
                _cancellationTokenSource.Token);
        }
    }

    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    /// <summary>
    /// Throws on an empty name; an existing event with the same name is overwritten without a
    /// warning.
    /// </summary>
    public void AddEvent(DatabaseEvent videoEvent)
    {
        if (string.IsNullOrEmpty(videoEvent.Name))
        {
            throw new ArgumentException("Event name cannot be null or empty");
        }

        _events[videoEvent.Name] = videoEvent;
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput",
            "AddEvent", $"Added event '{videoEvent.Name}' to video input route '{Name}'").Wait();
    }

    /// <summary>
    /// An unknown name is logged as a warning rather than thrown, unlike in ExecuteEventAsync.
    /// </summary>
    public void RemoveEvent(string eventName)
    {
        if (string.IsNullOrEmpty(eventName))
        {
            throw new ArgumentException("Event name cannot be null or empty");
        }

        if (!_events.ContainsKey(eventName))
        {
            Logger.LogEventAsync(Logger.Level.Warning, Outcome.Fail, "VideoInput",
                "RemoveEvent", $"Event '{eventName}' not found in video input route '{Name}'").Wait();
            return;
        }

        _events.Remove(eventName);
        Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput",
            "RemoveEvent", $"Removed event '{eventName}' from video input route '{Name}'").Wait();
    }
    
    /// <summary>
    /// Builds the argument string as input flags, then -i with the source, then the remaining flags
    /// and limits. It ends with MJPEG written to stdout, so the reader can split frames on JPEG
    /// markers.
    /// </summary>
    private string BuildFfmpegArgs(
        VideoInputConfig config,
        int? durationSeconds,
        int? frameCount)
    {
        var globalArgs = new StringBuilder(); // Flags placed after the input, like -loglevel, -t, -frames:v
        var inputArgs = new StringBuilder();  // For input-specific flags
        var source = config.Source;

        // Define known FFmpeg argument types
        var argsBeforeInput = new HashSet<string> { "-framerate", "-video_size" };

        // Add global FFmpeg arguments
        globalArgs.Append("-loglevel error ");

        // Source-specific argument handling
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && source.StartsWith("video=",
                StringComparison.OrdinalIgnoreCase))
        {
            // DirectShow is used only on Windows for sources written as video=name. On other
            // platforms such a source matches neither later branch and gets no format flag.
            inputArgs.Append("-f dshow ");
            inputArgs.Append("-rtbufsize 50M "); // Buffer for smoother capture
        }
        else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            inputArgs.Append("-timeout 10000000 ");
            inputArgs.Append("-user_agent \"CalrorelVideoInput/1.0\" ");
            // With the set cleared, a configured -framerate or -video_size goes after the input
            // rather than before it.
            argsBeforeInput.Clear(); // No pre-input args for HTTP
        }
        else if (source.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
        {
            inputArgs.Append("-rtsp_transport tcp ");
            inputArgs.Append("-timeout 10000000 ");
        }

        // Add extra config arguments
        foreach (var arg in config.ExtraFfmpegArgs)
        {
            // Only keys in argsBeforeInput go before -i, where FFmpeg applies them to the input;
            // every other extra argument follows it.
            if (argsBeforeInput.Contains(arg.Key))
                inputArgs.Append($"{arg.Key} {arg.Value} ");
            else
                globalArgs.Append($"{arg.Key} {arg.Value} ");
        }

        // Quote source if it contains spaces or quotes, so it stays a single argument
        if (source.Contains(" ") || source.Contains("\""))
            source = $"\"{source.Replace("\"", "\\\"")}\"";

        // Construct the full argument string in the correct order
        var args = new StringBuilder();
        // Example: source "my clip.mp4", extra -framerate 30 and frameCount 5 give -framerate 30
        // -i "my clip.mp4" -loglevel error -frames:v 5 -f mjpeg pipe:1.
        args.Append(inputArgs); // Input flags first
        args.Append($"-i {source} "); // Source
        if (durationSeconds.HasValue)
            globalArgs.Append($"-t {durationSeconds.Value} "); // Duration limit
        if (frameCount.HasValue)
            globalArgs.Append($"-frames:v {frameCount.Value} "); // Frame count limit
        args.Append(globalArgs);
        args.Append("-f mjpeg pipe:1"); // Output flags

        return args.ToString();
    }
    
    /// <summary>
    /// Returns the first index at or after startIndex where the pattern occurs, or -1. The loop
    /// bound keeps i + j inside the buffer. Example: buffer FF D8 00 FF D9 with pattern FF D9 from
    /// 0 returns 3.
    /// </summary>
    private int FindPattern(List<byte> buffer, byte[] pattern, int startIndex)
    {
        for (int i = startIndex; i <= buffer.Count - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (buffer[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }

            if (match) return i;
        }

        return -1;
    }
    
    /// <summary>
    /// Reads stdout in chunks and appends them to frameBuffer, then cuts out each span from SOI to
    /// EOI as one frame. This way, a frame split across several reads is joined before it is
    /// published.
    /// </summary>
    private async Task ReadAndPublishFrames(Process ffmpegProcess, VideoInputConfig config, DatabaseEvent dbEvent,
        CancellationToken cancellationToken)
    {
        var stream = ffmpegProcess.StandardOutput.BaseStream;
        var readBuffer = new byte[4096]; // Fixed-size buffer for reading from the stream
        var frameBuffer = new List<byte>(); // Dynamic buffer for accumulating frame data

        // JPEG start and end markers
        var soi = new byte[] { 0xFF, 0xD8 }; // Start of Image
        var eoi = new byte[] { 0xFF, 0xD9 }; // End of Image

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Read data from the stream
                var bytesRead = await stream.ReadAsync(readBuffer, 0, readBuffer.Length, cancellationToken);
                // A zero-byte read normally means stdout closed; the loop ends once ffmpeg has
                // exited, so frames it wrote before a quick exit are still read, and the short
                // delay keeps the loop from spinning until HasExited turns true.
                if (bytesRead == 0)
                {
                    if (ffmpegProcess.HasExited)
                        break;
                    // No data read, wait a bit before reading again
                    await Task.Delay(10, cancellationToken);
                    continue;
                }

                // Append the read data to the dynamic buffer
                frameBuffer.AddRange(readBuffer.Take(bytesRead));

                // Process complete JPEG frames in the buffer
                while (true)
                {
                    // Look for the start of a JPEG frame
                    var soiIndex = FindPattern(frameBuffer, soi, 0);
                    if (soiIndex == -1)
                        break; // No more complete frames in the buffer

                    // Look for the end of the JPEG frame
                    var eoiIndex = FindPattern(frameBuffer, eoi, soiIndex);
                    if (eoiIndex == -1)
                        break; // Incomplete frame, wait for more data

                    // Extract the complete JPEG frame
                    var frameLength = (eoiIndex + eoi.Length) - soiIndex;
                    var frameData = new byte[frameLength];
                    frameBuffer.CopyTo(soiIndex, frameData, 0, frameLength);

                    // Publish the frame to the topic
                    var destTopic = dbEvent.DestinationTopic ?? config.DestinationTopic;
                    if (!string.IsNullOrEmpty(destTopic))
                    {
                        // Convert the frame to Base64 and prepend with data URI information
                        var base64 = Convert.ToBase64String(frameData);
                        var dataUri = $"data:image/jpeg;base64,{base64}";
                    
                        // Publish the frame as a data URI string
                        StationRuntime.SendPublishOfTopic(destTopic, dataUri, $"VideoInput_{Name}");
                        Status.RecordSuccess();
                    }

                    // Remove the processed frame from the buffer, including its EOI marker
                    frameBuffer.RemoveRange(0, eoiIndex + eoi.Length);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from StopAllCapturesAsync ends up here and is logged as a normal stop,
            // not an error.
            await Logger.LogEventAsync(Logger.Level.Information, Outcome.Success, "VideoInput", "FrameCapture",
                $"Frame capturing stopped for route '{Name}'.");
        }
        catch (Exception ex)
        {
            Status.RecordError();
            await Logger.LogEventAsync(Logger.Level.Error, Outcome.Fail, "VideoInput", "FrameCapture",
                $"Error reading FFmpeg stream for route '{Name}': {ex.Message}");
        }
    }
}

using System.Collections.Generic;

namespace TalroTix.Routes.Structural;

public class VideoInputConfig
{
    public string Source { get; set; } // Camera device or video file
    public string Format { get; set; } // Output format (h264, mjpeg, etc.)
    public string DestinationTopic { get; set; } // Topic to publish frames
    /// <summary>
    /// Extra arguments passed to ffmpeg, keyed by option name.
    /// </summary>
    public Dictionary<string, string> ExtraFfmpegArgs { get; set; } = new();
}

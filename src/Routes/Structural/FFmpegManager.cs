using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalroTix.Routes.Structural;

/// <summary>
/// Locates the ffmpeg program the video routes run. The path is looked up once, in the directories
/// of PATH; when ffmpeg is not there the bare program name is kept, so starting it fails with the
/// system's own message.
/// </summary>
public static class FFmpegManager
{
    private static readonly Lazy<string> _ffmpegPath = new(FindOnPath);

    public static string FFmpegPath => _ffmpegPath.Value;

    private static string FindOnPath()
    {
        string fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
        {
            foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(directory.Trim('"'), fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return fileName;
    }

    public static string GetInstallationInstructions()
    {
        string install;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            install = "install it with 'winget install ffmpeg' (or unpack a build from https://ffmpeg.org/download.html) and add its bin folder to PATH";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            install = "install it with 'brew install ffmpeg'";
        }
        else
        {
            install = "install it with your package manager, e.g. 'sudo apt-get install ffmpeg'";
        }
        return File.Exists(FFmpegPath)
            ? $"FFmpeg in use: {FFmpegPath}."
            : $"FFmpeg was not found on PATH: {install}, then restart the station.";
    }
}

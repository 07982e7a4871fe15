/*
 * Declares the process contract for an asset: Run, Stop and WaitForExit control its lifetime,
 * events report log lines, start, exit and errors, and statistics come back as strings.
 */
using System;
using static TalroTix.Assets.RunningAsset;

namespace TalroTix.Assets;

public interface IAssetProcess
{
    void Run();
    event Action<LogFeedbackType, string> Log;
    event Action<int> onProcessExit; 
    event Action<string> onProcessError; 
    event Action onProcessStart;
    void Stop();
    void WaitForExit();
    string StartTime { get; }
    string PagedMemorySize { get; }
    string TotalProcessorTime { get; }
    string Threads { get; }
    string Responding { get; }
    string MachineName { get; }
    string UserProcessorTime { get; }
    string ExitTime { get; }
}

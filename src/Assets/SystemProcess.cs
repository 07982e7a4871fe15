using System.Diagnostics;
using static TalroTix.Assets.RunningAsset;

namespace TalroTix.Assets
{
    /// <summary>
    /// An asset's operating-system process, started from a ProcessStartInfoBuilder. Not finished yet
    /// (the assets issue): the members are declared and throw NotImplementedException.
    /// </summary>
    public class SystemProcess : IAssetProcess
    {
        public Process process;

        public SystemProcess(ProcessStartInfoBuilder builder) => throw new NotImplementedException();

        public event Action<LogFeedbackType, string> Log;
        public event Action<int> onProcessExit;
        public event Action<string> onProcessError;
        public event Action onProcessStart;

        public void Run() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void WaitForExit() => throw new NotImplementedException();

        public string StartTime => throw new NotImplementedException();
        public string PagedMemorySize => throw new NotImplementedException();
        public string TotalProcessorTime => throw new NotImplementedException();
        public string Threads => throw new NotImplementedException();
        public string Responding => throw new NotImplementedException();
        public string MachineName => throw new NotImplementedException();
        public string UserProcessorTime => throw new NotImplementedException();
        public string ExitTime => throw new NotImplementedException();
    }
}

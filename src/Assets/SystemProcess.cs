using System.ComponentModel;
using System.Diagnostics;
using static TalroTix.Assets.RunningAsset;

namespace TalroTix.Assets
{
    /// <summary>
    /// An asset's operating-system process. The start info is taken from the builder at each Run, so
    /// a mode the owner set on the builder (help, schema, default config) is what the next Run starts.
    /// Output lines are raised as Information logs and error lines as Error logs.
    /// </summary>
    public class SystemProcess : IAssetProcess
    {
        public Process process;
        private readonly ProcessStartInfoBuilder builder;

        public SystemProcess(ProcessStartInfoBuilder builder)
        {
            this.builder = builder;
        }

        public event Action<LogFeedbackType, string> Log;
        public event Action<int> onProcessExit;
        public event Action<string> onProcessError;
        public event Action onProcessStart;

        public void Run()
        {
            var startInfo = builder.Build();
            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) Log?.Invoke(LogFeedbackType.Information, e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Log?.Invoke(LogFeedbackType.Error, e.Data); };
            var started = process;
            process.Exited += (sender, e) => onProcessExit?.Invoke(started.ExitCode);

            try
            {
                process.Start();
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                onProcessError?.Invoke(ex.Message);
                throw;
            }

            if (startInfo.RedirectStandardOutput)
                process.BeginOutputReadLine();
            if (startInfo.RedirectStandardError)
                process.BeginErrorReadLine();
            onProcessStart?.Invoke();
        }

        /// <summary>
        /// Kills the process and its children if it is still running; a process never started or
        /// already ended is left as it is.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                }
            }
            catch (InvalidOperationException)
            {
                // Never started: there is nothing to stop.
            }
        }

        /// <summary>
        /// Waits until the process has exited and its redirected output has been read.
        /// </summary>
        public void WaitForExit()
        {
            process?.WaitForExit();
        }

        public string StartTime => Read(p => p.StartTime.ToString());
        public string PagedMemorySize => Read(p => p.PagedMemorySize64.ToString());
        public string TotalProcessorTime => Read(p => p.TotalProcessorTime.ToString());
        public string Threads => Read(p => p.Threads.Count.ToString());
        public string Responding => Read(p => p.Responding.ToString());
        public string MachineName => Read(p => p.MachineName);
        public string UserProcessorTime => Read(p => p.UserProcessorTime.ToString());
        public string ExitTime => Read(p => p.ExitTime.ToString());

        /// <summary>
        /// A figure the process can't give (never started, already ended, or not yet ended for
        /// ExitTime) is an empty string.
        /// </summary>
        private string Read(Func<Process, string> figure)
        {
            try
            {
                return process == null ? "" : figure(process);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is NotSupportedException)
            {
                return "";
            }
        }
    }
}

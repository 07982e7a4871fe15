/*
 * Times one named action with a Stopwatch and, on Stop, writes a debug line with the elapsed
 * milliseconds to the console when Diagnostic.doDiagnostic is set.
 */
using System;
using System.Diagnostics;

namespace TalroTix.Helpers
{
    public class StopwatchLogger
    {
        private readonly Stopwatch _stopwatch;
        private readonly string _action;

        public StopwatchLogger(string action)
        {
            _action = action;
            _stopwatch = new Stopwatch();
        }

        public void Start()
        {
            _stopwatch.Start();
        }

        /// <summary>
        /// The stopwatch is never reset, so repeated Start/Stop pairs add up and each Stop reports
        /// the running total.
        /// </summary>
        public void Stop()
        {
            _stopwatch.Stop();
            // Span-based output — no string concat
            double ms = _stopwatch.Elapsed.TotalMilliseconds;
            // The buffer holds the fixed text, the action name and the formatted
            // number. It is sized from the action name, so long names fit.
            int outputSize = 128 + _action.Length;
            // Fixed text takes 16 + 12 + 4 = 32 chars and the number at most 32, so the extra 128
            // always fits. Names up to 384 chars keep the buffer on the stack; a 400-char name
            // needs 528 and goes to the heap.
            Span<char> output = outputSize <= 512 ? stackalloc char[outputSize] : new char[outputSize];
            int len = 0;
            var p1 = "[DEBUG] Action '";
            p1.AsSpan().CopyTo(output.Slice(len)); len += p1.Length;
            _action.AsSpan().CopyTo(output.Slice(len)); len += _action.Length;
            output[len++] = '\''; output[len++] = ' '; output[len++] = 'c'; output[len++] = 'o';
            output[len++] = 'm'; output[len++] = 'p'; output[len++] = 'l'; output[len++] = 'e';
            output[len++] = 't'; output[len++] = 'e'; output[len++] = 'd'; output[len++] = ' ';
            Span<char> numBuf = stackalloc char[32];
            // If the number does not fit in 32 chars, TryFormat returns false and the line is
            // written without it.
            if (ms.TryFormat(numBuf, out int numLen, "F2".AsSpan()))
            { numBuf[..numLen].CopyTo(output.Slice(len)); len += numLen; }
            output[len++] = ' '; output[len++] = 'm'; output[len++] = 's'; output[len++] = '.';
            if (Diagnostic.doDiagnostic)
            {
                Console.WriteLine(output.Slice(0, len).ToString());
            }
        }

        public TimeSpan Elapsed
        {
            get
            {
                return _stopwatch.Elapsed;
            }
        }
    }
}

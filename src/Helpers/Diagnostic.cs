using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TalroTix.Commands;

namespace TalroTix.Helpers
{
    public static class Diagnostic
    {
        private static ConcurrentDictionary<Guid, EventTrace> _eventTraces = new ConcurrentDictionary<Guid, EventTrace>();
        public static bool doDiagnostic = false;
        private class EventTrace
        {
            private readonly Guid _traceId;
            private readonly string _eventName;
            private readonly Stopwatch _eventStopwatch;
            private readonly ConcurrentDictionary<string, StopwatchLogger> _functionLoggers;
            private TimeSpan _totalFunctionTime;

            public EventTrace(Guid traceId, string eventName)
            {
                _traceId = traceId;
                _eventName = eventName;
                _eventStopwatch = Stopwatch.StartNew();
                _functionLoggers = new ConcurrentDictionary<string, StopwatchLogger>();
                _totalFunctionTime = TimeSpan.Zero;
            }

            public void StartFunction(string functionName)
            {
                try
                {
                    var logger = new StopwatchLogger(functionName);
                    if (_functionLoggers.TryAdd(functionName, logger))
                    {
                        logger.Start();
                    }
                }
                catch (Exception e)
                {
                    if (doDiagnostic)
                    {
                        Console.WriteLine(e);
                    }
                } 
            }

            public void StopFunction(string functionName)
            {
                try
                {
                    if (_functionLoggers.TryRemove(functionName, out var logger))
                    {
                        logger.Stop();
                        _totalFunctionTime += logger.Elapsed;
                    }
                }
                catch (Exception e)
                { 
                    if (doDiagnostic)
                    {
                        Console.WriteLine(e);
                    }
                } 
            }

            public void EndEvent()
            {
                _eventStopwatch.Stop();
                if (doDiagnostic)
                {
                    Console.WriteLine($"Event '{_eventName}':");
                    Console.WriteLine($"Total time -> start: 00:00:00, ended: {_eventStopwatch.Elapsed}");
                }
            }
        }

        public static Guid GenerateEventTrace(string eventName)
        {
            var traceId = Guid.NewGuid();
            var eventTrace = new EventTrace(traceId, eventName);
            _eventTraces[traceId] = eventTrace;
            return traceId;
        }

        public static CommandResult ChangeDiagnostic(string doDiagnostic)
        {
            CommandResult commandResult = new CommandResult();  
            if (bool.TryParse(doDiagnostic, out var result))
            {
                Diagnostic.doDiagnostic = result;
                commandResult.Success = true;
                return commandResult;
            }
            commandResult.Success = false;
            commandResult.Message = "Invalid diagnostic value";
            return commandResult;
        }

        public static void Start(Guid traceId, string functionName)
        {
            try
            {
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StartFunction(functionName);
                }
            }
            catch (Exception e)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(e);
                }
            }
        }

        public static void Stop(Guid traceId, string functionName)
        {
            try
            {
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StopFunction(functionName);
                }
            }
            catch (Exception e)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(e);
                }
            }
        }

        public static void EndEventTrace(Guid traceId)
        {
            try
            {
                if (_eventTraces.TryRemove(traceId, out var eventTrace))
                {
                    eventTrace.EndEvent();
                }
            }
            catch (Exception e)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(e);
                }
            }
        }
    }
}

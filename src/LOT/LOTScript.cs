/*
 * Compiles user-supplied C# snippets at runtime with CSScriptLib by pasting each into the body of
 * a generated Script class, then runs them either as rules that return bool? or as models and
 * actions that return nothing. Compiled instances live in process-wide caches keyed by ID plus the
 * hash of the code, so changed code gets a new key while the old entry stays until
 * ClearScriptCache. Compile failures for models and actions are remembered per key, so broken code
 * is not evaluated again on every trigger. Errors are logged, and for actions they are also
 * recorded with the action tracer, which can publish timing traces.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using TalroTix.Station;

namespace TalroTix.LOT
{
    public class LOTScript
    {
        // Compile-once cache of compiled script instances
        private static readonly ConcurrentDictionary<string, object> ScriptCache = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Maps a cache key to its compile error message; only RunModelOrAction reads or fills it,
        /// so a rule whose code fails to compile is evaluated again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> FailedScriptCache = new();

        public string ID { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Set to the cached instance just before Execute is called; every LOTScript with the same
        /// ID and code shares that one instance.
        /// </summary>
        public dynamic Script { get; set; }

        public LOTScript(string id, string code)
        {
            ID = id;
            Code = code;
        }

        // Execute Rule
        public bool? RunRule(LOTGlobals globals)
        {
            try
            {
                // For example, ID "r1" with a code hash of 12345 gives the key "r1_12345", so
                // editing the code produces a new key and forces a fresh compile.
                string cacheKey = $"{ID}_{GetHashCode(Code)}";

                if (!ScriptCache.TryGetValue(cacheKey, out var compiledDelegate))
                {
                    // The user code is pasted as the body of Execute, so it must itself return a
                    // bool? on every path; the finally flushes globals even when the script throws.
                    string finalCode = @"
using TalroTix.LOT;
using Newtonsoft.Json;
using System.Collections.Generic; 
using TalroTix.Station;
using System;
using System.Text.Json;

public class Script {
               
        public bool? Execute(LOTGlobals globals)
        {
            try
            {
                " + Code + @"
            }
            finally
            {
                globals.Flush();
            }
        }
    }
return new Script();";

                    compiledDelegate = CSScriptLib.CSScript.Evaluator.Eval(finalCode);
                    // If another thread cached the same key first, TryAdd keeps that entry, and
                    // this call still runs the instance it compiled itself.
                    ScriptCache.TryAdd(cacheKey, compiledDelegate); // cache the compiled script
                }

                Script = compiledDelegate;

                // Run script
                return Script.Execute(globals);
            }
            catch (TargetInvocationException ex)
            {
                // A throwing rule reports false rather than null, so callers see it as not
                // satisfied.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Rule Triggered", "Exception Happened in Rule '" + ID + "'", ex.Message ?? "");
                return false;
            }
            catch (Exception e)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Rule Triggered", "Exception Happened in Rule '" + ID + "'", e.Message ?? "");
                return false;
            }
        }

        // Execute Model & Action

        public void RunModelOrAction(LOTGlobals globals, bool isModel)
        {
            // Only actions are traced, and only when the tracer selects this ID.
            bool shouldTrace = !isModel && Helpers.ActionTracer.ShouldTrace(ID);
            System.Diagnostics.Stopwatch sw = null;
            DateTime execStart = default;
            string triggerPayload = null;

            if (shouldTrace)
            {
                globals.IsTracing = true;
                sw = System.Diagnostics.Stopwatch.StartNew();
                execStart = DateTime.UtcNow;
                // The trigger payload is read before the script runs, so the trace shows the input
                // as it was when the action fired.
                triggerPayload = globals.GetTopicPayload(globals.TriggeredTopic, false);
            }

            try
            {
                string cacheKey = $"{ID}_{GetHashCode(Code)}";

                // If previously failed compilation for same code, skip repeated Eval
                if (FailedScriptCache.TryGetValue(cacheKey, out var prevError))
                {
                    if (!isModel)
                        Helpers.ActionTracer.RecordError(ID, $"Script compilation previously failed: {prevError}",
                            globals.TriggeredTopic, globals.ClientId);
                    // The skip is silent for models, with no Logger entry; actions get the earlier
                    // error recorded again.
                    return;
                }

                // If the script was compiled before, reuse it
                if (!ScriptCache.TryGetValue(cacheKey, out var compiledDelegate))
                {
                    string finalCode = @"
using TalroTix.LOT;
using Newtonsoft.Json;
using System.Collections.Generic; 
using TalroTix.Station;
using System;
using System.Linq;
using System.Text.Json;
public class Script
{
    public void Execute(LOTGlobals globals)
    {
        try
        {
            " + Code + @"
        }
        finally
        {
            globals.Flush();
        }
    }
}
return new Script();";

                    try
                    {
                        // Compile once
                        compiledDelegate = CSScriptLib.CSScript.Evaluator.Eval(finalCode);
                        ScriptCache.TryAdd(cacheKey, compiledDelegate); // store compiled script
                    }
                    catch (Exception ex)
                    {
                        FailedScriptCache.TryAdd(cacheKey, ex.Message);
                        // Rethrowing lets the first failure be logged and recorded by the outer
                        // catch; later calls with the same key take the early return above.
                        throw; // rethrow to outer catch
                    }
                }

                Script = compiledDelegate;

                // Run script
                Script.Execute(globals);

                // The event trace is ended only on this success path, not when the script throws.
                Helpers.Diagnostic.EndEventTrace(globals.Guid);

                // A successful run clears any error recorded earlier for this action.
                if (!isModel)
                    Helpers.ActionTracer.ClearError(ID);

                if (shouldTrace && sw != null)
                {
                    sw.Stop();
                    Helpers.ActionTracer.PublishTrace(ID, globals.TriggeredTopic, triggerPayload, globals.ClientId, sw.ElapsedMilliseconds, execStart, DateTime.UtcNow, globals.TracedMessages, true);
                }
            }
            catch (Exception ex)
            {
                // No exception leaves this method; models are only logged, while actions are
                // logged, recorded and, when traced, published as failed traces.
                if (isModel)
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Model Triggered", "Exception Happened in Model '" + ID + "'", ex.Message ?? "");
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Action Triggered", "Exception Happened in Action '" + ID + "'", ex.Message ?? "");
                    Helpers.ActionTracer.RecordError(ID, ex.Message, globals.TriggeredTopic, globals.ClientId);
                    if (shouldTrace && sw != null)
                    {
                        sw.Stop();
                        Helpers.ActionTracer.PublishTrace(ID, globals.TriggeredTopic, triggerPayload, globals.ClientId, sw.ElapsedMilliseconds, execStart, DateTime.UtcNow, globals.TracedMessages, false, ex.Message);
                    }
                }
            }
        }

        private static int GetHashCode(string code)
        {
            // Null code hashes to 0, giving a key such as "r1_0".
            if (code == null) return 0;
            return code.GetHashCode();
        }

        /// <summary>
        /// Clears the compiled cache and the failed-compilation cache
        /// </summary>
        public static void ClearScriptCache()
        {
            // Clearing both caches lets changed or fixed code compile again, while a Script
            // property that was already assigned keeps its old instance.
            ScriptCache.Clear();
            FailedScriptCache.Clear();
        }
    }
}

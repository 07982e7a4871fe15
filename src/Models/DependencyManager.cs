/*
 * Holds model and action source text whose named dependencies are not yet present in
 * ModelHandler.Models, and retries them later. Callers queue items by name with AddPendingModel or
 * AddPendingAction. ProcessPendingItems then rechecks each item and narrows its missing list. For
 * items with nothing missing, it lexes, parses and generates code, registers the result with
 * ModelHandler or ActionHandler, and drops the item from the queue. Models are handled before
 * actions in each call, so an action waiting on a model completed in that same call is picked up
 * at once. CleanupStaleItems discards items older than a given age, GetPendingStatus and the
 * console handler report both queues, and every method that touches the two static lists takes the
 * same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Station;

namespace TalroTix.Models
{
    /// <summary>
    /// Manages pending models and actions that cannot be processed due to missing dependencies.
    /// </summary>
    public static class DependencyManager
    {
        /// <summary>
        /// Pending models, keyed in practice by ItemName: the add methods update an existing entry
        /// with the same name instead of adding a second one, using ordinal, case-sensitive string
        /// equality.
        /// </summary>
        private static readonly List<PendingItem> PendingModels = [];
        /// <summary>
        /// Pending actions, kept separately from models and checked only after the model pass in
        /// ProcessPendingItems.
        /// </summary>
        private static readonly List<PendingItem> PendingActions = [];
        /// <summary>
        /// One lock guards both lists; ProcessPendingItems holds it for its whole
        /// parse-and-register pass, so adds, cleanup and status calls from other threads wait until
        /// that pass ends.
        /// </summary>
        private static readonly object _lockObject = new();

        /// <summary>
        /// Adds a model to the pending queue due to missing dependencies.
        /// </summary>
        public static void AddPendingModel(string modelText, string modelName, List<string> missingDependencies)
        {
            // Blank text or a null or empty dependency list is ignored without logging, so an item
            // with nothing missing never enters the queue.
            if (string.IsNullOrWhiteSpace(modelText) || missingDependencies == null || !missingDependencies.Any())
                return;

            lock (_lockObject)
            {
                // Check if already pending
                var existing = PendingModels.FirstOrDefault(p => p.ItemName == modelName);
                // A repeat call for the same name replaces the text and missing list and restarts
                // the age used by CleanupStaleItems, but keeps ProcessAttempts, so the attempt
                // count spans all re-queues.
                if (existing != null)
                {
                    // Update existing
                    existing.ItemText = modelText;
                    existing.MissingDependencies = missingDependencies;
                    existing.AddedTimestamp = DateTime.UtcNow;
                }
                else
                {
                    // Add new pending model
                    var pendingItem = new PendingItem(modelText, modelName, ItemType.Model, missingDependencies);
                    PendingModels.Add(pendingItem);
                }

                // Logged on every call, for new entries and updates alike, as a warning with a
                // failed outcome.
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Model '{modelName}' depends on missing dependencies: {string.Join(", ", missingDependencies)}. Holding for later processing.",
                    $"ModelName: {modelName}, Dependencies: {string.Join(", ", missingDependencies)}"
                );
            }
        }

        /// <summary>
        /// Adds an action to the pending queue due to missing model dependencies.
        /// </summary>
        public static void AddPendingAction(string actionText, string actionName, List<string> missingModels)
        {
            // Same guard as for models: blank action text or no missing models leaves the queue
            // unchanged.
            if (string.IsNullOrWhiteSpace(actionText) || missingModels == null || !missingModels.Any())
                return;

            lock (_lockObject)
            {
                // Check if already pending
                var existing = PendingActions.FirstOrDefault(p => p.ItemName == actionName);
                // Updating by name keeps one entry per action, and because the timestamp restarts,
                // an action that keeps being re-queued does not reach the stale age.
                if (existing != null)
                {
                    // Update existing
                    existing.ItemText = actionText;
                    existing.MissingDependencies = missingModels;
                    existing.AddedTimestamp = DateTime.UtcNow;
                }
                else
                {
                    // Add new pending action
                    var pendingItem = new PendingItem(actionText, actionName, ItemType.Action, missingModels);
                    PendingActions.Add(pendingItem);
                }

                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "DependencyManager",
                    $"Action '{actionName}' depends on missing models: {string.Join(", ", missingModels)}. Holding for later processing.",
                    $"ActionName: {actionName}, Models: {string.Join(", ", missingModels)}"
                );
            }
        }

        /// <summary>
        /// Attempts to process all pending models and actions that now have their dependencies available.
        /// </summary>
        public static void ProcessPendingItems()
        {
            lock (_lockObject)
            {
            // Collect pending models whose dependencies are now available
            var readyModels = new List<PendingItem>();
            // Iterates a copy of the list; readiness is decided in this loop and registration
            // happens in the next one.
            foreach (var pendingModel in PendingModels.ToList())
            {
                // Counted for every pending model on every call, whether it turns out ready or
                // not.
                pendingModel.ProcessAttempts++;
                
                // Check if dependencies are now available
                var stillMissingDeps = pendingModel.MissingDependencies
                    .Where(dep => !ModelHandler.Models.Any(m => m.Name == dep))
                    .ToList();

                // Ready means every remaining name matches a Name already in ModelHandler.Models.
                // Otherwise the list shrinks to the names still absent, e.g. missing [A, B] with A
                // now loaded becomes [B]. The timestamp is not touched, so staleness still counts
                // from the last add. Because all models are checked before any is registered, a
                // model depending on another model still in this queue becomes ready only on a
                // later call.
                if (!stillMissingDeps.Any())
                {
                    readyModels.Add(pendingModel);
                }
                else
                {
                    // Update the list of still missing dependencies
                    pendingModel.MissingDependencies = stillMissingDeps;
                }
            }

            // Process ready models
            foreach (var pendingModel in readyModels)
            {
                // A failure in lexing, parsing, generation or registration is caught and logged
                // per item, leaving the entry queued for the next call while the other ready items
                // still proceed.
                try
                {
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(pendingModel.ItemText);
                    var parser = new ASTParser(tokens);
                    var ast = parser.Parse(pendingModel.ItemText, ParseType.Model);
                    
                    // If the parse result is not a ModelProvider, the block is skipped without
                    // logging and the entry stays queued for the next call.
                    if (ast.RunActions is ModelProvider model)
                    {
                        // Generate C# code for the model
                        var generator = new CSharpGenerator();
                        string csharpCode = generator.Generate(ast.RunActions, int.MaxValue, false, false);
                        
                        // Handle native models
                        if (model.IsDeclaredModel)
                        {
                            // A declared model goes straight into Models and no LOTScript is
                            // created for it; fetch definitions are still registered below.
                            ModelHandler.Models.Add(model);
                        }
                        else
                        {
                            // Create and store the LOT script
                            var script = new LOTScript(model.Name ?? "UnknownModel", csharpCode);
                            // Dependent topics are collected and set on the model before its
                            // script is stored and before it is added to Models.
                            model.DependentTopics = ScriptManager.CollectDependentTopics(model, null);
                            
                            // This call throws if a script is already stored under the name,
                            // before the model reaches Models, and the exception is caught below,
                            // so the pending entry is not removed.
                            ModelHandler.CompiledModelScripts.Add(model.Name ?? "UnknownModel", script);
                            // A null model name is stored under "UnknownModel", so a second
                            // unnamed model meets the duplicate-name case described above.
                            ModelHandler.Models.Add(model);
                        }
                        
                        // Store fetch definitions for later runtime registration
                        ModelHandler.RegisterModelFetchDefinitions(
                            model.Name ?? "UnknownModel", 
                            model.FetchClauses
                        );
                        
                        // Removed only once every earlier step has succeeded, for declared and
                        // compiled models alike.
                        PendingModels.Remove(pendingModel);
                        
                        Logger.LogEventAsync(
                            Logger.Level.Information,
                            Logger.Outcome.Success,
                            "DependencyManager",
                            $"Successfully processed pending model '{pendingModel.ItemName}' after dependencies became available.",
                            $"ModelName: {pendingModel.ItemName}"
                        );
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Failed to process pending model '{pendingModel.ItemName}': {ex.Message}",
                        $"ModelName: {pendingModel.ItemName}, Error: {ex.Message}"
                    );
                }
            }

            // Collect pending actions whose model dependencies are now available
            var readyActions = new List<PendingItem>();
            // Action readiness is computed after the model loop, so an action waiting only on
            // models registered earlier in this same call is processed in this call too.
            foreach (var pendingAction in PendingActions.ToList())
            {
                // As with models, every pending action's attempt count rises on each call.
                pendingAction.ProcessAttempts++;
                
                // Check if model dependencies are now available
                var stillMissingModels = pendingAction.MissingDependencies
                    .Where(modelName => !ModelHandler.Models.Any(m => m.Name == modelName))
                    .ToList();

                // A model name is satisfied once ModelHandler.Models holds a model with that Name,
                // whether it was loaded elsewhere or by the model loop above.
                if (!stillMissingModels.Any())
                {
                    readyActions.Add(pendingAction);
                }
                else
                {
                    // Update the list of still missing models
                    pendingAction.MissingDependencies = stillMissingModels;
                }
            }

            // Process ready actions
            foreach (var pendingAction in readyActions)
            {
                try
                {
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(pendingAction.ItemText);
                    var parser = new ASTParser(tokens);
                    var ast = parser.Parse(pendingAction.ItemText, ParseType.Action);
                    
                    // A parse result that is not an ActionNode is skipped without logging and the
                    // action stays queued.
                    if (ast.RunActions is ActionNode action)
                    {
                        // Generate C# code for the action
                        var generator = new CSharpGenerator();
                        string csharpCode = generator.Generate(ast.RunActions, int.MaxValue, false, false);
                        
                        // Create and store the LOT script
                        var script = new LOTScript(action.Name ?? "UnknownAction", csharpCode);
                        // Unlike the model branch, the parse result itself is passed here, which
                        // is the same object as action.
                        action.DependentTopics = ScriptManager.CollectDependentTopics(ast.RunActions, null);
                        
                        // Like the model case, a duplicate name throws here before the action
                        // reaches Actions.
                        ActionHandler.CompiledActionScripts.Add(action.Name ?? "UnknownAction", script);
                        // Registration order is script, then the action list, then event wiring;
                        // the pending entry is dropped below only if all three return without
                        // throwing.
                        ActionHandler.Actions.Add(action);
                        ActionHandler.RegisterSingleActionToEvents(action);
                        
                        PendingActions.Remove(pendingAction);
                        
                        Logger.LogEventAsync(
                            Logger.Level.Information,
                            Logger.Outcome.Success,
                            "DependencyManager",
                            $"Successfully processed pending action '{pendingAction.ItemName}' after dependencies became available.",
                            $"ActionName: {pendingAction.ItemName}"
                        );
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Failed to process pending action '{pendingAction.ItemName}': {ex.Message}",
                        $"ActionName: {pendingAction.ItemName}, Error: {ex.Message}"
                    );
                }
            }
            
            // If any items were ready for processing, update topic routing maps
            if (readyModels.Any() || readyActions.Any())
            {
                // Runs when at least one item was ready, even if every one of them failed and is
                // still queued; the routing map is rebuilt before topics are registered.
                ScriptManager.RebuildTopicRoutingMap();
                ScriptManager.RegisterTopics();
            }
            }
        }

        /// <summary>
        /// Removes pending items that have been waiting too long (stale items).
        /// </summary>
        /// <param name="maxAge">Maximum age before an item is considered stale</param>
        /// <returns>Number of stale items removed</returns>
        public static int CleanupStaleItems(TimeSpan maxAge)
        {
            int removedCount = 0;
            
            lock (_lockObject)
            {
                // One clock reading serves both lists, so models and actions are judged against
                // the same instant. Age counts from the last add or update, and the test is
                // strict: with a maxAge of 30 minutes, an item exactly 30 minutes old stays and
                // one 31 minutes old is removed.
                var now = DateTime.UtcNow;
                
                // Remove stale pending models
                var staleModels = PendingModels.Where(p => now - p.AddedTimestamp > maxAge).ToList();
                // The stale set was copied with ToList first, so entries can be removed from the
                // list inside this loop.
                foreach (var staleModel in staleModels)
                {
                    PendingModels.Remove(staleModel);
                    removedCount++;
                    // The message reports maxAge in minutes, not the item's actual age.
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Discarded stale pending model '{staleModel.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", staleModel.MissingDependencies)}",
                        $"ModelName: {staleModel.ItemName}, Dependencies: {string.Join(", ", staleModel.MissingDependencies)}"
                    );
                }

                // Remove stale pending actions
                var staleActions = PendingActions.Where(p => now - p.AddedTimestamp > maxAge).ToList();
                foreach (var staleAction in staleActions)
                {
                    PendingActions.Remove(staleAction);
                    removedCount++;
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "DependencyManager",
                        $"Discarded stale pending action '{staleAction.ItemName}' after {maxAge.TotalMinutes} minutes. Missing dependencies: {string.Join(", ", staleAction.MissingDependencies)}",
                        $"ActionName: {staleAction.ItemName}, Dependencies: {string.Join(", ", staleAction.MissingDependencies)}"
                    );
                }
            }

            // Sum across both lists, e.g. 2 stale models and 1 stale action return 3; the result
            // is zero when nothing was old enough.
            return removedCount;
        }

        /// <summary>
        /// Gets information about pending items for diagnostics.
        /// </summary>
        public static PendingStatus GetPendingStatus()
        {
            lock (_lockObject)
            {
                // Counts and details are read under one lock, so they agree with each other. The
                // MissingDependencies lists handed out are the same instances the pending items
                // hold, not copies.
                var status = new PendingStatus
                {
                    PendingModelsCount = PendingModels.Count,
                    PendingActionsCount = PendingActions.Count
                };

                // Add details for pending models
                foreach (var model in PendingModels)
                {
                    // Models are listed first, then actions, with Type set to a fixed label based
                    // on the list rather than read from PendingItem.Type.
                    status.PendingItems.Add(new PendingItemInfo
                    {
                        Name = model.ItemName,
                        Type = "Model",
                        MissingDependencies = model.MissingDependencies,
                        AddedTimestamp = model.AddedTimestamp,
                        ProcessAttempts = model.ProcessAttempts
                    });
                }

                // Add details for pending actions
                foreach (var action in PendingActions)
                {
                    status.PendingItems.Add(new PendingItemInfo
                    {
                        Name = action.ItemName,
                        Type = "Action",
                        MissingDependencies = action.MissingDependencies,
                        AddedTimestamp = action.AddedTimestamp,
                        ProcessAttempts = action.ProcessAttempts
                    });
                }

                return status;
            }
        }

        /// <summary>
        /// Clears all pending items (use with caution).
        /// </summary>
        public static void ClearAllPending()
        {
            lock (_lockObject)
            {
                // Only the two queues are emptied, with no logging; items already registered with
                // the handlers are not touched here.
                PendingModels.Clear();
                PendingActions.Clear();
            }
        }

        /// <summary>
        /// Result of dependency manager status check.
        /// </summary>
        public class PendingStatus
        {
            public int PendingModelsCount { get; set; }
            public int PendingActionsCount { get; set; }
            /// <summary>
            /// Filled by GetPendingStatus with one entry per pending item, models before actions.
            /// </summary>
            public List<PendingItemInfo> PendingItems { get; set; } = new List<PendingItemInfo>();
        }

        /// <summary>
        /// Information about a pending item.
        /// </summary>
        public class PendingItemInfo
        {
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public List<string> MissingDependencies { get; set; } = new List<string>();
            public DateTime AddedTimestamp { get; set; }
            public int ProcessAttempts { get; set; }
        }

        /// <summary>
        /// Handler for the 'pending-status' console command.
        /// </summary>
        public static Commands.CommandResult GetPendingStatusCommand(string argument)
        {
            // Reports both queues in full regardless of the argument.
            var result = new Commands.CommandResult();
            
            try
            {
                var status = DependencyManager.GetPendingStatus();
                
                // With both counts zero, the result succeeds with a short message and the details
                // are skipped.
                if (status.PendingModelsCount == 0 && status.PendingActionsCount == 0)
                {
                    result.Success = true;
                    result.Message = "No pending models or actions.";
                    return result;
                }

                var message = new System.Text.StringBuilder();
                message.AppendLine("Pending Status:");
                message.AppendLine($"- Models: {status.PendingModelsCount}");
                message.AppendLine($"- Actions: {status.PendingActionsCount}");
                message.AppendLine();

                // Each item shows its type and name, missing names, UTC add time to the second and
                // attempt count, e.g. a model Foo missing Bar prints "[Model] Foo" and then
                // "Missing: Bar".
                if (status.PendingItems.Any())
                {
                    message.AppendLine("Details:");
                    foreach (var item in status.PendingItems)
                    {
                        message.AppendLine($"  [{item.Type}] {item.Name}");
                        message.AppendLine($"    Missing: {string.Join(", ", item.MissingDependencies)}");
                        message.AppendLine($"    Added: {item.AddedTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                        message.AppendLine($"    Attempts: {item.ProcessAttempts}");
                    }
                }

                result.Success = true;
                result.Message = message.ToString();
            }
            catch (Exception ex)
            {
                // Any exception while building the report becomes a failed result instead of
                // propagating to the console.
                result.Success = false;
                result.Message = $"Error getting pending status: {ex.Message}";
            }
            
            return result;
        }

        /// <summary>
        /// Represents a pending item.
        /// </summary>
        public class PendingItem
        {
            /// <summary>
            /// Source text kept verbatim so ProcessPendingItems can lex and parse it again on a
            /// later call.
            /// </summary>
            public string ItemText { get; set; } = string.Empty;
            public string ItemName { get; set; } = string.Empty;
            public ItemType Type { get; set; }
            /// <summary>
            /// Starts as the caller's list and is replaced by a shorter list each time some names
            /// become available.
            /// </summary>
            public List<string> MissingDependencies { get; set; } = new List<string>();
            public DateTime AddedTimestamp { get; set; }
            /// <summary>
            /// Raised by ProcessPendingItems on every call and kept when the item is re-queued
            /// under the same name.
            /// </summary>
            public int ProcessAttempts { get; set; }

            public PendingItem(string itemText, string itemName, ItemType type, List<string> missingDependencies)
            {
                ItemText = itemText;
                ItemName = itemName;
                Type = type;
                // A null list becomes empty here, although the add methods already reject null and
                // empty lists before constructing an item.
                MissingDependencies = missingDependencies ?? new List<string>();
                // UTC, matching the UtcNow reading that CleanupStaleItems compares against.
                AddedTimestamp = DateTime.UtcNow;
                ProcessAttempts = 0;
            }
        }

        /// <summary>
        /// Type of pending item.
        /// </summary>
        public enum ItemType
        {
            /// <summary>
            /// Set on each item at creation; status reporting labels items by which list they sit
            /// in, not by this value.
            /// </summary>
            Model,
            Action
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Collections.Immutable;
using TalroTix.Commands;
using TalroTix.LOT;

namespace TalroTix.Actions
{
    /// <summary>
    /// Owns the in-memory action list, the compiled scripts keyed by action name, and the actions
    /// file that backs both. Every mutating path rewrites the file and then rebuilds or patches the
    /// in-memory state from it, so the file is the source of truth on reload.
    /// </summary>
    public static class ActionHandler
    {
        private static string actionsFilePath;
        

        public static void Initialize()
        {
            actionsFilePath = Station.StationRuntime.ConfigPathActions;

            LoadActionsFromFile(actionsFilePath);
            CompileActions();
            RegisterActionsToEvents();
        }

        private static void LoadActionsFromFile(string filePath)
        {
            // When the file is missing, the default text is written back so later reads and
            // rewrites have a file to work on.
            string actionsText = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultActions();

            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, actionsText);
            }

            ParseActions(actionsText);

            // Process any pending items that may now be resolved after parsing actions
            Models.DependencyManager.ProcessPendingItems();

            // Clean up stale pending items (older than 5 minutes)
            int cleanedUp = Models.DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));

            // Log dependency status
            var status = Models.DependencyManager.GetPendingStatus();
            
            // Logs only when something is still pending or was discarded, so a clean load writes
            // nothing.
            if (status.PendingActionsCount > 0 || cleanedUp > 0)
            {
                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Information,
                    Station.Logger.Outcome.Success,
                    nameof(LoadActionsFromFile),
                    $"Action dependency resolution summary: {status.PendingActionsCount} actions pending, {cleanedUp} items discarded",
                    $"PendingActions: {status.PendingActionsCount}, Discarded: {cleanedUp}"
                );
            }
        }
        private static string GetDefaultActions()
        {
            return @""; // No default actions
        }

        public static void ParseActions(string actionsText)
        {
            int count = 0;

            // Split actions by "DEFINE ACTION"
            List<string> actionList = SplitActionsText(actionsText);

            // Remove all existing actions except route events
            Actions.RemoveAll(a => !(a.IsRouteEvent)); // Preserve route events

            HashSet<string> batchActionNames = null;
            List<string> deferredForCallable = null;

            // Remove stale CompiledActionScripts entries that are no longer in Actions
            foreach (string actionName in CompiledActionScripts.Keys.ToList())
            {
                if (!Actions.Any(a => a.Name == actionName))
                {
                    CompiledActionScripts.Remove(actionName);
                }
            }

            // Sort actions by dependencies BEFORE processing
            // This ensures deps are parsed before actions that CALL them
            actionList = Models.TopologicalSorter.SortActionsByDependencies(actionList, Models.ModelHandler.Models);

            // Names of actions defined in this batch file.
            // Used to defer re-processing actions that failed due to a
            // forward CALL ACTION reference — see the retry loop below.
            batchActionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string actionText in actionList)
            {
                string name = Models.DependencyExtractor.ExtractActionName(actionText);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    batchActionNames.Add(name);
                }
            }

            deferredForCallable = new List<string>();

            foreach (string actionText in actionList)
            {
                // First pass: allowDefer is true, so an action whose CALL ACTION target is later
                // in this batch is stashed rather than logged as a failure.
                ProcessSingleActionText(actionText, ref count, batchActionNames, deferredForCallable, allowDefer: true);
            }

            // Second pass for any action that failed with a "Callable action 'X'
            // not found" error. This covers the case where an action file
            // contains a CALL ACTION 'X' reference that resolves to a callable
            // defined LATER in the file. The batch gets one extra chance now
            // that the first pass has registered its actions.
            if (deferredForCallable.Count > 0)
            {
                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Information,
                    Station.Logger.Outcome.Success,
                    nameof(ParseActions),
                    $"Retrying {deferredForCallable.Count} action(s) that failed on first pass due to forward CALL ACTION references.",
                    "DeferredCount: {Count}", deferredForCallable.Count.ToString()
                );

                foreach (string actionText in deferredForCallable)
                {
                    // Second pass passes a null list and allowDefer false, so an action can be
                    // deferred at most once and a callee that is still missing falls through to
                    // the normal error handling.
                    ProcessSingleActionText(actionText, ref count, batchActionNames, null, allowDefer: false);
                }
            }

            // Rebuild topic routing map for all ACTIONS
            // This ensures new topics from actions are immediately routable
            ScriptManager.RebuildTopicRoutingMap();

            // Register topics so DATA EXISTS checks work
            ScriptManager.RegisterTopics();
        }

        /// <summary>
        /// Parses, generates and registers a single action block.
        /// When a CALL ACTION references an action that hasn't been registered yet
        /// (typical for forward references within a batch file), parsing fails
        /// with "Callable action '...' not found".
        /// In that case, if <paramref name="allowDefer"/> is true and the missing
        /// name belongs to another action in the same batch, the action
        /// text is stashed in <paramref name="deferredForCallable"/> so the caller can make
        /// a second attempt after every first-pass action has been registered.
        /// </summary>
        private static void ProcessSingleActionText(
            string actionText,
            ref int count,
            HashSet<string> batchActionNames,
            List<string> deferredForCallable,
            bool allowDefer)
        {
            try
            {
                // The counter is incremented before the dependency, parse and duplicate checks.
                // Pending, duplicate and failed blocks therefore still use up a slot against
                // ActionLimit in this batch.
                count++;

                // Check for model dependencies that are not registered yet
                List<string> missingDeps = Models.DependencyExtractor.GetMissingActionDependencies(actionText, Models.ModelHandler.Models);
                if (missingDeps.Any())
                {
                    // Keep the action pending until its dependencies are available
                    string missingName = Models.DependencyExtractor.ExtractActionName(actionText);
                    // The action text is kept by DependencyManager and retried by
                    // ProcessPendingItems once the models appear. Nothing is added to Actions for
                    // it here.
                    Models.DependencyManager.AddPendingAction(actionText, missingName, missingDeps);
                    return;
                }

                // Build action with direct AST → C# generation
                LOT.Lexer lexer = new LOT.Lexer();
                LOT.ASTParser parser = new LOT.ASTParser(lexer.Tokenize(actionText));
                LOT.Script scriptNode = parser.Parse(actionText, LOT.ParseType.Action);

                // Check action limit and artifact limit
                if (count > LOT.TierLimits.ActionLimit ||
                    TalroTix.Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > LOT.TierLimits.ArtifactLimit)
                {
                    _ = Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParseActions), "Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>", "Action or artifact limit reached");
                    return;
                }

                ASTNode astConverts;

                astConverts = scriptNode.RunActions;
                
                // Generate C# source code from the AST
                if (astConverts is ActionNode action)
                {
                    // If an action with the same name was already parsed in this batch,
                    // keep the first definition instead of registering a second action
                    // with identical event triggers.
                    if (Actions.Any(a => string.Equals(a.Name, action.Name, StringComparison.OrdinalIgnoreCase))
                        || CompiledActionScripts.ContainsKey(action.Name))
                    {
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Warning,
                            Station.Logger.Outcome.Fail,
                            nameof(ParseActions),
                            $"Duplicate DEFINE ACTION block for '{action.Name}' in actions file. Keeping the first definition and skipping the duplicate.",
                            "Action: {ActionName}", action.Name
                        );
                        return;
                    }

                    // Generate C# code (only commands, no method header)
                    CSharpGenerator csGenerator = new CSharpGenerator();
                    // int.MaxValue is passed as the generator's second argument.
                    // throwOnRunActionMissing false lets an action compile even if a model it runs
                    // is not registered yet.
                    string commandsCode = csGenerator.Generate(scriptNode.RunActions, 
                        int.MaxValue, 
                        isIIFE: false, 
                        throwOnRunActionMissing: false);  // Don't throw if referenced model not yet registered

                    // Create LOTScript with the generated commands
                    LOT.LOTScript myScript = new LOT.LOTScript(action.Name, commandsCode);

                    // Capture model topics referenced in action
                    action.DependentTopics = LOT.ScriptManager.CollectDependentTopics(scriptNode.RunActions);

                    // Add to collection and dictionary
                    Actions.Add(action);
                    CompiledActionScripts.Add(action.Name, myScript);


                    _ = Station.Logger.LogEventAsync(
                        Station.Logger.Level.Information,
                        Station.Logger.Outcome.Success,
                        nameof(ParseActions),
                        $"Successfully parsed and compiled action: {action.Name}",
                        "Action: {ActionName}", action.Name
                    );
                }
            }
            catch (Models.ModelNotFoundException ex)
            {
                string currentActionName = Models.DependencyExtractor.ExtractActionName(actionText);
                if (!string.IsNullOrWhiteSpace(currentActionName))
                {
                    // A model missing at parse time is recorded as the single dependency, and the
                    // action waits as pending instead of failing.
                    Models.DependencyManager.AddPendingAction(actionText, currentActionName, new List<string> { ex.ModelName });
                    return;
                }

                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    nameof(ParseActions),
                    $"Failed to parse action. Error: {ex.Message}",
                    "Error: {ErrorMessage}", ex.Message
                );
            }
            catch (Exception ex)
            {
                string errorActionName = Models.DependencyExtractor.ExtractActionName(actionText);

                // Only defer when the missing callee is defined somewhere in this same batch; a
                // callee absent from the file gets no retry, because a second pass could not find
                // it either.
                if (allowDefer
                    && deferredForCallable != null
                    && TryGetMissingCallableActionName(ex.Message, out string calleeName)
                    && batchActionNames.Contains(calleeName))
                {
                    // Defer this action and try again after the rest of the
                    // batch has been registered. The second attempt has
                    // allowDefer=false so a genuinely missing callee won't
                    // loop forever.
                    deferredForCallable.Add(actionText);
                    return;
                }

                // Check if this is a missing model dependency error that should be preserved
                if (ex.Message.Contains("not found") || ex.Message.Contains("Cannot generate PUBLISH MODEL"))
                {
                    var missingDeps = Models.DependencyExtractor.GetMissingActionDependencies(actionText, Models.ModelHandler.Models);
                    // An action with no extractable name cannot be tracked as pending, so it is
                    // logged as a failure instead.
                    if (missingDeps.Any() && !string.IsNullOrWhiteSpace(errorActionName))
                    {
                        Models.DependencyManager.AddPendingAction(actionText, errorActionName, missingDeps);
                        return;
                    }
                }

                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    nameof(ParseActions),
                    $"Failed to parse action{(string.IsNullOrWhiteSpace(errorActionName) ? string.Empty : $" '{errorActionName}'")}. Error: {ex.Message}",
                    "Error: {ErrorMessage}", ex.Message
                );
            }
        }

        /// <summary>
        /// Pulls the action name out of a "Callable action 'X' not found" style
        /// parser error message.
        /// </summary>
        private static bool TryGetMissingCallableActionName(string errorMessage, out string callableName)
        {
            callableName = null;
            if (string.IsNullOrEmpty(errorMessage))
            {
                return false;
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                errorMessage,
                @"Callable\s+action\s+'([^']+)'\s+not\s+found",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }

            callableName = match.Groups[1].Value;
            return !string.IsNullOrWhiteSpace(callableName);
        }

        private static List<string> SplitActionsText(string actionsText)
        {
            List<string> actionList = new List<string>();
            // Splitting on the literal keyword is case-sensitive and also splits on the phrase
            // inside strings or comments of an action body. Empty pieces and whitespace-only
            // pieces are dropped. Each kept piece is re-prefixed with one space, for example
            // "DEFINE ACTION\nfoo" becomes "DEFINE ACTION foo".
            string[] actionBlocks = actionsText.Split(new string[] { "DEFINE ACTION" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string block in actionBlocks)
            {
                string trimmedBlock = block.Trim();
                if (!string.IsNullOrWhiteSpace(trimmedBlock))
                {
                    actionList.Add("DEFINE ACTION " + trimmedBlock);
                }
            }

            return actionList;
        }

        public static CommandResult AddAction(string actionText)
        {
            var result = new CommandResult();
            try
            {
                // Only the two-character sequence backslash-n becomes a newline. Other escapes are
                // left as they are.
                actionText = UnescapeActionText(actionText);
                ActionParseResult parseResult = TryParseAction(actionText);
                if (!parseResult.Success || parseResult.ParsedAction == null)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the action.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Action";
                    PopulateSourceContext(result, actionText);
                    return result;
                }

                string newActionName = parseResult.ParsedAction.Name;

                // Enforce hard tier budget — if this will be a NEW action (not an
                // update of an existing one) check the limit BEFORE it's registered.
                bool isNewAction = !Actions.Any(a => string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));
                // A replacement of an existing action, matched case-insensitively, skips both
                // budget checks, so updating an action at the limit still succeeds.
                if (isNewAction && Actions.Count >= LOT.TierLimits.ActionLimit)
                {
                    result.Success = false;
                    result.Message = $"Tier of Broker limited for Actions. Max allowed {LOT.TierLimits.ActionLimit}. " +
                                     "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }
                if (isNewAction && TalroTix.Licensing.LicenseManager.GetCurrentArtifactCount() + 1 > LOT.TierLimits.ArtifactLimit)
                {
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {LOT.TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                     "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    return result;
                }

                // A missing file is treated as empty. The existing block with the same name is
                // dropped, and the new text is appended at the end of the file.
                List<string> actionList = SplitActionsText(File.Exists(actionsFilePath) ? File.ReadAllText(actionsFilePath) : string.Empty);

                string existingActionText = actionList.FirstOrDefault(aText =>
                    string.Equals(GetActionName(aText), newActionName, StringComparison.OrdinalIgnoreCase));

                if (existingActionText != null)
                {
                    actionList.Remove(existingActionText);
                }

                var existingAction = Actions.FirstOrDefault(a => string.Equals(a.Name, newActionName, StringComparison.OrdinalIgnoreCase));

                // Remove existing action from memory BEFORE saving to file
                if (existingAction != null)
                {
                    EventController.UnregisterAction(existingAction.Name);
                    LOT.ScriptManager.RemoveEntityFromTopicMap(existingAction.Name, removeOrphans: false);
                    Actions.Remove(existingAction);
                    CompiledActionScripts.Remove(existingAction.Name);
                }

                actionList.Add(actionText.Trim());
                // Blocks are joined with a blank line here, but RemoveAction joins with a single
                // newline. Both parse back the same way, since splitting is on the keyword.
                string updatedText = string.Join(Environment.NewLine + Environment.NewLine, actionList);

                // Register the new action in memory. When its code can't be made, the old action
                // goes back as it was, and the file is written only after a success.
                try
                {
                    RegisterSingleActionInMemory(parseResult.ParsedAction, actionText);
                }
                catch when (existingAction != null && existingActionText != null)
                {
                    RegisterSingleActionInMemory(existingAction, existingActionText);
                    RegisterSingleActionToEvents(existingAction);
                    LOT.ScriptManager.AddActionToTopicMap(existingAction);
                    throw;
                }

                File.WriteAllText(actionsFilePath, updatedText);

                RegisterSingleActionToEvents(parseResult.ParsedAction);

                // Update topic map with action's topics so DATA EXISTS checks can find them
                LOT.ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);

                // Register the new action's topics so DATA EXISTS checks succeed
                LOT.ScriptManager.RegisterActionTopics(parseResult.ParsedAction);

                // If this is a callable action, re-register every action that
                // calls it so the callers pick up its new script.
                if (parseResult.ParsedAction.IsCallable)
                {
                    // Callers hold scripts compiled against the old callee, so each one is
                    // re-parsed and re-registered.
                    ReloadDependentCallers(parseResult.ParsedAction.Name);
                }

                // Process any pending actions that may now be resolved
                Models.DependencyManager.ProcessPendingItems();

                result.Success = true;
                result.Message = $"Action '{newActionName}' added successfully.";
                result.EntityName = newActionName;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }


        /// <summary>
        /// The order matters. Registrations and collections are cleared and routes reset before the
        /// load. Otherwise duplicate event registrations would remain, and ParseActions would see
        /// leftover actions.
        /// </summary>
        private static void ReloadActions()
        {
            // Clear existing event registrations
            ClearEventRegistrations();

            Actions.Clear();
            CompiledActionScripts.Clear();

            // Reset the route registry before actions are reloaded.
            Routes.RouteHandler.Initialize();

            LoadActionsFromFile(actionsFilePath);
            RegisterActionsToEvents();

            // Rebuild topic routing map for all ACTIONS
            LOT.ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Reloads all actions and re-registers them with the event controller.
        /// Use this after model changes to ensure actions receive the latest model values.
        /// </summary>
        public static void ReloadAllActions()
        {
            ReloadActions();
        }

        /// <summary>
        /// Reloads actions that depend on a specific model.
        /// More efficient than full reload when only one model changed.
        /// Re-registers dependent actions with updated topic dependencies.
        /// </summary>
        public static void ReloadDependentActions(string modelName)
        {
            // Pairs are collected first and acted on afterwards, because the second pass removes
            // entries from Actions.
            List<(ActionNode dependentAction, string actionText)> actionsToReload = new List<(ActionNode, string)>();

            // First pass: identify the registered actions that depend on the changed model
            string actionsFilePathLocal = actionsFilePath;
            string allActionsText = File.Exists(actionsFilePathLocal) ? File.ReadAllText(actionsFilePathLocal) : string.Empty;
            List<string> allActionTexts = SplitActionsText(allActionsText);

            foreach (string actionText in allActionTexts)
            {
                // Check if this action references the changed model
                List<string> referencedModels = Models.DependencyExtractor.ExtractReferencedModels(actionText);
                if (referencedModels.Any(r => string.Equals(r, modelName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Find this action in memory
                    string actionName = GetActionName(actionText);
                    if (!string.IsNullOrEmpty(actionName))
                    {
                        var existingAction = Actions.FirstOrDefault(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                        // Only actions that are currently registered are reloaded. A
                        // model-dependent action still pending is left to DependencyManager.
                        if (existingAction != null)
                        {
                            actionsToReload.Add((existingAction, actionText));
                        }
                    }
                }
            }

            if (actionsToReload.Count == 0)
            {
                return;
            }

            // Second pass: remove, re-parse and re-register all affected actions
            foreach (var (dependentAction, capturedActionText) in actionsToReload)
            {
                EventController.UnregisterAction(dependentAction.Name);
                LOT.ScriptManager.RemoveEntityFromTopicMap(dependentAction.Name, removeOrphans: false);
                // The action is removed before the reparse. If TryParseAction fails or returns no
                // ActionNode, it stays unregistered until the next full reload.
                Actions.Remove(dependentAction);
                CompiledActionScripts.Remove(dependentAction.Name);

                try
                {
                    ActionParseResult parseResult = TryParseAction(capturedActionText);
                    if (parseResult.Success && parseResult.ParsedAction != null)
                    {
                        // Register in memory only (don't write to file - we're already reading from it)
                        RegisterSingleActionInMemory(parseResult.ParsedAction, capturedActionText);

                        // Register event handlers
                        RegisterSingleActionToEvents(parseResult.ParsedAction);

                        // Update topic map with new action topics
                        LOT.ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);

                        // Re-register topics for changed action
                        LOT.ScriptManager.RegisterActionTopics(parseResult.ParsedAction);
                    }
                }
                catch (Exception ex)
                {
                    // Log but continue with other actions
                    _ = Station.Logger.LogEventAsync(
                        Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        nameof(ReloadDependentActions),
                        $"Failed to reload action dependent on model '{modelName}': {ex.Message}",
                        "Error: {Error}", ex.Message
                    );
                }
            }
        }

        /// <summary>
        /// Re-registers every action that calls the given callable action,
        /// so each caller is re-parsed and recompiled against the callee's
        /// latest body.
        /// </summary>
        public static void ReloadDependentCallers(string callableActionName)
        {
            if (string.IsNullOrWhiteSpace(callableActionName))
            {
                return;
            }

            string actionsFileLocal = actionsFilePath;
            string allActionsText = File.Exists(actionsFileLocal) ? File.ReadAllText(actionsFileLocal) : string.Empty;
            List<string> allActionTexts = SplitActionsText(allActionsText);

            foreach (string actionText in allActionTexts)
            {
                List<string> referencedCallables = Models.DependencyExtractor.ExtractReferencedCallableActions(actionText);
                if (!referencedCallables.Any(r => string.Equals(r, callableActionName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                string actionName = GetActionName(actionText);
                // Skips a callable that references itself, so it is not torn down and rebuilt by
                // its own redeploy.
                if (string.IsNullOrEmpty(actionName) || string.Equals(actionName, callableActionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Release the stale registration + compiled script.
                var existingAction = Actions.FirstOrDefault(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (existingAction != null)
                {
                    EventController.UnregisterAction(existingAction.Name);
                    LOT.ScriptManager.RemoveEntityFromTopicMap(existingAction.Name, removeOrphans: false);
                    Actions.Remove(existingAction);
                    CompiledActionScripts.Remove(existingAction.Name);
                }

                try
                {
                    ActionParseResult parseResult = TryParseAction(actionText);
                    if (parseResult.Success && parseResult.ParsedAction != null)
                    {
                        RegisterSingleActionInMemory(parseResult.ParsedAction, actionText);
                        RegisterSingleActionToEvents(parseResult.ParsedAction);
                        LOT.ScriptManager.AddActionToTopicMap(parseResult.ParsedAction);
                        LOT.ScriptManager.RegisterActionTopics(parseResult.ParsedAction);

                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Information,
                            Station.Logger.Outcome.Success,
                            nameof(ReloadDependentCallers),
                            $"Re-registered action '{actionName}' after callable '{callableActionName}' was redeployed.",
                            "Action: {Action}, Callee: {Callee}", actionName, callableActionName
                        );
                    }
                }
                catch (Exception ex)
                {
                    _ = Station.Logger.LogEventAsync(
                        Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        nameof(ReloadDependentCallers),
                        $"Failed to re-register caller '{actionName}' after callable '{callableActionName}' was redeployed: {ex.Message}",
                        "Error: {Error}", ex.Message
                    );
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws if the name already has a compiled script. Callers must remove any
        /// previous entry first.
        /// </summary>
        public static void RegisterSingleActionInMemory(ActionNode action, string actionText)
        {
            LOT.Lexer lexer = new LOT.Lexer();
            LOT.ASTParser parser = new LOT.ASTParser(lexer.Tokenize(actionText));
            LOT.Script scriptNode = parser.Parse(actionText, LOT.ParseType.Action);

            CSharpGenerator csGenerator = new CSharpGenerator();
            string commandsCode = csGenerator.Generate(scriptNode.RunActions,
                int.MaxValue,
                isIIFE: false,
                throwOnRunActionMissing: false);  // Don't throw if referenced model not yet registered

            LOT.LOTScript myScript = new LOT.LOTScript(action.Name, commandsCode);

            // Capture model topics referenced in action
            action.DependentTopics = LOT.ScriptManager.CollectDependentTopics(scriptNode.RunActions);

            Actions.Add(action);
            CompiledActionScripts.Add(action.Name, myScript);
        }

        /// <summary>
        /// This switch mirrors the one in RegisterActionsToEvents and should be kept in step with
        /// it. Unlike that method, an unknown trigger is ignored here without a log.
        /// </summary>
        public static void RegisterSingleActionToEvents(ActionNode action)
        {
            if (action.IsCallable)
            {
                // Callable actions are not directly triggered
                return;
            }

            switch (action.Trigger)
            {
                case LOT.triggerType.CALLED:
                    EventController.RegisterCustomEvent(action.Name, action);
                    break;
                case LOT.triggerType.TOPIC_PUBLISH:
                case LOT.triggerType.TOPIC_PUBLISH_CHANGED:
                    EventController.RegisterTopicEvent(action.Topic, action);
                    break;
                case LOT.triggerType.CYCLIC:
                    if (EventController.IsMsSchedule(action.TriggerCondition))
                        EventController.RegisterMsTimeEvent(action.TriggerCondition, action);
                    else
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.DATE_TIME:
                    EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.ROUTE_TIME_TRIGGER:
                    EventController.RegisterTimeEvent(action.TriggerCondition, action);
                    break;
                case LOT.triggerType.ROUTE_QUERY_TRIGGER:
                    EventController.RegisterTopicEvent(action.Topic, action);
                    break;
                default:
                    break;
            }
        }

        private static ActionParseResult TryParseAction(string actionText)
        {
            var result = new ActionParseResult();
            try
            {
                LOT.Lexer lexer = new LOT.Lexer();
                LOT.ASTParser parser = new LOT.ASTParser(lexer.Tokenize(actionText));
                LOT.Script scriptNode = parser.Parse(actionText, LOT.ParseType.Action);
                // When the result is not an ActionNode, the action is reported as a failure rather
                // than an exception.
                if (scriptNode.RunActions is ActionNode action)
                {
                    result.Success = true;
                    result.ParsedAction = action;
                }
                else
                {
                    result.Success = false;
                    result.Errors.Add("Failed to parse the action: Wasn't able to populate  is not an ActionNode.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add("Parsing error: " + ex.Message);
            }
            return result;
        }

        private static string UnescapeActionText(string actionText)
        {
            actionText = actionText.Replace("\\n", "\n");
            return actionText;
        }

        /// <summary>
        /// Keys are 1-based line numbers, so they line up with the "at line N, column M" text read
        /// from the last error.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            // Split source into lines for context display
            // Use '\n' split but also trim trailing '\r' for Windows-style line endings
            var lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();

            // Add all lines to the dictionary for context (removing trailing \r if present)
            for (int i = 0; i < lines.Length; i++)
            {
                result.SourceLines[i + 1] = lines[i].TrimEnd('\r');
            }

            // Extract line and column info from the last error: "at line 5, column 10"
            var lastError = result.Errors.LastOrDefault();

            var lineColMatch = Regex.Match(lastError ?? "", @"at line (\d+), column (\d+)");

            if (lineColMatch.Success)
            {
                // Both values come from the digit-only capture groups, so they parse unless the
                // number overflows int.
                result.ErrorLine = int.Parse(lineColMatch.Groups[1].Value);
                result.ErrorColumn = int.Parse(lineColMatch.Groups[2].Value);
            }
        }


        private static void CompileActions()
        {
        }

        public static CommandResult RunAction(string actionName)
        {
            var result = new CommandResult();
            try
            {
                // A null name becomes null, and the whitespace check then rejects it.
                actionName = actionName?.Trim().Split(' ', 2)[0]; // callers may pass "Name payload"
                if (string.IsNullOrWhiteSpace(actionName))
                {
                    result.Success = false;
                    result.Message = "Action name cannot be empty or whitespace.";
                    return result;
                }
                var action = Actions.FirstOrDefault(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null || !CompiledActionScripts.TryGetValue(action.Name, out var compiledScript))
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' not found.";
                    return result;
                }
                // The action's script runs here and now, whatever its trigger type; its outcome is
                // the error LOTScript records for the action, or none.
                var snapshot = LOT.ScriptManager.GetTopicSnapshot();
                var guid = Helpers.Diagnostic.GenerateEventTrace(action.Name);
                try
                {
                    var globals = new LOT.LOTGlobals("ActionScript", snapshot, null, action.Topic, action.Topic ?? "", action.Topic ?? "", guid);
                    globals.TopicSnapshot = snapshot;
                    compiledScript.RunModelOrAction(globals, false);
                }
                finally
                {
                    Helpers.Diagnostic.EndEventTrace(guid);
                }
                string error = Helpers.ActionTracer.GetLastError(action.Name);
                result.EntityName = action.Name;
                if (error != null)
                {
                    result.Success = false;
                    result.Message = $"Action '{action.Name}' failed.";
                    result.Errors.Add(System.Text.Json.JsonDocument.Parse(error).RootElement.GetProperty("error").GetString());
                    return result;
                }
                result.Success = true;
                result.Message = $"Action '{actionName}' was executed successfully.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while running the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Runs an action invoked from a panel with the raw payload of the invoke: the payload is
        /// stored on the action's Invoke topic, and the run gets that topic as its triggered topic,
        /// where a script reads its trigger payload. Unlike RunAction, any registered action runs,
        /// whatever its trigger, and it runs before this returns.
        /// </summary>
        public static CommandResult RunActionFromVisuInvoke(string actionName, string payload, string clientId)
        {
            var result = new CommandResult();
            try
            {
                actionName = actionName?.Trim();
                var action = Actions.FirstOrDefault(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                if (action == null || !CompiledActionScripts.TryGetValue(action.Name, out var compiledScript))
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' not found.";
                    return result;
                }

                string invokeTopic = $"$SYS/Calrorel/Actions/{action.Name}/Invoke";
                LOT.ScriptManager.InjectTopicPayload(invokeTopic, payload ?? "");

                var guid = Helpers.Diagnostic.GenerateEventTrace(action.Name);
                try
                {
                    var globals = new LOT.LOTGlobals("ActionScript", null, null, invokeTopic, invokeTopic, invokeTopic, guid, clientId ?? "");
                    globals.TopicSnapshot = LOT.ScriptManager.GetTopicSnapshot();
                    compiledScript.RunModelOrAction(globals, false);
                }
                finally
                {
                    Helpers.Diagnostic.EndEventTrace(guid);
                }

                result.Success = true;
                result.Message = $"Action '{action.Name}' was executed successfully.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while running the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        public static CommandResult RemoveAction(string actionName)
        {
            var result = new CommandResult();
            try
            {
                // Unlike RunAction, a null name throws here and ends up in the catch. A missing
                // file also throws, because there is no File.Exists check.
                actionName = actionName.Trim();

                List<string> actionList = SplitActionsText(File.ReadAllText(actionsFilePath));

                // Remove ALL actions with this name (including duplicates)
                List<string> actionsToRemove = actionList.Where(text =>
                    string.Equals(GetActionName(text)?.Trim(), actionName, StringComparison.OrdinalIgnoreCase)).ToList();

                if (actionsToRemove.Count > 0)
                {
                    foreach (string actionText in actionsToRemove)
                    {
                        actionList.Remove(actionText);
                    }
                    string updatedText = string.Join(Environment.NewLine, actionList);
                    File.WriteAllText(actionsFilePath, updatedText);

                    // Clear event registrations BEFORE reloading actions
                    ClearEventRegistrations();

                    // Route events keep their place, as ClearEventRegistrations keeps theirs.
                    Actions.RemoveAll(a => !a.IsRouteEvent);
                    CompiledActionScripts.Clear();

                    LoadActionsFromFile(actionsFilePath);
                    RegisterActionsToEvents();

                    // Rebuild topic routing map for all ACTIONS
                    LOT.ScriptManager.RebuildTopicRoutingMap();

                    result.Success = true;
                    result.Message = actionsToRemove.Count > 1
                        ? $"Action '{actionName}' removed successfully ({actionsToRemove.Count} duplicate definitions cleaned up)."
                        : $"Action '{actionName}' removed successfully.";
                    result.EntityName = actionName;
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Action '{actionName}' not found.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while removing the action.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        private static void ClearEventRegistrations()
        {
            EventController.ClearAllEvents();
        }

        public static CommandResult RemoveAllActions()
        {
            var result = new CommandResult();
            try
            {
                // Emptying the file, rather than deleting it, stops LoadActionsFromFile from
                // writing the defaults back.
                File.WriteAllText(actionsFilePath, string.Empty);

                // Clear event registrations BEFORE reloading actions
                ClearEventRegistrations();

                // Route events keep their place, as ClearEventRegistrations keeps theirs.
                Actions.RemoveAll(a => !a.IsRouteEvent);
                CompiledActionScripts.Clear();

                LoadActionsFromFile(actionsFilePath);
                RegisterActionsToEvents();

                // Rebuild topic routing map for all ACTIONS
                LOT.ScriptManager.RebuildTopicRoutingMap();

                result.Success = true;
                result.Message = "All actions removed successfully.";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while removing all actions.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        private static string GetActionName(string actionText)
        {
            return Models.DependencyExtractor.ExtractActionName(actionText);
        }

        /// <summary>
        /// Re-registers all actions with the event controller.
        /// </summary>
        public static void RegisterAllActionsToEvents()
        {
            RegisterActionsToEvents();
        }

        private static void RegisterActionsToEvents()
        {
            // Callable actions are skipped because they only run through CALL ACTION from other
            // actions.
            foreach (ActionNode action in Actions)
            {
                // Callable actions are not directly triggered.
                if (action.IsCallable)
                {
                    continue;
                }

                switch (action.Trigger)
                {
                    case LOT.triggerType.CALLED:
                        EventController.RegisterCustomEvent(action.Name, action);
                        break;

                    case LOT.triggerType.TOPIC_PUBLISH:
                    case LOT.triggerType.TOPIC_PUBLISH_CHANGED:
                        EventController.RegisterTopicEvent(action.Topic, action);
                        break;

                    case LOT.triggerType.CYCLIC:
                        if (EventController.IsMsSchedule(action.TriggerCondition))
                            EventController.RegisterMsTimeEvent(action.TriggerCondition, action);
                        else
                            EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;

                    case LOT.triggerType.DATE_TIME:
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;

                    case LOT.triggerType.ROUTE_TIME_TRIGGER:
                        // Route-level time triggers use the same time registration
                        // as a standard DATE_TIME action.
                        EventController.RegisterTimeEvent(action.TriggerCondition, action);
                        break;

                    case LOT.triggerType.ROUTE_QUERY_TRIGGER:
                        EventController.RegisterTopicEvent(action.Topic, action);
                        break;

                    default:
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Warning,
                            Station.Logger.Outcome.Fail,
                            nameof(RegisterActionsToEvents),
                            $"Unknown trigger type for action: {action.Name}",
                            "ActionName: {ActionName}", action.Name
                        );
                        break;
                }
            }
        }



        /// <summary>
        /// Executes all actions with OnStart trigger type.
        /// This method should be called when the application starts to run startup actions.
        /// </summary>
        public static void RunStartupActions()
        {
            try
            {
                // Get all actions with OnStart trigger type
                List<ActionNode> onStartActions = Actions.Where(a => a.TriggerType == LOT.ActionTriggerType.OnStart).ToList();

                // Execute each OnStart action
                foreach (ActionNode action in onStartActions.ToList())
                {
                    try
                    {
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Information,
                            Station.Logger.Outcome.Success,
                            nameof(RunStartupActions),
                            $"Executing startup action: {action.Name}",
                            "ActionName: {ActionName}", action.Name
                        );

                        // Execute the action using the existing RunAction method
                        CommandResult result = RunAction(action.Name);

                        if (!result.Success)
                        {
                            _ = Station.Logger.LogEventAsync(
                                Station.Logger.Level.Error,
                                Station.Logger.Outcome.Fail,
                                nameof(RunStartupActions),
                                $"Failed to execute startup action: {action.Name}",
                                "ActionName: {ActionName}", action.Name
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            nameof(RunStartupActions),
                            $"Exception executing startup action: {action.Name}",
                            "ActionName: {ActionName}", action.Name
                        );
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            nameof(RunStartupActions),
                            $"Exception details: {ex.Message}",
                            "ActionName: {ActionName}", action.Name
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                _ = Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    nameof(RunStartupActions),
                    $"Exception in RunStartupActions",
                    "Exception: {Exception}", ex.Message
                );
            }
        }

        public static List<ActionNode> Actions { get; private set; } = new List<ActionNode>();

        /// <summary>
        /// Keys are case-sensitive, while name lookups in Actions are case-insensitive. Removals
        /// always use the stored action.Name, which keeps the two in step.
        /// </summary>
        public static Dictionary<string, LOT.LOTScript> CompiledActionScripts { get; private set; } = new Dictionary<string, LOT.LOTScript>();
    }
}

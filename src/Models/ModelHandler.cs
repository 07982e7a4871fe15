using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Actions;
using TalroTix.Serialization;
using TalroTix.Licensing;
using TalroTix.Commands;
using System.Text.RegularExpressions;
using System.IO;

namespace TalroTix.Models
{
    public static class ModelHandler
    {
        public static List<ModelProvider> Models { get; private set; } = new List<ModelProvider>();
        public static Dictionary<string, LOTScript> CompiledModelScripts { get; private set; } = new Dictionary<string, LOTScript>();
        
        // Track which fetches are defined in each model
        public static Dictionary<string, List<ModelFetchDefinition>> ModelFetchDefinitions { get; private set; } = new Dictionary<string, List<ModelFetchDefinition>>();
        
        // Internal string to track the active file path
        private static string modelsFilePath;

        /// <summary>
        /// Initializes and reads model definitions from the configuration file.
        /// </summary>
        public static void Initialize()
        {
            modelsFilePath = StationRuntime.ConfigPathModels;
            LoadModelsFromFile(modelsFilePath);
            CompileModels();
        }

        /// <summary>
        /// Registers fetch definitions for a model from LOT script fetch clauses.
        /// </summary>
        public static void RegisterModelFetchDefinitions(string modelName, List<FetchDefinition> fetchClauses)
        {
            if (fetchClauses == null || !fetchClauses.Any())
                return;

            var fetchDefs = new List<ModelFetchDefinition>();
            foreach (var clause in fetchClauses)
            {
                fetchDefs.Add(new ModelFetchDefinition
                {
                    ModelName = modelName,
                    ConnectionName = clause.ConnectionName,
                    TableName = clause.TableName,
                    Columns = clause.Columns ?? "*",
                    OrderBy = clause.OrderBy ?? "",
                    Limit = clause.Limit ?? "",
                    Condition = clause.Condition ?? ""
                });
            }

            // This replaces any earlier list for the model. Null or empty clauses return early
            // above and leave an earlier entry in place.
            ModelFetchDefinitions[modelName] = fetchDefs;
        }

        /// <summary>
        /// Gets all registered fetch definitions for a model.
        /// </summary>
        public static List<ModelFetchDefinition> GetModelFetchDefinitions(string modelName)
        {
            if (ModelFetchDefinitions.TryGetValue(modelName, out var fetchDefs))
            {
                return fetchDefs;
            }
            return new List<ModelFetchDefinition>();
        }

        /// <summary>
        /// Gets a specific fetch definition by name.
        /// </summary>
        public static ModelFetchDefinition GetModelFetchDefinition(string modelName, string routeName)
        {
            if (ModelFetchDefinitions.TryGetValue(modelName, out var fetchDefs))
            {
                // The route name is matched against ConnectionName, and only the first definition
                // with that connection is returned.
                return fetchDefs.FirstOrDefault(d => d.ConnectionName == routeName);
            }
            return null;
        }

        /// <summary>
        /// Generates C# code to call a specific model fetch function.
        /// </summary>
        public static string GenerateFetchFunctionCode(string modelName, string routeName, string whereClause = "")
        {
            var fetchDef = GetModelFetchDefinition(modelName, routeName);
            if (fetchDef == null)
                return "null";

            // The values become C# string literals the way the generator writes LOT strings. When
            // no definition is found, the result is the literal text "null".
            return $"await globals.FetchDataByRouteAsync({CSharpGenerator.Str(fetchDef.ConnectionName)}, {CSharpGenerator.Str(fetchDef.TableName)}, {CSharpGenerator.Str(whereClause)}, {CSharpGenerator.Str(fetchDef.Columns)}, {CSharpGenerator.Str(fetchDef.OrderBy)}, {CSharpGenerator.Str(fetchDef.Limit)})";
        }

        /// <summary>
        /// Gets a list of all available fetch definitions across all models.
        /// </summary>
        public static List<string> GetAvailableFetchDefinitions()
        {
            var fetches = new List<string>();
            foreach (var modelEntry in ModelFetchDefinitions)
            {
                foreach (var fetchDef in modelEntry.Value)
                {
                    // Each entry reads like "Line1.Fetch_Line1_Orders -> Db1.Orders".
                    fetches.Add($"{modelEntry.Key}.{fetchDef.FunctionName} -> {fetchDef.ConnectionName}.{fetchDef.TableName}");
                }
            }
            return fetches;
        }

        /// <summary>
        /// Maps Model.FieldPath to the topic the field is published on, which a panel's SET MODEL
        /// writes to: the base topic and the path with dots as levels, the convention
        /// ModelBindingResolver reads with. Model names match ignoring case. False when the model
        /// is unknown or has no base topic.
        /// </summary>
        public static bool TryResolveFieldWriteTopic(string modelName, string fieldPath, out string topic, out ModelProvider model)
        {
            topic = null;
            model = Models.FirstOrDefault(m => string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase));
            if (model == null || string.IsNullOrEmpty(model.BaseTopic))
                return false;

            // Example: base "plant/pump1/" and field "Motor.Speed" give "plant/pump1/Motor/Speed".
            topic = model.BaseTopic.TrimEnd('/') + "/" + fieldPath.Replace('.', '/');
            return true;
        }

        private static void LoadModelsFromFile(string filePath)
        {
            // A missing file is created with the default text, and that same text is then parsed.
            string modelsText = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultModels();

            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, modelsText);
            }

            ParseModels(modelsText);
        
            // Process any pending items that might now be satisfied
            DependencyManager.ProcessPendingItems();
            
            // Cleanup any stale pending items
            int cleaned = DependencyManager.CleanupStaleItems(TimeSpan.FromMinutes(5));
            
            // Log status
            var status = DependencyManager.GetPendingStatus();
            // The summary is logged only when something is pending or was discarded.
            if (status.PendingModelsCount > 0 || status.PendingActionsCount > 0 || cleaned > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "LoadModelsFromFile",
                    $"Dependency resolution summary: {status.PendingModelsCount} models pending, {status.PendingActionsCount} actions pending, {cleaned} items discarded",
                    $"PendingModels: {status.PendingModelsCount}, PendingActions: {status.PendingActionsCount}, Discarded: {cleaned}");
            }
        }

        private static string GetDefaultModels()
        {
            return "";
        }

        public static void ParseModels(string modelsText)
        {
            int currentModelIndex = 0;

            var modelParts = SplitModelsText(modelsText);
            // Models are sorted so that a parent model is parsed before any model that depends on
            // it. A model whose dependencies still aren't in Models is sent to the pending queue
            // instead of being parsed.
            var sortedModels = TopologicalSorter.SortModelsByDependencies(modelParts);
            foreach (var modelPart in sortedModels)
            {
                try
                {
                    // The index goes up before the pending check, so every part that reaches this
                    // point uses a tier slot, including parts sent to pending or failing later.
                    currentModelIndex++;
                    
                    // Check for missing dependencies first
                    var missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelPart, Models);
                    
                    if (missingDependencies.Any())
                    {
                        // Add to pending models instead of trying to parse
                        var modelName = DependencyExtractor.ExtractModelName(modelPart);
                        DependencyManager.AddPendingModel(modelPart, modelName, missingDependencies);
                        continue;
                    }
                    
                    var lexer = new Lexer();
                    var tokens = lexer.Tokenize(modelPart);
                    var parser = new ASTParser(tokens);
                    var script = parser.Parse(modelPart, ParseType.Model);
                    // The tier check runs after a successful parse, so a model over the limit is
                    // still fully parsed and then skipped, and never reaches Models.
                    if (currentModelIndex > TierLimits.ModelLimit || LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "ParseModels", "Tier of Broker limited. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                            "Model or artifact limit reached");
                        continue;
                    }
                    var model = script.RunActions as ModelProvider;
                    if (model != null)
                    {
                        // Code is generated for every model, but only non-declared models keep it
                        // as a compiled script.
                        string csharpCode = new CSharpGenerator().Generate(script.RunActions, int.MaxValue, false, false);
                        // Declared models get no compiled script and no dependent topics; they are
                        // only added to Models.
                        if (model.IsDeclaredModel)
                            Models.Add(model);
                        else
                        {
                            LOTScript LotScript = new LOTScript(model.Name, csharpCode);
                            model.DependentTopics = ScriptManager.CollectDependentTopics(model, null);
                            Models.Add(model);
                            // Dictionary.Add throws when the name is already present. The catch
                            // below then logs it, so a duplicate name in the file is reported as a
                            // parse failure.
                            CompiledModelScripts.Add(model.Name, LotScript);
                        }

                        // Extract fetch definitions from the parsed model
                        RegisterModelFetchDefinitions(model.Name, model.FetchClauses);

                        // Register a protobuf schema for the model's base topic
                        if (!string.IsNullOrEmpty(model.BaseTopic))
                        {
                            if (model.OutputFormat == ModelOutputFormat.PROTOBUF || model.OutputFormat == ModelOutputFormat.BOTH)
                            {
                                TalroTix.Serialization.ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                            }
                        }

                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "ParseModels", "Successfully parsed and compiled model: " + model.Name, "Model: {ModelName}", model.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Extract model name safely even when parsing fails
                    var modelName = DependencyExtractor.ExtractModelName(modelPart);

                    // If error is due to missing dependency, add to pending
                    if (ex.Message.Contains("not found") || 
                        ex.Message.Contains("Make sure the parent model is defined"))
                    {
                        var missingDependencies = DependencyExtractor.GetMissingModelDependencies(modelPart, Models);
                        if (missingDependencies.Any() && !string.IsNullOrWhiteSpace(modelName))
                        {
                            DependencyManager.AddPendingModel(modelPart, modelName, missingDependencies);
                            continue;
                        }
                    }
        
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "ParseModels",
                        $"Failed to parse model{(string.IsNullOrWhiteSpace(modelName) ? "" : $" '{modelName}'")}. Error: {ex.Message}",
                        "Error: {ErrorMessage}", ex.Message);
                }
            }

            // After parsing all models, rebuild the topic routing map that will map every MQTT topic
            ScriptManager.RebuildTopicRoutingMap();
            // Routing is rebuilt once after the whole loop, so it reflects every model parsed in
            // this pass, not each model as it is added.
            ScriptManager.RegisterTopics();
        }

        private static List<string> SplitModelsText(string modelsText)
        {
            var modelList = new List<string>();
    
            // Split by "DEFINE MODEL" to handle multiple models in the text
            var parts = modelsText.Split(new[] { "DEFINE MODEL" }, StringSplitOptions.RemoveEmptyEntries);
    
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    modelList.Add("DEFINE MODEL " + trimmed);
                }
            }
    
            return modelList;
        }
        public static CommandResult AddModel(string modelText)
        {
            var result = new CommandResult();

            try
            {
                // Only the two-character sequence backslash n becomes a newline; other escapes are
                // left as they are.
                modelText = UnescapeModelText(modelText);
                ModelParseResult parseResult = TryParseModel(modelText);
        
                if (!parseResult.Success)
                {
                    result.Success = false;
                    result.Message = "Failed to parse the model.";
                    result.Errors = parseResult.Errors;
                    result.EntityType = "Model";
                    PopulateSourceContext(result, modelText);
                    return result;
                }

                string newModelName = parseResult.ParsedModel.Name;
        
                // First, remove any existing model with the same name
                var allModelTexts = SplitModelsText(File.Exists(modelsFilePath) 
                    ? File.ReadAllText(modelsFilePath) : string.Empty);

                // Names are compared without regard to case against the blocks in the file, not
                // against the loaded Models. Replacing a model that already exists bypasses both
                // tier checks below.
                bool IsNewToConfigFile = !allModelTexts.Any(mText => string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));
                // The model limit counts the blocks in the file, which can include models that are
                // pending or failed to load.
                if (IsNewToConfigFile && allModelTexts.Count >= TierLimits.ModelLimit)
                {
                    result.Success = false;
                    result.Message = $"Tier of Broker limited for Models. Max allowed {TierLimits.ModelLimit}. Please contact Calrorel: " +
                                     "<a href=\"https://vendor.example/contact\">Calrorel</a>";
                    return result;
                }

                if (IsNewToConfigFile && LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    result.Success = false;
                    result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. " +
                                     "Please contact Calrorel: <a href=\"https://vendor.example/contact\">Calrorel</a>";
                    return result;
                }

                var matching = allModelTexts.FirstOrDefault(mText => 
                    string.Equals(GetModelName(mText), newModelName, StringComparison.OrdinalIgnoreCase));

                if (matching != null)
                {
                    // The old block is removed here and the new text is appended at the end, so a
                    // replaced model moves to the end of the file.
                    allModelTexts.Remove(matching);
                }

                // The in-memory state is cleared before registering, because
                // RegisterSingleModelInMemory adds the model with Dictionary.Add, which throws on
                // a duplicate name.
                var existingModel = Models.FirstOrDefault(m => string.Equals(m.Name, newModelName, StringComparison.OrdinalIgnoreCase));
                if (existingModel != null)
                {
                    // Remove existing subscriptions from topic routing map
                    ScriptManager.RemoveEntityFromTopicMap(existingModel.Name, isModel: true);
            
                    // Remove existing model and script
                    Models.Remove(existingModel);
                    CompiledModelScripts.Remove(existingModel.Name);
                    
                    // Also remove existing fetch definitions for this model
                    ModelFetchDefinitions.Remove(existingModel.Name);
                }
                
                allModelTexts.Add(modelText.Trim());
                
                // Blocks are separated by a blank line. Splitting on "DEFINE MODEL" on the next
                // load does not depend on this separator.
                var combinedText = string.Join(Environment.NewLine + Environment.NewLine, allModelTexts);
                // The file is written before the in-memory registration. If a later step throws,
                // the file already holds the new text and the catch reports failure.
                File.WriteAllText(modelsFilePath, combinedText);
                
                // In-memory compiled routing
                RegisterSingleModelInMemory(parseResult.ParsedModel, modelText);
                
                // Add the new model's subscriptions to the topic routing map
                ScriptManager.AddModelToTopicMap(parseResult.ParsedModel);
                
                // Register any topics from the newly added model
                ScriptManager.RegisterModelTopics(parseResult.ParsedModel);

                // Process any pending items that might now be satisfied
                DependencyManager.ProcessPendingItems();
                
                // Reload dependent actions to pick up the new or updated model fields
                ActionHandler.ReloadDependentActions(newModelName);
        
                result.Success = true;
                // On success the message carries only the model name.
                result.Message = newModelName; 
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the model.";
                result.Errors.Add(ex.Message);
                return result;
            }
        }
        
        // We keep the model in our memory and add it to the compiled objects of the Broker
        // This operation is different from the persistent add operation that saves the definition to file.
        public static void RegisterSingleModelInMemory(ModelProvider  model, string modelText)
        {
            // The text is parsed a second time here only to generate code. The model object passed
            // in, not the one from this parse, is what gets stored.
            var tokens = new Lexer().Tokenize(modelText);
            var parser = new ASTParser(tokens);
            var script = parser.Parse(modelText, ParseType.Model);
            string csharpCode = new CSharpGenerator().Generate(script.RunActions, int.MaxValue, false, false);
            if (model.IsDeclaredModel)
                Models.Add(model);
            else
            {
                LOTScript LotScript = new LOTScript(model.Name, csharpCode);
                model.DependentTopics = ScriptManager.CollectDependentTopics(model, null);
                Models.Add(model);
                CompiledModelScripts.Add(model.Name, LotScript);
            }

            // Extract fetch definitions from the parsed model
            RegisterModelFetchDefinitions(model.Name, model.FetchClauses);

            // Register a protobuf schema for the model's base topic
            if (!string.IsNullOrEmpty(model.BaseTopic))
            {
                if (model.OutputFormat == ModelOutputFormat.PROTOBUF || model.OutputFormat == ModelOutputFormat.BOTH)
                {
                    TalroTix.Serialization.ProtobufService.RegisterTopicSchema(model.BaseTopic, model);
                }
            }
        }
        
        private static ModelParseResult TryParseModel(string modelText)
        {
            var result = new ModelParseResult();

            try
            {
                var lexer = new Lexer();
                var tokens = lexer.Tokenize(modelText);
                var parser = new ASTParser(tokens);
                var scriptProvider = parser.Parse(modelText, ParseType.Model);

                if (scriptProvider.RunActions is ModelProvider model)
                {
                    result.Success = true;
                    result.ParsedModel = model; 
                }
                else
                {
                    result.Success = false;
                    result.Errors.Add("Failed to parse the model: The provided text is not a valid model definition.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add("Parsing error: " + ex.Message);
            }

            return result;
        }

        
        private static string UnescapeModelText(string modelText)
        {
            modelText = modelText.Replace("\\n", "\n");
            return modelText;
        }
        
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // Source lines are attached only when there is text and at least one error.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            // Line numbers are 1-based to match parser positions, and a trailing carriage return
            // is removed so CRLF input lines up.
            var lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (int i = 0; i < lines.Length; i++)
                result.SourceLines[i + 1] = lines[i].TrimEnd('\r');

            var lastError = result.Errors.LastOrDefault() ?? "";
            // Only the last error is checked for a "at line N, column M" position. If none
            // matches, ErrorLine and ErrorColumn are left unset.
            var colMatch = Regex.Match(lastError, @"at line (\d+), column (\d+)");
            if (colMatch.Success)
            {
                result.ErrorLine = int.Parse(colMatch.Groups[1].Value);
                result.ErrorColumn = int.Parse(colMatch.Groups[2].Value);
            }
        }

        /// <summary>
        /// Removes the model with the specified name and reloads the remaining models.
        /// </summary>
        /// <param name="modelName">The name of the model to remove.</param>
        /// <returns>A <see cref="CommandResult"/> indicating whether the model was removed successfully.</returns>
        public static CommandResult RemoveModel(string modelName)
        {
            // 1. Basic validation
            if (string.IsNullOrEmpty(modelName))
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"Model name is empty."
                };
            }

            // Trim the input to ensure no accidental spaces interfere
            modelName = modelName.Trim();

            // 2. Read and split models from the file
            var allModelTexts = SplitModelsText(File.ReadAllText(modelsFilePath));

            // 3. Find the specific model block that contains this name
            var targetModelText = allModelTexts.FirstOrDefault(modelText =>
                string.Equals(GetModelName(modelText)?.Trim(), modelName, StringComparison.OrdinalIgnoreCase));

            if (targetModelText != null)
            {
                // Remove the specific model block from our list
                allModelTexts.Remove(targetModelText);
        
                // Join the remaining model blocks into a single text
                var combinedText = string.Join(Environment.NewLine, allModelTexts);
                File.WriteAllText(modelsFilePath, combinedText);

                // After a removal, all in-memory state is rebuilt from the rewritten file. This
                // re-parses every remaining model and puts back models that depended on the
                // removed one, or sends them to pending.
                Models.Clear();
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();

                LoadModelsFromFile(modelsFilePath);
                CompileModels();

                // IMPORTANT: Rebuild the topic routing map so subscriptions don't point to the removed model
                ScriptManager.RebuildTopicRoutingMap();

                // Reload actions against the reloaded set of models
                ActionHandler.ReloadAllActions();

                return new CommandResult
                {
                    Success = true,
                    Message = $"Model '{modelName}' removed successfully.",
                    EntityName = modelName
                };
            }

            return new CommandResult
            {
                Success = false,
                Message = $"Model '{modelName}' not found."
            };
        }
        

        /// <summary>
        /// Removes all models from the models.lotconfig file and reloads the file.
        /// </summary>
        /// <returns>A <see cref="CommandResult"/> indicating that all models have been removed.</returns>
        public static CommandResult RemoveAllModels()
        {
            try
            {
                // With an empty file, the reload finds no model parts, so Models stays empty and
                // only pending items are processed.
                File.WriteAllText(modelsFilePath, string.Empty);

                Models.Clear();
                CompiledModelScripts.Clear();
                ModelFetchDefinitions.Clear();

                ScriptManager.RebuildTopicRoutingMap();

                LoadModelsFromFile(modelsFilePath);
                CompileModels();

                // This will now reload the actions cleanly since no models exist
                ActionHandler.ReloadAllActions();

                return new CommandResult
                {
                    Success = true,
                    Message = $"All models removed successfully."
                };
            }
            catch (Exception ex)
            {
                return new CommandResult
                {
                    Success = false,
                    Message = $"Failed to remove all models. Error: {ex.Message}"
                };
            }
        }

        private static string GetModelName(string modelText)
        {
            // Extract name from "DEFINE MODEL ModelName (TYPE OBJECT)"
            var match = Regex.Match(modelText, @"DEFINE\s+MODEL\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value;
            return null;
        }

        private static void CompileModels()
        {
            foreach (var script in CompiledModelScripts.Values)
            {
            }
        }
        
        
        /// <summary>
        /// Inside ModelHandler this nested type hides the namespace-level ModelParseResult, so
        /// TryParseModel returns the nested one.
        /// </summary>
        public class ModelParseResult
        {
            public bool Success { get; set; }
            public ModelProvider ParsedModel { get; set; }
            public List<string> Errors { get; set; } = new List<string>();

            public ModelParseResult()
            {
                Success = false;
            }
        }
    }
    
    /// <summary>
    /// Carries the name of the model that could not be resolved, so callers need not parse the
    /// message.
    /// </summary>
    public class ModelNotFoundException : Exception
    {
        public string ModelName { get; }

        public ModelNotFoundException(string modelName, string message) : base(message)
        {
            ModelName = modelName;
        }

        public ModelNotFoundException(string modelName, string message, Exception innerException) 
            : base(message, innerException)
        {
            ModelName = modelName;
        }
    }

    public class ModelAddResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<string> Errors { get; set; } = new List<string>();

        public ModelAddResult()
        {
        }
    }

    public class ModelParseResult
    {
        public bool Success { get; set; }
        public ModelProvider ParsedModel { get; set; }
        public List<string> Errors { get; set; } = new List<string>();

        public ModelParseResult()
        {
            Success = false;
        }
    }

    public class ModelFetchDefinition
    {
        public string ModelName { get; set; }
        public string ConnectionName { get; set; }
        public string TableName { get; set; }
        public string Columns { get; set; } = "*";
        public string OrderBy { get; set; } = "";
        public string Limit { get; set; } = "";
        public string Condition { get; set; } = "";
        
        // Human-readable function name
        public string FunctionName => $"Fetch_{ModelName}_{TableName}";
    }
}

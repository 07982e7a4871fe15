using TalroTix.Helpers;
using TalroTix.Station;
using TalroTix.LOT;

namespace TalroTix.Models
{
    /// <summary>
    /// Extracts model and action names from LOT code and validates dependencies
    /// </summary>
    public static class DependencyExtractor
    {
        /// <summary>
        /// Extracts the model name from "DEFINE MODEL {name} ..." statement
        /// </summary>
        public static string? ExtractModelName(string modelText)
        {
            if (string.IsNullOrWhiteSpace(modelText))
                return null;

            // Only the first DEFINE MODEL match is used; \w+ stops at the first non-word
            // character, so names are letters, digits and underscores.
            var match = System.Text.RegularExpressions.Regex.Match(modelText, @"DEFINE\s+MODEL\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Extracts the parent model name from "FROM {parentName}" statement
        /// </summary>
        public static string? ExtractParentModelName(string modelText)
        {
            if (string.IsNullOrWhiteSpace(modelText))
                return null;

            // Matches the first FROM anywhere in the text other than FETCH FROM, not only one
            // following the DEFINE MODEL header.
            var match = System.Text.RegularExpressions.Regex.Match(modelText, @"(?<!FETCH\s+)\bFROM\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Extracts the action name from "DEFINE ACTION {name} ..." statement
        /// </summary>
        public static string? ExtractActionName(string actionText)
        {
            if (string.IsNullOrWhiteSpace(actionText))
                return null;

            var match = System.Text.RegularExpressions.Regex.Match(actionText, @"DEFINE\s+ACTION\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Extracts all model names referenced in action code (e.g., "PUBLISH MODEL {name}", "GET MODEL {name}")
        /// </summary>
        public static List<string> ExtractReferencedModels(string actionText)
        {
            if (string.IsNullOrWhiteSpace(actionText))
                return new List<string>();

            // Case-sensitive set: "Foo" and "foo" are kept as two separate references, whereas
            // callable actions below ignore case.
            var models = new HashSet<string>();

            // Match "PUBLISH MODEL {modelName}"
            var publishMatches = System.Text.RegularExpressions.Regex.Matches(actionText, @"\bPUBLISH\s+MODEL\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match match in publishMatches)
            {
                if (match.Success && match.Groups.Count > 1)
                {
                    models.Add(match.Groups[1].Value);
                }
            }

            // Match "GET MODEL {modelName}"
            var getMatches = System.Text.RegularExpressions.Regex.Matches(actionText, @"\bGET\s+MODEL\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match match in getMatches)
            {
                if (match.Success && match.Groups.Count > 1)
                {
                    models.Add(match.Groups[1].Value);
                }
            }

            // Order follows set enumeration and is not guaranteed to follow appearance in the
            // text.
            return models.ToList();
        }

        /// <summary>
        /// Extracts the names of callable actions referenced from other action definitions.
        /// Callable usages are identified by the public "CALL ACTION {actionName}" syntax.
        /// </summary>
        public static List<string> ExtractReferencedCallableActions(string actionText)
        {
            if (string.IsNullOrWhiteSpace(actionText))
                return new List<string>();

            // Duplicate calls differing only in case collapse to the spelling seen first.
            var callableActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var callMatches = System.Text.RegularExpressions.Regex.Matches(actionText, @"\bCALL\s+ACTION\s+""?(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match match in callMatches)
            {
                if (match.Success && match.Groups.Count > 1)
                {
                    callableActions.Add(match.Groups[1].Value);
                }
            }

            return callableActions.ToList();
        }

        /// <summary>
        /// Gets the models that a model depends on. Only the parent model (FROM) is tracked.
        /// </summary>
        public static List<string> GetModelDependencies(string modelText)
        {
            // At most one dependency, since only the first FROM is extracted.
            var dependencies = new List<string>();

            var parentName = ExtractParentModelName(modelText);
            if (!string.IsNullOrWhiteSpace(parentName))
            {
                dependencies.Add(parentName);
            }

            return dependencies;
        }

        /// <summary>
        /// Gets the models that an action depends on (extracted from action code)
        /// </summary>
        public static List<string> GetActionDependencies(string actionText)
        {
            return ExtractReferencedModels(actionText);
        }

        /// <summary>
        /// Checks if all model dependencies are satisfied (all parent models exist in the list)
        /// </summary>
        public static bool AreModelDependenciesSatisfied(string modelText, List<ModelProvider> availableModels)
        {
            var dependencies = GetModelDependencies(modelText);
            if (!dependencies.Any())
                return true; // No dependencies, always satisfied

            // Name matching is case-sensitive, so a FROM name that differs in case from an
            // existing model reports as missing.
            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
            return dependencies.All(dep => availableModelNames.Contains(dep));
        }

        /// <summary>
        /// Checks if all action dependencies are satisfied (all referenced models exist)
        /// </summary>
        public static bool AreActionDependenciesSatisfied(string actionText, List<ModelProvider> availableModels)
        {
            var dependencies = GetActionDependencies(actionText);
            if (!dependencies.Any())
                return true; // No model dependencies, always satisfied

            // A model referenced by both PUBLISH and GET counts once, since extraction
            // deduplicates.
            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
            return dependencies.All(dep => availableModelNames.Contains(dep));
        }

        /// <summary>
        /// Gets a list of missing model dependencies for better error messages
        /// </summary>
        public static List<string> GetMissingModelDependencies(string modelText, List<ModelProvider> availableModels)
        {
            var dependencies = GetModelDependencies(modelText);
            if (!dependencies.Any())
                return new List<string>();

            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
            // Returns the same names that made AreModelDependenciesSatisfied return false; an
            // empty list means satisfied.
            return dependencies.Where(dep => !availableModelNames.Contains(dep)).ToList();
        }

        /// <summary>
        /// Gets a list of missing action dependencies for better error messages
        /// </summary>
        public static List<string> GetMissingActionDependencies(string actionText, List<ModelProvider> availableModels)
        {
            var dependencies = GetActionDependencies(actionText);
            if (!dependencies.Any())
                return new List<string>();

            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
            return dependencies.Where(dep => !availableModelNames.Contains(dep)).ToList();
        }
    }
}

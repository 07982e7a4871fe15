using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Models
{
    /// <summary>
    /// Topologically sorts models by their dependencies to ensure data flow models
    /// are processed before models that depend on their outputs.
    /// Uses Kahn's algorithm for efficient topological sorting.
    /// </summary>
    public static class TopologicalSorter
    {
        /// <summary>
        /// Sorts model texts by their dependencies using Kahn's algorithm.
        /// Models with no dependencies come first, then models that depend on them, etc.
        /// </summary>
        /// <param name="modelTexts">List of model JSON texts to sort</param>
        /// <returns>Sorted list of model JSON texts</returns>
        public static List<string> SortModelsByDependencies(List<string> modelTexts)
        {
            // A null or empty list yields a new empty list, never null.
            if (modelTexts == null || modelTexts.Count == 0)
                return new List<string>();

            // Build dependency graph
            var nodeMap = new Dictionary<string, DependencyNode>();
            var modelTextMap = new Dictionary<string, string>();

            // Parse all models and build nodes
            foreach (var modelText in modelTexts)
            {
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                if (string.IsNullOrWhiteSpace(modelName))
                    continue;

                var dependencies = DependencyExtractor.GetModelDependencies(modelText);

                var node = new DependencyNode
                {
                    Name = modelName,
                    ItemText = modelText,
                    Dependencies = dependencies
                };

                // When two texts share a model name, the later one replaces the earlier in the
                // graph, and the earlier text only comes back through the fallback pass at the
                // end.
                nodeMap[modelName] = node;
                modelTextMap[modelName] = modelText;
            }

            // Calculate in-degree (number of dependencies) for each node
            foreach (var node in nodeMap.Values)
            {
                foreach (var dependency in node.Dependencies)
                {
                    // Only dependencies named in this batch constrain the order; a name outside
                    // the batch is treated as already defined and adds no in-degree.
                    if (nodeMap.ContainsKey(dependency))
                    {
                        // This node depends on another model that exists and will be included
                        node.InDegree++;
                    }
                    // If dependency doesn't exist in modelTexts, it's a dependency
                    // on an already-defined model, so we don't count it
                }
            }

            // Kahn's algorithm: Process nodes with no dependencies first
            var sortedTexts = new List<string>();
            // Example: A has no dependencies, B depends on A, and C depends on B and X, where X is
            // not in the batch. The in-degrees are 0, 1 and 1, so the order is A, B, C.
            var queue = new Queue<DependencyNode>();

            // Add all nodes with in-degree 0 (no dependencies) to the queue
            foreach (var node in nodeMap.Values.Where(n => n.InDegree == 0))
            {
                queue.Enqueue(node);
            }

            // Process the queue
            while (queue.Count > 0)
            {
                var currentNode = queue.Dequeue();
                sortedTexts.Add(currentNode.ItemText);

                // For each node that depends on the current node, decrease its in-degree
                foreach (var otherNode in nodeMap.Values)
                {
                    // The release is by name, so a node becomes ready only after every in-batch
                    // model it names has been dequeued.
                    if (otherNode.Dependencies.Contains(currentNode.Name))
                    {
                        otherNode.InDegree--;

                        // If in-degree becomes 0, all dependencies are satisfied
                        if (otherNode.InDegree == 0)
                        {
                            queue.Enqueue(otherNode);
                        }
                    }
                }
            }

            // Add any remaining models (circular dependencies or unnamed models) as fallback
            foreach (var modelText in modelTexts)
            {
                // Anything still unplaced, such as members of a cycle or unnamed texts, keeps its
                // input order. Texts are matched by equality, so identical texts are emitted once.
                if (!sortedTexts.Contains(modelText))
                {
                    sortedTexts.Add(modelText);
                }
            }

            return sortedTexts;
        }

        /// <summary>
        /// Sorts action texts so actions referenced as callables by other actions
        /// are emitted first, independent of display-name ordering.
        /// Existing model-name dependencies remain a hard constraint.
        /// </summary>
        public static List<string> SortActionsByDependencies(List<string> actionTexts, List<LOT.ModelProvider> availableModels)
        {
            if (actionTexts == null || actionTexts.Count == 0)
                return new List<string>();

            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();

            var eligibleActions = new List<string>();
            var deferredActions = new List<string>();

            foreach (var actionText in actionTexts)
            {
                var dependencies = DependencyExtractor.GetActionDependencies(actionText);
                // An action with no dependencies is eligible, because All over an empty set is
                // true.
                var allDependenciesAvailable = dependencies.All(dep => availableModelNames.Contains(dep));

                if (allDependenciesAvailable)
                    eligibleActions.Add(actionText);
                else
                    deferredActions.Add(actionText);
            }

            var orderedEligibleActions = OrderActionsByCallableDependencies(eligibleActions);
            var sortedTexts = new List<string>(orderedEligibleActions.Count + deferredActions.Count);
            sortedTexts.AddRange(orderedEligibleActions);
            // Deferred actions keep their input order and are not reordered by callable
            // references.
            sortedTexts.AddRange(deferredActions);

            return sortedTexts;
        }

        /// <summary>
        /// When there are zero or one actions, the same list instance is returned.
        /// </summary>
        private static List<string> OrderActionsByCallableDependencies(List<string> actionTexts)
        {
            if (actionTexts == null || actionTexts.Count <= 1)
                return actionTexts ?? new List<string>();

            // Action names match case-insensitively. For duplicate names only the first index is
            // registered, but any emitted action with that name releases its dependents.
            var actionNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var actionNames = new string[actionTexts.Count];
            var dependenciesByIndex = new List<HashSet<string>>(actionTexts.Count);

            for (int i = 0; i < actionTexts.Count; i++)
            {
                var actionName = DependencyExtractor.ExtractActionName(actionTexts[i]);
                actionNames[i] = actionName;

                if (!string.IsNullOrWhiteSpace(actionName) && !actionNameToIndex.ContainsKey(actionName))
                    actionNameToIndex[actionName] = i;

                // A set is used so a callee referenced several times counts once. This matches the
                // single decrement made when that name is emitted.
                dependenciesByIndex.Add(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            for (int i = 0; i < actionTexts.Count; i++)
            {
                var referencedActions = DependencyExtractor.ExtractReferencedCallableActions(actionTexts[i]);
                foreach (var referencedAction in referencedActions)
                {
                    if (string.IsNullOrWhiteSpace(referencedAction))
                        continue;

                    // References to actions outside this list add no constraint. This covers
                    // deferred actions, so an eligible caller is never held back by them.
                    if (!actionNameToIndex.ContainsKey(referencedAction))
                        continue;

                    // A self-reference is skipped; otherwise the action could never reach zero
                    // in-degree and would end up in the trailing fallback.
                    if (string.Equals(referencedAction, actionNames[i], StringComparison.OrdinalIgnoreCase))
                        continue;

                    dependenciesByIndex[i].Add(referencedAction);
                }
            }

            var inDegree = new int[actionTexts.Count];
            for (int i = 0; i < actionTexts.Count; i++)
                inDegree[i] = dependenciesByIndex[i].Count;

            var queue = new Queue<int>();
            for (int i = 0; i < actionTexts.Count; i++)
            {
                if (inDegree[i] == 0)
                    queue.Enqueue(i);
            }

            var ordered = new List<string>(actionTexts.Count);
            var emitted = new bool[actionTexts.Count];

            while (queue.Count > 0)
            {
                var currentIndex = queue.Dequeue();
                ordered.Add(actionTexts[currentIndex]);
                emitted[currentIndex] = true;

                var currentName = actionNames[currentIndex];
                // An unnamed action cannot be referenced, so it releases no one.
                if (string.IsNullOrWhiteSpace(currentName))
                    continue;

                for (int i = 0; i < actionTexts.Count; i++)
                {
                    if (emitted[i])
                        continue;

                    if (!dependenciesByIndex[i].Contains(currentName))
                        continue;

                    inDegree[i]--;
                    if (inDegree[i] == 0)
                        queue.Enqueue(i);
                }
            }

            // Preserve all actions even if circular cross-references exist.
            for (int i = 0; i < actionTexts.Count; i++)
            {
                // Actions left over from a callable cycle are appended in input order after all
                // resolvable ones.
                if (!emitted[i])
                    ordered.Add(actionTexts[i]);
            }

            return ordered;
        }

        /// <summary>
        /// Sorts models topologically, with circular dependency reporting
        /// </summary>
        /// <param name="modelTexts">List of model JSON texts to sort</param>
        /// <returns>Tuple of (sorted texts, circular dependency errors)</returns>
        public static (List<string> sortedTexts, List<string> circularDependencyErrors) SortModelsWithCircularDetection(List<string> modelTexts)
        {
            if (modelTexts == null || modelTexts.Count == 0)
                return (new List<string>(), new List<string>());

            // Build dependency graph
            var nodeMap = new Dictionary<string, DependencyNode>();
            var modelTextMap = new Dictionary<string, string>();

            foreach (var modelText in modelTexts)
            {
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                if (string.IsNullOrWhiteSpace(modelName))
                    continue;

                var dependencies = DependencyExtractor.GetModelDependencies(modelText);

                var node = new DependencyNode
                {
                    Name = modelName,
                    ItemText = modelText,
                    Dependencies = dependencies
                };

                nodeMap[modelName] = node;
                modelTextMap[modelName] = modelText;
            }

            // Garante que todos os nós sejam rastreados no dicionário de in-degree
            var inDegree = new Dictionary<string, int>();
            foreach (var node in nodeMap.Values)
            {
                inDegree[node.Name] = 0;
            }

            // Calculate in-degree for each node
            foreach (var node in nodeMap.Values)
            {
                foreach (var dependency in node.Dependencies)
                {
                    if (nodeMap.ContainsKey(dependency))
                        inDegree[node.Name]++;
                }
            }

            // Kahn's algorithm
            var sortedTexts = new List<string>();
            var queue = new Queue<string>();
            var processedNodes = new HashSet<string>();

            // Every named node has an entry from the loop above, so this seeds all nodes whose
            // in-batch dependencies are zero.
            foreach (var kvp in inDegree.Where(kvp => kvp.Value == 0))
            {
                queue.Enqueue(kvp.Key);
            }

            while (queue.Count > 0)
            {
                var nodeName = queue.Dequeue();
                var node = nodeMap[nodeName];
                sortedTexts.Add(node.ItemText);
                processedNodes.Add(nodeName);

                // Update in-degree for dependent nodes
                foreach (var otherNode in nodeMap.Values)
                {
                    if (otherNode.Dependencies.Contains(nodeName))
                    {
                        inDegree[otherNode.Name]--;
                        if (inDegree[otherNode.Name] == 0)
                        {
                            queue.Enqueue(otherNode.Name);
                        }
                    }
                }
            }

            // Identify which models failed due to circular dependencies
            var circularErrors = new List<string>();

            foreach (var modelText in modelTexts)
            {
                // The name is extracted again so each input text can be classified.
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                // A text whose name was processed matches neither branch. When names repeat, only
                // the text that won the node appears in the result.
                if (!string.IsNullOrWhiteSpace(modelName) && !processedNodes.Contains(modelName) && nodeMap.ContainsKey(modelName))
                {
                    circularErrors.Add(modelText);
                }
                else if (string.IsNullOrWhiteSpace(modelName) || !nodeMap.ContainsKey(modelName))
                {
                    // Model text without a name is kept at the end
                    if (!sortedTexts.Contains(modelText))
                    {
                        sortedTexts.Add(modelText);
                    }
                }
            }

            return (sortedTexts, circularErrors);
        }

        private class DependencyNode
        {
            public string Name { get; set; }
            public string ItemText { get; set; }
            public int InDegree { get; set; }
            public List<string> Dependencies { get; set; } = new List<string>();
        }
    }
}

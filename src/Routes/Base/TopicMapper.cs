using TalroTix.Station;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Routes.Base
{
    public static class TopicMapper
    {
        /// <summary>
        /// Maps a topic with dynamic placeholders based on the actual source topic
        /// </summary>
        /// <param name="sourceTopic">The configured source topic with wildcards (e.g., "Query/+/RestartEvent")</param>
        /// <param name="destinationTopic">The configured destination topic with wildcards (e.g., "Query/+/RestartEvent/Result")</param>
        /// <param name="actualSourceTopic">The actual received topic (e.g., "Query/Docker/RestartEvent")</param>
        /// <returns>The mapped destination topic with actual values</returns>
        public static string MapTopic(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            // Null or empty configured topics skip mapping and return the destination unchanged,
            // which may itself be null or empty.
            if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
            {
                return destinationTopic;
            }

            // Any exception here, including a null actualSourceTopic failing at Split, is logged
            // and falls back to the unmapped destination.
            try
            {
                // If there are no wildcards in destination, return as-is
                if (!destinationTopic.Contains("+"))
                {
                    return destinationTopic;
                }

                // If there are no wildcards in source, there is nothing to fill in
                if (!sourceTopic.Contains("+"))
                {
                    return destinationTopic;
                }

                // Split the topics into parts
                var sourceParts = sourceTopic.Split('/');
                var destinationParts = destinationTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Collect the positions of the source wildcards
                var sourceWildcardIndices = new List<int>();
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    if (sourceParts[i] == "+")
                    {
                        sourceWildcardIndices.Add(i);
                    }
                }

                var resultParts = new List<string>();
                
                // Destination placeholders consume source wildcards strictly left to right. For
                // source "Query/+/RestartEvent", destination "Query/+/RestartEvent/Result" and
                // actual "Query/Docker/RestartEvent", the wildcard at index 1 yields "Docker",
                // giving "Query/Docker/RestartEvent/Result".
                for (int i = 0; i < destinationParts.Length; i++)
                {
                    if (destinationParts[i] == "+")
                    {
                        // This is a wildcard placeholder in destination
                        // Use the actual value at the next unused source wildcard position
                        int actualValueIndex = sourceWildcardIndices.Count > 0 ? sourceWildcardIndices[0] : -1;
                        // When source wildcards run out, or the actual topic is too short to hold
                        // that index, the placeholder is kept as '+'.
                        if (actualValueIndex >= 0 && actualValueIndex < actualParts.Length)
                        {
                            resultParts.Add(actualParts[actualValueIndex]);
                            // Removing the used index lets the next destination '+' take the next
                            // source wildcard's value.
                            sourceWildcardIndices.RemoveAt(0);
                        }
                        else
                        {
                            resultParts.Add("+"); // Keep placeholder if no actual value
                        }
                    }
                    else
                    {
                        // This is a literal part in destination, keep it as-is
                        resultParts.Add(destinationParts[i]);
                    }
                }

                return string.Join("/", resultParts);
            }
            catch (Exception ex)
            {
                // Blocks on the async logger because this method is synchronous.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "TopicMapper", "MapTopic", $"Error mapping topic: {ex.Message}. Source: '{sourceTopic}', Destination: '{destinationTopic}', Actual: '{actualSourceTopic}'").Wait();
                return destinationTopic; // Return original if mapping fails
            }
        }

        /// <summary>
        /// Alternative mapping method that preserves structure differences between source and destination
        /// This handles cases where source and destination have different numbers of wildcards
        /// </summary>
        public static string MapTopicWithMultipleWildcards(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            // Same guard as MapTopic; unlike it, a source without wildcards is not
            // short-circuited, but the loop below then does nothing.
            if (string.IsNullOrEmpty(sourceTopic) || string.IsNullOrEmpty(destinationTopic))
            {
                return destinationTopic;
            }

            try
            {
                // If there are no wildcards in destination, return as-is
                if (!destinationTopic.Contains("+"))
                {
                    return destinationTopic;
                }

                var sourceParts = sourceTopic.Split('/');
                var destinationParts = destinationTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Create mapping from source wildcards to actual values
                var sourceWildcardIndices = new List<int>();
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    if (sourceParts[i] == "+")
                    {
                        sourceWildcardIndices.Add(i);
                    }
                }

                // Create mapping from destination wildcards
                var destWildcardIndices = new List<int>();
                for (int i = 0; i < destinationParts.Length; i++)
                {
                    if (destinationParts[i] == "+")
                    {
                        destWildcardIndices.Add(i);
                    }
                }

                // Build result by replacing wildcards in destination with corresponding actual values
                var result = new List<string>(destinationParts);
                int sourceWildcardIndex = 0;

                // Stops once source wildcards are exhausted, so any remaining destination '+'
                // segments stay literal.
                for (int i = 0; i < result.Count && sourceWildcardIndex < sourceWildcardIndices.Count; i++)
                {
                    if (result[i] == "+")
                    {
                        int actualValueIndex = sourceWildcardIndices[sourceWildcardIndex];
                        // If the actual topic is too short, the source wildcard is not consumed
                        // and the next destination '+' tries the same index again.
                        if (actualValueIndex < actualParts.Length)
                        {
                            result[i] = actualParts[actualValueIndex];
                            sourceWildcardIndex++;
                        }
                    }
                }

                return string.Join("/", result);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "TopicMapper", "MapTopicWithMultipleWildcards", $"Error mapping topic with multiple wildcards: {ex.Message}").Wait();
                return destinationTopic;
            }
        }

        /// <summary>
        /// Example usage method showing how the mapping works
        /// </summary>
        public static Dictionary<string, string> GetMappingExamples()
        {
            // Keys describe the inputs and values the expected MapTopic results. In example 4 the
            // destination has no '+', so the captured "Docker" is dropped.
            return new Dictionary<string, string>
            {
                // Example 1: Single wildcard mapping
                ["Source: Query/+/RestartEvent, Dest: Query/+/RestartEvent/Result, Actual: Query/Docker/RestartEvent"] 
                    = "Query/Docker/RestartEvent/Result",
                
                // Example 2: Multiple wildcards
                ["Source: Query/+/+/HealthEvent, Dest: Query/+/+/HealthEvent/Result, Actual: Query/Docker/Production/HealthEvent"]
                    = "Query/Docker/Production/HealthEvent/Result",
                
                // Example 3: Different structure
                ["Source: Sensors/+/+/data, Dest: Sensors/+/+/data/processed, Actual: Sensors/BuildingA/Floor1/data"]
                    = "Sensors/BuildingA/Floor1/data/processed",
                
                // Example 4: Wildcard at different positions
                ["Source: Query/+/RestartEvent, Dest: Query/RestartEvent/Result, Actual: Query/Docker/RestartEvent"]
                    = "Query/RestartEvent/Result" // Note: wildcard removed in this case
            };
        }

        /// <summary>
        /// Validates if a topic mapping is logically consistent
        /// </summary>
        public static bool IsValidMapping(string sourceTopic, string destinationTopic, string actualSourceTopic)
        {
            // The destination is not checked; only the source pattern against the received topic.
            try
            {
                var sourceParts = sourceTopic.Split('/');
                var actualParts = actualSourceTopic.Split('/');

                // Check if source and actual have same number of parts
                if (sourceParts.Length != actualParts.Length)
                {
                    return false;
                }

                // Check if all non-wildcard parts match
                for (int i = 0; i < sourceParts.Length; i++)
                {
                    // Comparison is ordinal and case-sensitive; empty segments from leading,
                    // trailing or doubled '/' must match exactly as well.
                    if (sourceParts[i] != "+" && sourceParts[i] != actualParts[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                // A null source or actual topic makes Split throw, and that is reported as an
                // invalid mapping.
                return false;
            }
        }
    }
}

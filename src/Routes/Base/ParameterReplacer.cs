using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Station;

namespace TalroTix.Routes.Base
{
    /// <summary>
    /// Fills {name} placeholders of route event queries, topics and bodies, and turns the "clean"
    /// JSON written in LOT (unquoted names and values, optional CLEAN: prefix) into proper JSON.
    /// </summary>
    public static class ParameterReplacer
    {
        /// <summary>
        /// The parameters every route event gets from an incoming message: the payload (also as
        /// value, payload.json and value.json) and the topic (also as source_topic). Entries of
        /// additionalParameters are added on top and win over the standard ones.
        /// </summary>
        public static Dictionary<string, object> CreateStandardParameters(string payload, string topic, Dictionary<string, object> additionalParameters = null)
        {
            var parameters = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["value"] = payload,
                ["payload.json"] = payload,
                ["value.json"] = payload,
                ["topic"] = topic,
                ["source_topic"] = topic
            };

            if (additionalParameters != null)
            {
                foreach (var parameter in additionalParameters)
                {
                    parameters[parameter.Key] = parameter.Value;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Replaces each {name} in text with the value of the parameter of that name; placeholders
        /// without a parameter are left as they are. A null value becomes an empty string.
        /// </summary>
        public static string ReplaceParameters(string text, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrEmpty(text) || parameters == null)
                return text;

            var result = text;
            foreach (var parameter in parameters)
            {
                result = result.Replace("{" + parameter.Key + "}", parameter.Value?.ToString() ?? string.Empty);
            }

            return result;
        }

        public static string ConvertCleanJsonToProperJson(string cleanJson)
        {
            if (string.IsNullOrEmpty(cleanJson))
                return "{}";

            try
            {
                // Handle clean JSON format from CLEAN: prefix - be very careful with this
                if (cleanJson.StartsWith("CLEAN:"))
                {
                    cleanJson = cleanJson.Substring(6).Trim();
                }
                
                // This is critical - ensure we're working with the exact JSON structure
                // Do NOT modify the JSON structure, only add quotes around property names and string values
                
                var result = cleanJson;
                
                // Step 1: Add quotes around property names (preserve everything else)
                result = AddQuotesToPropertyNames(result);
                
                // Step 2: Add quotes around string values (preserve arrays, objects, and booleans)
                result = QuoteStringValues(result);
                
                // Step 3: Handle nested structures carefully - do not disrupt arrays or objects
                result = ProcessNestedStructures(result);
                
                // Validate the result
                try
                {
                    JsonConvert.DeserializeObject<JObject>(result);
                }
                catch (JsonReaderException ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ParameterReplacer", "ConvertCleanJsonToProperJson", 
                        $"JSON validation failed: {ex.Message}. Result: {result}").Wait();
                    
                    // Try fallback approach - minimal processing
                    result = FallbackConversion(cleanJson);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ParameterReplacer", "ConvertCleanJsonToProperJson", 
                    $"Error converting clean JSON: {ex.Message}").Wait();
                return "{}";
            }
        }
        
        private static string AddQuotesToPropertyNames(string input)
        {
            // Add quotes around property names (before colon)
            return System.Text.RegularExpressions.Regex.Replace(input, @"(?<=(?:^|[{,])\s*)(\w+):", @"""$1"":");
        }
        
        private static string QuoteStringValues(string input)
        {
            // First, handle single-quoted strings
            var result = System.Text.RegularExpressions.Regex.Replace(input, @":\s*'([^']+)'(?=\s*,|\s*[}\]])", @": ""$1""");
            
            // Then handle unquoted string values (but be more selective)
            result = System.Text.RegularExpressions.Regex.Replace(result, @":\s*([a-zA-Z][a-zA-Z0-9\/\-_\.]+)(?=\s*,|\s*[}\]])", match =>
            {
                var value = match.Groups[1].Value;
                
                // Skip if it's already an object or array (starts with { or [)
                if (value.StartsWith("{") && value.EndsWith("}"))
                    return match.Value;
                
                // Skip if it's a boolean, null or number
                if (value == "true" || value == "false" || value == "null")
                    return match.Value;
                
                if (double.TryParse(value, out _))
                    return match.Value;
                
                // Quote it as a string
                return $": \"{value}\"";
            });
            
            return result;
        }
        
        private static string ProcessNestedStructures(string input)
        {
            // Process array notation - handle complex nested structures
            var result = System.Text.RegularExpressions.Regex.Replace(input, @"\[([^\]]*)\]", match =>
            {
                var arrayContent = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(arrayContent))
                    return "[]";
                
                // Split by comma, but be careful with nested structures
                var elements = SplitArrayElements(arrayContent);
                var processedElements = new List<string>();
                
                foreach (var element in elements)
                {
                    var trimmed = element.Trim();
                    if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
                    {
                        // Recursively process nested objects
                        var processedObject = ProcessNestedStructures(trimmed);
                        processedElements.Add(processedObject);
                    }
                    else if (trimmed.StartsWith("'") && trimmed.EndsWith("'"))
                    {
                        processedElements.Add($"\"{trimmed.Substring(1, trimmed.Length - 2)}\"");
                    }
                    else if (trimmed.StartsWith("\"") || trimmed == "true" || trimmed == "false" || trimmed == "null" || double.TryParse(trimmed, out _))
                    {
                        // Already a valid JSON value, keep it
                        processedElements.Add(trimmed);
                    }
                    else
                    {
                        // It's a value, quote it
                        processedElements.Add($"\"{trimmed}\"");
                    }
                }
                
                return $"[{string.Join(", ", processedElements)}]";
            });
            
            // Process object notation - handle nested objects in objects
            result = System.Text.RegularExpressions.Regex.Replace(result, @":\s*\{([^}]+)\}", match =>
            {
                var objectContent = match.Groups[1].Value;
                var processedInnerContent = ProcessNestedStructures(objectContent);
                return $": {{{processedInnerContent}}}";
            });
            
            return result;
        }
        
        private static List<string> SplitArrayElements(string arrayContent)
        {
            var elements = new List<string>();
            var current = "";
            var braceDepth = 0;
            var bracketDepth = 0;
            var inQuotes = false;
            var quoteChar = '\0';
            
            for (int i = 0; i < arrayContent.Length; i++)
            {
                var c = arrayContent[i];
                
                if (!inQuotes)
                {
                    if (c == '\'' || c == '"')
                    {
                        inQuotes = true;
                        quoteChar = c;
                    }
                    else if (c == '{')
                        braceDepth++;
                    else if (c == '}')
                        braceDepth--;
                    else if (c == '[')
                        bracketDepth++;
                    else if (c == ']')
                        bracketDepth--;
                }
                else
                {
                    if (c == quoteChar)
                    {
                        inQuotes = false;
                        quoteChar = '\0';
                    }
                }
                
                if (c == ',' && braceDepth == 0 && bracketDepth == 0 && !inQuotes)
                {
                    if (!string.IsNullOrWhiteSpace(current))
                        elements.Add(current.Trim());
                    current = "";
                }
                else
                {
                    current += c;
                }
            }
            
            if (!string.IsNullOrWhiteSpace(current))
                elements.Add(current.Trim());
            
            return elements;
        }
        
        private static string FallbackConversion(string cleanJson)
        {
            // Fallback: minimal processing that just adds quotes without complex structure handling
            var result = System.Text.RegularExpressions.Regex.Replace(cleanJson, @"(\w+):", @"""$1"":");
            return System.Text.RegularExpressions.Regex.Replace(result, @":\s*'([^']+)'(?=\s*,|\s*[}\]])", @": ""$1""");
        }
    }
}

/*
 * Sends HTML email over SMTP for named events and, when an event has a destination topic,
 * publishes a JSON success notice afterwards. Events are registered by name through AddEvent.
 * TriggerAsync, Store and the interval timers created in StartAsync all lead into
 * ExecuteEventAsync. ExecuteEventAsync builds a per-message config, fills subject, recipient and
 * template placeholders from the payload, sends through SendEmail and records the outcome on
 * Status. StartAsync creates timers only for scheduled events already added when it runs, and
 * StopAsync or RemoveEvent disposes them. GetEmailConfig builds the SMTP settings from a route's
 * SMTP_CONFIG entry.
 */
using System.Net;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Station;
using static TalroTix.LOT.ModelProvider;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Functional;

public class EmailRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
{
    private readonly EmailConfig _config;
    /// <summary>
    /// Makes repeated StartAsync or StopAsync calls return early instead of creating timers twice
    /// or logging twice.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Keyed by event name, so adding an event with an existing name replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    /// <summary>
    /// Holds at most one timer per event name, so RemoveEvent and StopAsync can find and dispose
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();

    public string Name { get; }
    /// <summary>
    /// Counts one success or error per attempted message, and is marked connected or disconnected
    /// by StartAsync and StopAsync.
    /// </summary>
    public RouteStatus Status { get; } = new RouteStatus(20);

    public EmailRouteClient(EmailConfig config, string name)
    {
        _config = config;
        Name = name;
    }

    public async Task TriggerAsync(string topic, string payload, string mappingName)
    {
        // An unknown mapping is only logged here, whereas calling ExecuteEventAsync directly with
        // an unknown name throws.
        if (_events.TryGetValue(mappingName, out var dbEvent))
        {
            // When triggered from MQTT, we may not know the subtopic at this level
            // It should be handled by route handler to extract and pass it
            var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
            // ExecuteEventAsync reads the keys payload, value and source_topic from this
            // dictionary, in that order of use.
            await ExecuteEventAsync(mappingName, parameters);
        }
        else
        {
            await Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                "EmailRouteClient",
                "TriggerAsync",
                $"Mapping '{mappingName}' not found in route '{Name}'"
            );
        }
    }
    
    // IStorableRoute implementation
    public void Store(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        // Store payload as email body or process based on event configuration
        var defaultEvent = _events.Values.FirstOrDefault();
        // With events registered, the payload goes through the event that the dictionary
        // enumerates first, and targetName does not choose one.
        if (defaultEvent != null)
        {
            var parameters = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["value"] = payload
            };
            // Blocks until the send finishes; a failure surfaces here wrapped in an
            // AggregateException by Wait.
            ExecuteEventAsync(defaultEvent.Name, parameters).Wait();
        }
        else
        {
            // Send email directly with payload as body
            var emailConfig = new EmailEventConfig
            {
                Subject = "Data from Calrorel",
                Recipient = _config.Username,
                TemplatePath = payload // treat payload as email body
            };
            
            // No template or placeholder processing happens on this path: the raw payload becomes
            // the HTML body, sent to and from the configured username.
            SendEmail(emailConfig.Recipient, emailConfig.Subject, emailConfig.TemplatePath, emailConfig.EmbeddedResources).Wait();
        }
    }

    /// <summary>
    /// Runs the whole send synchronously before returning, so the returned task is already complete
    /// and awaiting it adds no concurrency.
    /// </summary>
    public Task StoreAsync(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        Store(targetName, payload, fields);
        return Task.CompletedTask;
    }

    // IEventBasedRoute implementation
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        // This check sits outside the try, so an unknown event neither counts as an error on
        // Status nor gets logged.
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new Exception($"Event '{eventName}' not found in Email route '{Name}'");
        }

        try
        {
            // Precedence is payload, then value, then an empty JSON object. Scheduled timers pass
            // no parameters, so their messages always see "{}".
            var payload = parameters?.GetValueOrDefault("payload")?.ToString() ?? 
                         parameters?.GetValueOrDefault("value")?.ToString() ?? 
                         "{}";
                         
            // Prefer the event's email configuration, otherwise parse it from the query
            EmailEventConfig emailConfig;
            if (dbEvent.EmailConfig != null)
            {
                // A copy, since the subject and recipient are filled in below for this message only.
                var mapped = dbEvent.EmailConfig;
                // The embedded-resource list is shared with the stored config rather than
                // duplicated, which is harmless because it is only read below.
                emailConfig = new EmailEventConfig { Name = mapped.Name, TemplatePath = mapped.TemplatePath, Subject = mapped.Subject, Recipient = mapped.Recipient, EmbeddedResources = mapped.EmbeddedResources };
            }
            else
            {
                // Fallback to parsing from query (backward compatibility)
                emailConfig = ParseEmailEventQuery(dbEvent.Query, payload);
            }
            
            // Replace parameters in subject and recipient
            var replacements = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["value"] = payload,
                ["value.json"] = payload,
                ["payload.json"] = payload
            };
            
            // Applies to both branches; for query-parsed configs this is a second pass over text
            // ParseEmailEventQuery already filled.
            emailConfig.Subject = ParameterReplacer.ReplaceParameters(emailConfig.Subject, replacements);
            emailConfig.Recipient = ParameterReplacer.ReplaceParameters(emailConfig.Recipient, replacements);
            
            // Load and process email template
            string emailBody;
            // A template path that is empty or does not exist on disk makes the payload itself the
            // body, with no error.
            if (!string.IsNullOrEmpty(emailConfig.TemplatePath) && File.Exists(emailConfig.TemplatePath))
            {
                var template = File.ReadAllText(emailConfig.TemplatePath);
                emailBody = ReplacePlaceholders(template, payload);
            }
            else
            {
                emailBody = payload;
            }
            
            // Send email
            await SendEmail(emailConfig.Recipient, emailConfig.Subject, emailBody, emailConfig.EmbeddedResources);
            
            // Recorded before publishing, and PublishToTopic catches its own failures, so a failed
            // notice never turns a sent email into an error.
            Status.RecordSuccess();
            
            // Publish success to destination topic if configured
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                // Without a source_topic parameter, for example on scheduled runs, the subtopic
                // passed to the mapper is an empty string.
                var subtopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                var realDestination = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, subtopic);
                // The timestamp is UTC with milliseconds and a literal Z, for example
                // 2000-01-01T12:00:00.000Z.
                var successPayload = JsonConvert.SerializeObject(new {
                    success = true,
                    event_name = eventName,
                    recipient = emailConfig.Recipient,
                    subject = emailConfig.Subject,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                
                await PublishToTopic(realDestination, successPayload);
            }
        }
        catch (Exception ex)
        {
            // Every failure after the event lookup is counted and logged before being rethrown, so
            // callers still see the exception.
            Status.RecordError();
            
            await Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "EmailRouteClient",
                "ExecuteEventAsync",
                $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}"
            );
            
            throw;
        }
    }

    public IEnumerable<DatabaseEvent> GetEvents()
    {
        return _events.Values;
    }

    public void AddEvent(DatabaseEvent dbEvent)
    {
        // No timer is created here; a scheduled event added after StartAsync stays unscheduled
        // until the route is stopped and started again.
        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        // A timer is disposed only when the event itself existed in the dictionary.
        if (_events.Remove(eventName))
        {
            // Stop any scheduled timer for this event
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }
    }
    
    public async Task StartAsync()
    {
        if (_isRunning) return;
                _isRunning = true;
        // No network connection is opened here; SendEmail creates a fresh SMTP client for each
        // message.
        Status.RecordConnected();
        
        // Setup scheduled events
        foreach (var kvp in _events)
        {
            var eventName = kvp.Key;
            var dbEvent = kvp.Value;
            
            // Only Scheduled events with a schedule string that parses to a positive number of
            // seconds get a timer.
            if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
            {
                var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                if (intervalSeconds > 0)
                {
                    // Due time is zero, so the first send happens immediately and then repeats
                    // every interval; "2 minutes" gives 120 seconds. Thread-pool timers do not
                    // wait for a previous callback, so a send that outlasts the interval runs
                    // alongside the next.
                    var timer = new Timer(async _ => 
                    {
                        try
                        {
                            // The callback is an async lambda with no caller to observe it, so
                            // this catch keeps exceptions from escaping onto the thread pool.
                            await ExecuteEventAsync(eventName);
                        }
                        catch (Exception)
                        {
                            // Failures are logged by ExecuteEventAsync
                        }
                    }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));
                    
                    _scheduledTimers[eventName] = timer;
                }
            }
        }
        
        await Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            "EmailRouteClient",
            "StartAsync",
            $"Started event-based Email route '{Name}'"
        );
    }

    public async Task StopAsync()
    {
        if (!_isRunning) return;
        _isRunning = false;
        Status.RecordDisconnected();
        
        // Stop all scheduled timers
        foreach (var timer in _scheduledTimers.Values)
        {
            timer?.Dispose();
        }
        // Clearing after disposal means a later StartAsync rebuilds the timers from the current
        // event list.
        _scheduledTimers.Clear();

        await Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            "EmailRouteClient",
            "StopAsync",
            $"Stopped event-based Email route '{Name}'"
        );
    }

    // Private helper methods
    private EmailEventConfig ParseEmailEventQuery(string query, string payload)
    {
        // Expects the keys template_path, subject, to and optionally embedded_resources; any
        // failure is rethrown as a plain Exception carrying only the inner message.
        try
        {
            // Handle malformed JSON in query: {template_path: email_1_event.html, subject: ..., to: xxx}
            // Convert to proper JSON format
            var cleanQuery = query;
            
            // If query is in CLEAN: format, convert it
            if (query.StartsWith("CLEAN:"))
            {
                // Only queries starting with CLEAN: are converted first; every other query must
                // already be valid JSON.
                cleanQuery = ParameterReplacer.ConvertCleanJsonToProperJson(query);
            }
            
            // Parse the JSON
            var json = JsonConvert.DeserializeObject<JObject>(cleanQuery);
            
            // Keys missing from the JSON leave the matching properties null.
            var config = new EmailEventConfig
            {
                TemplatePath = json.GetValue("template_path")?.ToString(),
                Subject = json.GetValue("subject")?.ToString(),
                Recipient = json.GetValue("to")?.ToString(),
                EmbeddedResources = new List<string>()
            };

            // Parse embedded resources
            if (json.ContainsKey("embedded_resources"))
            {
                // An embedded_resources value that is not an array is ignored, leaving the list
                // empty.
                var resources = json["embedded_resources"] as JArray;
                if (resources != null)
                {
                    foreach (var resource in resources)
                    {
                        config.EmbeddedResources.Add(resource.ToString());
                    }
                }
            }

            // Replace parameters in subject and recipient
            var replacements = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["value"] = payload,
                ["value.json"] = payload,
                ["payload.json"] = payload
            };
            
            config.Subject = ParameterReplacer.ReplaceParameters(config.Subject, replacements);
            config.Recipient = ParameterReplacer.ReplaceParameters(config.Recipient, replacements);

            return config;
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to parse email event query: {ex.Message}");
        }
    }

    private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
    {
        try
        {
            // Convert: {template_path: email_1_event.html, subject: !!! ALARM !!!...}
            // To: {"template_path": "email_1_event.html", "subject": "!!! ALARM !!!..."}
            
            var result = cleanJson;
            
            // Handle keys without quotes
            result = result.Replace("{template_path:", "{\"template_path\":");
            // Key quoting depends on the exact ", name:" spacing; a key written without a space
            // after the comma stays unquoted.
            result = result.Replace(", subject:", ", \"subject\":");
            result = result.Replace(", to:", ", \"to\":");
            result = result.Replace(", embedded_resources:", ", \"embedded_resources\":");
            
            // Handle unquoted string values - be more specific to avoid breaking other values
            // File paths like "email_1_event.html" - starts with alphanumeric and contains dots/slashes
            result = System.Text.RegularExpressions.Regex.Replace(result, 
                @":\s*([a-zA-Z0-9\/\\_.-]+\.html?)(?=\s*,|\s*})", ": \"$1\"");
            
            // Email addresses - only match obvious email patterns
            result = System.Text.RegularExpressions.Regex.Replace(result, 
                @":\s*([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,})(?=\s*,|\s*})", ": \"$1\"");
            
            // Don't try to quote all string values - only specific known unquoted fields
            // Don't touch values that are already quoted or contain special characters/objects
            
            // Validate the result
            try
            {
                // Parsed only to check the result; if parsing fails, the text is rebuilt from the
                // input with keys quoted but values left as they were.
                JsonConvert.DeserializeObject<JObject>(result);
            }
            catch (JsonReaderException jsonEx)
            {
                // If conversion failed, try a different approach - fix specific known issues
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "EmailRouteClient",
                    "ConvertCleanJsonToProperJson",
                    $"JSON validation failed: {jsonEx.Message}. Result: {result}"
                ).Wait();
                
                // Fall back to manual construction for common patterns
                result = cleanJson
                    .Replace("{template_path:", "{\"template_path\":")
                    .Replace(", subject:", ", \"subject\":")
                    .Replace(", to:", ", \"to\":")
                    .Replace(", embedded_resources:", ", \"embedded_resources\":");
            }
            
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "EmailRouteClient",
                "ConvertCleanJsonToProperJson",
                $"Error converting clean JSON: {ex.Message}"
            ).Wait();
            
            // On any unexpected error the input comes back unchanged, so the caller's own JSON
            // parse reports the problem.
            return cleanJson; // Return original if conversion fails
        }
    }

    private string ReplacePlaceholders(string template, string json)
    {
        // An empty or null template yields an empty body without touching the payload.
        if (string.IsNullOrEmpty(template)) return string.Empty;

        var processed = template;
        try
        {
            // First apply standard ParameterReplacer
            var replacements = new Dictionary<string, object>
            {
                ["value.json"] = json,
                ["payload.json"] = json,
                ["payload"] = json,
                ["value"] = json
            };
            
            // The first pass result is what callers get back if the payload cannot be parsed as a
            // JSON object in the second pass.
            processed = ParameterReplacer.ReplaceParameters(template, replacements);
            
            // Then resolve remaining {value...} placeholders against the parsed payload
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            // The pattern matches {value}, {value.json} and dotted paths such as {value.json.a.b},
            // and each match is replaced with HTML-encoded text.
            return Regex.Replace(processed, @"\{(value(?:\.json(?:\.[^{}]+)*)?)\}", match =>
            {
                var path = match.Groups[1].Value;
                // {value} becomes the whole payload, HTML-encoded.
                if (path == "value")
                {
                    return WebUtility.HtmlEncode(json);
                }
                
                // Traced example: for payload {"a":{"b":5}} and {value.json.a.b} the keys are a
                // and b; a is found in the top dictionary, whose nested objects Newtonsoft returns
                // as JObject, and b in that JObject, giving 5. A bare {value.json} keeps its name
                // after the Replace and splits into value and json, which resolve only if the
                // payload has a top-level key named value.
                var keys = path.Replace("value.json.", "").Split('.');
                var value = (object)parsed;
                foreach (var key in keys)
                {
                    if (value is Dictionary<string, object> dict && dict.TryGetValue(key, out var nested))
                    {
                        value = nested;
                    }
                    else if (value is JObject jobj && jobj.TryGetValue(key, out var token))
                    {
                        value = token;
                    }
                    else
                    {
                        // Any missing key along the path replaces the placeholder with an empty
                        // string.
                        return string.Empty;
                    }
                }
                // A path ending on a JSON null throws here; the outer catch then returns the
                // first-pass text for the whole template.
                return WebUtility.HtmlEncode(value.ToString());
            });
        }
        catch
        {
            // A payload that is not a JSON object leaves the standard parameters filled in.
            return processed;
        }
    }

    /// <summary>
    /// The configured username serves as both the SMTP login and the From address.
    /// </summary>
    private async Task SendEmail(string to, string subject, string htmlBody, List<string> embeddedResources)
    {
        var smtpClient = new SmtpClient(_config.Host, _config.Port)
        {
            EnableSsl = _config.UseTls,
            Credentials = new NetworkCredential(_config.Username, _config.Password)
        };

        var message = new MailMessage
        {
            From = new MailAddress(_config.Username),
            Subject = subject,
            IsBodyHtml = true
        };
        // MailAddressCollection.Add accepts a comma-separated list, so a recipient string can name
        // several addresses.
        message.To.Add(to);

        // Create alternate view for HTML
        var htmlView = AlternateView.CreateAlternateViewFromString(htmlBody, System.Text.Encoding.UTF8, "text/html");
        
        // Add embedded resources
        foreach (var resourcePath in embeddedResources)
        {
            // Resource files that do not exist are skipped without notice, and the message is
            // still sent.
            if (File.Exists(resourcePath))
            {
                // The template refers to an image by its file name without extension, for example
                // cid:logo for logo.png; two files with the same base name get the same id.
                var contentId = Path.GetFileNameWithoutExtension(resourcePath);
                var mimeType = GetMimeType(resourcePath);
                var resource = new LinkedResource(resourcePath, mimeType)
                {
                    ContentId = contentId,
                    ContentType = { Name = Path.GetFileName(resourcePath), MediaType = mimeType }
                };
                htmlView.LinkedResources.Add(resource);
            }
        }

        // The body is sent only through this HTML alternate view, which carries the linked images.
        message.AlternateViews.Add(htmlView);

        await smtpClient.SendMailAsync(message);
    }

    /// <summary>
    /// Publishing errors are logged and swallowed, so ExecuteEventAsync treats the email as sent
    /// whatever happens here.
    /// </summary>
    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            // Use the proper SendPublishOfTopic method from StationRuntime
            Station.StationRuntime.SendPublishOfTopic(topic, payload, "EmailRouteClient", 0, false);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "EmailRouteClient",
                "PublishToTopic",
                $"Failed to publish to topic '{topic}': {ex.Message}"
            );
        }
    }
    
    // Helper method to parse schedule string like "5 seconds", "2 minutes", "1 hour"
    private int ParseScheduleToSeconds(string schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule)) return 0;
        
        // The string must be exactly a whole number and a unit. "2 minutes" gives 120, while "1.5
        // hours", "10" and "5 secs" all give 0, which means no timer.
        var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return 0;
        
        if (!int.TryParse(parts[0], out int value)) return 0;
        
        // The multiplication is unchecked, so very large day or hour counts wrap around; a
        // negative result is skipped by the caller's positive check.
        return parts[1].ToLowerInvariant() switch
        {
            "second" or "seconds" => value,
            "minute" or "minutes" => value * 60,
            "hour" or "hours" => value * 3600,
            "days" or "day" => value * 86400,
            _ => 0
        };
    }

    private string GetMimeType(string filePath)
    {
        // Any extension not listed, including an empty one, maps to application/octet-stream.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }

    // Static helper method for creating EmailConfig from the route's SMTP_CONFIG
    public static EmailConfig GetEmailConfig(RouteProvider route)
    {
        // Only the first SMTP_CONFIG entry is used; without one, building the route's email client
        // fails with an exception.
        var smtpConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "SMTP_CONFIG");
        if (smtpConfig == null)
        {
            throw new Exception($"SMTP_CONFIG not found in route {route.Name}");
        }

        // PORT falls back to 587 and USE_TLS to true; a value present but not a valid number or
        // boolean makes int.Parse or bool.Parse throw.
        return new EmailConfig
        {
            Host = RouteHandler.ResolveConfigValue(smtpConfig.Settings["HOST"]),
            Port = int.Parse(RouteHandler.GetResolvedSetting(smtpConfig.Settings, "PORT", "587")),
            Username = RouteHandler.ResolveConfigValue(smtpConfig.Settings["USERNAME"]),
            Password = RouteHandler.ResolveConfigValue(smtpConfig.Settings["PASSWORD"]),
            UseTls = bool.Parse(RouteHandler.GetResolvedSetting(smtpConfig.Settings, "USE_TLS", "true"))
        };
    }
}

/// <summary>
/// Holds the SMTP settings for one route; its defaults of 587 and TLS on match the fallbacks used
/// in GetEmailConfig.
/// </summary>
public class EmailConfig
{
    public string Host { get; set; }
    public int Port { get; set; } = 587;
    public string Username { get; set; }
    public string Password { get; set; }
    public bool UseTls { get; set; } = true;
}

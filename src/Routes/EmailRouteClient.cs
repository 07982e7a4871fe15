/*
 * Sends HTML emails over SMTP for named events, each described by a DatabaseEvent kept in a
 * name-keyed table. An event runs when triggered by a mapping name, when Store is called, or on a
 * timer that StartAsync creates for scheduled events; StopAsync disposes those timers.
 * ExecuteEventAsync takes the mail settings from the event or parses them from the event's query
 * text. It fills the subject, recipient and optional HTML template from the incoming payload,
 * sends through SendEmail, and may then publish a JSON result to a destination topic mapped from
 * the source topic. Failures are logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using TalroTix.LOT;

namespace TalroTix.Routes
{
    /// <summary>
    /// SMTP settings are fixed at construction, so all events of this route send through one
    /// account, whose username is also the From address.
    /// </summary>
    public class EmailRouteClient : IEventBasedRoute, ITriggerableRoute, IStorableRoute
    {
        private readonly EmailConfig _config;
        
        public string Name { get; }
        /// <summary>
        /// Event definitions keyed by DatabaseEvent.Name; it must not change while StartAsync is
        /// looping over it, since Dictionary enumeration throws on modification.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// One repeating timer per scheduled event name, created only in StartAsync; events added
        /// after start get no timer until the route is stopped and started again.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        /// <summary>
        /// Makes repeated StartAsync or StopAsync calls return without doing anything.
        /// </summary>
        private bool _isRunning;

        public EmailRouteClient(EmailConfig config, string name)
        {
            _config = config;
            Name = name;
        }


        // ITriggerableRoute implementation
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            // Only the mapping name selects the event; the topic is passed along as source_topic
            // so ExecuteEventAsync can derive a destination topic from it. An unknown mapping is
            // logged as a warning and raises no exception.
            if (_events.TryGetValue(mappingName, out var eventConfig))
            {
                // ExecuteEventAsync prefers payload, so value matters only when payload is null.
                var parameters = new Dictionary<string, object>
                {
                    ["payload"] = payload,
                    ["value"] = payload,
                    ["source_topic"] = topic
                };

                await ExecuteEventAsync(mappingName, parameters);
            }
            else
            {
                await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                    $"EmailRouteClient", $"TriggerAsync", 
                    $"Mapping '{mappingName}' not found in route '{Name}'");
            }
        }


        // IStorableRoute implementation
        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Store runs only the first event in the dictionary's enumeration order, whatever
            // targetName is.
            var dbEvent = _events.Values.FirstOrDefault();
            if (dbEvent != null)
            {
                var parameters = new Dictionary<string, object>
                {
                    ["payload"] = payload,
                    ["value"] = payload
                };
                // Blocks on the async call; an exception from ExecuteEventAsync reaches the caller
                // wrapped in an AggregateException.
                ExecuteEventAsync(dbEvent.Name, parameters).Wait();
            }
            else
            {
                // Direct email if no events configured
                var emailConfig = new EmailEventConfig
                {
                    Subject = "Data from Calrorel",
                    Recipient = _config.Username,
                    TemplatePath = payload
                };
                // Without events, the payload itself becomes the HTML body and the mail goes to
                // the sending account's own username.
                SendEmail(emailConfig.Recipient, emailConfig.Subject, emailConfig.TemplatePath, emailConfig.EmbeddedResources).Wait();
            }
        }

        /// <summary>
        /// The whole send finishes before the already completed task is returned.
        /// </summary>
        public Task StoreAsync(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            Store(targetName, payload, fields);
            return Task.CompletedTask;
        }


        /// <summary>
        /// This check sits outside the try, so an unknown event throws without being logged here.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in Email route '{Name}'");
            }

            try
            {
                // Example: parameters {payload: null, value: "42"} give "42"; null parameters or
                // neither key give "{}", which still parses as an empty JSON object in
                // ReplacePlaceholders.
                var messageContent = parameters?.GetValueOrDefault("payload")?.ToString() ??
                                   parameters?.GetValueOrDefault("value")?.ToString() ??
                                   "{}";

                // Parse configuration from DatabaseEvent properties and query
                var emailConfig = dbEvent.EmailConfig ?? ParseEmailEventQuery(dbEvent.Query, messageContent);
                
                var sqlParameters = new Dictionary<string, object>
                {
                    ["payload"] = messageContent,
                    ["value"] = messageContent,
                    ["value.json"] = messageContent,
                    ["payload.json"] = messageContent
                };

                // Replace parameters in configuration values
                var subject = ParameterReplacer.ReplaceParameters(emailConfig.Subject, sqlParameters);
                // When the config came from ParseEmailEventQuery, these fields already had one
                // replacement pass with the same values, and this pass runs on that result.
                var recipient = ParameterReplacer.ReplaceParameters(emailConfig.Recipient, sqlParameters);

                // Handle template processing
                string emailWriting;
                // A set path whose file is missing falls back to the raw message as the body, with
                // no warning.
                if (!string.IsNullOrEmpty(emailConfig.TemplatePath) && File.Exists(emailConfig.TemplatePath))
                {
                    // Using embedded HTML template
                    var template = File.ReadAllText(emailConfig.TemplatePath);
                    emailWriting = ReplacePlaceholders(template, messageContent);
                }
                else
                {
                    // Using single value
                    emailWriting = messageContent;
                }

                // Send email
                await SendEmail(recipient, subject, emailWriting, emailConfig.EmbeddedResources);

                // Publish to destination topic if configured
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                    // The source-topic pattern, the destination pattern and the actual incoming
                    // topic give the concrete destination; scheduled and Store runs pass no
                    // source_topic, so the empty string is used.
                    var destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        dbEvent.SourceTopic,
                        dbEvent.DestinationTopic,
                        sourceTopic);

                    // Published only after SendEmail completed; the timestamp is UTC with
                    // milliseconds and a literal Z suffix.
                    var resultPayload = JsonConvert.SerializeObject(new
                    {
                        success = true,
                        eventName = eventName,
                        recipient = recipient,
                        subject = subject,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });

                    await PublishToTopic(destinationTopic, resultPayload);
                }
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    $"EmailRouteClient", $"ExecuteEventAsync", 
                    $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                // Timer callbacks swallow the rethrown exception, while TriggerAsync and Store
                // callers receive it.
                throw;
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // Assigning through the indexer replaces an event of the same name instead of
            // throwing.
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The timer is disposed only when the event existed; a removed scheduled event stops
            // firing without needing StopAsync.
            if (_events.Remove(eventName) && _scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }

        public async Task StartAsync()
        {
            if (_isRunning) return;
            
            _isRunning = true;

            foreach (var eventPair in _events)
            {
                var eventName = eventPair.Key;
                var eventConfig = eventPair.Value;

                // Only Scheduled events with a non-empty schedule get a timer; other types run
                // only through TriggerAsync or Store.
                if (eventConfig.Type == DatabaseEventType.Scheduled && !string.IsNullOrEmpty(eventConfig.Schedule))
                {
                    var intervalSeconds = ParseScheduleToSeconds(eventConfig.Schedule);
                    // Any schedule ParseScheduleToSeconds cannot read returns 0, so such events
                    // are silently left unscheduled.
                    if (intervalSeconds > 0)
                    {
                        // A due time of zero makes the first run happen right after start, then
                        // once per interval; "10 minutes" fires at start and every 600 seconds
                        // after. Ticks do not wait for a previous run to finish.
                        var timer = new Timer(async _ =>
                            {
                                // Scheduled runs pass no parameters, so the message content is
                                // "{}".
                                try { await ExecuteEventAsync(eventName); }
                                catch { /* already logged in ExecuteEventAsync */ }
                            }, 
                            null, 
                            TimeSpan.Zero, 
                            TimeSpan.FromSeconds(intervalSeconds));
                        
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Station.Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                $"EmailRouteClient", $"StartAsync", $"Started event-based Email route '{Name}'");
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;
            
            _isRunning = false;

            // Disposing stops further ticks; clearing lets a later StartAsync create fresh timers.
            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            await Station.Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                $"EmailRouteClient", $"StopAsync", $"Stopped event-based Email route '{Name}'");
        }

        private EmailEventConfig ParseEmailEventQuery(string query, string payload)
        {
            try
            {
                var cleanQuery = query;
                // A "CLEAN:" prefix marks relaxed syntax with unquoted keys and values; its six
                // characters are dropped before conversion.
                if (query.StartsWith("CLEAN:"))
                {
                    cleanQuery = ConvertCleanJsonToProperJson(query.Substring(6));
                }

                // Invalid JSON here, or a null query, lands in the catch below and comes back as a
                // plain Exception carrying only the message.
                var queryObj = JsonConvert.DeserializeObject<JObject>(cleanQuery);

                var config = new EmailEventConfig
                {
                    TemplatePath = queryObj["template_path"]?.ToString(),
                    Subject = queryObj["subject"]?.ToString(),
                    Recipient = queryObj["to"]?.ToString(),
                    EmbeddedResources = new List<string>()
                };

                
                // Only a JSON array is read; any other value for embedded_resources leaves the
                // list empty.
                if (queryObj.ContainsKey("embedded_resources"))
                {
                    var resourcesArray = queryObj["embedded_resources"] as JArray;
                    if (resourcesArray != null)
                    {
                        foreach (var resource in resourcesArray)
                        {
                            config.EmbeddedResources.Add(resource.ToString());
                        }
                    }
                }

                // Parameter replacement
                var sqlParameters = new Dictionary<string, object>
                {
                    ["payload"] = payload,
                    ["value"] = payload,
                    ["value.json"] = payload,
                    ["payload.json"] = payload,
                };

                // Missing keys leave subject or recipient null before this replacement.
                config.Subject = ParameterReplacer.ReplaceParameters(config.Subject, sqlParameters);
                config.Recipient = ParameterReplacer.ReplaceParameters(config.Recipient, sqlParameters);

                return config;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse email event query: {ex.Message}");
            }
        }

        private string ConvertCleanJsonToProperJson(string cleanJson)
        {
            try
            {
                var converted = cleanJson;

                converted = converted.Replace("{template_path:", "{\"template_path\":");
                converted = converted.Replace(", subject:", ", \"subject\":");
                converted = converted.Replace(", to:", ", \"to\":");
                converted = converted.Replace(", embedded_resources:", ", \"embedded_resources\":");

                // Quotes values ending in .htm or .html that are followed by a comma or closing
                // brace, turning a.html into "a.html".
                converted = Regex.Replace(converted, @":\s*([a-zA-Z0-9\/\\_.-]+\.html?)(?=\s*,|\s*})", ": \"$1\"");
                converted = Regex.Replace(converted, @":\s*([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,})(?=\s*,|\s*})", ": \"$1\"");

                try
                {
                    // The parse only checks validity, and its result is discarded.
                    JsonConvert.DeserializeObject<JObject>(converted);
                }
                catch (JsonReaderException jsonEx)
                {
                    Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                        $"EmailRouteClient", $"ConvertCleanJsonToProperJson", 
                        $"JSON validation failed: {jsonEx.Message}. Result: {converted}").Wait();

                    // On invalid output the value quoting is dropped and only the key quoting is
                    // kept; ParseEmailEventQuery then parses that text.
                    converted = cleanJson
                        .Replace("{template_path:", "{\"template_path\":")
                        .Replace(", subject:", ", \"subject\":")
                        .Replace(", to:", ", \"to\":")
                        .Replace(", embedded_resources:", ", \"embedded_resources\":");
                }

                return converted;
            }
            catch (Exception ex)
            {
                Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    $"EmailRouteClient", $"ConvertCleanJsonToProperJson", 
                    $"Error converting clean JSON: {ex.Message}").Wait();
                    
                // Any other error returns the input unchanged, so the later JSON parse reports the
                // problem.
                return cleanJson;
            }
        }



        private string ReplacePlaceholders(string template, string json)
        {
            // A null or empty template gives an empty body rather than null.
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            string replaced = template;
            try
            {
                var contextData = new Dictionary<string, object>
                {
                    ["value.json"] = json,
                    ["payload.json"] = json,
                    ["payload"] = json,
                    ["value"] = json
                };

                // Generic keys are replaced first; anything left in {value...} form is resolved by
                // the regex below from the parsed JSON.
                replaced = ParameterReplacer.ReplaceParameters(template, contextData);

                // Proceed with JSON parsing for placeholders like {value.json.field}
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

                // Matches {value}, {value.json} and dotted paths such as {value.json.a.b}; {value}
                // becomes the raw JSON text.
                return Regex.Replace(replaced, @"\{(value(?:\.json(?:\.[^{}]+)*)?)\}", match =>
                {
                    var fullVar = match.Groups[1].Value;

                    if (fullVar == "value")
                        return json;

                    // Example: json {"a":{"b":5}} and {value.json.a.b} give the path [a, b]; the
                    // top level is a Dictionary, nested objects come back from Json.NET as
                    // JObject, and the walk ends at token 5, written as "5".
                    var path = fullVar.Replace("value.json.", "").Split('.');
                    object current = parsed;

                    foreach (var part in path)
                    {
                        // A missing key, or a step into an array or scalar, gives an empty string
                        // for that placeholder.
                        if (current is Dictionary<string, object> dict && dict.TryGetValue(part, out var next))
                            current = next;
                        else if (current is JObject jobj && jobj.TryGetValue(part, out var token))
                            current = token;
                        else
                            return string.Empty;
                    }

                    return current?.ToString();
                });
            }
            catch
            {
                // If the JSON cannot be parsed, for example plain text, the body keeps only the
                // generic replacements.
                return replaced;
            }
        }

        private async Task SendEmail(string to, string subject, string htmlBody, List<string> embeddedResources)
        {
            // A new client is built for each send; EnableSsl follows UseTls.
            var client = new SmtpClient(_config.Host, _config.Port)
            {
                EnableSsl = _config.UseTls,
                Credentials = new System.Net.NetworkCredential(_config.Username, _config.Password)
            };

            var message = new MailMessage
            {
                From = new MailAddress(_config.Username),
                Subject = subject,
                IsBodyHtml = true
            };
            // To.Add accepts a comma-separated list, so a recipient string can name several
            // addresses.
            message.To.Add(to);

            // Create alternate view with HTML
            var htmlView = AlternateView.CreateAlternateViewFromString(
                htmlBody, Encoding.UTF8, "text/html");

            // Add embedded images/resources as linked resources
            foreach (var resourcePath in embeddedResources)
            {
                // Missing files are skipped, and the mail still goes out without them.
                if (File.Exists(resourcePath))
                {
                    var fileName = Path.GetFileNameWithoutExtension(resourcePath);
                    var mimeType = GetMimeType(resourcePath);
                    
                    // ContentId is the file name without its extension, so a template refers to
                    // logo.png as src="cid:logo"; two files with the same base name get the same
                    // id.
                    var linkedResource = new LinkedResource(resourcePath, mimeType)
                    {
                        ContentId = fileName,
                        ContentType = { Name = Path.GetFileName(resourcePath), MediaType = mimeType }
                    };
                    htmlView.LinkedResources.Add(linkedResource);
                }
            }

            message.AlternateViews.Add(htmlView);
            await client.SendMailAsync(message);
        }

        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Errors are logged and not rethrown, so a failed publish does not fail an event
                // whose mail was already sent.
                StationRuntime.SendPublishOfTopic(topic, payload, $"EmailRouteClient");
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    $"EmailRouteClient", $"PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Expects exactly "&lt;integer&gt; &lt;unit&gt;": "5 minutes" gives 300 and "2 HOURS"
        /// gives 7200. "5min", "every 5 minutes" or an unknown unit give 0, and negative counts
        /// give a negative value, which StartAsync also leaves unscheduled.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;
            
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;

            if (!int.TryParse(parts[0], out int value)) return 0;

            var unit = parts[1].ToLowerInvariant();
            return unit switch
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
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension is matched case-insensitively; any other type is sent as
            // application/octet-stream.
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
        public static EmailConfig GetEmailConfig(RouteProvider route)
        {
            // Only the first SMTP_CONFIG entry is used.
            var emailConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "SMTP_CONFIG");
            if (emailConfig == null)
                throw new Exception($"SMTP_CONFIG not found in route {route.Name}");

            // HOST, USERNAME and PASSWORD must be present; PORT defaults to 587 and USE_TLS to
            // true, and int.Parse or bool.Parse throw on malformed values such as "yes".
            return new EmailConfig
            {
                Host = emailConfig.Settings["HOST"],
                Port = int.Parse(emailConfig.Settings.GetValueOrDefault("PORT", "587")),
                Username = emailConfig.Settings["USERNAME"],
                Password = emailConfig.Settings["PASSWORD"],
                UseTls = bool.Parse(emailConfig.Settings.GetValueOrDefault("USE_TLS", "true"))
            };
        }
    }

    /// <summary>
    /// Its defaults of port 587 and TLS apply when an instance is built without GetEmailConfig.
    /// </summary>
    public class EmailConfig
    {
        public string Host { get; set; }
        public int Port { get; set; } = 587;
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseTls { get; set; } = true;
    }
}

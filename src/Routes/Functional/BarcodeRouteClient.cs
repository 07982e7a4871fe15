/*
 * Turns payloads on this route into barcode work: it either decodes a base64 image into text or
 * encodes text into a PNG or a one-page PDF, then publishes a JSON result to the event's
 * destination topic. Events sit in a map keyed by name. TriggerAsync, Store and the per-event
 * timers created by StartAsync all lead into ExecuteEventAsync, which chooses DecodeBarcode or
 * EncodeBarcode from the event's MODE parameter. Decoding accepts only the formats listed in a
 * BarcodeConfig built by GetBarcodeConfig. It can also outline the found barcode on the image and
 * publish that image to a second topic. Most failures are logged or published as JSON with success
 * false rather than rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.Windows.Compatibility;

namespace TalroTix.Routes.Functional
{
    public class BarcodeRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        /// <summary>
        /// Read only by GetSupportedFormats; an empty format list there means the full default set
        /// is accepted when decoding.
        /// </summary>
        private readonly BarcodeConfig _config;
        /// <summary>
        /// Makes StartAsync and StopAsync idempotent, so timers are created once per start and
        /// disposed once per stop.
        /// </summary>
        private bool _isRunning;

        public string Name { get; }
        /// <summary>
        /// Keyed by event name, which is also the mapping name TriggerAsync looks up and the key
        /// used for scheduled timers.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Holds only the timers StartAsync created, so StopAsync can dispose them; events added
        /// after start get no timer until the next start.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();

        /// <summary>
        /// Start and stop record connect and disconnect here, and the decode path records success
        /// or error per image.
        /// </summary>
        public RouteStatus Status { get; } = new RouteStatus(20);

        public BarcodeRouteClient(BarcodeConfig config, string name)
        {
            _config = config;
            Name = name;
        }

        /// <summary>
        /// The mapping name is used directly as the event name. ExecuteEventAsync reads only a
        /// "payload" or "value" entry from the parameter dictionary, so the payload reaches the
        /// barcode step only if the standard parameters carry it under one of those keys.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            if (_events.TryGetValue(mappingName, out var dbEvent))
            {
                var parameters = ParameterReplacer.CreateStandardParameters(
                     payload,
                     topic,
                     null);

                await ExecuteEventAsync(mappingName, parameters);
            }
            else
            {
                // An unknown mapping is logged as a warning and the call returns normally, without
                // throwing.
                await Logger.LogEventAsync(
                     name: "BarcodeRouteClient",
                     description: "TriggerAsync",
                     level: Logger.Level.Warning,
                     outcome: Logger.Outcome.Fail,
                     messageTemplate: $"Mapping '{mappingName}' not found in route '{Name}'");
            }
        }

        /// <summary>
        /// Ignores targetName and fields and runs whichever event the dictionary enumerates first.
        /// With no events registered, nothing happens. The payload is passed under both keys that
        /// ExecuteEventAsync accepts.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            var dbEvent = _events.Values.FirstOrDefault();
            if (dbEvent != null)
            {
                var parameters = new Dictionary<string, object>
                {
                    ["payload"] = payload,
                    ["value"] = payload
                };
                // Blocks the caller until the event finishes. ExecuteEventAsync catches its own
                // exceptions, so the wait normally returns without throwing.
                ExecuteEventAsync(dbEvent.Name, parameters).Wait();
            }
        }

        /// <summary>
        /// Does all its work synchronously through Store and then hands back an already completed
        /// task.
        /// </summary>
        public Task StoreAsync(string targetName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            Store(targetName, payload, fields);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Single dispatch point for every entry path. It validates the event and payload, then
        /// branches on MODE. Any exception is reduced to a log entry, so callers and timer
        /// callbacks are not interrupted.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            try
            {
                if (!_events.TryGetValue(eventName, out var dbEvent))
                {
                    await Logger.LogEventAsync(
                         name: "BarcodeRouteClient",
                         description: "ExecuteEventAsync",
                         level: Logger.Level.Error,
                         outcome: Logger.Outcome.Fail,
                         messageTemplate: $"Event '{eventName}' not found in route '{Name}'");
                    return;
                }

                // "payload" takes precedence. "value" is used only when "payload" is missing or
                // null. For example, {"payload": "", "value": "x"} yields "" because an empty
                // string is not null, and that empty result is rejected just below.
                var payload = parameters?.GetValueOrDefault("payload")?.ToString() ??
                              parameters?.GetValueOrDefault("value")?.ToString() ?? "";

                if (string.IsNullOrEmpty(payload))
                {
                    await Logger.LogEventAsync(
                         name: "BarcodeRouteClient",
                         description: "ExecuteEventAsync",
                         level: Logger.Level.Error,
                         outcome: Logger.Outcome.Fail,
                         messageTemplate: $"No payload provided for event '{eventName}' in route '{Name}'");
                    return;
                }

                // Upper-casing makes MODE case-insensitive, so "decode" works. A missing MODE
                // becomes "" and falls through to the unknown-action branch.
                var action = dbEvent.Parameters.GetValueOrDefault("MODE", "").ToUpper();

                switch (action)
                {
                    case "DECODE":
                        await DecodeBarcode(payload, dbEvent);
                        break;
                    case "ENCODE":
                        await EncodeBarcode(payload, dbEvent);
                        break;
                    default:
                        await Logger.LogEventAsync(
                             name: "BarcodeRouteClient",
                             description: "ExecuteEventAsync",
                             level: Logger.Level.Error,
                             outcome: Logger.Outcome.Fail,
                             messageTemplate: $"Unknown action '{action}' for event '{eventName}' in route '{Name}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape the decode or encode handlers end here and are only
                // logged; nothing is published to the destination topic from this point.
                await Logger.LogEventAsync(
                     name: "BarcodeRouteClient",
                     description: "ExecuteEventAsync",
                     level: Logger.Level.Error,
                     outcome: Logger.Outcome.Fail,
                     messageTemplate: $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the live value collection, so later AddEvent or RemoveEvent calls are visible to
        /// anyone still enumerating it.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        /// <summary>
        /// A second event with the same name replaces the first. Timers are built only in
        /// StartAsync, so a scheduled event added while running gets no timer until the route is
        /// stopped and started again.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// Removes only the map entry; an unknown name is ignored.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            _events.Remove(eventName);
        }

        public async Task StartAsync()
        {
            if (_isRunning) return;

            _isRunning = true;
            Status.RecordConnected();

            // Only Scheduled events with a non-empty Schedule string get a timer; every other
            // event runs only when triggered or stored.
            var scheduledEvents = _events.Values.Where(e => e.Type == EventType.Scheduled);
            foreach (var dbEvent in scheduledEvents)
            {
                if (!string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    // Worked example: "5 minutes" gives 300, so the first tick fires 300 seconds
                    // after start and then every 300 seconds. The interval serves as both the due
                    // time and the period, so nothing runs at start itself.
                    var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    // The callback runs on a thread-pool thread with no parameters. A
                    // System.Threading.Timer keeps firing on schedule, so ticks can overlap if one
                    // run takes longer than the interval.
                    var timer = new Timer(async _ => await ExecuteEventAsync(dbEvent.Name),
                         null, TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
                    _scheduledTimers[dbEvent.Name] = timer;
                }
            }

            await Logger.LogEventAsync(
                 name: "BarcodeRouteClient",
                 description: "StartAsync",
                 level: Logger.Level.Information,
                 outcome: Logger.Outcome.Success,
                 messageTemplate: $"Barcode route '{Name}' started successfully."
            );
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;

            _isRunning = false;
            Status.RecordDisconnected();

            // Disposing stops further callbacks. Clearing the map lets the next StartAsync create
            // a fresh set of timers.
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            _scheduledTimers.Clear();

            await Logger.LogEventAsync(
                 name: "BarcodeRouteClient",
                 description: "StopAsync",
                 level: Logger.Level.Information,
                 outcome: Logger.Outcome.Success,
                 messageTemplate: $"Barcode route '{Name}' stopped successfully."
            );
        }

        /// <summary>
        /// Pipeline: base64 text goes to bytes, then to an image, an optional downscale, a ZXing
        /// decode, an optional outline image, and finally JSON published to the destination topic.
        /// Every failure along the way is turned into an error JSON and a Status error.
        /// </summary>
        private async Task DecodeBarcode(string payload, DatabaseEvent dbEvent)
        {
            try
            {
                string imageData = payload;

                // Parse decode options from event parameters
                var decodeOptions = ParseDecodeOptions(dbEvent.Parameters);

                // Handle base64 image data
                if (imageData.Contains("data:image"))
                {
                    // A data URL such as "data:image/png;base64,AAAA" keeps only the part after
                    // the first comma. The check matches "data:image" anywhere in the text, not
                    // only at the start.
                    imageData = imageData.Split(',')[1];
                }

                // Non-base64 text throws a FormatException here, and bytes that are not a readable
                // image throw in Image.FromStream. Both go to the catch below and are published as
                // errors.
                byte[] imageBytes = Convert.FromBase64String(imageData);
                using var stream = new MemoryStream(imageBytes);
                using var image = Image.FromStream(stream);

                // Resize large images for performance
                Image workingImage = image;
                // Width is set to 1280 and height follows the original aspect ratio. For example,
                // 2560x1440 becomes 1280x720 and 1920x1080 becomes 1280x720. The original image is
                // kept for annotation.
                if (image.Width > 1280 || image.Height > 720)
                {
                    int newWidth = 1280;
                    int newHeight = (int)((float)image.Height / image.Width * newWidth);
                    workingImage = new Bitmap(image, new Size(newWidth, newHeight));
                }

                // BitmapLuminanceSource converts the bitmap into the grey-level data ZXing scans.
                var reader = new BarcodeReader<Bitmap>(bitmap => new BitmapLuminanceSource(bitmap));
                // TryHarder trades speed for a more thorough search, and PureBarcode false lets
                // the barcode sit anywhere within a larger photo.
                reader.Options = new DecodingOptions
                {
                    PossibleFormats = GetSupportedFormats(),
                    TryHarder = true,
                    PureBarcode = false
                };

                // The cast relies on Image.FromStream having produced a Bitmap. Any other Image
                // subtype throws and is reported through the catch as an error.
                var result = reader.Decode((Bitmap)workingImage);

                if (result != null)
                {
                    // Create annotated image if enabled
                    string? annotatedImageBase64 = null;
                    // Annotation is on by default (see DecodeOptions) and needs the corner or
                    // finder points ZXing reports with the result.
                    if (decodeOptions.EnableAnnotation && result.ResultPoints != null && result.ResultPoints.Length > 0)
                    {
                        // Draws on a full-size copy of the original so the published outline image
                        // keeps the input resolution.
                        using var annotatedImage = new Bitmap(image);
                        var points = result.ResultPoints.Select(p => new PointF(p.X, p.Y)).ToArray();

                        // Adjust points for working image size
                        if (workingImage != image)
                        {
                            // The points were found on the downscaled image, so they are mapped
                            // back. With an original 2560 wide and a working image 1280 wide, the
                            // scale is 2 and a point at (100, 50) moves to (200, 100).
                            float scaleX = (float)image.Width / workingImage.Width;
                            float scaleY = (float)image.Height / workingImage.Height;
                            points = points.Select(p => new PointF(p.X * scaleX, p.Y * scaleY)).ToArray();
                        }

                        using (var graphics = Graphics.FromImage(annotatedImage))
                        using (var pen = new Pen(decodeOptions.AnnotationColor, decodeOptions.AnnotationThickness))
                        {
                            // The polygon joins the reported points in order; with only two points
                            // it is drawn as a single line.
                            graphics.DrawPolygon(pen, points);
                        }

                        using var outputStream = new MemoryStream();
                        annotatedImage.Save(outputStream, ImageFormat.Png);
                        // The data URL prefix is added here, so the annotated-image topic receives
                        // a ready-to-use data URL rather than JSON.
                        annotatedImageBase64 = "data:image/png;base64," + Convert.ToBase64String(outputStream.ToArray());
                    }

                    // The timestamp is UTC with milliseconds and a literal Z. The same shape is
                    // used in the no-result and error payloads, with text and format replaced by
                    // error.
                    var resultData = new
                    {
                        success = true,
                        text = result.Text,
                        format = result.BarcodeFormat.ToString(),
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        routeName = Name,
                        eventName = dbEvent.Name
                    };

                    string resultPayload = JsonConvert.SerializeObject(resultData);
                    // Without a destination topic the result is not sent anywhere, yet the decode
                    // still counts as a success below.
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        await PublishToTopic(dbEvent.DestinationTopic, resultPayload);
                    }

                    // Publish annotated image if available
                    if (decodeOptions.EnableAnnotation && !string.IsNullOrEmpty(annotatedImageBase64))
                    {
                        // The annotated image goes to its own topic taken from
                        // ANNOTATED_IMAGE_TOPIC. When that parameter is empty, the image is built
                        // but not published.
                        var annotatedOutputTopic = dbEvent.Parameters.GetValueOrDefault("ANNOTATED_IMAGE_TOPIC", "");
                        if (!string.IsNullOrEmpty(annotatedOutputTopic))
                        {
                            await PublishToTopic(annotatedOutputTopic, annotatedImageBase64);
                        }
                    }

                    Status.RecordSuccess();

                    await Logger.LogEventAsync(
                         name: "BarcodeRouteClient",
                         description: "DecodeBarcode",
                         level: Logger.Level.Information,
                         outcome: Logger.Outcome.Success,
                         messageTemplate: $"Barcode decoded successfully from image for event '{dbEvent.Name}' in route '{Name}'"
                    );
                }
                else
                {
                    // A readable image without a barcode yields success false in the JSON while
                    // Status records a success.
                    var noResultData = new
                    {
                        success = false,
                        error = "No barcode found in image",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        routeName = Name,
                        eventName = dbEvent.Name
                    };

                    string noResultPayload = JsonConvert.SerializeObject(noResultData);
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        await PublishToTopic(dbEvent.DestinationTopic, noResultPayload);
                    }

                    Status.RecordSuccess(); // Successfully processed, just no barcode found
                }
            }
            catch (Exception ex)
            {
                // Any failure in this method, from a bad base64 string to a decoder exception, is
                // counted and published with the exception message as error.
                Status.RecordError();

                var errorData = new
                {
                    success = false,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    routeName = Name,
                    eventName = dbEvent.Name
                };

                string errorPayload = JsonConvert.SerializeObject(errorData);
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic, errorPayload);
                }
            }
        }

        /// <summary>
        /// Parses the request, renders the barcode with ZXing, and wraps it either as a PNG data
        /// URL or as a base64 PDF inside JSON. Unlike decoding, this path does not update Status.
        /// </summary>
        private async Task EncodeBarcode(string payload, DatabaseEvent dbEvent)
        {
            try
            {
                // ParseEncodePayload falls back to defaults instead of throwing, so plain text
                // also produces a QR code.
                var encodeData = ParseEncodePayload(payload);

                // An unrecognised format string renders as QR_CODE, while the JSON result still
                // echoes the requested string in its format field.
                var writer = new BarcodeWriter<Bitmap>
                {
                    Format = GetBarcodeFormat(encodeData.Format),
                    Renderer = new BitmapRenderer(),
                    Options = new EncodingOptions
                    {
                        Width = encodeData.Width,
                        Height = encodeData.Height,
                        Margin = encodeData.Margin,
                        PureBarcode = false
                    }
                };

                // ZXing throws when the text is empty or does not fit the format, for example
                // letters for EAN_13. That exception ends up in the catch below as an error
                // payload.
                using (var bitmap = writer.Write(encodeData.Text))
                {
                    // OutputType was upper-cased during parsing, so "pdf" also matches. Any value
                    // other than PDF falls through to PNG.
                    if (encodeData.OutputType == "PDF")
                    {
                        // Generate PDF with barcode
                        var pdfBase64 = await GeneratePdfBarcode(bitmap, encodeData);

                        // width and height are the requested pixel sizes of the barcode, not the
                        // PDF page size.
                        var pdfResult = new
                        {
                            success = true,
                            text = encodeData.Text,
                            format = encodeData.Format,
                            outputType = "PDF",
                            content = $"data:application/pdf;base64,{pdfBase64}",
                            width = encodeData.Width,
                            height = encodeData.Height,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            routeName = Name,
                            eventName = dbEvent.Name
                        };

                        string resultPayload = JsonConvert.SerializeObject(pdfResult);

                        if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                        {
                            await PublishToTopic(dbEvent.DestinationTopic, resultPayload);
                        }
                    }
                    else
                    {
                        // Standard PNG output
                        using var outputStream = new MemoryStream();
                        bitmap.Save(outputStream, ImageFormat.Png);
                        var outputBase64 = Convert.ToBase64String(outputStream.ToArray());

                        var imageResult = new
                        {
                            success = true,
                            text = encodeData.Text,
                            format = encodeData.Format,
                            outputType = "IMAGE",
                            content = $"data:image/png;base64,{outputBase64}",
                            width = encodeData.Width,
                            height = encodeData.Height,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            routeName = Name,
                            eventName = dbEvent.Name
                        };

                        string resultPayload = JsonConvert.SerializeObject(imageResult);

                        if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                        {
                            await PublishToTopic(dbEvent.DestinationTopic, resultPayload);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error JSON has the same shape as the decode error payload, so consumers can
                // handle both result types alike.
                var errorData = new
                {
                    success = false,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    routeName = Name,
                    eventName = dbEvent.Name
                };

                string errorPayload = JsonConvert.SerializeObject(errorData);
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic, errorPayload);
                }
            }
        }

        /// <summary>
        /// Starts from the DecodeOptions defaults and overrides each one only when its key is
        /// present. A boolean or integer that fails to parse leaves the default in place. The
        /// colour must be a System.Drawing known-colour name such as "Blue".
        /// </summary>
        private DecodeOptions ParseDecodeOptions(Dictionary<string, string> parameters)
        {
            var options = new DecodeOptions();

            if (parameters != null)
            {
                if (parameters.TryGetValue("ENABLE_ANNOTATION", out var enableAnnotation) &&
                     bool.TryParse(enableAnnotation, out var enableAnnot))
                {
                    options.EnableAnnotation = enableAnnot;
                }

                if (parameters.TryGetValue("ANNOTATION_COLOR", out var annotationColor))
                {
                    options.AnnotationColor = Color.FromName(annotationColor);
                }

                if (parameters.TryGetValue("ANNOTATION_THICKNESS", out var thickness) &&
                     int.TryParse(thickness, out var thick))
                {
                    options.AnnotationThickness = thick;
                }
            }

            return options;
        }

        /// <summary>
        /// Accepts either a JSON object or bare text. Bare text fails to deserialize and becomes
        /// the barcode text with all defaults. JSON "null" or a null "text" value also fails
        /// (ToString on null), so the whole payload becomes the text. Numbers arrive as objects and
        /// go through ToString before int.TryParse, so 250.5 or "abc" for width falls back to 300.
        /// </summary>
        private EncodeData ParseEncodePayload(string payload)
        {
            try
            {
                var jsonPayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);

                return new EncodeData
                {
                    Text = jsonPayload.GetValueOrDefault("text", "").ToString(),
                    Format = jsonPayload.GetValueOrDefault("format", "QR_CODE").ToString(),
                    Width = int.TryParse(jsonPayload.GetValueOrDefault("width", "300").ToString(), out var width) ? width : 300,
                    Height = int.TryParse(jsonPayload.GetValueOrDefault("height", "300").ToString(), out var height) ? height : 300,
                    Margin = int.TryParse(jsonPayload.GetValueOrDefault("margin", "0").ToString(), out var margin) ? margin : 0,
                    OutputType = jsonPayload.GetValueOrDefault("output_type", "IMAGE").ToString().ToUpper(),
                    PdfOptions = ParsePdfOptions(jsonPayload)
                };
            }
            catch
            {
                return new EncodeData
                {
                    Text = payload,
                    Format = "QR_CODE",
                    Width = 300,
                    Height = 300,
                    Margin = 0,
                    OutputType = "IMAGE",
                    PdfOptions = new PdfOptions()
                };
            }
        }

        /// <summary>
        /// Newtonsoft turns a nested object inside a Dictionary&lt;string, object&gt; into a
        /// JObject, which is why the cast is expected to succeed. A pdf_options given as a string
        /// or array is ignored. Missing keys index to null and take the listed defaults.
        /// </summary>
        private PdfOptions ParsePdfOptions(Dictionary<string, object> jsonPayload)
        {
            var pdfOptions = new PdfOptions();

            if (jsonPayload.ContainsKey("pdf_options"))
            {
                var pdfData = jsonPayload["pdf_options"] as Newtonsoft.Json.Linq.JObject;
                if (pdfData != null)
                {
                    pdfOptions.PageWidth = float.TryParse(pdfData["page_width"]?.ToString(), out var pw) ? pw : 595;
                    pdfOptions.PageHeight = float.TryParse(pdfData["page_height"]?.ToString(), out var ph) ? ph : 842;
                    pdfOptions.XPosition = float.TryParse(pdfData["x_position"]?.ToString(), out var x) ? x : 50;
                    pdfOptions.YPosition = float.TryParse(pdfData["y_position"]?.ToString(), out var y) ? y : 750;
                    // Unlike the class defaults, an omitted include_text or text_below becomes
                    // false once pdf_options is present. For example, {"pdf_options": {}} turns
                    // the caption off, while no pdf_options at all keeps it on.
                    pdfOptions.IncludeText = pdfData["include_text"]?.ToString()?.ToLower() == "true";
                    pdfOptions.TextBelow = pdfData["text_below"]?.ToString()?.ToLower() == "true";
                    pdfOptions.FontSize = float.TryParse(pdfData["font_size"]?.ToString(), out var fs) ? fs : 12;
                }
            }

            return pdfOptions;
        }

        /// <summary>
        /// An empty configuration returns the 17 formats listed below. Otherwise the comma list is
        /// parsed case-insensitively. For example, "qr_code, ean_13, bogus" gives QR_CODE and
        /// EAN_13 with the unknown entry dropped; a list with no valid entry yields QR_CODE alone.
        /// </summary>
        private List<BarcodeFormat> GetSupportedFormats()
        {
            var formats = new List<BarcodeFormat>();

            if (string.IsNullOrEmpty(_config.SupportedFormats))
            {
                // Default formats
                return new List<BarcodeFormat>
                {
                     BarcodeFormat.QR_CODE,
                     BarcodeFormat.CODE_128,
                     BarcodeFormat.CODE_39,
                     BarcodeFormat.EAN_13,
                     BarcodeFormat.EAN_8,
                     BarcodeFormat.UPC_A,
                     BarcodeFormat.UPC_E,
                     BarcodeFormat.PDF_417,
                     BarcodeFormat.DATA_MATRIX,
                     BarcodeFormat.AZTEC,
                     BarcodeFormat.ITF,
                     BarcodeFormat.MSI,
                     BarcodeFormat.PLESSEY,
                     BarcodeFormat.CODABAR,
                     BarcodeFormat.RSS_14,
                     BarcodeFormat.RSS_EXPANDED,
                     BarcodeFormat.MAXICODE
                };
            }

            var formatStrings = _config.SupportedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var formatString in formatStrings)
            {
                if (Enum.TryParse<BarcodeFormat>(formatString.Trim(), true, out var format))
                {
                    formats.Add(format);
                }
            }

            return formats.Any() ? formats : new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
        }

        /// <summary>
        /// Case-insensitive lookup; an empty or unknown name gives QR_CODE.
        /// </summary>
        private BarcodeFormat GetBarcodeFormat(string formatString)
        {
            if (Enum.TryParse<BarcodeFormat>(formatString, true, out var format))
            {
                return format;
            }
            return BarcodeFormat.QR_CODE;
        }

        /// <summary>
        /// Publishing is a synchronous call into the station runtime with fixed extra arguments.
        /// Exceptions are logged and not rethrown, so a failed publish does not turn a decode into
        /// an error.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "RESTApiClient", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    name: "BarcodeRouteClient",
                    description: "PublishToTopic",
                    level: Logger.Level.Error,
                    outcome: Logger.Outcome.Fail,
                    messageTemplate: $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Expects "&lt;integer&gt; &lt;unit&gt;", for example "15 minutes" gives 900 and "2 hours"
        /// gives 7200. Anything else, such as "15m", one word, three words or a non-integer count,
        /// gives 60.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 60;

            if (!int.TryParse(parts[0], out var value)) return 60;

            return parts[1].ToLower() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 60
            };
        }

        /// <summary>
        /// Takes the first config whose type is BARCODE_CONFIG, compared case-insensitively.
        /// Without one, SupportedFormats stays empty and decoding accepts the full default set.
        /// </summary>
        public static BarcodeConfig GetBarcodeConfig(RouteProvider route)
        {
            var config = new BarcodeConfig();
            var barcodeConfig = route.Configs.FirstOrDefault(c =>
                 c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (barcodeConfig != null)
            {
                config.SupportedFormats = RouteHandler.GetResolvedSetting(barcodeConfig.Settings, "SUPPORTED_FORMATS", "");
            }

            return config;
        }


        /// <summary>
        /// Builds a one-page PDF sized in points from PdfOptions, places the barcode PNG at the
        /// configured position, optionally adds the text as a caption, and returns the document as
        /// base64.
        /// </summary>
        private Task<string> GeneratePdfBarcode(Bitmap barcodeBitmap, EncodeData encodeData)
        {
            var document = new PdfSharp.Pdf.PdfDocument();
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(encodeData.PdfOptions.PageWidth);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(encodeData.PdfOptions.PageHeight);

            using (var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
            {
                // Convert barcode to PDF image format
                using var barcodeStream = new MemoryStream();
                barcodeBitmap.Save(barcodeStream, ImageFormat.Png);
                // The stream must be rewound after writing, or XImage would start reading at its
                // end.
                barcodeStream.Position = 0;

                var pdfImage = PdfSharp.Drawing.XImage.FromStream(barcodeStream);

                // Calculate image size to fit on page
                double maxWidth = encodeData.PdfOptions.PageWidth - (encodeData.PdfOptions.XPosition * 2);
                double maxHeight = encodeData.PdfOptions.PageHeight - encodeData.PdfOptions.YPosition;

                // Scale maintaining aspect ratio
                double drawWidth = pdfImage.PixelWidth;
                // Pixel counts are used directly as point sizes.
                double drawHeight = pdfImage.PixelHeight;

                // Only shrinks, never enlarges, and keeps the aspect ratio. With the defaults, a
                // 300x300 barcode scales by min(495/300, 92/300), about 0.307, and is drawn at
                // about 92x92.
                if (drawWidth > maxWidth || drawHeight > maxHeight)
                {
                    double scaleFactor = Math.Min(maxWidth / drawWidth, maxHeight / drawHeight);
                    drawWidth *= scaleFactor;
                    drawHeight *= scaleFactor;
                }

                // Draw barcode image
                graphics.DrawImage(pdfImage,
                     encodeData.PdfOptions.XPosition,
                     encodeData.PdfOptions.YPosition,
                     drawWidth, drawHeight);

                // Add text if requested
                if (encodeData.PdfOptions.IncludeText)
                {
                    var font = new PdfSharp.Drawing.XFont("Helvetica",
                         encodeData.PdfOptions.FontSize);

                    var textSize = graphics.MeasureString(encodeData.Text, font);

                    // Centres the caption horizontally on the drawn barcode width, not on the
                    // page.
                    double textX = encodeData.PdfOptions.XPosition +
                                  (drawWidth / 2) - (textSize.Width / 2);

                    double textY = encodeData.PdfOptions.TextBelow
                         ? encodeData.PdfOptions.YPosition + drawHeight + 20  // 20 points below barcode
                         : encodeData.PdfOptions.YPosition - 10;              // 10 points above barcode

                    graphics.DrawString(encodeData.Text, font,
                         PdfSharp.Drawing.XBrushes.Black,
                         textX, textY);
                }

                // Save to memory stream and convert to base64
                using var memoryStream = new MemoryStream();
                // The false argument keeps memoryStream open so ToArray can read it after saving.
                document.Save(memoryStream, false);
                return Task.FromResult(Convert.ToBase64String(memoryStream.ToArray()));
            }
        }

         /// <summary>
         /// Defaults match the fallback used when the payload is not JSON.
         /// </summary>
         private class EncodeData
        {
            public string Text { get; set; } = "";
            public string Format { get; set; } = "QR_CODE";
            public int Width { get; set; } = 300;
            public int Height { get; set; } = 300;
            public int Margin { get; set; }
            public string OutputType { get; set; } = "IMAGE";
            public PdfOptions PdfOptions { get; set; } = new();
        }

        private class PdfOptions
        {
            public float PageWidth { get; set; } = 595; // A4 width in points
            public float PageHeight { get; set; } = 842; // A4 height in points
            /// <summary>
            /// Position of the barcode's top-left corner in points, measured from the top-left of
            /// the page.
            /// </summary>
            public float XPosition { get; set; } = 50;
            public float YPosition { get; set; } = 750;
            public bool IncludeText { get; set; } = true;
            public bool TextBelow { get; set; } = true;
            public float FontSize { get; set; } = 12;
        }
    }

    /// <summary>
    /// Comma-separated ZXing format names; empty means the full default list.
    /// </summary>
    public class BarcodeConfig
    {
        public string SupportedFormats { get; set; } = "";
    }

    /// <summary>
    /// Defaults apply whenever the event omits a key or the value fails to parse: outlining is on,
    /// drawn in red with a 5-pixel pen.
    /// </summary>
    public class DecodeOptions
    {
        public bool EnableAnnotation { get; set; } = true;
        public Color AnnotationColor { get; set; } = Color.Red;
        public int AnnotationThickness { get; set; } = 5;
    }
}

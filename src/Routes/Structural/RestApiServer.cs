/*
 * Exposes an HTTP API that turns each matched request into an MQTT publish and can wait for an
 * MQTT reply to send back as the HTTP response. StartAsync binds an HttpListener on the configured
 * port and starts a background loop that hands each incoming context to HandleRequest on its own
 * task. StopAsync cancels that loop and puts in a fresh listener so the server can be started
 * again. HandleRequest answers CORS preflight and the OAuth token request first, then dispatches
 * through the shared endpoint dictionary filled by RegisterEndpoint, checks ValidateAuth, and
 * publishes under a new session id. Reply waits go through RestApiReplyRouter with a per-endpoint
 * timeout, and each request's result is recorded on the route status.
 */
using System;
using TalroTix.Actions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Users;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// One server per route; the route name appears in log messages, auth realms and the
    /// auth-claims topic.
    /// </summary>
    public class RestApiServer
    {
        private readonly RestApiConfig _config;
        private readonly string _routeName;
        private readonly RouteStatus _status;
        /// <summary>
        /// Keys have the form "METHOD:path", for example "POST:/orders", with the method
        /// upper-cased and the path kept exactly as given, so path matching is case-sensitive.
        /// </summary>
        private readonly ConcurrentDictionary<string, RestApiEndpoint> _endpoints = new ConcurrentDictionary<string, RestApiEndpoint>();
        /// <summary>
        /// Assigned in the constructor and replaced after a failed wildcard bind and after every
        /// stop, so it is not null while the server is in use.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Makes repeated StartAsync or StopAsync calls return without doing anything.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Created on each successful start; its token ends the listen loop when StopAsync cancels
        /// it.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        public RestApiServer(RestApiConfig config, string routeName, RouteStatus status)
        {
            _config = config;
            _routeName = routeName;
            _status = status;
            _listener = new HttpListener();
        }

        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            try
            {
                // "+" binds every host name on the port; if Start throws HttpListenerException,
                // the catch below retries on localhost only.
                var prefix = $"http://+:{_config.ServerPort}/";
                _listener!.Prefixes.Add(prefix);

                try
                {
                    _listener.Start();
                }
                catch (HttpListenerException)
                {
                    _listener = new HttpListener();
                    prefix = $"http://localhost:{_config.ServerPort}/";
                    _listener.Prefixes.Add(prefix);
                    _listener.Start();
                    await Logger.LogEventAsync(
                        Logger.Level.Warning, Logger.Outcome.Success,
                        nameof(RestApiServer), "Start",
                        $"Binding to all interfaces requires admin privileges. Fell back to localhost:{_config.ServerPort} for route '{_routeName}'");
                }
                // The token source and running flag are set only after a listener has started, so
                // a failed start leaves the server marked as stopped.
                _cancellationTokenSource = new CancellationTokenSource();
                _isRunning = true;

                // The loop is not awaited, so StartAsync returns as soon as the listener is up;
                // errors inside the loop are logged there.
                _ = Task.Run(async () => await ListenForRequests(_cancellationTokenSource.Token));

                await Logger.LogEventAsync(
                    Logger.Level.Information, Logger.Outcome.Success,
                    nameof(RestApiServer), "Start",
                    $"REST API server started on port {_config.ServerPort} for route '{_routeName}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(RestApiServer), "Start",
                    $"Failed to start REST API server for route '{_routeName}': {ex.Message}");
                // Rethrown after logging so the caller learns that the route did not start.
                throw;
            }
        }

        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            try
            {
                // Cancelling before Stop means the exception GetContextAsync raises on the closed
                // listener fails the loop's filter, so the loop ends instead of logging it as a
                // request error.
                _cancellationTokenSource?.Cancel();
                _listener!.Stop();
                _listener!.Close();
                // Close releases the old listener; the fresh one has no prefixes, so a later
                // StartAsync can add its prefix and start again.
                _listener = new HttpListener();
                _isRunning = false;

                await Logger.LogEventAsync(
                    Logger.Level.Information, Logger.Outcome.Success,
                    nameof(RestApiServer), "Stop",
                    $"REST API server stopped for route '{_routeName}'");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(RestApiServer), "Stop",
                    $"Failed to stop REST API server for route '{_routeName}': {ex.Message}");
                throw;
            }
        }

        private async Task ListenForRequests(CancellationToken cancellationToken)
        {
            // Each pass waits for one incoming connection.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var context = await _listener!.GetContextAsync();
                    // Each request runs on its own task so a long reply wait does not hold up
                    // accepting the next connection; the token only keeps a task from starting
                    // after cancellation.
                    _ = Task.Run(async () => await HandleRequest(context), cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Accept errors while running are logged and the loop goes on to the next
                    // connection.
                    await Logger.LogEventAsync(
                        Logger.Level.Error, Logger.Outcome.Fail,
                        nameof(RestApiServer), nameof(ListenForRequests),
                        $"Error handling request: {ex.Message}");
                }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            // Taken outside the try so the outer catch can still send a 500 on it.
            var response = context.Response;
            try
            {
                var request = context.Request;

                // Add CORS headers if enabled
                if (_config.EnableCors)
                {
                    // The configured origins value is sent as the single value of the header.
                    response.Headers.Add("Access-Control-Allow-Origin", _config.CorsOrigins);
                    response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, PATCH, OPTIONS");
                    response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
                }

                // Handle OPTIONS request for CORS preflight
                if (request.HttpMethod == "OPTIONS")
                {
                    // Preflight gets 200 with an empty body before routing and auth, so a browser
                    // receives the CORS headers without sending credentials.
                    await SendResponse(response, 200, null);
                    return;
                }

                // AbsolutePath leaves out the query string, so "/orders?id=1" matches an endpoint
                // registered as "/orders".
                var path = request.Url?.AbsolutePath ?? "/";

                // OAuth token endpoint — registered before router dispatch
                // Never requires auth itself (it IS the auth mechanism)
                if (_config.EnableOAuth && request.HttpMethod.ToUpper() == "POST" && path == "/oauth/token")
                {
                    await HandleOAuthTokenRequest(request, response);
                    return;
                }

                // Built the same way as the key in RegisterEndpoint, so only the method is
                // case-folded.
                var routeKey = $"{request.HttpMethod.ToUpper()}:{path}";

                if (!_endpoints.TryGetValue(routeKey, out var endpoint))
                {
                    // With no exact match, every endpoint is scanned for the same path to tell 405
                    // from 404; if only "GET:/orders" exists and a POST arrives, the reply is 405
                    // listing the methods as they were registered.
                    var allowedMethods = _endpoints.Values
                        .Where(e => e.Path == path)
                        .Select(e => e.Method)
                        .ToList();

                    if (allowedMethods.Any())
                    {
                        _status.RecordError();
                        await SendResponse(response, 405, new { error = "Method Not Allowed", allowed = allowedMethods });
                    }
                    else
                    {
                        _status.RecordError();
                        await SendResponse(response, 404, new { error = "Not Found", message = $"No endpoint registered for {request.HttpMethod.ToUpper()} {path}" });
                    }
                    return;
                }

                // Validate authentication before processing
                var authResult = ValidateAuth(request, endpoint);
                // A failed check stops the request before its body is read or anything is
                // published.
                if (!authResult.Authenticated)
                {
                    _status.RecordError();
                    // Only 401 carries the challenge header; 403 and 500 results do not.
                    if (authResult.StatusCode == 401)
                        response.Headers.Add("WWW-Authenticate", authResult.Challenge ?? "");
                    await SendResponse(response, authResult.StatusCode, new { error = authResult.Error });
                    return;
                }

                // Read the request body
                var bodyText = "";
                if (request.HasEntityBody)
                {
                    // The body is decoded with the encoding the request declares.
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        bodyText = await reader.ReadToEndAsync();
                    }
                }

                // Detect whether the body is JSON and parse it so it is embedded
                // as a nested object in the publish envelope rather than double-encoded
                object parsedBody = bodyText;
                // Only bodies whose first non-whitespace character is "{" or "[" are tried as
                // JSON; anything else, or JSON that fails to parse, stays a plain string.
                if (!string.IsNullOrEmpty(bodyText))
                {
                    var trimmed = bodyText.TrimStart();
                    if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                    {
                        try { parsedBody = JToken.Parse(bodyText); }
                        catch { /* not valid JSON — treat as raw string */ }
                    }
                }

                // The "N" format gives 32 hex digits without hyphens; the same id ties together
                // the auth-claims topic, the destination and reply topics, and the accepted
                // response.
                var session = Guid.NewGuid().ToString("N");

                // Publish decoded auth claims for downstream MQTT consumers
                if (authResult.Claims != null)
                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{_routeName}/auth/{session}",
                        authResult.Claims.ToString(Formatting.None), $"rest_api_server_{_routeName}");

                // Each "{session}" in the topic is replaced, so "orders/{session}/in" becomes
                // "orders/<session id>/in"; a null or empty destination means nothing is
                // published.
                var destinationTopic = endpoint.DestinationTopic?.Replace("{session}", session);
                var hasReply = !string.IsNullOrEmpty(endpoint.ReplyTopic);
                var replyTopic = hasReply ? endpoint.ReplyTopic!.Replace("{session}", session) : null;

                // Serialize: raw string → pass through as-is
                //            JSON body  → serialize as nested object (preserves number types)
                var publishPayload = parsedBody is JToken jt
                    ? jt.ToString(Formatting.None)
                    : bodyText;

                // The reply is registered before the request is published, so a device or action
                // that answers at once is not missed. It is cleared in the finally below.
                TaskCompletionSource<string>? tcs = null;
                if (hasReply)
                {
                    // Continuations run asynchronously so the thread that completes the reply does
                    // not go on to write the HTTP response inline.
                    tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    RestApiReplyRouter.RegisterPendingReply(replyTopic!, session, tcs);
                }

                // The publish goes out only after the reply is registered, as the earlier comment
                // explains.
                if (!string.IsNullOrEmpty(destinationTopic))
                    StationRuntime.SendPublishOfTopic(destinationTopic, publishPayload, $"rest_api_server_{_routeName}");

                // Run post-dispatch action if configured — runs right after PUBLISH,
                // before waiting for any reply, so it can influence the device's response
                if (!string.IsNullOrEmpty(endpoint.ResponseAction))
                {
                    // Action failures are logged as warnings and do not change the HTTP response.
                    try { ActionHandler.RunAction(endpoint.ResponseAction); }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(
                            Logger.Level.Warning, Logger.Outcome.Fail,
                            nameof(RestApiServer), nameof(HandleRequest),
                            $"RESPONSE_ACTION '{endpoint.ResponseAction}' failed: {ex.Message}");
                    }
                }

                if (hasReply)
                {
                    // The pending reply is cleared in finally on success and on timeout alike,
                    // and removal is keyed by reply topic only.
                    try
                    {
                        // ReplyTimeout is in seconds; with 5, the source cancels after 5 seconds,
                        // which cancels the pending reply and ends in the 504 below.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(endpoint.ReplyTimeout));
                        // TrySetCanceled leaves a reply that has already arrived in place, so
                        // whichever comes first wins.
                        cts.Token.Register(() => tcs!.TrySetCanceled(), useSynchronizationContext: false);

                        var replyPayload = await tcs!.Task.ConfigureAwait(false);

                        // Counted as a success once a reply arrives, whatever status code that
                        // reply asks for.
                        _status.RecordSuccess();
                        await SendReplyResponse(response, replyPayload);
                    }
                    catch (TaskCanceledException)
                    {
                        _status.RecordError();
                        // The message repeats the configured timeout so the caller can see how
                        // long the server waited.
                        await SendResponse(response, 504, new
                        {
                            error = "Gateway Timeout",
                            message = $"No reply received within {endpoint.ReplyTimeout} seconds"
                        });
                    }
                    finally
                    {
                        RestApiReplyRouter.RemovePendingReply(replyTopic!);
                    }
                }
                else
                {
                    // Legacy path — fire and forget, respond with session UUID
                    _status.RecordSuccess();
                    // Without a reply topic the caller gets 200 right after the publish; the
                    // session id lets it match later messages, and the timestamp is UTC.
                    await SendResponse(response, 200, new
                    {
                        status = "accepted",
                        session = session,
                        @event = endpoint.EventName,
                        timestamp = DateTime.UtcNow
                    });
                }
            }
            catch (Exception ex)
            {
                // Any other failure is counted and answered with 500; the send is wrapped because
                // the response may already be partly written or closed.
                _status.RecordError();
                await Logger.LogEventAsync(
                    Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(RestApiServer), nameof(HandleRequest),
                    $"Error handling request: {ex.Message}");

                try
                {
                    await SendResponse(response, 500, new { error = "Internal Server Error" });
                }
                catch { }
            }
        }

        /// <summary>
        /// A null body sends only the status with the JSON content type; the response is always
        /// closed, so this must be the last call made for a request.
        /// </summary>
        private static async Task SendResponse(HttpListenerResponse response, int statusCode, object? body)
        {
            response.StatusCode = statusCode;
            response.ContentType = "application/json";

            if (body != null)
            {
                // Newtonsoft writes anonymous-object property names as they are, so "@event" is
                // sent as "event".
                var jsonBody = JsonConvert.SerializeObject(body);
                var buffer = Encoding.UTF8.GetBytes(jsonBody);
                // The length is set before writing so the response is sent with a fixed
                // Content-Length.
                response.ContentLength64 = buffer.Length;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            }

            response.Close();
        }

        /// <summary>
        /// Sends the reply payload received from the MQTT reply topic back to the HTTP caller.
        /// If the payload is a JSON object with a "status_code" field, the HTTP status code
        /// and optional "body" subfield are used — enabling device-controlled responses.
        /// Otherwise the raw payload is forwarded with HTTP 200.
        /// </summary>
        private static async Task SendReplyResponse(HttpListenerResponse response, string replyPayload)
        {
            // These defaults stand when the payload is not JSON or has no "status_code"; the raw
            // text is then sent with 200.
            int statusCode = 200;
            string responseBody = replyPayload;
            Dictionary<string, string>? customHeaders = null;

            try
            {
                var obj = JObject.Parse(replyPayload);
                if (obj.ContainsKey("status_code"))
                {
                    // If "status_code" cannot be read as an int, the exception reaches the catch
                    // before anything changes, so the raw payload goes out with 200.
                    statusCode = obj.Value<int>("status_code");
                    var bodyToken = obj["body"];
                    // A string body is sent without quotes; any other token is sent as indented
                    // JSON text, so {"status_code":201,"body":{"id":7}} becomes a 201 whose body
                    // is the object text; a missing body gives an empty response.
                    responseBody = bodyToken != null
                        ? (bodyToken.Type == JTokenType.String ? bodyToken.Value<string>()! : bodyToken.ToString())
                        : "";
                    // Forward any sensor-provided response headers (e.g. WWW-Authenticate)
                    if (obj["headers"] is JObject hdrs)
                        customHeaders = hdrs.ToObject<Dictionary<string, string>>();
                }
            }
            catch { /* not JSON — send raw */ }

            // The content type stays JSON even when a raw, non-JSON payload is forwarded.
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            if (customHeaders != null)
                foreach (var kvp in customHeaders)
                    response.Headers[kvp.Key] = kvp.Value;
            var buffer = Encoding.UTF8.GetBytes(responseBody ?? "");
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            response.Close();
        }

        /// <summary>
        /// A second registration with the same method and path replaces the first; the concurrent
        /// dictionary lets this happen while requests are being served.
        /// </summary>
        public void RegisterEndpoint(RestApiEndpoint endpoint)
        {
            var routeKey = $"{endpoint.Method.ToUpper()}:{endpoint.Path}";
            _endpoints[routeKey] = endpoint;
        }

        // ------------------------------------------------------------------
        // OAuth token endpoint  POST /oauth/token
        // Accepts JSON or application/x-www-form-urlencoded body per RFC 6749
        // ------------------------------------------------------------------
        private async Task HandleOAuthTokenRequest(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var bodyText = "";
                if (request.HasEntityBody)
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        bodyText = await reader.ReadToEndAsync();

                // Each field stays null unless the body supplies it, and a null grant type is
                // rejected below.
                string? grantType = null, clientId = null, clientSecret = null;

                // Form bodies are split on "&" and then on the first "=", and pairs without "="
                // are skipped; a repeated key keeps the last value; "client_id=a%20b" yields "a
                // b", while "+" is not turned into a space.
                if (request.ContentType?.Contains("application/x-www-form-urlencoded") == true)
                {
                    foreach (var pair in bodyText.Split('&'))
                    {
                        var kv = pair.Split('=', 2);
                        if (kv.Length == 2)
                        {
                            var k = Uri.UnescapeDataString(kv[0]);
                            var v = Uri.UnescapeDataString(kv[1]);
                            if (k == "grant_type")    grantType    = v;
                            if (k == "client_id")     clientId     = v;
                            if (k == "client_secret") clientSecret = v;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Any body not declared as a form is parsed as a JSON object, so an empty
                        // or non-object body gets a 400.
                        var body = JObject.Parse(bodyText);
                        grantType    = body.Value<string>("grant_type");
                        clientId     = body.Value<string>("client_id");
                        clientSecret = body.Value<string>("client_secret");
                    }
                    catch
                    {
                        await SendResponse(response, 400, new { error = "invalid_request", error_description = "Malformed request body" });
                        return;
                    }
                }

                // Only the client_credentials grant is accepted; a missing grant_type shows as
                // empty quotes in the description.
                if (grantType != "client_credentials")
                {
                    await SendResponse(response, 400, new { error = "unsupported_grant_type", error_description = $"Grant type '{grantType}' is not supported" });
                    return;
                }
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    await SendResponse(response, 401, new { error = "invalid_client", error_description = "Missing client_id or client_secret" });
                    return;
                }

                // Client lookup is left to JwtAuthProvider; the object it returns is read for
                // scopes below.
                var matchedClient = JwtAuthProvider.FindOAuthClient(clientId, clientSecret, _config);
                if (matchedClient == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        nameof(RestApiServer), nameof(HandleOAuthTokenRequest),
                        $"Client lookup failed for client_id='{clientId}'. OAuthClients config length: {_config.OAuthClients?.Length ?? 0}");
                    await SendResponse(response, 401, new { error = "invalid_client", error_description = "Invalid client credentials" });
                    return;
                }

                // Scopes come from the matched client's "scopes" array; without one the token has
                // no scopes and "scope" is an empty string.
                var scopes = matchedClient.Value<JArray>("scopes")?.Select(s => s.ToString()).ToArray() ?? Array.Empty<string>();
                var token  = JwtAuthProvider.IssueToken(clientId, scopes, _config);
                // expires_in is copied from the configured JWT expiry.
                await SendResponse(response, 200, new
                {
                    access_token = token,
                    token_type   = "bearer",
                    expires_in   = _config.JwtExpiry,
                    scope        = string.Join(" ", scopes)
                });
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(RestApiServer), nameof(HandleOAuthTokenRequest),
                    $"OAuth token error: {ex.Message}");
                // Unexpected failures get the OAuth-style "server_error" code and a 500.
                await SendResponse(response, 500, new { error = "server_error" });
            }
        }

        // ------------------------------------------------------------------
        // Authentication — dispatched by AUTH_MODE
        // ------------------------------------------------------------------
        private readonly struct AuthResult
        {
            /// <summary>
            /// Only the Ok value and the JWT branch set this to true.
            /// </summary>
            public bool Authenticated { get; init; }
            public int StatusCode { get; init; }
            public string? Error { get; init; }
            public string? Challenge { get; init; }
            /// <summary>
            /// Null for every mode except JWT, so the auth-claims publish happens only for JWT
            /// requests.
            /// </summary>
            public JObject? Claims { get; init; } // populated by JWT mode

            /// <summary>
            /// This constructor always builds a failed result; successes are made with
            /// initializers.
            /// </summary>
            public AuthResult(int statusCode, string? error, string? challenge = null)
            {
                Authenticated = false;
                StatusCode = statusCode;
                Error = error;
                Challenge = challenge;
                Claims = null;
            }

            /// <summary>
            /// Shared success value with status 200 and no claims.
            /// </summary>
            public static readonly AuthResult Ok = new AuthResult { Authenticated = true, StatusCode = 200 };
        }

        private AuthResult ValidateAuth(HttpListenerRequest request, RestApiEndpoint endpoint)
        {
            // Per-endpoint AUTH_MODE overrides the route-level setting.
            // Lets a route run a public webhook with one path while protecting
            // another path with JWT, etc. Falls back to the route-level mode.
            var mode = (endpoint.AuthMode ?? _config.AuthMode ?? "NONE").ToUpper();

            // With no mode on the endpoint or the route, every request is let through.
            if (mode == "NONE")
                return AuthResult.Ok;

            switch (mode)
            {
                // ----------------------------------------------------------
                // Legacy API_KEY mode — exact header/secret match
                // ----------------------------------------------------------
                case "API_KEY":
                {
                    // The header name defaults to "X-API-Key", and header lookup ignores case; a
                    // missing key gives 401 with a challenge naming the header, while a wrong key
                    // gives 403.
                    var keyHeader = _config.AuthHeader ?? "X-API-Key";
                    var provided = request.Headers[keyHeader];
                    if (string.IsNullOrEmpty(provided))
                        return new AuthResult(401, "Unauthorized", $"ApiKey realm=\"{_routeName}\", header=\"{keyHeader}\"");
                    if (provided != _config.AuthSecret)
                        return new AuthResult(403, "Forbidden");
                    return AuthResult.Ok;
                }

                // ----------------------------------------------------------
                // BASIC — RFC 7617, against the MQTT user list
                // ----------------------------------------------------------
                case "BASIC":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Basic realm=\"{_routeName}\"");
                    try
                    {
                        // Substring(6) removes "Basic "; text that is not valid Base64 throws and
                        // ends in the catch as malformed credentials.
                        var creds = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader.Substring(6)));
                        // The split is at the first colon, so "u:p:q" gives user "u" and password
                        // "p:q".
                        var sep = creds.IndexOf(':');
                        if (sep < 0)
                            return new AuthResult(401, "Malformed credentials", $"Basic realm=\"{_routeName}\"");
                        var username = creds.Substring(0, sep);
                        var password = creds.Substring(sep + 1);
                        // Credentials are checked against the MQTT user list by username and
                        // password.
                        var user = MQTTUsers.GetUserByUsername(username);
                        if (user == null || user.Password != password)
                            return new AuthResult(401, "Invalid credentials", $"Basic realm=\"{_routeName}\"");
                        return AuthResult.Ok;
                    }
                    catch
                    {
                        return new AuthResult(401, "Malformed credentials", $"Basic realm=\"{_routeName}\"");
                    }
                }

                // ----------------------------------------------------------
                // BEARER — static token compared with the configured secret
                // ----------------------------------------------------------
                case "BEARER":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Bearer realm=\"{_routeName}\"");
                    // Substring(7) removes "Bearer " and the rest is trimmed before being compared
                    // with the configured secret; a wrong token gives 403 rather than 401.
                    if (authHeader.Substring(7).Trim() != _config.AuthSecret)
                        return new AuthResult(403, "Invalid token");
                    return AuthResult.Ok;
                }

                // ----------------------------------------------------------
                // JWT — self-validating token, claims forwarded to device
                // ----------------------------------------------------------
                case "JWT":
                {
                    var authHeader = request.Headers["Authorization"];
                    if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        return new AuthResult(401, "Unauthorized", $"Bearer realm=\"{_routeName}\"");

                    // Signature and expiry checks are left to JwtAuthProvider; its claims are kept
                    // so they can be published on the auth topic for the session.
                    var result = JwtAuthProvider.ValidateToken(authHeader.Substring(7).Trim(), _config);
                    if (!result.Valid)
                        return new AuthResult(401, result.Error, $"Bearer realm=\"{_routeName}\", error=\"invalid_token\"");

                    return new AuthResult { Authenticated = true, StatusCode = 200, Claims = result.Claims };
                }

                default:
                    // An unrecognized mode gives 500, so a request on such an endpoint is never
                    // let through.
                    return new AuthResult(500, $"Unknown AUTH_MODE: {mode}");
            }
        }
    }
}

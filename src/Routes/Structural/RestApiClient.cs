using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using TalroTix.Station;

namespace TalroTix.Routes.Structural;

public class RestApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly RestApiConfig _config;

    public RestApiClient(RestApiConfig config)
    {
        _config = config;

        var handler = new HttpClientHandler();

        if (_config.UseSsl)
        {
            // Restricts the connection to TLS 1.2, so servers that offer only other versions fail
            // the handshake.
            handler.SslProtocols = SslProtocols.Tls12;
            // Load client certificate if specified
            if (!string.IsNullOrEmpty(_config.ClientCertificatePath))
            {
                handler.ClientCertificates.Add(new X509Certificate2(_config.ClientCertificatePath, _config.ClientCertificatePassword));
            }
        }

        // RequestTimeout is in seconds and applies to every request sent through this client.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(_config.RequestTimeout)
        };

        if (!string.IsNullOrEmpty(_config.BaseAddress))
        {
            _httpClient.BaseAddress = new Uri(_config.BaseAddress);
        }

        // Set up authentication if needed
        if (!string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
        {
            // ASCII encoding turns non-ASCII characters in the username or password into '?', so
            // those credentials will not match on the server.
            string auth = $"{_config.Username}:{_config.Password}";
            byte[] encodedBytes = System.Text.Encoding.ASCII.GetBytes(auth);
            string encodedAuth = Convert.ToBase64String(encodedBytes);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedAuth);
        }
    }

    public async Task<string> SendRequestAsync(RestApiRequest request)
    {
        try
        {
            // Endpoint is resolved against BaseAddress when it is relative; with no base address
            // it must be absolute.
            var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method), request.Endpoint);

            // Add headers
            if (request.Headers != null)
            {
                foreach (var header in request.Headers)
                {
                    // Headers.Add rejects content headers such as Content-Type, so those must come
                    // through ContentType instead.
                    httpRequest.Headers.Add(header.Key, header.Value);
                }
            }

            // Add content if present
            if (!string.IsNullOrEmpty(request.Content))
            {
                // The request's ContentType defaults to "application/json", so the config default
                // is used only when it is explicitly set to null.
                httpRequest.Content = new StringContent(request.Content, Encoding.UTF8, request.ContentType ?? _config.DefaultContentType);
            }

            var response = await _httpClient.SendAsync(httpRequest);
            // Non-2xx responses throw here, are logged below and rethrown to the caller.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RestApiClient), "SendRequest",
                $"Failed to send REST API request: {ex.Message}");
            throw;
        }
    }

    /// <summary>Closes the client's connections; it sends nothing after this.</summary>
    public void Dispose() => _httpClient.Dispose();
}

public class RestApiRequest
{
    public string Endpoint { get; set; }
    public string Method { get; set; } = "GET";
    public string Content { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    public string ContentType { get; set; } = "application/json";
}

public class RestApiEndpoint
{
    public string Path { get; set; }
    public string Method { get; set; }
    /// <summary>MQTT topic to publish the request payload to (body-first mode).</summary>
    public string DestinationTopic { get; set; }
    /// <summary>
    /// MQTT topic to subscribe to for a synchronous response.
    /// When set, the broker subscribes to this topic, publishes the request,
    /// waits for the response up to ReplyTimeout seconds, then returns it to the caller.
    /// </summary>
    public string ReplyTopic { get; set; }
    /// <summary>
    /// Override the response action key in the reply payload.
    /// </summary>
    public string ResponseAction { get; set; }
    /// <summary>
    /// Rules engine event name injected into the published request payload.
    /// </summary>
    public string EventName { get; set; }
    /// <summary>
    /// Override the top-level auth mode for this endpoint only.
    /// Values: "none" (open), "bearer" (JWT/OAuth), "apiKey" (Broker/API keys), "both" (either).
    /// </summary>
    public string AuthMode { get; set; }
    /// <summary>Max seconds to wait for ReplyTopic response. Default: 30</summary>
    public int ReplyTimeout { get; set; } = 30;
}

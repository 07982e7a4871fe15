using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Calrorel.Tests.Routes;

/// <summary>
/// A second MQTT broker for bridge tests: Debian's mosquitto on a free loopback port, anonymous.
/// </summary>
public sealed class MosquittoBroker : IDisposable
{
    public int Port { get; } = FreePort();
    private readonly string _config = Path.Combine(Path.GetTempPath(), $"calrorel-mosquitto-{Guid.NewGuid():N}.conf");
    private readonly Process _process;

    public MosquittoBroker()
    {
        File.WriteAllText(_config, $"listener {Port} 127.0.0.1\nallow_anonymous true\n");
        _process = Process.Start(new ProcessStartInfo("mosquitto", $"-c {_config}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        for (int i = 0; i < 50; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("mosquitto did not start: " + _process.StandardError.ReadToEnd());
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        File.Delete(_config);
    }
}

/// <summary>
/// A loopback HTTP peer that records each request (method, path, headers, body) and answers with
/// a fixed JSON body.
/// </summary>
public sealed class HttpPeer : IDisposable
{
    public record Request(string Method, string Path, string Body, WebHeaderCollection Headers);

    public int Port { get; } = MosquittoBroker.FreePort();
    public string BaseAddress => $"http://127.0.0.1:{Port}";
    public BlockingCollection<Request> Requests { get; } = new();
    public string Answer { get; set; } = "{\"accepted\": true}";
    private readonly HttpListener _listener = new();

    public HttpPeer()
    {
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                Requests.Add(new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body, (WebHeaderCollection)context.Request.Headers));
                var answer = System.Text.Encoding.UTF8.GetBytes(Answer);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        });
    }

    public Request Next(int timeoutSeconds = 10) =>
        Requests.TryTake(out var request, TimeSpan.FromSeconds(timeoutSeconds)) ? request : throw new TimeoutException("No request reached the HTTP peer.");

    public void Dispose() => _listener.Close();
}

/// <summary>
/// An SMTP server on a free loopback port: Debian's python3-aiosmtpd with its Mailbox handler,
/// which keeps each mail as a file in a temporary maildir.
/// </summary>
public sealed class SmtpServer : IDisposable
{
    public int Port { get; } = MosquittoBroker.FreePort();
    private readonly string _maildir = Path.Combine(Path.GetTempPath(), $"calrorel-mail-{Guid.NewGuid():N}");
    private readonly Process _process;

    public SmtpServer()
    {
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_maildir}")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        for (int i = 0; i < 50; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("aiosmtpd did not start: " + _process.StandardError.ReadToEnd());
    }

    /// <summary>The first mail that arrives, as its raw text.</summary>
    public string NextMail(int timeoutSeconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            var file = Directory.Exists(Path.Combine(_maildir, "new")) ? Directory.GetFiles(Path.Combine(_maildir, "new")).FirstOrDefault() : null;
            if (file != null) return File.ReadAllText(file);
            Thread.Sleep(100);
        }
        throw new TimeoutException("No mail arrived.");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        if (Directory.Exists(_maildir)) Directory.Delete(_maildir, true);
    }
}

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelneTo.Tests.Cloud;

/// <summary>
/// Test-only HTTP server on 127.0.0.1 at a free port: answers each mapped path (raw path, no query)
/// with a fixed status and body, 404 otherwise, and records every request it receives.
/// </summary>
internal sealed class LocalCloudServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly ConcurrentDictionary<string, (int Status, string Body, string ContentType)> _routes = new();

    /// <summary>
    /// The port is probed free and then bound, so a server started at the same moment by another
    /// test may take it in between; binding is then retried on a fresh port.
    /// </summary>
    public LocalCloudServer()
    {
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                listener.Close();
                continue;
            }

            _listener = listener;
            BaseUrl = $"http://127.0.0.1:{port}";
            break;
        }

        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();

    public LocalCloudServer Map(string path, int status, string body, string contentType = "application/json")
    {
        _routes[path] = (status, body, contentType);
        return this;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            var request = context.Request;
            var path = (request.RawUrl ?? "/").Split('?')[0];
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Requests.Enqueue(new RecordedRequest(request.HttpMethod, path, request.Headers["Authorization"], await reader.ReadToEndAsync()));
            }

            var (status, body, contentType) = _routes.TryGetValue(path, out var route) ? route : (404, string.Empty, "text/plain");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal sealed record RecordedRequest(string Method, string Path, string? Authorization, string Body);

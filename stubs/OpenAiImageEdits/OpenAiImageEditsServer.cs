// Small stand-in for OpenAI's image-edits endpoint (POST /v1/images/edits), used for tests and
// local runs; no model is run. It answers from the request: the first image[], resized to `size`,
// with the mask's transparent pixels inverted; revised_prompt is the prompt.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace OpenAiImageEdits;

/// <summary>HTTP server on 127.0.0.1 serving <c>POST /v1/images/edits</c> (JSON or server-sent events).</summary>
public sealed class OpenAiImageEditsServer : IDisposable
{
    public const string EditsPath = "/v1/images/edits";

    private HttpListener? _listener;

    /// <summary>The port bound by <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    /// <summary>Full URL of the edits endpoint, e.g. <c>http://127.0.0.1:5123/v1/images/edits</c>.</summary>
    public string Endpoint => $"http://127.0.0.1:{Port}{EditsPath}";

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; 0 picks a free port.</summary>
    public void Start(int port = 0)
    {
        if (_listener != null)
            throw new InvalidOperationException("Server already started.");
        if (port == 0)
            port = FindFreePort();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _listener = listener;
        Port = port;
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    /// <summary>Stops listening; requests in flight are dropped.</summary>
    public void Stop()
    {
        var listener = _listener;
        _listener = null;
        if (listener == null)
            return;
        listener.Stop();
        listener.Close();
    }

    public void Dispose() => Stop();

    private static int FindFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            if (request.Url?.AbsolutePath.TrimEnd('/') != EditsPath)
            {
                await WriteErrorAsync(response, 404, $"Unknown path {request.Url?.AbsolutePath}.");
                return;
            }
            if (request.HttpMethod != "POST")
            {
                await WriteErrorAsync(response, 405, "Only POST is supported.");
                return;
            }

            var auth = request.Headers["Authorization"] ?? string.Empty;
            var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : string.Empty;
            if (key.Length == 0)
            {
                await WriteErrorAsync(response, 401, "Missing API key: send it as Authorization: Bearer KEY.");
                return;
            }

            using var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            var form = MultipartForm.Parse(request.ContentType, body.ToArray());
            if (form == null)
            {
                await WriteErrorAsync(response, 400, "Expected a multipart/form-data body.");
                return;
            }

            var images = form.All("image[]").Concat(form.All("image")).ToList();
            if (images.Count == 0 || images[0].Data.Length == 0)
            {
                await WriteErrorAsync(response, 400, "Missing required parameter: image.");
                return;
            }

            var prompt = form.Text("prompt") ?? string.Empty;
            var size = ImageEdit.ParseSize(form.Text("size"));
            var mask = form.All("mask").FirstOrDefault()?.Data;
            byte[] finalPng;
            try
            {
                finalPng = ImageEdit.Render(images[0].Data, mask, size?.Width, size?.Height);
            }
            catch (ArgumentException)
            {
                await WriteErrorAsync(response, 400, "Invalid image file or mode; image and mask must be PNG images.");
                return;
            }

            if (string.Equals(form.Text("stream"), "true", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(form.Text("partial_images"), out var partialCount);
                await WriteStreamAsync(response, images[0].Data, size, Math.Clamp(partialCount, 0, 3), finalPng, prompt);
                return;
            }

            var json = JsonSerializer.Serialize(new
            {
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                data = new[] { new { b64_json = Convert.ToBase64String(finalPng), revised_prompt = prompt } }
            });
            await WriteJsonAsync(response, 200, json);
        }
        catch (Exception ex)
        {
            try { await WriteErrorAsync(response, 500, ex.Message); } catch { /* headers already sent or client gone */ }
        }
        finally
        {
            try { response.Close(); } catch { /* client gone */ }
        }
    }

    /// <summary>Server-sent events: <paramref name="partialCount"/> partial images (the unedited resize), then the completed image.</summary>
    private static async Task WriteStreamAsync(
        HttpListenerResponse response, byte[] image, (int Width, int Height)? size, int partialCount, byte[] finalPng, string prompt)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        response.Headers["Cache-Control"] = "no-cache";

        var partial = partialCount > 0
            ? Convert.ToBase64String(ImageEdit.Render(image, null, size?.Width, size?.Height))
            : string.Empty;
        for (var i = 0; i < partialCount; i++)
        {
            await WriteEventAsync(response, "image_edit.partial_image", JsonSerializer.Serialize(new
            {
                type = "image_edit.partial_image",
                b64_json = partial,
                partial_image_index = i
            }));
        }

        await WriteEventAsync(response, "image_edit.completed", JsonSerializer.Serialize(new
        {
            type = "image_edit.completed",
            b64_json = Convert.ToBase64String(finalPng),
            revised_prompt = prompt
        }));
    }

    private static async Task WriteEventAsync(HttpListenerResponse response, string type, string json)
    {
        var bytes = Encoding.UTF8.GetBytes($"event: {type}\ndata: {json}\n\n");
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }

    private static Task WriteErrorAsync(HttpListenerResponse response, int status, string message)
        => WriteJsonAsync(response, status, JsonSerializer.Serialize(new
        {
            error = new { message, type = "invalid_request_error" }
        }));

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}

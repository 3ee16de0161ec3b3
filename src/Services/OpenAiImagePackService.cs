using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using MelneTo.Models;

namespace MelneTo.Services;

public sealed class OpenAiImagePackService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(300)
    };
    private const string DefaultEndpoint = "https://api.openai.com/v1/images/edits";
    private const string DefaultModel = "gpt-image-1.5";
    private const string DefaultQuality = "high";
    private const string StyleAnalysisEndpoint = "https://api.openai.com/v1/chat/completions";
    private const string StyleAnalysisModel = "gpt-4o-mini";

    public sealed class StyleReferenceInput
    {
        public required string Title { get; init; }
        public required Bitmap Image { get; init; }
    }

    public async Task<string> AnalyzeStyleReferencesAsync(
        string apiKey,
        IReadOnlyList<StyleReferenceInput> references)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("API key de OpenAI no configurada.");
        if (references == null || references.Count == 0)
            return string.Empty;

        var content = new List<object>
        {
            new
            {
                type = "text",
                text = "Analiza estas imagenes de referencia para arquitectura y devuelve solo una sintesis textual de estilo y contexto. Describe unicamente atmosfera, tipo de luz, hora aproximada, temperatura de color, materialidad, paleta cromatica, tratamiento fotografico, clima, vegetacion, pavimentos, densidad urbana y caracter ambiental del lugar. Ignora por completo geometria, forma, composicion, encuadre, camara, perspectiva, masa, silueta y disposicion espacial. No describas la forma del edificio. Responde en espanol, de forma compacta, en 6 a 10 lineas claras, orientadas a reutilizarse como prompt de estilo para otra vista del mismo proyecto."
            }
        };

        var maxImages = Math.Min(2, references.Count);
        for (var i = 0; i < maxImages; i++)
        {
            using var resized = FitForApi(references[i].Image, 768);
            var dataUrl = $"data:image/png;base64,{Convert.ToBase64String(BitmapToPngBytes(resized))}";
            content.Add(new
            {
                type = "text",
                text = $"Referencia {i + 1}: {references[i].Title}"
            });
            content.Add(new
            {
                type = "image_url",
                image_url = new
                {
                    url = dataUrl
                }
            });
        }

        var body = new
        {
            model = StyleAnalysisModel,
            temperature = 0.2,
            messages = new object[]
            {
                new
                {
                    role = "system",
                    content = "Eres un analista de referencias visuales para renders arquitectonicos. Solo extraes estilo visual y contexto ambiental. Nunca resumes geometria, forma, camara o composicion."
                },
                new
                {
                    role = "user",
                    content
                }
            }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, StyleAnalysisEndpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());

        using var resp = await Http.SendAsync(req);
        var result = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Style analysis HTTP {(int)resp.StatusCode}: {ExtractApiError(result)}");

        using var doc = JsonDocument.Parse(result);
        if (!doc.RootElement.TryGetProperty("choices", out var choices)
            || choices.ValueKind != JsonValueKind.Array
            || choices.GetArrayLength() == 0)
        {
            return string.Empty;
        }

        var choice = choices[0];
        var message = choice.GetProperty("message");
        if (!message.TryGetProperty("content", out var contentElement))
            return string.Empty;

        if (contentElement.ValueKind == JsonValueKind.String)
            return TrimOneLine(contentElement.GetString() ?? string.Empty, 4000);

        if (contentElement.ValueKind == JsonValueKind.Array)
        {
            var sb = new StringBuilder();
            foreach (var part in contentElement.EnumerateArray())
            {
                if (!part.TryGetProperty("type", out var typeEl)
                    || typeEl.ValueKind != JsonValueKind.String
                    || !string.Equals(typeEl.GetString(), "text", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!part.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String)
                    continue;

                if (sb.Length > 0)
                    sb.AppendLine();
                sb.Append(textEl.GetString());
            }
            return sb.ToString().Trim();
        }

        return string.Empty;
    }

    public async Task<RunResponse> GenerateAsync(RunRequest request, IProgress<RunProgress>? progress = null)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.ApiKey))
            throw new InvalidOperationException("API key de OpenAI no configurada.");
        if (request.Images == null || request.Images.Count == 0)
            throw new InvalidOperationException("No hay imagenes en el pack para enviar.");

        var endpoint = string.IsNullOrWhiteSpace(request.Endpoint) ? DefaultEndpoint : request.Endpoint.Trim();
        var prompt = (request.Prompt ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(prompt))
            throw new InvalidOperationException("El prompt compilado esta vacio.");

        var (targetWidth, targetHeight) = NormalizeTargetSize(request.TargetWidth, request.TargetHeight);
        var apiSize = ResolveApiSize(targetWidth, targetHeight);
        var model = ResolveModel(request.Model);
        var streamResponse = SupportsStreaming(model);

        var preparedRefs = PrepareReferencesForApi(request.Images);
        using var preparedScope = new DisposableBitmapList(preparedRefs);
        Bitmap? preparedMask = null;
        try
        {
            if (request.MaskImage != null && preparedRefs.Count > 0)
            {
                preparedMask = PrepareMaskForApi(
                    request.MaskImage,
                    preparedRefs[0].Width,
                    preparedRefs[0].Height);

                // If mask is fully opaque, skip it.
                if (!HasTransparentPixels(preparedMask))
                {
                    preparedMask.Dispose();
                    preparedMask = null;
                }
            }

            var apiResponse = await CallOpenAiImageEditAsync(
                endpoint,
                request.ApiKey.Trim(),
                model,
                prompt,
                preparedRefs,
                preparedMask,
                apiSize,
                DefaultQuality,
                DefaultQuality,
                streamResponse ? Math.Max(0, Math.Min(3, request.PartialImages)) : 0,
                streamResponse,
                request.IdempotencyKey,
                progress);
            var output = ResizeAndCenterCrop(apiResponse.Image, targetWidth, targetHeight);
            apiResponse.Image.Dispose();

            var usage = request.TrackOpenAiUsage
                ? await UpdateUsageSnapshotAsync(request.AdminKey, apiSize, DefaultQuality)
                : null;

            return new RunResponse
            {
                Image = output,
                Model = apiResponse.Model,
                ApiSize = apiSize,
                RevisedPrompt = apiResponse.Text,
                Usage = usage
            };
        }
        finally
        {
            preparedMask?.Dispose();
        }
    }

    private static async Task<OpenAiImageResponse> CallOpenAiImageEditAsync(
        string endpoint,
        string apiKey,
        string model,
        string prompt,
        List<Bitmap> sources,
        Bitmap? maskImage,
        string size,
        string quality,
        string inputFidelity,
        int partialImages,
        bool streamResponse,
        string? idempotencyKey,
        IProgress<RunProgress>? progress)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(model), "model");
        form.Add(new StringContent(prompt), "prompt");
        form.Add(new StringContent("1"), "n");
        form.Add(new StringContent(size), "size");
        form.Add(new StringContent(quality), "quality");
        if (!IsGptImage2Model(model))
            form.Add(new StringContent(inputFidelity), "input_fidelity");
        form.Add(new StringContent("png"), "output_format");
        form.Add(new StringContent("opaque"), "background");
        if (streamResponse)
        {
            form.Add(new StringContent("true"), "stream");
            form.Add(new StringContent(partialImages.ToString()), "partial_images");
        }

        for (var i = 0; i < sources.Count; i++)
        {
            var bytes = BitmapToPngBytes(sources[i]);
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(content, "image[]", $"ref_{i}.png");
        }
        if (maskImage != null)
        {
            var maskBytes = BitmapToPngBytes(maskImage);
            var maskContent = new ByteArrayContent(maskBytes);
            maskContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(maskContent, "mask", "edit_mask.png");
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Content = form;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.Trim());
        if (streamResponse)
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);

        if (!resp.IsSuccessStatusCode)
        {
            var errText = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"OpenAI HTTP {(int)resp.StatusCode}: {ExtractApiError(errText)}");
        }

        var isJson = string.Equals(
            resp.Content.Headers.ContentType?.MediaType,
            "application/json",
            StringComparison.OrdinalIgnoreCase);
        if (isJson)
        {
            var responseText = await resp.Content.ReadAsStringAsync();
            return ParseNonStreamingResponse(responseText, model);
        }

        await using var stream = await resp.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream);

        var eventBuffer = new StringBuilder();
        Bitmap? finalImage = null;
        string finalPrompt = string.Empty;
        var sawCompleted = false;

        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // Parse SSE events (supports multiline data blocks).
            if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var payload = line.Length > 5 ? line.Substring(5).TrimStart() : string.Empty;
                eventBuffer.Append(payload);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(line))
                continue;

            var eventJson = eventBuffer.ToString().Trim();
            eventBuffer.Clear();

            if (string.IsNullOrWhiteSpace(eventJson))
                continue;
            if (string.Equals(eventJson, "[DONE]", StringComparison.OrdinalIgnoreCase))
                continue;

            using var doc = JsonDocument.Parse(eventJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl)
                || typeEl.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var type = typeEl.GetString() ?? string.Empty;
            if (string.Equals(type, "image_edit.partial_image", StringComparison.OrdinalIgnoreCase))
            {
                // Decoded only for a receiver, which takes the bitmap; with none it would be left
                // undisposed.
                var partialImage = progress is null ? null : TryDecodeImage(root);
                if (partialImage != null)
                {
                    int? index = root.TryGetProperty("partial_image_index", out var idxEl) && idxEl.TryGetInt32(out var idxVal)
                        ? idxVal
                        : null;
                    progress?.Report(new RunProgress
                    {
                        Stage = $"partial_{index?.ToString() ?? "?"}",
                        PartialImage = partialImage,
                        PartialIndex = index,
                        IsCompleted = false
                    });
                }
                continue;
            }

            if (string.Equals(type, "image_edit.completed", StringComparison.OrdinalIgnoreCase))
            {
                finalImage?.Dispose();
                finalImage = TryDecodeImage(root);
                finalPrompt = root.TryGetProperty("revised_prompt", out var prEl) && prEl.ValueKind == JsonValueKind.String
                    ? prEl.GetString() ?? string.Empty
                    : string.Empty;
                sawCompleted = finalImage != null;
                progress?.Report(new RunProgress
                {
                    Stage = "completed",
                    IsCompleted = true
                });
            }
        }

        // Flush any partial SSE block left at the end of the stream.
        var tailJson = eventBuffer.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(tailJson)
            && !string.Equals(tailJson, "[DONE]", StringComparison.OrdinalIgnoreCase))
        {
            using var tailDoc = JsonDocument.Parse(tailJson);
            var tailRoot = tailDoc.RootElement;
            if (tailRoot.TryGetProperty("type", out var tailTypeEl)
                && tailTypeEl.ValueKind == JsonValueKind.String
                && string.Equals(tailTypeEl.GetString(), "image_edit.completed", StringComparison.OrdinalIgnoreCase))
            {
                finalImage?.Dispose();
                finalImage = TryDecodeImage(tailRoot);
                finalPrompt = tailRoot.TryGetProperty("revised_prompt", out var prEl) && prEl.ValueKind == JsonValueKind.String
                    ? prEl.GetString() ?? string.Empty
                    : string.Empty;
                sawCompleted = finalImage != null;
            }
        }

        if (!sawCompleted || finalImage == null)
            throw new InvalidOperationException("OpenAI no devolvio imagen final en streaming.");

        return new OpenAiImageResponse
        {
            Image = finalImage,
            Model = model,
            Text = finalPrompt
        };
    }

    private static OpenAiImageResponse ParseNonStreamingResponse(string body, string model)
    {
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Array
            || data.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("OpenAI no devolvio imagen.");
        }

        var item0 = data[0];
        var image = TryDecodeImage(item0);
        if (image == null)
            throw new InvalidOperationException("OpenAI no devolvio imagen valida.");

        var revised = item0.TryGetProperty("revised_prompt", out var rEl) && rEl.ValueKind == JsonValueKind.String
            ? rEl.GetString() ?? string.Empty
            : string.Empty;

        return new OpenAiImageResponse
        {
            Image = image,
            Model = model,
            Text = revised
        };
    }

    private static Bitmap? TryDecodeImage(JsonElement item)
    {
        if (item.TryGetProperty("b64_json", out var b64El) && b64El.ValueKind == JsonValueKind.String)
        {
            var b64 = b64El.GetString();
            if (!string.IsNullOrWhiteSpace(b64))
            {
                var bytes = Convert.FromBase64String(b64);
                using var memory = new MemoryStream(bytes);
                using var raw = new Bitmap(memory);
                return new Bitmap(raw);
            }
        }
        else if (item.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String)
        {
            var url = urlEl.GetString();
            if (!string.IsNullOrWhiteSpace(url))
            {
                var bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using var memory = new MemoryStream(bytes);
                using var raw = new Bitmap(memory);
                return new Bitmap(raw);
            }
        }

        return null;
    }

    private static string ResolveModel(string? model)
    {
        return string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
    }

    private static bool SupportsStreaming(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return true;
        return !model.StartsWith("gpt-image-2", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGptImage2Model(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return false;
        return model.StartsWith("gpt-image-2", StringComparison.OrdinalIgnoreCase);
    }

    private static List<Bitmap> PrepareReferencesForApi(List<Bitmap> refs)
    {
        var prepared = new List<Bitmap>();
        if (refs.Count == 0)
            return prepared;

        const int maxSide = 1536;
        using var firstFit = FitForApi(refs[0], maxSide);
        var frameWidth = firstFit.Width;
        var frameHeight = firstFit.Height;

        // First reference is the main structural reference. Keep it aspect-safe.
        prepared.Add(new Bitmap(firstFit));

        // Up to 16 images; the remaining style refs share the first reference's frame.
        var maxRefs = Math.Min(16, refs.Count);
        for (var i = 1; i < maxRefs; i++)
        {
            using var fitted = FitForApi(refs[i], maxSide);
            prepared.Add(ResizeAndCenterCrop(fitted, frameWidth, frameHeight));
        }

        return prepared;
    }

    private static Bitmap FitForApi(Bitmap source, int maxSide)
    {
        var srcW = source.Width;
        var srcH = source.Height;
        var longSide = Math.Max(srcW, srcH);
        if (longSide <= maxSide)
            return new Bitmap(source);

        var scale = maxSide / (float)longSide;
        var w = Math.Max(1, (int)Math.Round(srcW * scale));
        var h = Math.Max(1, (int)Math.Round(srcH * scale));

        var result = new Bitmap(w, h);
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.DrawImage(source, new Rectangle(0, 0, w, h));
        return result;
    }

    private static Bitmap ResizeAndCenterCrop(Bitmap source, int targetWidth, int targetHeight)
    {
        var srcAspect = source.Width / (float)source.Height;
        var dstAspect = targetWidth / (float)targetHeight;

        Rectangle srcRect;
        if (srcAspect > dstAspect)
        {
            var cropWidth = (int)Math.Round(source.Height * dstAspect);
            var x = (source.Width - cropWidth) / 2;
            srcRect = new Rectangle(x, 0, cropWidth, source.Height);
        }
        else
        {
            var cropHeight = (int)Math.Round(source.Width / dstAspect);
            var y = (source.Height - cropHeight) / 2;
            srcRect = new Rectangle(0, y, source.Width, cropHeight);
        }

        var result = new Bitmap(targetWidth, targetHeight);
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight), srcRect, GraphicsUnit.Pixel);
        return result;
    }

    private static Bitmap PrepareMaskForApi(Bitmap source, int targetWidth, int targetHeight)
    {
        // Keep edit-region mask aligned to the same center-crop area used for references.
        var crop = ComputeCenterCropRect(source.Width, source.Height, targetWidth, targetHeight);
        var result = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(result);
        // Start opaque so unmarked regions always default to "do not edit".
        g.CompositingMode = CompositingMode.SourceCopy;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.Clear(Color.FromArgb(255, 255, 255, 255));
        g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight), crop, GraphicsUnit.Pixel);
        return result;
    }

    private static bool HasTransparentPixels(Bitmap bitmap)
    {
        var data = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride;
            var bytes = stride * bitmap.Height;
            var pixels = new byte[bytes];
            Marshal.Copy(data.Scan0, pixels, 0, bytes);

            for (var y = 0; y < bitmap.Height; y++)
            {
                var row = y * stride;
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var a = pixels[row + (x * 4) + 3];
                    if (a < 255)
                        return true;
                }
            }

            return false;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static Rectangle ComputeCenterCropRect(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        var srcAspect = sourceWidth / (float)Math.Max(1, sourceHeight);
        var dstAspect = targetWidth / (float)Math.Max(1, targetHeight);

        if (srcAspect > dstAspect)
        {
            var cropWidth = (int)Math.Round(sourceHeight * dstAspect);
            var x = Math.Max(0, (sourceWidth - cropWidth) / 2);
            return new Rectangle(x, 0, Math.Max(1, cropWidth), sourceHeight);
        }

        var cropHeight = (int)Math.Round(sourceWidth / dstAspect);
        var y = Math.Max(0, (sourceHeight - cropHeight) / 2);
        return new Rectangle(0, y, sourceWidth, Math.Max(1, cropHeight));
    }

    private sealed class DisposableBitmapList : IDisposable
    {
        private readonly List<Bitmap> _items;

        public DisposableBitmapList(List<Bitmap> items)
        {
            _items = items;
        }

        public void Dispose()
        {
            foreach (var bitmap in _items)
                bitmap.Dispose();
        }
    }

    private static (int Width, int Height) NormalizeTargetSize(int width, int height)
    {
        var safeWidth = Math.Max(256, width);
        var safeHeight = Math.Max(256, height);
        return (safeWidth, safeHeight);
    }

    private static string ResolveApiSize(int width, int height)
    {
        if (width == 1024 && height == 1024) return "1024x1024";
        if (width == 1536 && height == 1024) return "1536x1024";
        if (width == 1024 && height == 1536) return "1024x1536";
        if (width > height) return "1536x1024";
        if (height > width) return "1024x1536";
        return "1024x1024";
    }

    private static byte[] BitmapToPngBytes(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private sealed class OpenAiImageResponse
    {
        public required Bitmap Image { get; init; }
        public required string Text { get; init; }
        public required string Model { get; init; }
    }

    public sealed class RunRequest
    {
        public required string ApiKey { get; init; }
        public required List<Bitmap> Images { get; init; }
        public Bitmap? MaskImage { get; init; }
        public string? IdempotencyKey { get; init; }
        public string AdminKey { get; init; } = string.Empty;
        public string Endpoint { get; init; } = DefaultEndpoint;
        public string UserEmail { get; init; } = string.Empty;
        public string Model { get; init; } = DefaultModel;
        public string Prompt { get; init; } = string.Empty;
        public int TargetWidth { get; init; } = 1536;
        public int TargetHeight { get; init; } = 1024;
        public int PartialImages { get; init; } = 2;
        public bool TrackOpenAiUsage { get; init; } = true;
    }

    public sealed class RunResponse
    {
        public required Bitmap Image { get; init; }
        public required string Model { get; init; }
        public required string ApiSize { get; init; }
        public string RevisedPrompt { get; init; } = string.Empty;
        public ApiUsageSnapshot? Usage { get; init; }
    }

    public sealed class RunProgress
    {
        public string Stage { get; init; } = string.Empty;
        public Bitmap? PartialImage { get; init; }
        public int? PartialIndex { get; init; }
        public bool IsCompleted { get; init; }
    }

    private static async Task<ApiUsageSnapshot> UpdateUsageSnapshotAsync(
        string adminKey,
        string size,
        string quality)
    {
        var current = ApiUsageStore.LoadOpenAiUsage() ?? new ApiUsageSnapshot
        {
            BudgetUsd = 10m,
            RemainingUsd = 10m,
            Source = "estimated"
        };

        var snapshot = current.Normalize();
        var estimated = EstimateImageCostUsd(size, quality);

        var pluginSpent = snapshot.SpentUsd + estimated;
        var organizationSpent = snapshot.OrganizationSpentUsd;
        var source = "estimated";
        var lastError = string.Empty;

        if (!string.IsNullOrWhiteSpace(adminKey))
        {
            try
            {
                var costs = await FetchOrganizationCostsUsdAsync(adminKey.Trim());
                if (costs.HasValue)
                {
                    organizationSpent = Math.Max(0m, costs.Value);
                    source = "admin_costs";
                }
            }
            catch (Exception ex)
            {
                lastError = TrimOneLine(ex.Message, 180);
            }
        }

        var budget = snapshot.BudgetUsd <= 0 ? 10m : snapshot.BudgetUsd;
        var updated = new ApiUsageSnapshot
        {
            BudgetUsd = budget,
            SpentUsd = pluginSpent,
            OrganizationSpentUsd = organizationSpent,
            RemainingUsd = Math.Max(0m, budget - pluginSpent),
            LastEstimatedRequestUsd = estimated,
            GeneratedImages = Math.Max(0, snapshot.GeneratedImages) + 1,
            Source = source,
            LastError = lastError,
            LastSyncUtc = DateTime.UtcNow
        }.Normalize();

        ApiUsageStore.SaveOpenAiUsage(updated);
        return updated;
    }

    private static decimal EstimateImageCostUsd(string size, string quality)
    {
        var largeSize = string.Equals(size, "1536x1024", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(size, "1024x1536", StringComparison.OrdinalIgnoreCase);

        return quality switch
        {
            "low" => largeSize ? 0.013m : 0.009m,
            "high" => largeSize ? 0.20m : 0.133m,
            _ => largeSize ? 0.05m : 0.034m
        };
    }

    private static async Task<decimal?> FetchOrganizationCostsUsdAsync(string adminKey)
    {
        var endTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var startTime = DateTimeOffset.UtcNow.AddDays(-180).ToUnixTimeSeconds();

        string? nextPage = null;
        decimal total = 0m;
        var pages = 0;

        do
        {
            var url =
                $"https://api.openai.com/v1/organization/costs?start_time={startTime}&end_time={endTime}&bucket_width=1d&limit=180";
            if (!string.IsNullOrWhiteSpace(nextPage))
                url += $"&page={Uri.EscapeDataString(nextPage)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminKey);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Costs API HTTP {(int)resp.StatusCode}: {ExtractApiError(body)}");

            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var buckets)
                && buckets.ValueKind == JsonValueKind.Array)
            {
                foreach (var bucket in buckets.EnumerateArray())
                {
                    if (!bucket.TryGetProperty("results", out var results)
                        || results.ValueKind != JsonValueKind.Array)
                        continue;

                    foreach (var row in results.EnumerateArray())
                    {
                        if (!row.TryGetProperty("amount", out var amount))
                            continue;
                        if (!amount.TryGetProperty("value", out var valueEl))
                            continue;
                        if (TryReadDecimal(valueEl, out var rowValue))
                            total += rowValue;
                    }
                }
            }
            else
            {
                break;
            }

            var hasMore = doc.RootElement.TryGetProperty("has_more", out var hasMoreEl)
                          && hasMoreEl.ValueKind == JsonValueKind.True;
            nextPage = hasMore
                       && doc.RootElement.TryGetProperty("next_page", out var npEl)
                       && npEl.ValueKind == JsonValueKind.String
                ? npEl.GetString()
                : null;

            pages++;
        } while (!string.IsNullOrWhiteSpace(nextPage) && pages < 10);

        return Math.Max(0m, total);
    }

    private static bool TryReadDecimal(JsonElement valueElement, out decimal value)
    {
        if (valueElement.ValueKind == JsonValueKind.Number)
        {
            if (valueElement.TryGetDecimal(out value))
                return true;
            if (valueElement.TryGetDouble(out var asDouble))
            {
                value = Convert.ToDecimal(asDouble);
                return true;
            }
        }

        if (valueElement.ValueKind == JsonValueKind.String &&
            decimal.TryParse(valueElement.GetString(), out value))
        {
            return true;
        }

        value = 0m;
        return false;
    }

    private static string ExtractApiError(string? body)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err)
                    && err.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                {
                    return TrimOneLine(msg.GetString() ?? string.Empty, 280);
                }
            }
            catch
            {
                // no-op
            }
        }

        return TrimOneLine(body ?? string.Empty, 280);
    }

    private static string TrimOneLine(string text, int maxLen)
    {
        var clean = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (clean.Length <= maxLen) return clean;
        return clean.Substring(0, maxLen) + "...";
    }
}

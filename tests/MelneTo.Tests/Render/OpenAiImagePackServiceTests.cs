using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using MelneTo.Services;
using MelneTo.Tests.Cloud;
using OpenAiImageEdits;
using Xunit;
using static MelneTo.Services.OpenAiImagePackService;

namespace MelneTo.Tests.Render;

/// <summary>
/// The render job, <see cref="OpenAiImagePackService.GenerateAsync"/>, against the image-edits stand-in on a free
/// 127.0.0.1 port (it answers the first image[] stretched to `size`, inverted where the mask is transparent);
/// answers the stand-in never gives come from a <see cref="LocalCloudServer"/>. Usage tracking stays off.
/// </summary>
public sealed class OpenAiImagePackServiceTests : IDisposable
{
    private static readonly Color Brick = Color.FromArgb(255, 200, 60, 30);
    private static readonly Color BrickInverted = Color.FromArgb(255, 55, 195, 225);
    private readonly OpenAiImageEditsServer _server = new();
    private readonly OpenAiImagePackService _service = new();

    /// <summary>
    /// The stand-in probes a free port and then binds it, so a server started at the same moment by
    /// another test may take it in between; starting is then retried on a fresh port.
    /// </summary>
    public OpenAiImagePackServiceTests()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                _server.Start();
                return;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
            }
        }
    }

    public void Dispose() => _server.Dispose();

    /// <summary>gpt-image-1.5 asks for a streamed answer and reports its partial images; gpt-image-2 gets one JSON answer.</summary>
    [Theory]
    [InlineData("gpt-image-1.5", new[] { "partial_0", "partial_1", "completed" })]
    [InlineData("gpt-image-2", new string[0])]
    public async Task Generate_ReturnsFirstPackImageAtTargetSize_AndReportsStreamedPartialImagesExceptForGptImage2(string model, string[] expectedStages)
    {
        using var capture = Canvas(1536, 1024, Brick);
        using var style = Canvas(1536, 1024, Color.Navy);
        var progress = new ProgressLog();

        var result = await _service.GenerateAsync(Request(new() { capture, style }, model: model), progress);

        using var image = result.Image;
        Assert.Equal((1536, 1024, "1536x1024", model, "render the pack"),
            (image.Width, image.Height, result.ApiSize, result.Model, result.RevisedPrompt));
        Assert.Equal(Brick, image.GetPixel(768, 512));
        Assert.Equal(expectedStages, progress.Items.Select(p => p.Stage));
        foreach (var report in progress.Items.Where(p => !p.IsCompleted))
        {
            using var partial = report.PartialImage!;
            Assert.Equal((1536, 1024), (partial.Width, partial.Height));
        }
    }

    [Fact]
    public async Task Generate_EditsOnlyTransparentMaskPixels_MaskCroppedLikeTheCapture()
    {
        // A square mask is centre-cropped to the capture's 3:2 frame (rows 170..852 of 1024) before it is
        // stretched: its transparent top rows fall outside the crop, its transparent left half stays.
        using var capture = Canvas(1536, 1024, Brick);
        using var mask = Canvas(1024, 1024, Color.White, Color.Transparent,
            new Rectangle(0, 0, 1024, 120), new Rectangle(0, 120, 512, 904));

        using var image = (await _service.GenerateAsync(Request(new() { capture }, mask: mask))).Image;

        Assert.Equal(BrickInverted, image.GetPixel(300, 512));
        Assert.Equal(BrickInverted, image.GetPixel(300, 40));
        Assert.Equal(Brick, image.GetPixel(1200, 512));
        Assert.Equal(Brick, image.GetPixel(1200, 40));
    }

    [Fact]
    public async Task Generate_LeavesOutAFullyOpaqueMask()
    {
        using var server = new LocalCloudServer().Map(OpenAiImageEditsServer.EditsPath, 200, ImageAnswerJson());
        using var capture = Canvas(1536, 1024, Brick);
        using var mask = Canvas(1536, 1024, Color.White);

        (await _service.GenerateAsync(Request(new() { capture }, mask: mask, endpoint: server.BaseUrl + OpenAiImageEditsServer.EditsPath))).Image.Dispose();

        var body = Assert.Single(server.Requests).Body;
        Assert.Contains("ref_0.png", body);
        Assert.DoesNotContain("edit_mask.png", body);
    }

    [Theory]
    [InlineData("gpt-image-1.5", true)]
    [InlineData("gpt-image-2", false)]
    public async Task Generate_SendsInputFidelityExceptToGptImage2(string model, bool sent)
    {
        using var server = new LocalCloudServer().Map(OpenAiImageEditsServer.EditsPath, 200, ImageAnswerJson());
        using var capture = Canvas(1536, 1024, Brick);

        (await _service.GenerateAsync(Request(new() { capture }, model: model, endpoint: server.BaseUrl + OpenAiImageEditsServer.EditsPath))).Image.Dispose();

        Assert.Equal(sent, Assert.Single(server.Requests).Body.Contains("input_fidelity"));
    }

    [Theory]
    [InlineData(1024, 1536, "1024x1536", 1024, 1536)]
    [InlineData(1024, 1024, "1024x1024", 1024, 1024)]
    [InlineData(100, 50, "1024x1024", 256, 256)]
    public async Task Generate_MapsTargetSizeToApiSize(int width, int height, string apiSize, int outWidth, int outHeight)
    {
        using var capture = Canvas(width, height, Brick);

        var result = await _service.GenerateAsync(Request(new() { capture }, width: width, height: height));

        using var image = result.Image;
        Assert.Equal((apiSize, outWidth, outHeight), (result.ApiSize, image.Width, image.Height));
    }

    [Fact]
    public async Task Generate_CentreCropsTheAnswerToAnotherTargetAspect()
    {
        // 1536x768 asks for 1536x1024; the answer's rows 128..895 are kept, the top and bottom bands are cut off.
        using var capture = Canvas(1536, 1024, Color.Red, Brick, new Rectangle(0, 128, 1536, 768));

        var result = await _service.GenerateAsync(Request(new() { capture }, width: 1536, height: 768));

        using var image = result.Image;
        Assert.Equal(("1536x1024", 1536, 768), (result.ApiSize, image.Width, image.Height));
        Assert.Equal(Brick, image.GetPixel(768, 10));
        Assert.Equal(Brick, image.GetPixel(768, 757));
    }

    [Theory]
    [InlineData(" ", "render the pack", true, "API key de OpenAI no configurada.")]
    [InlineData("test-key", " \n ", true, "El prompt compilado esta vacio.")]
    [InlineData("test-key", "render the pack", false, "No hay imagenes en el pack para enviar.")]
    public async Task Generate_FailsBeforeAnyRequest_OnBlankKeyPromptOrPack(string key, string prompt, bool withImage, string message)
    {
        // Sent, these would have come back as a 401, an image, and a 400 "Missing required parameter: image."
        using var capture = Canvas(1536, 1024, Brick);
        var images = withImage ? new List<Bitmap> { capture } : new List<Bitmap>();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GenerateAsync(Request(images, key: key, prompt: prompt)));

        Assert.Equal(message, ex.Message);
    }

    public static TheoryData<string> CompletedStreams => new()
    {
        // The completed event's data split over two data: lines, then a [DONE] event.
        $"event: image_edit.completed\ndata: {{\"type\":\"image_edit.completed\",\ndata: \"b64_json\":\"{AnswerPng()}\",\"revised_prompt\":\"revised\"}}\n\ndata: [DONE]\n\n",
        // The completed event is the stream's last block, without the closing blank line.
        $"data: {{\"type\":\"image_edit.completed\",\"b64_json\":\"{AnswerPng()}\",\"revised_prompt\":\"revised\"}}"
    };

    [Theory]
    [MemberData(nameof(CompletedStreams))]
    public async Task Generate_ReadsTheFinalImageFromTheEventStream(string stream)
    {
        using var server = new LocalCloudServer().Map(OpenAiImageEditsServer.EditsPath, 200, stream, "text/event-stream");
        using var capture = Canvas(1536, 1024, Brick);

        var result = await _service.GenerateAsync(Request(new() { capture }, endpoint: server.BaseUrl + OpenAiImageEditsServer.EditsPath));

        using var image = result.Image;
        Assert.Equal(("revised", 1536, 1024), (result.RevisedPrompt, image.Width, image.Height));
        Assert.Equal(Brick, image.GetPixel(768, 512));
    }

    public static TheoryData<int, string, string, string> FailedAnswers => new()
    {
        { 200, "text/event-stream", $"data: {{\"type\":\"image_edit.partial_image\",\"b64_json\":\"{AnswerPng()}\"}}\n\n",
            "OpenAI no devolvio imagen final en streaming." },
        { 200, "application/json", "{\"data\":[]}", "OpenAI no devolvio imagen." },
        { 400, "application/json", "{\"error\":{\"message\":\"Invalid size.\",\"type\":\"invalid_request_error\"}}", "OpenAI HTTP 400: Invalid size." },
        { 502, "text/plain", "Bad gateway\nupstream closed", "OpenAI HTTP 502: Bad gateway upstream closed" }
    };

    [Theory]
    [MemberData(nameof(FailedAnswers))]
    public async Task Generate_FailsOnAnswersWithoutAFinalImage(int status, string contentType, string body, string message)
    {
        using var server = new LocalCloudServer().Map(OpenAiImageEditsServer.EditsPath, status, body, contentType);
        using var capture = Canvas(1536, 1024, Brick);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.GenerateAsync(Request(new() { capture }, endpoint: server.BaseUrl + OpenAiImageEditsServer.EditsPath)));

        Assert.Equal(message, ex.Message);
    }

    private RunRequest Request(
        List<Bitmap> images,
        string model = "gpt-image-2",
        Bitmap? mask = null,
        int width = 1536,
        int height = 1024,
        string? endpoint = null,
        string key = "test-key",
        string prompt = "render the pack") => new()
    {
        ApiKey = key,
        Images = images,
        MaskImage = mask,
        Endpoint = endpoint ?? _server.Endpoint,
        Model = model,
        Prompt = prompt,
        TargetWidth = width,
        TargetHeight = height,
        TrackOpenAiUsage = false
    };

    /// <summary>A 32bpp ARGB bitmap of <paramref name="fill"/> with <paramref name="areas"/> set to <paramref name="paint"/> (alpha included).</summary>
    private static Bitmap Canvas(int width, int height, Color fill, Color paint = default, params Rectangle[] areas)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.CompositingMode = CompositingMode.SourceCopy;
        g.Clear(fill);
        using var brush = new SolidBrush(paint);
        foreach (var area in areas)
            g.FillRectangle(brush, area);
        return bitmap;
    }

    /// <summary>Base64 PNG of a small brick image, for canned answers.</summary>
    private static string AnswerPng()
    {
        using var bitmap = Canvas(30, 20, Brick);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    private static string ImageAnswerJson() => $"{{\"data\":[{{\"b64_json\":\"{AnswerPng()}\"}}]}}";

    /// <summary>Collects reports synchronously (Progress&lt;T&gt; would post them later).</summary>
    private sealed class ProgressLog : IProgress<RunProgress>
    {
        public List<RunProgress> Items { get; } = new();

        public void Report(RunProgress value) => Items.Add(value);
    }
}

/*
 * Captures the active Rhino view several times at one size, each time with a different display
 * mode or analysis pass, and returns the images together with subtitles, diagnostics and timings
 * in a CaptureSet. CaptureActiveView drives the whole run: a CaptureViewportSession remembers the
 * viewport's starting mode and background, switches modes for each pass and restores them when
 * disposed, while a CaptureViewportLoadingOverlay draws a progress overlay between passes and
 * hides it during each capture. Most passes copy a stock or imported display mode into a temporary
 * mode whose name starts with TempCaptureModePrefix, style it, capture it and delete it later.
 * CleanupTemporaryCaptureModes removes such modes by name, and Dispose removes them by recorded
 * id. Every capture goes through CaptureBitmapWithCurrentMode and, when Rhino returns a different
 * size, through ResizeAndCrop.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace MelneTo.Services;

public sealed class ViewportPreviewCaptureService
{
    /// <summary>
    /// Every temporary display mode created here gets a name with this prefix, and
    /// CleanupTemporaryCaptureModes deletes any mode whose English name starts with it
    /// (case-insensitive). Changing it leaves modes created under the old prefix behind.
    /// </summary>
    private const string TempCaptureModePrefix = "MelneTo Capture - ";
    /// <summary>
    /// Manifest resource names read with GetManifestResourceStream, so each must match an embedded
    /// resource of this assembly exactly; a missing resource makes the related capture return null
    /// instead of throwing.
    /// </summary>
    private const string CaptureStylePresetResourceName = "MelneTo.CaptureStyle.ini";
    private const string CalsavexEdgesPresetResourceName = "MelneTo.CalsavexEdges.ini";
    private const string LoadingLogoResourceName = "MelneTo.MelneTo.png";

    /// <summary>
    /// Runs the passes in a fixed order: capture style, depth, normal, layer colour, main image,
    /// edges. Throws when there is no active view or doc, when no base display mode resolves, or
    /// when the capture-style or main capture fails. Depth, normal, layer colour and edges only
    /// degrade to null with a "no disponible" subtitle. The two using declarations are disposed in
    /// reverse order, so the overlay is removed first and the session then puts back the user's
    /// mode and background.
    /// </summary>
    public CaptureSet CaptureActiveView(int width, int height, Models.CaptureStyleSettings captureStyleSettings)
    {
        var doc = RhinoDoc.ActiveDoc;
        // If ActiveDoc is null the null-conditional leaves view null as well, so the first check
        // also covers a missing document.
        var view = doc?.Views.ActiveView;
        if (view is null)
            throw new InvalidOperationException("No hay una vista activa disponible.");
        if (doc is null)
            throw new InvalidOperationException("No hay documento activo disponible.");

        using var captureSession = new CaptureViewportSession(view);
        using var captureOverlay = new CaptureViewportLoadingOverlay(view);
        var timings = new List<string>();
        // Camera state and the user's display mode are read before any pass changes the viewport.
        var originalView = Models.ViewportCameraSnapshot.Capture(view.ActiveViewport);
        var userMode = view.ActiveViewport.DisplayMode;
        // A null settings object falls back to the default settings before normalising.
        var style = (captureStyleSettings ?? Models.CaptureStyleSettings.CreateDefault()).Normalize();
        // Monochrome falls back to Shaded when Monochrome can't be resolved by id or name, and the
        // capture aborts only when neither exists. The shaded mode in turn falls back to whatever
        // was resolved here.
        var monochrome = ResolveDisplayMode(DisplayModeDescription.MonochromeId, "Monochrome")
            ?? ResolveDisplayMode(DisplayModeDescription.ShadedId, "Shaded")
            ?? throw new InvalidOperationException("Display mode base no disponible.");
        var shaded = ResolveDisplayMode(DisplayModeDescription.ShadedId, "Shaded") ?? monochrome;
        // Whether the document sun is on decides whether the capture-style pass uses scene
        // lighting (and shadows) or ambient lighting.
        var rhinoSunEnabled = IsRhinoSunEnabled(doc);

        // Each ShowStage advances the spinner frame and redraws, so the overlay text changes
        // before the next pass starts.
        captureOverlay.ShowStage("preparando");

        var captureStyleWatch = System.Diagnostics.Stopwatch.StartNew();
        captureOverlay.ShowStage("capture style");
        // ExecuteWithoutOverlay hides the overlay for the duration of the capture and shows it
        // again afterwards, even when the capture throws, so the overlay does not appear in the
        // captured image.
        var captureStyle = captureOverlay.ExecuteWithoutOverlay(() =>
            captureSession.CaptureCaptureStyle(width, height, style, "Capture Style", rhinoSunEnabled))
            ?? throw new InvalidOperationException("No se pudo capturar el estilo de referencia.");
        captureStyleWatch.Stop();
        timings.Add($"style={captureStyleWatch.ElapsedMilliseconds}ms");

        var depthWatch = System.Diagnostics.Stopwatch.StartNew();
        captureOverlay.ShowStage("depth");
        // The depth pass reads Rhino's z-buffer through ZBufferCapture rather than the session, so
        // it does not change the viewport's display mode.
        var depthReal = captureOverlay.ExecuteWithoutOverlay(() =>
            BuildDepthReal(view.ActiveViewport, width, height, shaded));
        depthWatch.Stop();
        timings.Add($"depth={depthWatch.ElapsedMilliseconds}ms");

        var normalWatch = System.Diagnostics.Stopwatch.StartNew();
        captureOverlay.ShowStage("oriolnormal");
        // This initial text is always replaced, because BuildCalsavexNormal assigns its out
        // parameter on every path.
        var normalAnalysisDiagnostic = "normalxyz n/a";
        var normalFromRhino = captureOverlay.ExecuteWithoutOverlay(() =>
            BuildCalsavexNormal(doc, captureSession, width, height, shaded, out normalAnalysisDiagnostic));
        normalWatch.Stop();
        timings.Add($"normal={normalWatch.ElapsedMilliseconds}ms");

        var semanticWatch = System.Diagnostics.Stopwatch.StartNew();
        captureOverlay.ShowStage("layer color");
        var semanticDiagnostic = string.Empty;
        // Returns null with a reason in semanticDiagnostic when the analysis mode is missing, no
        // object accepts it, or the capture itself returns null.
        var semanticLayers = captureOverlay.ExecuteWithoutOverlay(() =>
            BuildSemanticLayerColor(doc, captureSession, width, height, monochrome, out semanticDiagnostic));
        // Runs after the layer-colour pass, which leaves its own mode and black background on the
        // viewport, so the main image is taken back in the user's mode and background.
        var main = captureOverlay.ExecuteWithoutOverlay(() =>
            captureSession.CaptureMode(width, height, userMode)
            ?? throw new InvalidOperationException("No se pudo capturar la vista activa."));
        // The stopwatch stops only after the main capture, so the semantic timing includes it and
        // the main entry below is a fixed text.
        semanticWatch.Stop();

        timings.Add($"semantic={semanticWatch.ElapsedMilliseconds}ms");
        timings.Add(semanticLayers is null ? "semantic=unavailable" : "semantic=ok");
        timings.Add("main=0ms");

        var refinedEdgeWatch = System.Diagnostics.Stopwatch.StartNew();
        captureOverlay.ShowStage("edges");
        // The edge pass imports its display mode from the embedded edges preset; any failure in
        // extracting, importing or copying the mode yields null rather than an exception.
        var refinedEdge = captureOverlay.ExecuteWithoutOverlay(() =>
            captureSession.CaptureImportedDisplayMode(width, height, CalsavexEdgesPresetResourceName));
        var edgeSubtitle = "orioledges viewport";
        var edgeDiagnostic = refinedEdge is null ? "orioledges no disponible" : "orioledges ok";
        if (refinedEdge is null)
        {
            edgeSubtitle = "no disponible";
        }
        refinedEdgeWatch.Stop();
        timings.Add($"edges={refinedEdgeWatch.ElapsedMilliseconds}ms");

        var depthSubtitle = "zbuffer real";
        var depthDiagnostic = "zbuffer ok";
        var normalSubtitle = "oriolnormal";
        var normalDiagnostic = "analisis visual ok";

        // Only assignments and a null check run here; the catch clears both bitmaps and marks
        // depth and normal as "error" if anything in the block throws.
        try
        {
            if (depthReal is null)
            {
                depthSubtitle = "no disponible";
                depthDiagnostic = "zbuffer null";
            }

            normalDiagnostic = normalAnalysisDiagnostic;
            if (normalFromRhino is null)
            {
                normalSubtitle = "no disponible";
            }
        }
        catch
        {
            depthReal?.Dispose();
            depthReal = null;
            normalFromRhino?.Dispose();
            normalFromRhino = null;
            depthSubtitle = "error";
            depthDiagnostic = "error zbuffer";
            normalSubtitle = "error";
            normalDiagnostic = "error oriolnormal";
        }

        // Ownership of every bitmap passes to the caller; nothing here disposes them after return.
        // TimingSummary joins the entries with " | ", e.g. "style=120ms | depth=45ms |
        // normal=300ms | semantic=410ms | semantic=ok | main=0ms | edges=90ms".
        return new CaptureSet
        {
            Main = main,
            CaptureStyle = captureStyle,
            ViewportSnapshot = originalView,
            SemanticLayer = semanticLayers,
            SemanticLayerSubtitle = semanticLayers is null ? "no disponible" : "semantica por capas",
            SemanticLayerDiagnostic = semanticLayers is null ? semanticDiagnostic : "semantic color ok",
            Edge = refinedEdge,
            EdgeSubtitle = edgeSubtitle,
            EdgeDiagnostic = edgeDiagnostic,
            Depth = depthReal,
            Normal = normalFromRhino,
            DepthSubtitle = depthSubtitle,
            DepthDiagnostic = depthDiagnostic,
            NormalSubtitle = normalSubtitle,
            NormalDiagnostic = normalDiagnostic,
            TimingSummary = string.Join(" | ", timings)
        };
    }

    /// <summary>
    /// Result of one CaptureActiveView call. Main and CaptureStyle are required and never null when
    /// built there; the other bitmaps are null when their pass failed, and the string defaults
    /// apply only when an initialiser leaves a property out.
    /// </summary>
    public sealed class CaptureSet
    {
        public required Bitmap Main { get; init; }
        public required Bitmap CaptureStyle { get; init; }
        public Models.ViewportCameraSnapshot? ViewportSnapshot { get; init; }
        public string SemanticLayerSubtitle { get; init; } = "semantica por capas";
        public string SemanticLayerDiagnostic { get; init; } = "semantic color ok";
        public Bitmap? SemanticLayer { get; init; }
        public string EdgeSubtitle { get; init; } = "hiddenline visible";
        public string EdgeDiagnostic { get; init; } = "hiddenline ok";
        public Bitmap? Edge { get; init; }
        public string DepthSubtitle { get; init; } = "desactivado";
        public string DepthDiagnostic { get; init; } = "depth desactivado";
        public string NormalSubtitle { get; init; } = "no disponible";
        public string NormalDiagnostic { get; init; } = "normalxyz no disponible";
        public string TimingSummary { get; init; } = string.Empty;
        public Bitmap? Depth { get; init; }
        public Bitmap? Normal { get; init; }
    }

    /// <summary>
    /// Turns on the analysis mode from SemanticLayerAnalysisMode.Instance for each eligible object,
    /// captures a flat black-background frame, then turns the mode off again. The out diagnostic
    /// starts as success and is overwritten on each failure path.
    /// </summary>
    private static Bitmap? BuildSemanticLayerColor(RhinoDoc doc, CaptureViewportSession session, int width, int height, DisplayModeDescription baseMode, out string diagnostic)
    {
        diagnostic = "semantic color ok";

        var analysisMode = SemanticLayerAnalysisMode.Instance;
        if (analysisMode is null)
        {
            diagnostic = "analysis mode null";
            return null;
        }

        // Only objects for which enabling succeeded are recorded, so the finally block turns the
        // mode off exactly on those objects.
        var touched = new List<RhinoObject>();
        try
        {
            // Includes locked and reference objects, and excludes hidden and deleted objects,
            // lights and grips.
            var objectSettings = new ObjectEnumeratorSettings
            {
                ActiveObjects = true,
                DeletedObjects = false,
                HiddenObjects = false,
                LockedObjects = true,
                NormalObjects = true,
                IncludeLights = false,
                IncludeGrips = false,
                ReferenceObjects = true
            };

            foreach (var rhinoObject in doc.Objects.GetObjectList(objectSettings))
            {
                if (rhinoObject is null || !analysisMode.ObjectSupportsAnalysisMode(rhinoObject))
                    continue;

                if (rhinoObject.EnableVisualAnalysisMode(analysisMode, true))
                    touched.Add(rhinoObject);
            }

            // With no compatible object there is nothing to colour, so no capture is taken; the
            // finally block still runs and redraws.
            if (touched.Count == 0)
            {
                diagnostic = "sin objetos compatibles";
                return null;
            }

            var bitmap = session.CaptureSemanticFlat(width, height, baseMode);
            if (bitmap is null)
                diagnostic = "capture null";

            return bitmap;
        }
        finally
        {
            // Each object is switched off inside its own try so that one failure does not leave
            // the others in analysis mode.
            foreach (var rhinoObject in touched)
            {
                try
                {
                    rhinoObject.EnableVisualAnalysisMode(analysisMode, false);
                }
                catch
                {
                }
            }

            try
            {
                // The redraw shows the viewport without the analysis colouring; a failing redraw
                // is ignored so it can't hide the method's result or exception.
                session.Redraw();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Captures the view exactly as it is currently displayed, without grid, axes or scaled screen
    /// items, and on an opaque background. A null capture is returned as null to the caller.
    /// </summary>
    private static Bitmap CaptureBitmapWithCurrentMode(RhinoView view, int width, int height)
    {
        var capture = new ViewCapture
        {
            Width = width,
            Height = height,
            DrawAxes = false,
            DrawGrid = false,
            DrawGridAxes = false,
            ScaleScreenItems = false,
            TransparentBackground = false
        };

        var bitmap = capture.CaptureToBitmap(view);
        if (bitmap is null)
            return null!;

        // Rhino may return a bitmap of a different size than requested; the original is disposed
        // once ResizeAndCrop has drawn it into a new bitmap of exactly width by height.
        if (bitmap.Width != width || bitmap.Height != height)
        {
            using (bitmap)
                return ResizeAndCrop(bitmap, width, height);
        }

        return bitmap;
    }

    /// <summary>
    /// Standalone variant of the session's CaptureMode: switches the viewport to the given mode,
    /// optionally swaps the global viewport background, captures, and restores both in finally even
    /// when the capture throws.
    /// </summary>
    private static Bitmap CaptureBitmapWithMode(RhinoView view, int width, int height, DisplayModeDescription mode, Color? viewportBackgroundOverride = null)
    {
        var viewport = view.ActiveViewport;
        var previous = viewport.DisplayMode;
        Color? previousBackground = null;
        try
        {
            if (viewportBackgroundOverride.HasValue)
            {
                // The background colour is an application-wide setting, so the old value is kept
                // only when it is actually replaced and put back afterwards.
                previousBackground = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
                Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = viewportBackgroundOverride.Value;
            }

            viewport.DisplayMode = mode;
            ForceViewportRedraw(view);
            return CaptureBitmapWithCurrentMode(view, width, height);
        }
        finally
        {
            if (previous is not null)
                viewport.DisplayMode = previous;
            if (previousBackground.HasValue)
                Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = previousBackground.Value;
            // Redraws after restoring so the screen shows the user's mode again.
            ForceViewportRedraw(view);
        }
    }

    /// <summary>
    /// Redraw queues the new frame and RhinoApp.Wait lets Rhino process pending messages, so a mode
    /// or overlay change is on screen before the next capture or step.
    /// </summary>
    private static void ForceViewportRedraw(RhinoView view)
    {
        view.Redraw();
        RhinoApp.Wait();
    }

    /// <summary>
    /// Builds a temporary display mode from the resolved base mode, applies the capture style with
    /// ambient lighting (useSceneLighting is false here), captures it and deletes the mode in
    /// finally. Leftover prefixed modes are cleared both before and after.
    /// </summary>
    private static Bitmap? CaptureBitmapWithCaptureStyle(RhinoView view, int width, int height, Models.CaptureStyleSettings settings, string tileName)
    {
        settings = (settings ?? Models.CaptureStyleSettings.CreateDefault()).Normalize();
        // ShouldUseImportedMonochromeIni returns false for every input, so this branch is not
        // taken and the generated style is always used.
        if (ShouldUseImportedMonochromeIni(settings))
        {
            var importedBitmap = CaptureBitmapWithImportedDisplayMode(view, width, height, CaptureStylePresetResourceName);
            if (importedBitmap is not null)
                return importedBitmap;
        }

        // ResolveBaseCaptureMode falls back to Shaded for unknown names, so this throws only when
        // Shaded itself cannot be found.
        var baseMode = ResolveBaseCaptureMode(settings.BaseMode)
            ?? throw new InvalidOperationException("No se pudo resolver el modo base del estilo de captura.");

        var temporaryModeId = Guid.Empty;
        try
        {
            CleanupTemporaryCaptureModes();
            // A blank tile name becomes "Tile", giving names such as "MelneTo Capture - Tile".
            var safeName = string.IsNullOrWhiteSpace(tileName) ? "Tile" : tileName.Trim();
            temporaryModeId = DisplayModeDescription.CopyDisplayMode(baseMode.Id, TempCaptureModePrefix + safeName);
            var temporaryMode = DisplayModeDescription.GetDisplayMode(temporaryModeId);
            if (temporaryMode is null)
                return null;

            ApplyCaptureStyle(temporaryMode.DisplayAttributes, settings, false);
            // The edited attributes apply to the mode only after UpdateDisplayMode writes them
            // back.
            DisplayModeDescription.UpdateDisplayMode(temporaryMode);

            return CaptureBitmapWithMode(view, width, height, temporaryMode);
        }
        finally
        {
            // Guid.Empty means the copy was never made, so there is nothing to delete by id; the
            // name-based cleanup that follows still runs.
            if (temporaryModeId != Guid.Empty)
                DisplayModeDescription.DeleteDisplayMode(temporaryModeId);

            CleanupTemporaryCaptureModes();
        }
    }


    /// <summary>
    /// Returns false regardless of the settings.
    /// </summary>
    private static bool ShouldUseImportedMonochromeIni(Models.CaptureStyleSettings settings)
    {
        return false;
    }

    /// <summary>
    /// Extracts an embedded .ini to a temporary file, imports it as a display mode, captures with a
    /// prefixed copy of it, then deletes the copy, the imported mode and the temp file. Any step
    /// that fails returns null.
    /// </summary>
    private static Bitmap? CaptureBitmapWithImportedDisplayMode(RhinoView view, int width, int height, string resourceName)
    {
        string? tempIniPath = null;
        var importedModeId = Guid.Empty;
        var temporaryModeId = Guid.Empty;

        try
        {
            tempIniPath = ExtractEmbeddedIniToTempFile(resourceName);
            if (string.IsNullOrWhiteSpace(tempIniPath) || !File.Exists(tempIniPath))
                return null;

            importedModeId = DisplayModeDescription.ImportFromFile(tempIniPath, false);
            if (importedModeId == Guid.Empty)
                return null;

            var importedMode = DisplayModeDescription.GetDisplayMode(importedModeId);
            if (importedMode is null)
                return null;

            var modeName = string.IsNullOrWhiteSpace(importedMode.EnglishName) ? "Capture Style" : importedMode.EnglishName;
            temporaryModeId = DisplayModeDescription.CopyDisplayMode(importedMode.Id, TempCaptureModePrefix + modeName);
            var temporaryMode = DisplayModeDescription.GetDisplayMode(temporaryModeId);
            if (temporaryMode is null)
                return null;

            return CaptureBitmapWithMode(view, width, height, temporaryMode);
        }
        finally
        {
            if (temporaryModeId != Guid.Empty)
                DisplayModeDescription.DeleteDisplayMode(temporaryModeId);

            // The imported id is deleted only when it isn't one of the built-in mode ids, so a
            // stock mode is never removed even if the import returned its id.
            if (importedModeId != Guid.Empty
                && importedModeId != DisplayModeDescription.MonochromeId
                && importedModeId != DisplayModeDescription.ShadedId
                && importedModeId != DisplayModeDescription.RenderedId
                && importedModeId != DisplayModeDescription.GhostedId
                && importedModeId != DisplayModeDescription.TechId
                && importedModeId != DisplayModeDescription.WireframeId)
            {
                DisplayModeDescription.DeleteDisplayMode(importedModeId);
            }

            if (!string.IsNullOrWhiteSpace(tempIniPath) && File.Exists(tempIniPath))
            {
                // Failing to delete the temp file is ignored; the file is left in the temp folder.
                try { File.Delete(tempIniPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Copies a manifest resource to a new file under the system temp path in MelneTo\DisplayModes
    /// and returns its path, or null for a blank name or a missing resource.
    /// </summary>
    private static string? ExtractEmbeddedIniToTempFile(string resourceName)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
            return null;

        using var stream = typeof(ViewportPreviewCaptureService).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return null;

        var tempFolder = Path.Combine(Path.GetTempPath(), "MelneTo", "DisplayModes");
        Directory.CreateDirectory(tempFolder);
        // A fresh GUID per call gives every extraction its own file name, e.g. "3f2a…c9.ini", so
        // calls never overwrite each other's file.
        var tempFilePath = Path.Combine(tempFolder, $"{Guid.NewGuid():N}.ini");

        // The file stream is disposed when the method returns, so the file is closed before the
        // caller imports it.
        using var fileStream = File.Create(tempFilePath);
        stream.CopyTo(fileStream);
        return tempFilePath;
    }

    /// <summary>
    /// Reads the viewport's z-buffer as a grayscale image, using the given mode when one is passed,
    /// brings it to the target size, and stretches its gray levels to the full 0–255 range. Returns
    /// null when no image comes back.
    /// </summary>
    private static Bitmap? BuildDepthReal(RhinoViewport viewport, int targetW, int targetH, DisplayModeDescription mode)
    {
        using var zbufferCapture = new ZBufferCapture(viewport);
        if (mode is not null)
            zbufferCapture.SetDisplayMode(mode.Id);

        using var gray = zbufferCapture.GrayscaleDib();
        if (gray is null)
            return null;

        // A matching size is still copied into a new Bitmap because gray is disposed when the
        // method returns.
        var output = (gray.Width == targetW && gray.Height == targetH)
            ? new Bitmap(gray)
            : ResizeAndCrop(gray, targetW, targetH);
        NormalizeGray(output);
        return output;
    }

    /// <summary>
    /// Linear contrast stretch of the red channel: finds the darkest and brightest values, then
    /// maps min to 0 and max to 255 and writes the result as gray. Example: min 40, max 200, pixel
    /// 120 gives round(80 / 160 × 255) = round(127.5) = 128.
    /// </summary>
    private static void NormalizeGray(Bitmap bmp)
    {
        int min = 255, max = 0;
        for (int y = 0; y < bmp.Height; y++)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                var g = bmp.GetPixel(x, y).R;
                if (g < min) min = g;
                if (g > max) max = g;
            }
        }

        int rangeVal = max - min;
        // A flat image (max equals min) would divide by zero, so it is left as is.
        if (rangeVal < 1) return;

        for (int y = 0; y < bmp.Height; y++)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                var g = bmp.GetPixel(x, y).R;
                var n = (int)Math.Round((g - min) / (double)rangeVal * 255.0);
                n = Math.Max(0, Math.Min(255, n));
                bmp.SetPixel(x, y, Color.FromArgb(n, n, n));
            }
        }
    }

    /// <summary>
    /// Derives a tangent-space style normal map from a grayscale height image by central
    /// differences on the red channel, encoding each unit normal component from [-1,1] into
    /// [0,255]. Example: left 0.2, right 0.4, top = bottom gives n ≈ (-0.196, 0, 0.981), written as
    /// RGB ≈ (102, 128, 253).
    /// </summary>
    private static Bitmap BuildNormalFromDepth(Bitmap depthGray)
    {
        int w = depthGray.Width;
        int h = depthGray.Height;
        var normalBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);

        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                float left = depthGray.GetPixel(x - 1, y).R / 255f;
                float right = depthGray.GetPixel(x + 1, y).R / 255f;
                float top = depthGray.GetPixel(x, y - 1).R / 255f;
                float bottom = depthGray.GetPixel(x, y + 1).R / 255f;

                float dx = right - left;
                float dy = bottom - top;

                float nx = -dx;
                float ny = -dy;
                float nz = 1.0f;

                float length = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // With nz fixed at 1 the length is always at least 1; the guard only keeps the
                // division defined.
                if (length < 1e-6f) length = 1.0f;
                nx /= length;
                ny /= length;
                nz /= length;

                int r = (int)Math.Round((nx * 0.5f + 0.5f) * 255);
                int g = (int)Math.Round((ny * 0.5f + 0.5f) * 255);
                int b = (int)Math.Round((nz * 0.5f + 0.5f) * 255);

                normalBmp.SetPixel(x, y, Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255)));
            }
        }

        // The one-pixel border has no full neighbourhood, so it copies the nearest interior pixel:
        // rows first, then columns, so corners take values already copied into the border rows.
        for (int x = 0; x < w; x++)
        {
            normalBmp.SetPixel(x, 0, normalBmp.GetPixel(Math.Max(1, x), 1));
            normalBmp.SetPixel(x, h - 1, normalBmp.GetPixel(Math.Max(1, x), Math.Max(1, h - 2)));
        }
        for (int y = 0; y < h; y++)
        {
            normalBmp.SetPixel(0, y, normalBmp.GetPixel(1, Math.Max(1, y)));
            normalBmp.SetPixel(w - 1, y, normalBmp.GetPixel(Math.Max(1, w - 2), Math.Max(1, y)));
        }

        return normalBmp;
    }


    /// <summary>
    /// Same enable–capture–disable sequence as BuildSemanticLayerColor, but with the analysis mode
    /// from WorldNormalAnalysisMode.Instance, captured in the shaded mode on a black viewport
    /// background.
    /// </summary>
    private static Bitmap? BuildCalsavexNormal(RhinoDoc doc, CaptureViewportSession session, int width, int height, DisplayModeDescription shadedMode, out string diagnostic)
    {
        diagnostic = "analisis visual ok";

        var analysisMode = WorldNormalAnalysisMode.Instance;
        if (analysisMode is null)
        {
            diagnostic = "analysis mode null";
            return null;
        }

        var touched = new List<RhinoObject>();
        try
        {
            // Same object selection as the layer-colour pass: locked and reference objects
            // included, hidden, deleted, lights and grips excluded.
            var objectSettings = new ObjectEnumeratorSettings
            {
                ActiveObjects = true,
                DeletedObjects = false,
                HiddenObjects = false,
                LockedObjects = true,
                NormalObjects = true,
                IncludeLights = false,
                IncludeGrips = false,
                ReferenceObjects = true
            };

            foreach (var rhinoObject in doc.Objects.GetObjectList(objectSettings))
            {
                if (rhinoObject is null || !analysisMode.ObjectSupportsAnalysisMode(rhinoObject))
                    continue;

                if (rhinoObject.EnableVisualAnalysisMode(analysisMode, true))
                    touched.Add(rhinoObject);
            }

            if (touched.Count == 0)
            {
                diagnostic = "sin objetos compatibles";
                return null;
            }

            // The black override is applied through the session, and the session's next
            // CaptureMode without an override puts the original background back.
            var bitmap = session.CaptureMode(width, height, shadedMode, Color.Black);
            if (bitmap is null)
                diagnostic = "capture null";

            return bitmap;
        }
        finally
        {
            // Turning analysis off per object in its own try keeps one failure from leaving other
            // objects in analysis mode.
            foreach (var rhinoObject in touched)
            {
                try
                {
                    rhinoObject.EnableVisualAnalysisMode(analysisMode, false);
                }
                catch
                {
                }
            }

            try
            {
                session.Redraw();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Computes a Rhino hidden-line drawing for the visible, unlocked objects from the active
    /// viewport and rasterises its visible and projecting segments as white, anti-aliased 1.6-pixel
    /// lines on black. Any exception, no geometry or no result returns null.
    /// </summary>
    private static Bitmap? BuildEdgeFromHiddenLine(RhinoDoc doc, RhinoView view, int width, int height)
    {
        try
        {
            var parameters = new HiddenLineDrawingParameters
            {
                AbsoluteTolerance = doc.ModelAbsoluteTolerance,
                Flatten = false,
                IncludeHiddenCurves = false,
                IncludeTangentEdges = false,
                IncludeTangentSeams = false
            };

            parameters.SetViewport(view.ActiveViewport);

            var objectSettings = new ObjectEnumeratorSettings
            {
                ActiveObjects = true,
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                DeletedObjects = false,
                IncludeLights = false,
                IncludeGrips = false,
                VisibleFilter = true
            };

            var addedCount = 0;
            foreach (var rhinoObject in doc.Objects.GetObjectList(objectSettings))
                addedCount += AddHiddenLineObject(parameters, rhinoObject, Transform.Identity);

            if (addedCount == 0)
                return null;

            using var hiddenLineDrawing = HiddenLineDrawing.Compute(parameters, true);
            if (hiddenLineDrawing is null)
                return null;

            var worldToHiddenLineInverse = Transform.Identity;
            // Segment curves are in hidden-line space; the inverse maps them back to world
            // coordinates for WorldToClient, and identity is used when the transform can't be
            // inverted.
            if (!hiddenLineDrawing.WorldToHiddenLine.TryGetInverse(out worldToHiddenLineInverse))
                worldToHiddenLineInverse = Transform.Identity;

            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.Black);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            using var pen = new Pen(Color.White, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

            var bounds = view.ActiveViewport.Bounds;
            // Bounds of at least 1 keep the normalisation below from dividing by zero on a
            // collapsed viewport.
            var boundsWidth = Math.Max(1.0, bounds.Width);
            var boundsHeight = Math.Max(1.0, bounds.Height);

            foreach (var segment in hiddenLineDrawing.Segments)
            {
                if (segment is null)
                    continue;

                if (segment.SegmentVisibility != HiddenLineDrawingSegment.Visibility.Visible
                    && segment.SegmentVisibility != HiddenLineDrawingSegment.Visibility.Projecting)
                    continue;

                if (segment.CurveGeometry is not { } curve)
                    continue;

                var length = curve.GetLength();
                // Sample count follows curve length divided by max(4 × tolerance, 0.25), clamped
                // to 2–256. Example: tolerance 0.01 and length 10 give ceil(10 / 0.25) = 40
                // samples and 41 points; length 1000 is clamped to 256.
                var sampleCount = Math.Max(2, Math.Min(256, (int)Math.Ceiling(length / Math.Max(doc.ModelAbsoluteTolerance * 4.0, 0.25))));
                var points = new PointF[sampleCount + 1];

                for (var i = 0; i <= sampleCount; i++)
                {
                    var parameter = curve.Domain.ParameterAt(i / (double)sampleCount);
                    var point3d = curve.PointAt(parameter);
                    point3d.Transform(worldToHiddenLineInverse);
                    var clientPoint = view.ActiveViewport.WorldToClient(point3d);
                    // Client coordinates are scaled from viewport bounds to the bitmap size.
                    // Example: bounds 800 wide at left 0, client x 400, bitmap width 1000 gives x
                    // = 500.
                    var normalizedX = (clientPoint.X - bounds.Left) / boundsWidth;
                    var normalizedY = (clientPoint.Y - bounds.Top) / boundsHeight;
                    points[i] = new PointF((float)(normalizedX * width), (float)(normalizedY * height));
                }

                if (points.Length >= 2)
                    graphics.DrawLines(pen, points);
            }

            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds one object to the hidden-line parameters and returns how many geometries were accepted:
    /// 0 or 1 for plain objects, or the sum for a block instance.
    /// </summary>
    private static int AddHiddenLineObject(HiddenLineDrawingParameters parameters, RhinoObject rhinoObject, Transform accumulatedTransform)
    {
        if (rhinoObject is null)
            return 0;

        if (rhinoObject is InstanceObject instanceObject)
            return AddInstanceDefinition(parameters, instanceObject, accumulatedTransform);

        var geometry = rhinoObject.Geometry;
        if (geometry is null)
            return 0;

        return parameters.AddGeometry(geometry, accumulatedTransform, rhinoObject.Id) ? 1 : 0;
    }

    /// <summary>
    /// Walks a block definition recursively, composing each level's instance transform onto the
    /// accumulated one so nested blocks land in world position. Example: a child block translated
    /// by (5,0,0) inside a parent translated by (10,0,0) is added with a total shift of (15,0,0).
    /// </summary>
    private static int AddInstanceDefinition(HiddenLineDrawingParameters parameters, InstanceObject instanceObject, Transform accumulatedTransform)
    {
        var definition = instanceObject.InstanceDefinition;
        if (definition is null)
            return 0;

        var nested = accumulatedTransform;
        nested *= instanceObject.InstanceXform;

        var added = 0;
        foreach (var child in definition.GetObjects())
        {
            if (child is null)
                continue;

            if (child is InstanceObject childInstance)
            {
                added += AddInstanceDefinition(parameters, childInstance, nested);
                continue;
            }

            var geometry = child.Geometry;
            if (geometry is null)
                continue;

            if (parameters.AddGeometry(geometry, nested, child.Id))
                added++;
        }

        return added;
    }

    /// <summary>
    /// Looks a mode up by id first, then by English or localised name, ignoring case; returns the
    /// first name match, or null.
    /// </summary>
    private static DisplayModeDescription? ResolveDisplayMode(Guid id, string fallbackName)
    {
        var mode = DisplayModeDescription.GetDisplayMode(id);
        if (mode is not null)
            return mode;

        foreach (var candidate in DisplayModeDescription.GetDisplayModes())
        {
            if (string.Equals(candidate.EnglishName, fallbackName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.LocalName, fallbackName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps a style's base-mode name, trimmed and case-insensitive, to a display mode. The
    /// scene-lighting aliases and any unknown or null name map to Shaded, and Ambient Occlusion
    /// falls back to Monochrome when it can't be found.
    /// </summary>
    private static DisplayModeDescription? ResolveBaseCaptureMode(string modeName)
    {
        var normalized = (modeName ?? string.Empty).Trim();
        if (string.Equals(normalized, "SceneLighting", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "Scene Light", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "SceneLightingClay", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveDisplayMode(DisplayModeDescription.ShadedId, "Shaded");
        }

        if (string.Equals(normalized, "Ambient Occlusion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "AmbientOcclusion", StringComparison.OrdinalIgnoreCase))
        {
            // Both lookups use the same id and differ only in the fallback name, so the second
            // catches a mode named without the space.
            return ResolveDisplayMode(DisplayModeDescription.AmbientOcclusionId, "Ambient Occlusion")
                ?? ResolveDisplayMode(DisplayModeDescription.AmbientOcclusionId, "AmbientOcclusion")
                ?? ResolveDisplayMode(DisplayModeDescription.MonochromeId, "Monochrome");
        }

        if (string.Equals(normalized, "Monochrome", StringComparison.OrdinalIgnoreCase))
            return ResolveDisplayMode(DisplayModeDescription.MonochromeId, "Monochrome");

        if (string.Equals(normalized, "Ghosted", StringComparison.OrdinalIgnoreCase))
            return ResolveDisplayMode(DisplayModeDescription.GhostedId, "Ghosted");

        if (string.Equals(normalized, "Rendered", StringComparison.OrdinalIgnoreCase))
            return ResolveDisplayMode(DisplayModeDescription.RenderedId, "Rendered");

        return ResolveDisplayMode(DisplayModeDescription.ShadedId, "Shaded");
    }

    /// <summary>
    /// Writes the capture style into a mode's attributes. Monochrome and Ambient Occlusion share a
    /// "monochrome style" with custom material and softened edges; Monochrome with background
    /// "Rhino Monochrome" and object colour "White" uses a fixed native preset (gradient fill, iso
    /// curves, no transparency). Other base modes use custom object colours.
    /// </summary>
    private static void ApplyCaptureStyle(DisplayPipelineAttributes attrs, Models.CaptureStyleSettings settings, bool useSceneLighting)
    {
        var baseMode = (settings.BaseMode ?? string.Empty).Trim();
        var usingAmbientOcclusion = string.Equals(baseMode, "Ambient Occlusion", StringComparison.OrdinalIgnoreCase)
            || string.Equals(baseMode, "AmbientOcclusion", StringComparison.OrdinalIgnoreCase);
        var usingMonochrome = string.Equals(baseMode, "Monochrome", StringComparison.OrdinalIgnoreCase);
        var usingMonochromeStyle = usingMonochrome || usingAmbientOcclusion;
        var useNativeMonochromeGeometryPreset = usingMonochrome
            && string.Equals((settings.BackgroundPreset ?? string.Empty).Trim(), "Rhino Monochrome", StringComparison.OrdinalIgnoreCase)
            && string.Equals((settings.ObjectColorPreset ?? string.Empty).Trim(), "White", StringComparison.OrdinalIgnoreCase);
        var background = ResolveColorPreset(settings.BackgroundPreset ?? string.Empty, isBackground: true);
        var objectColor = ResolveColorPreset(settings.ObjectColorPreset ?? string.Empty, isBackground: false);
        var edgeColor = ResolveColorPreset(settings.EdgeColorPreset ?? string.Empty, isBackground: false);
        var curveColor = ResolveColorPreset(settings.CurveColorPreset ?? string.Empty, isBackground: false);
        // Under the monochrome style a "Black" edge preset is drawn as (88,88,88) instead of the
        // near-black preset.
        var resolvedMonoEdgeColor = usingMonochromeStyle && string.Equals(settings.EdgeColorPreset ?? string.Empty, "Black", StringComparison.OrdinalIgnoreCase)
            ? Color.FromArgb(88, 88, 88)
            : edgeColor;

        if (useNativeMonochromeGeometryPreset)
        {
            // Four-colour fill call; in the native preset the fill alternates between
            // (200,200,200) and (140,140,140).
            attrs.SetFill(
                Color.FromArgb(200, 200, 200),
                Color.FromArgb(140, 140, 140),
                Color.FromArgb(200, 200, 200),
                Color.FromArgb(140, 140, 140));
        }
        else
        {
            attrs.SetFill(background);
        }
        attrs.ShadingEnabled = true;
        attrs.LightingScheme = useSceneLighting ? DisplayPipelineAttributes.LightingSchema.SceneLighting : DisplayPipelineAttributes.LightingSchema.AmbientLighting;
        attrs.UseAssignedObjectMaterial = false;
        attrs.UseCustomObjectMaterial = usingMonochromeStyle;
        attrs.UseCustomObjectColor = !usingMonochromeStyle;
        attrs.UseCustomObjectColorBackfaces = true;
        attrs.BackfaceDisplayStyle = DisplayPipelineAttributes.BackfaceStyle.Normal;

        // LightenColor with 0.05 moves each channel 5% toward white, e.g. Clay (191,170,145)
        // becomes about (194,174,150).
        attrs.ObjectColor = useNativeMonochromeGeometryPreset ? Color.FromArgb(244, 244, 244) : (usingMonochromeStyle ? LightenColor(objectColor, 0.05) : objectColor);
        attrs.FrontDiffuse = useNativeMonochromeGeometryPreset ? Color.FromArgb(244, 244, 244) : (usingMonochromeStyle ? LightenColor(objectColor, 0.05) : objectColor);
        attrs.FrontMaterialShine = useNativeMonochromeGeometryPreset ? 38.0 : (usingMonochromeStyle ? 18.0 : attrs.FrontMaterialShine);
        attrs.FrontMaterialTransparency = 0.0;
        attrs.FrontOverrideObjectTransparency = false;
        attrs.FrontOverrideObjectReflectivity = false;

        attrs.BackMaterialDiffuseColor = useNativeMonochromeGeometryPreset ? Color.FromArgb(240, 240, 240) : (usingMonochromeStyle ? LightenColor(objectColor, 0.03) : objectColor);
        attrs.BackMaterialShine = 0.0;
        attrs.BackMaterialTransparency = 0.0;
        attrs.UseCustomObjectMaterialBackfaces = usingMonochromeStyle;
        attrs.AmbientLightingColor = usingMonochromeStyle ? Color.FromArgb(42, 42, 42) : Color.FromArgb(228, 228, 228);
        attrs.FrontFlatShaded = false;
        attrs.ShadeVertexColors = false;
        attrs.DisableTransparency = useNativeMonochromeGeometryPreset || settings.DisableTransparency;
        attrs.ShowIsoCurves = useNativeMonochromeGeometryPreset;

        attrs.ShowSurfaceEdges = settings.ShowSurfaceEdges;
        attrs.ShowTangentEdges = usingMonochrome;
        attrs.ShowTangentSeams = usingMonochrome;
        attrs.SurfaceEdgeColor = resolvedMonoEdgeColor;
        // Under the monochrome style this evaluates to 1 for any requested thickness; other styles
        // use the setting directly.
        attrs.SurfaceEdgeThickness = usingMonochromeStyle ? Math.Max(1, Math.Min(settings.EdgeThickness, 1)) : settings.EdgeThickness;
        attrs.SurfaceEdgeColorReduction = useNativeMonochromeGeometryPreset ? 0 : (usingMonochromeStyle ? 18 : 0);
        attrs.SurfaceEdgeColorReductionPercent = useNativeMonochromeGeometryPreset ? 0 : (usingMonochromeStyle ? 24 : 0);

        attrs.ShowCurves = settings.ShowCurves;
        attrs.UseSingleCurveColor = true;
        // A "Black" curve preset under the monochrome style takes the edge colour: the raw edge
        // preset in the native preset, the softened edge colour otherwise.
        attrs.CurveColor = usingMonochromeStyle && string.Equals(settings.CurveColorPreset, "Black", StringComparison.OrdinalIgnoreCase) ? (useNativeMonochromeGeometryPreset ? edgeColor : resolvedMonoEdgeColor) : curveColor;
        attrs.CurveThickness = settings.CurveThickness;

        // Shadows are only turned on with scene lighting; with ambient lighting intensity, blur
        // and soft-edge settings fall to zero or stay as they were.
        attrs.ShadowsOn = useSceneLighting;
        attrs.CastShadows = useSceneLighting;
        attrs.ShadowColor = useNativeMonochromeGeometryPreset ? Color.FromArgb(96, 96, 96) : (usingMonochromeStyle ? Color.FromArgb(104, 104, 104) : Color.FromArgb(110, 110, 110));
        attrs.ShadowIntensity = useSceneLighting ? (usingMonochromeStyle ? 82 : 55) : 0;
        attrs.ShadowEdgeBlur = useSceneLighting ? (usingMonochromeStyle ? 3.5 : 3.0) : 0.0;
        attrs.ShadowSoftEdgeQuality = useSceneLighting ? (usingMonochromeStyle ? 5 : attrs.ShadowSoftEdgeQuality) : attrs.ShadowSoftEdgeQuality;
        attrs.SkylightShadowQuality = useSceneLighting ? (usingMonochromeStyle ? 6 : 3) : 2;

        attrs.CustomGroundPlaneOn = true;
        // Set through reflection so attributes that the pipeline type doesn't expose are skipped
        // without an error.
        SetDisplayAttributeBoolean(attrs, "CustomGroundPlaneShadowOnly", false);
        SetDisplayAttributeBoolean(attrs, "CustomGroundPlaneAutomaticAltitude", true);

        // Keep the tile clean: no axes, no grid, no world axes.
        SetDisplayAttributeBoolean(attrs, "DrawGrid", false);
        SetDisplayAttributeBoolean(attrs, "DrawAxes", false);
        SetDisplayAttributeBoolean(attrs, "DrawWorldAxes", false);
        SetDisplayAttributeBoolean(attrs, "DrawZAxis", false);
    }

    /// <summary>
    /// Deletes every display mode whose English name starts with the prefix, including modes left
    /// by earlier runs. It deletes by name, so it also removes temporary modes still recorded in a
    /// live session's id lists.
    /// </summary>
    private static void CleanupTemporaryCaptureModes()
    {
        foreach (var mode in DisplayModeDescription.GetDisplayModes())
        {
            if (string.IsNullOrWhiteSpace(mode.EnglishName))
                continue;

            if (!mode.EnglishName.StartsWith(TempCaptureModePrefix, StringComparison.OrdinalIgnoreCase))
                continue;

            DisplayModeDescription.DeleteDisplayMode(mode.Id);
        }
    }

    /// <summary>
    /// Maps a preset name, trimmed and case-insensitive, to a fixed RGB colour. An unknown or empty
    /// preset gives (224,228,232) for backgrounds and (208,204,193), the same as WarmGray, for
    /// everything else.
    /// </summary>
    private static Color ResolveColorPreset(string preset, bool isBackground)
    {
        var normalized = (preset ?? string.Empty).Trim();
        if (string.Equals(normalized, "Rhino Monochrome", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(200, 200, 200);
        if (string.Equals(normalized, "Dark", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(32, 36, 43);
        if (string.Equals(normalized, "White", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(245, 245, 245);
        if (string.Equals(normalized, "Black", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(20, 20, 20);
        if (string.Equals(normalized, "WarmGray", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(208, 204, 193);
        if (string.Equals(normalized, "Clay", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(191, 170, 145);
        if (string.Equals(normalized, "BlueGray", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(176, 186, 198);

        return isBackground ? Color.FromArgb(224, 228, 232) : Color.FromArgb(208, 204, 193);
    }

    /// <summary>
    /// Moves each channel toward 255 by the clamped amount and keeps alpha. Example: (100,100,100)
    /// with 0.05 gives 100 + 155 × 0.05 = 107.75, rounded to 108.
    /// </summary>
    private static Color LightenColor(Color color, double amount)
    {
        var clampedAmount = Math.Max(0.0, Math.Min(1.0, amount));
        var r = (int)Math.Round(color.R + ((255 - color.R) * clampedAmount));
        var g = (int)Math.Round(color.G + ((255 - color.G) * clampedAmount));
        var b = (int)Math.Round(color.B + ((255 - color.B) * clampedAmount));
        return Color.FromArgb(color.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    /// <summary>
    /// Writes a bool property by name when it exists, is a bool and is writable; every other case,
    /// including an exception from the setter, is ignored.
    /// </summary>
    private static void SetDisplayAttributeBoolean(DisplayPipelineAttributes attrs, string propertyName, bool value)
    {
        try
        {
            var property = attrs.GetType().GetProperty(propertyName);
            if (property?.PropertyType == typeof(bool) && property.CanWrite)
                property.SetValue(attrs, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads a public instance bool property by name, returning the default when it is missing,
    /// isn't a bool, or throws.
    /// </summary>
    private static bool GetBoolProperty(object target, string propertyName, bool defaultValue)
    {
        try
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType == typeof(bool) && property.GetValue(target) is bool value)
                return value;
        }
        catch
        {
        }

        return defaultValue;
    }

    /// <summary>
    /// False when the document, render settings or sun is missing, or when the sun has no readable
    /// bool Enabled property.
    /// </summary>
    private static bool IsRhinoSunEnabled(RhinoDoc doc)
    {
        var sun = doc?.RenderSettings?.Sun;
        if (sun is null)
            return false;

        return GetBoolProperty(sun, "Enabled", false);
    }

    /// <summary>
    /// Like GetBoolProperty, but the found flag tells a real false apart from a missing property,
    /// so callers restore only what they could read.
    /// </summary>
    private static (bool found, bool value) TryGetBoolProperty(object target, string propertyName)
    {
        try
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType == typeof(bool) && property.GetValue(target) is bool value)
                return (true, value);
        }
        catch
        {
        }

        return (false, false);
    }

    private static (bool found, double value) TryGetDoubleProperty(object target, string propertyName)
    {
        try
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType == typeof(double) && property.GetValue(target) is double value)
                return (true, value);
        }
        catch
        {
        }

        return (false, 0.0);
    }

    private static void SetBoolProperty(object target, string propertyName, bool value)
    {
        try
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType == typeof(bool) && property.CanWrite)
                property.SetValue(target, value);
        }
        catch
        {
        }
    }

    private static void SetDoubleProperty(object target, string propertyName, double value)
    {
        try
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType == typeof(double) && property.CanWrite)
                property.SetValue(target, value);
        }
        catch
        {
        }
    }

    private static Bitmap ResizeAndCrop(Bitmap source, int targetW, int targetH)
    {
        var sourceW = Math.Max(1, source.Width);
        var sourceH = Math.Max(1, source.Height);
        var sourceAspect = sourceW / (double)sourceH;
        var targetAspect = targetW / (double)targetH;

        int cropW = sourceW, cropH = sourceH;
        if (sourceAspect > targetAspect)
            cropW = Math.Max(1, (int)Math.Round(sourceH * targetAspect));
        else
            cropH = Math.Max(1, (int)Math.Round(sourceW / targetAspect));

        int cropX = Math.Max(0, (sourceW - cropW) / 2);
        int cropY = Math.Max(0, (sourceH - cropH) / 2);

        var output = new Bitmap(targetW, targetH, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(output);
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.DrawImage(source, new Rectangle(0, 0, targetW, targetH), new Rectangle(cropX, cropY, cropW, cropH), GraphicsUnit.Pixel);
        return output;
    }

    /// <summary>
    /// Owns the viewport changes of one capture run. It remembers the starting display mode and
    /// application background, records every temporary and imported mode it creates, and in Dispose
    /// restores the viewport before deleting those modes. Calls may come in any order, but all must
    /// precede Dispose.
    /// </summary>
    private sealed class CaptureViewportSession : IDisposable
    {
        private readonly RhinoView _view;
        private readonly DisplayModeDescription? _originalMode;
        private readonly Color _originalBackground;
        private readonly List<Guid> _temporaryModeIds = new();
        private readonly List<Guid> _importedModeIds = new();
        private bool _disposed;

        public CaptureViewportSession(RhinoView view)
        {
            _view = view;
            _originalMode = view.ActiveViewport.DisplayMode;
            _originalBackground = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
        }

        public void Redraw()
        {
            ForceViewportRedraw(_view);
        }

        /// <summary>
        /// Every call sets the background explicitly, to the override or back to the original, so
        /// an override from an earlier pass never carries into the next. The mode is not restored
        /// here; the next call or Dispose changes it.
        /// </summary>
        public Bitmap CaptureMode(int width, int height, DisplayModeDescription mode, Color? viewportBackgroundOverride = null)
        {
            if (viewportBackgroundOverride.HasValue)
            {
                Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = viewportBackgroundOverride.Value;
            }
            else
            {
                Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = _originalBackground;
            }

            _view.ActiveViewport.DisplayMode = mode;
            ForceViewportRedraw(_view);
            return CaptureBitmapWithCurrentMode(_view, width, height);
        }

        /// <summary>
        /// Session version of the import-and-copy capture: the imported and copied ids are recorded
        /// and deleted at Dispose rather than here, while the temp .ini file is removed right away
        /// in finally.
        /// </summary>
        public Bitmap? CaptureImportedDisplayMode(int width, int height, string resourceName)
        {
            string? tempIniPath = null;
            var importedModeId = Guid.Empty;
            var temporaryModeId = Guid.Empty;

            try
            {
                tempIniPath = ExtractEmbeddedIniToTempFile(resourceName);
                if (string.IsNullOrWhiteSpace(tempIniPath) || !File.Exists(tempIniPath))
                    return null;

                importedModeId = DisplayModeDescription.ImportFromFile(tempIniPath, false);
                if (importedModeId == Guid.Empty)
                    return null;

                var importedMode = DisplayModeDescription.GetDisplayMode(importedModeId);
                if (importedMode is null)
                    return null;

                var modeName = string.IsNullOrWhiteSpace(importedMode.EnglishName) ? "Capture" : importedMode.EnglishName;
                temporaryModeId = DisplayModeDescription.CopyDisplayMode(importedMode.Id, TempCaptureModePrefix + modeName);
                var temporaryMode = DisplayModeDescription.GetDisplayMode(temporaryModeId);
                if (temporaryMode is null)
                    return null;

                // Ids are recorded only once both modes exist; on an earlier null return a
                // successfully imported mode is not recorded.
                _importedModeIds.Add(importedModeId);
                _temporaryModeIds.Add(temporaryModeId);
                return CaptureMode(width, height, temporaryMode);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempIniPath) && File.Exists(tempIniPath))
                {
                    try { File.Delete(tempIniPath); } catch { }
                }
            }
        }

        public Bitmap? CaptureCaptureStyle(int width, int height, Models.CaptureStyleSettings settings, string tileName, bool useSceneLighting)
        {
            settings = (settings ?? Models.CaptureStyleSettings.CreateDefault()).Normalize();

            // ShouldUseImportedMonochromeIni always returns false, so the generated style path
            // below is the one taken.
            if (ShouldUseImportedMonochromeIni(settings))
            {
                var importedBitmap = CaptureImportedDisplayMode(width, height, CaptureStylePresetResourceName);
                if (importedBitmap is not null)
                    return importedBitmap;
            }

            var baseMode = ResolveBaseCaptureMode(settings.BaseMode)
                ?? throw new InvalidOperationException("No se pudo resolver el modo base del estilo de captura.");

            // The cleanup runs before the copy so the new name doesn't clash with a leftover mode;
            // it also deletes earlier prefixed modes of this session, which are no longer needed
            // by then.
            CleanupTemporaryCaptureModes();
            var safeName = string.IsNullOrWhiteSpace(tileName) ? "Tile" : tileName.Trim();
            var temporaryModeId = DisplayModeDescription.CopyDisplayMode(baseMode.Id, TempCaptureModePrefix + safeName);
            var temporaryMode = DisplayModeDescription.GetDisplayMode(temporaryModeId);
            if (temporaryMode is null)
                return null;

            ApplyCaptureStyle(temporaryMode.DisplayAttributes, settings, useSceneLighting);
            DisplayModeDescription.UpdateDisplayMode(temporaryMode);
            // The id is recorded before capturing so the mode is still deleted at Dispose if the
            // capture throws.
            _temporaryModeIds.Add(temporaryModeId);
            return CaptureMode(width, height, temporaryMode);
        }

        /// <summary>
        /// Builds a flat variant of the base mode for the layer-colour pass: black fill and
        /// background, no ground plane, shadows, curves, iso curves, mesh or SubD edges, with only
        /// 1-pixel (190,190,190) surface edges drawn.
        /// </summary>
        public Bitmap? CaptureSemanticFlat(int width, int height, DisplayModeDescription baseMode)
        {
            CleanupTemporaryCaptureModes();

            var tempModeId = DisplayModeDescription.CopyDisplayMode(baseMode.Id, TempCaptureModePrefix + "Semantic");
            var tempMode = DisplayModeDescription.GetDisplayMode(tempModeId);
            if (tempMode is null)
                return null;

            var attrs = tempMode.DisplayAttributes;
            attrs.SetFill(Color.Black);
            attrs.CustomGroundPlaneOn = false;
            attrs.ShadowsOn = false;
            attrs.CastShadows = false;
            attrs.ShowCurves = false;
            attrs.ShowIsoCurves = false;
            attrs.ShowMeshEdges = false;
            attrs.ShowMeshNakedEdges = false;
            attrs.ShowMeshNonmanifoldEdges = false;
            attrs.ShowSubDBoundary = false;
            attrs.ShowSubDCreases = false;
            attrs.ShowSubDEdges = false;
            attrs.ShowSubDNonmanifoldEdges = false;
            attrs.ShowSurfaceEdges = true;
            attrs.SurfaceEdgeColor = Color.FromArgb(190, 190, 190);
            attrs.SurfaceEdgeThickness = 1;

            DisplayModeDescription.UpdateDisplayMode(tempMode);
            _temporaryModeIds.Add(tempModeId);
            return CaptureMode(width, height, tempMode, viewportBackgroundOverride: Color.Black);
        }

        /// <summary>
        /// Runs once. The background and mode are restored before any temporary mode is deleted, so
        /// the viewport no longer shows a mode at the moment it is removed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // A failure while restoring is swallowed so deletion of the temporary modes still
            // happens.
            try
            {
                Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = _originalBackground;
                if (_originalMode is not null)
                    _view.ActiveViewport.DisplayMode = _originalMode;
                ForceViewportRedraw(_view);
            }
            catch
            {
            }

            foreach (var modeId in _temporaryModeIds)
            {
                // Each deletion is wrapped so one failing id doesn't stop the rest, including ids
                // the name-based cleanup already removed.
                try { DisplayModeDescription.DeleteDisplayMode(modeId); } catch { }
            }

            foreach (var modeId in _importedModeIds)
            {
                try
                {
                    // Built-in mode ids are skipped so an import that returned a stock mode's id
                    // never deletes that mode.
                    if (modeId != DisplayModeDescription.MonochromeId
                        && modeId != DisplayModeDescription.ShadedId
                        && modeId != DisplayModeDescription.RenderedId
                        && modeId != DisplayModeDescription.GhostedId
                        && modeId != DisplayModeDescription.TechId
                        && modeId != DisplayModeDescription.WireframeId)
                    {
                        DisplayModeDescription.DeleteDisplayMode(modeId);
                    }
                }
                catch { }
            }

            // A final name-based pass catches prefixed modes whose ids were never recorded.
            CleanupTemporaryCaptureModes();
        }
    }
    /// <summary>
    /// Turns the document sun on, turns the skylight on and raises intensity to at least 1 for the
    /// scope's lifetime, then restores only the values it could read. All access goes through
    /// reflection, so a missing property is left alone.
    /// </summary>
    private sealed class TemporarySunCaptureScope : IDisposable
    {
        private readonly object? _sun;
        private readonly bool _hasSun;
        private readonly bool _originalEnabled;
        private readonly bool _hasOriginalSkylight;
        private readonly bool _originalSkylight;
        private readonly double _originalIntensity;
        private readonly bool _hasOriginalIntensity;

        public TemporarySunCaptureScope(RhinoDoc doc)
        {
            _sun = doc?.RenderSettings?.Sun;
            if (_sun is null)
                return;

            _hasSun = true;
            // Enabled is read with a default of false, so a sun without a readable Enabled is
            // turned off again at Dispose.
            _originalEnabled = GetBoolProperty(_sun, "Enabled", false);
            var skylight = TryGetBoolProperty(_sun, "SkylightOn");
            _hasOriginalSkylight = skylight.found;
            _originalSkylight = skylight.value;

            var intensity = TryGetDoubleProperty(_sun, "Intensity");
            _hasOriginalIntensity = intensity.found;
            _originalIntensity = intensity.value;

            SetBoolProperty(_sun, "Enabled", true);
            if (_hasOriginalSkylight)
                SetBoolProperty(_sun, "SkylightOn", true);
            // Only intensities below 1 are raised. Example: 0.4 becomes 1.0 and returns to 0.4 at
            // Dispose, while 1.5 is not touched.
            if (_hasOriginalIntensity && _originalIntensity < 1.0)
                SetDoubleProperty(_sun, "Intensity", 1.0);
        }

        public void Dispose()
        {
            // Nothing was changed when there was no sun, so there is nothing to restore.
            if (!_hasSun || _sun is null)
                return;

            SetBoolProperty(_sun, "Enabled", _originalEnabled);
            if (_hasOriginalSkylight)
                SetBoolProperty(_sun, "SkylightOn", _originalSkylight);
            if (_hasOriginalIntensity)
                SetDoubleProperty(_sun, "Intensity", _originalIntensity);
        }
    }

    /// <summary>
    /// Shows a dimmed progress overlay with logo, spinner and stage name on one view while the
    /// capture runs, and can hide it around each capture. After Dispose, ShowStage does nothing and
    /// ExecuteWithoutOverlay just runs the action.
    /// </summary>
    private sealed class CaptureViewportLoadingOverlay : IDisposable
    {
        private readonly RhinoView _view;
        private readonly OverlayConduit _conduit;
        private bool _disposed;

        public CaptureViewportLoadingOverlay(RhinoView view)
        {
            _view = view;
            // Setting Enabled registers the conduit, so the overlay draws from the first redraw
            // on.
            _conduit = new OverlayConduit(view, LoadingLogoResourceName)
            {
                Enabled = true
            };
        }

        public void ShowStage(string stage)
        {
            if (_disposed)
                return;

            _conduit.Advance(stage);
            ForceViewportRedraw(_view);
        }

        public T ExecuteWithoutOverlay<T>(Func<T> action)
        {
            if (_disposed)
                return action();

            // The hidden state is redrawn before the action so the capture starts from a frame
            // without the overlay.
            _conduit.ShowOverlay = false;
            ForceViewportRedraw(_view);
            try
            {
                return action();
            }
            finally
            {
                _conduit.ShowOverlay = true;
                ForceViewportRedraw(_view);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // The conduit is disabled before disposal, and the redraw afterwards clears the
            // overlay from the screen.
            _conduit.Enabled = false;
            _conduit.Dispose();
            ForceViewportRedraw(_view);
        }

        /// <summary>
        /// Draws the overlay in the foreground pass of the one view it was created for. Advance
        /// changes the spinner frame and stage text, and ShowOverlay turns drawing off without
        /// unregistering the conduit.
        /// </summary>
        private sealed class OverlayConduit : DisplayConduit, IDisposable
        {
            private readonly uint _targetViewSerial;
            private readonly DisplayBitmap? _logo;
            private int _frame;
            private bool _disposed;
            private string _stage = "capturando";

            public bool ShowOverlay { get; set; } = true;

            public OverlayConduit(RhinoView targetView, string logoResourceName)
            {
                // The view is matched by runtime serial number, so other views and viewports are
                // left untouched.
                _targetViewSerial = targetView.RuntimeSerialNumber;
                _logo = TryLoadLogo(logoResourceName);
            }

            public void Advance(string stage)
            {
                _frame++;
                // A blank stage shows "capturando"; other stage names are trimmed and lower-cased.
                _stage = string.IsNullOrWhiteSpace(stage) ? "capturando" : stage.Trim().ToLowerInvariant();
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                if (_disposed || !ShowOverlay)
                    return;

                var viewport = e.Viewport;
                var parentView = viewport.ParentView;
                if (parentView is null || parentView.RuntimeSerialNumber != _targetViewSerial)
                    return;

                var bounds = viewport.Bounds;
                // Viewports smaller than 40 pixels in either direction get no overlay.
                if (bounds.Width < 40 || bounds.Height < 40)
                    return;

                e.Display.Draw2dRectangle(bounds, Color.FromArgb(110, 8, 14, 24), 0, Color.Transparent);

                // Logo half-size is a fifth of the shorter side, at least 64. Example: a 1200 ×
                // 800 viewport gives 160; a 250 × 200 one gives 64.
                var half = Math.Max(64, Math.Min(bounds.Width, bounds.Height) / 5);
                var center = new Rhino.Geometry.Point2d(
                    bounds.Left + (bounds.Width * 0.5),
                    bounds.Top + (bounds.Height * 0.5) - 16.0);

                if (_logo is not null)
                    e.Display.DrawSprite(_logo, center, half, Color.White);

                // Each Advance moves to the next of four glyphs, so the spinner cycles once every
                // four stages.
                var spinner = (_frame % 4) switch
                {
                    0 => "◜",
                    1 => "◠",
                    2 => "◝",
                    _ => "◞"
                };

                var textPoint = new Rhino.Geometry.Point2d(center.X - 140, center.Y + (half * 0.58));
                var stagePoint = new Rhino.Geometry.Point2d(center.X - 140, center.Y + (half * 0.58) + 22);
                e.Display.Draw2dText("CALSAVEX AI  " + spinner, Color.FromArgb(235, 225, 235, 247), textPoint, false, 18, "Segoe UI");
                e.Display.Draw2dText("actualizando tiles · " + _stage, Color.FromArgb(220, 153, 176, 205), stagePoint, false, 12, "Segoe UI");
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _logo?.Dispose();
            }

            /// <summary>
            /// Loads the logo from a manifest resource and returns null on any failure, so the
            /// overlay is then drawn without it. The image is copied into a second Bitmap because a
            /// GDI+ bitmap loaded from a stream depends on that stream, which is closed when the
            /// method ends.
            /// </summary>
            private static DisplayBitmap? TryLoadLogo(string resourceName)
            {
                try
                {
                    using var stream = typeof(ViewportPreviewCaptureService).Assembly.GetManifestResourceStream(resourceName);
                    if (stream is null)
                        return null;

                    using var image = new Bitmap(stream);
                    using var bitmap = new Bitmap(image);
                    return new DisplayBitmap("calsavex_ai_capture_overlay_logo", bitmap);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}

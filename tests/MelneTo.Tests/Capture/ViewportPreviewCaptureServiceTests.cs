/*
 * Runs CaptureActiveView on the active document's top view and checks the bitmaps and subtitles it
 * returns. The constructor makes a new document active and turns its viewport to look straight
 * down; AddWallAndGlass adds the two test quads, and Wall and Glass read the pixel under each
 * quad's centre. Dispose restores the viewport background colour and clears the active document,
 * so tests that change either do not affect later ones.
 */
using System.Drawing;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static MelneTo.Tests.Capture.CaptureScene;

namespace MelneTo.Tests.Capture;

/// <summary>
/// CaptureActiveView on a top view of two quads: a reference one on "Muros" at z = 0 (left) and a
/// locked one on "Fachada::Vidrio" at z = 20 (right, nearer the camera). Captures are 400x300, half
/// the 800x600 viewport, so the depth pass goes through the resize.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class ViewportPreviewCaptureServiceTests : IDisposable
{
    private const int Width = 400;
    private const int Height = 300;
    /// <summary>
    /// Display-mode .ini files may be written here; the first test checks that no new files are
    /// left behind.
    /// </summary>
    private static readonly string TempIniFolder = Path.Combine(Path.GetTempPath(), "MelneTo", "DisplayModes");

    /// <summary>
    /// Saved before any test runs, so Dispose can restore the background even when a capture style
    /// changes it.
    /// </summary>
    private readonly Color _background = AppearanceSettings.ViewportBackgroundColor;
    private readonly RhinoDoc _doc = RhinoDoc.Create("capture");
    private readonly RhinoViewport _viewport;

    public ViewportPreviewCaptureServiceTests()
    {
        // RhinoDoc.Create has already set an 800x600 active view.
        _viewport = _doc.Views.ActiveView!.ActiveViewport;
        UseTopView(_viewport);
    }

    public void Dispose()
    {
        AppearanceSettings.ViewportBackgroundColor = _background;
        RhinoDoc.ActiveDoc = null;
    }

    private void AddWallAndGlass()
    {
        // The wall is a reference object and the glass is locked, so the passes are shown to
        // include both kinds.
        _doc.Objects.AddMesh(FlatQuad(-30, -5, -10, 10, 0), _doc.Layers.Add("Muros")).IsReference = true;
        _doc.Objects.AddMesh(FlatQuad(5, 30, -10, 10, 20), _doc.Layers.Add("Fachada::Vidrio")).IsLocked = true;
    }

    /// <summary>
    /// Centre of the wall quad: x = (-30 + -5) / 2 = -17.5, y = 0, z = 0.
    /// </summary>
    private Color Wall(Bitmap bitmap) => At(bitmap, _viewport, -17.5, 0, 0);

    /// <summary>
    /// Centre of the glass quad: x = (5 + 30) / 2 = 17.5, at its height z = 20.
    /// </summary>
    private Color Glass(Bitmap bitmap) => At(bitmap, _viewport, 17.5, 0, 20);

    [Fact]
    public void CaptureActiveView_ReturnsEveryPassAtAskedSize_AndLeavesTheViewAsTheUserHadIt()
    {
        AddWallAndGlass();
        // The user's mode is set to Rendered so the test can check that it is the same after the
        // capture.
        _viewport.DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.RenderedId)!;
        // Snapshots of the display-mode list and the .ini folder show whether the capture adds or
        // renames modes or leaves files behind.
        var modesBefore = DisplayModeDescription.GetDisplayModes().Select(m => (m.Id, m.EnglishName)).ToList();
        var iniFilesBefore = Directory.Exists(TempIniFolder) ? Directory.GetFiles(TempIniFolder) : Array.Empty<string>();
        // The view as the user sees it, captured before the service runs, is the reference for the
        // Main pass.
        using var userView = new ViewCapture { Width = Width, Height = Height }.CaptureToBitmap(_doc.Views.ActiveView!)!;

        var set = new ViewportPreviewCaptureService().CaptureActiveView(Width, Height, CaptureStyleSettings.CreateDefault());

        // Every one of the six passes must exist and have the requested 400x300 size, not the
        // viewport's 800x600.
        foreach (var pass in new[] { set.Main, set.CaptureStyle, set.Depth, set.Normal, set.SemanticLayer, set.Edge })
        {
            Assert.NotNull(pass);
            Assert.Equal((Width, Height), (pass!.Width, pass.Height));
        }
        // The subtitle strings are compared exactly.
        Assert.Equal(("zbuffer real", "oriolnormal", "semantica por capas", "orioledges viewport"),
            (set.DepthSubtitle, set.NormalSubtitle, set.SemanticLayerSubtitle, set.EdgeSubtitle));
        // Main is the view as the user had it: the same objects and background.
        Assert.Equal((Rgb(Wall(userView)), Rgb(Glass(userView)), Rgb(userView.GetPixel(2, 2))),
            (Rgb(Wall(set.Main)), Rgb(Glass(set.Main)), Rgb(set.Main.GetPixel(2, 2))));
        Assert.Equal(DisplayModeDescription.RenderedId, _viewport.DisplayMode.Id);
        Assert.Equal(modesBefore, DisplayModeDescription.GetDisplayModes().Select(m => (m.Id, m.EnglishName)).ToList());
        Assert.Equal(iniFilesBefore, Directory.Exists(TempIniFolder) ? Directory.GetFiles(TempIniFolder) : Array.Empty<string>());
    }

    [Fact]
    public void CaptureActiveView_PassesShowLayerColourWorldNormalDepthAndEdges()
    {
        AddWallAndGlass();

        var set = new ViewportPreviewCaptureService().CaptureActiveView(Width, Height, CaptureStyleSettings.CreateDefault());

        // Layer colour: by keyword of each layer path (locked and reference objects included), on black.
        Assert.Equal((122, 146, 126), Rgb(Wall(set.SemanticLayer!)));
        Assert.Equal((110, 138, 144), Rgb(Glass(set.SemanticLayer!)));
        // The corner pixel (2, 2) is used as background in these checks.
        Assert.Equal((0, 0, 0), Rgb(set.SemanticLayer!.GetPixel(2, 2)));
        // World normal: both quads face +Z, on black.
        Assert.Equal((128, 128, 255), Rgb(Wall(set.Normal!)));
        Assert.Equal((128, 128, 255), Rgb(Glass(set.Normal!)));
        Assert.Equal((0, 0, 0), Rgb(set.Normal!.GetPixel(2, 2)));
        // Depth: the nearer quad is brighter, the empty background black.
        Assert.True(Glass(set.Depth!).R > Wall(set.Depth!).R && Wall(set.Depth!).R > 0);
        Assert.Equal(0, set.Depth!.GetPixel(2, 2).R);
        // Edges from the embedded CalsavexEdges.ini: white faces on white with dark outlines.
        Assert.Equal((255, 255, 255), Rgb(Wall(set.Edge!)));
        Assert.Equal((255, 255, 255), Rgb(set.Edge!.GetPixel(2, 2)));
        // Row Height / 2 runs through both quad centres (y = 0); at least one pixel on it must be
        // a dark outline.
        Assert.Contains(Enumerable.Range(0, Width), x => set.Edge.GetPixel(x, Height / 2).R < 64);
    }

    [Theory]
    [InlineData("Monochrome", "Rhino Monochrome", "White", 244, 244, 244)] // native Rhino monochrome look
    [InlineData("Monochrome", "Rhino Monochrome", "Black", 32, 32, 32)] // monochrome lightens objects by 5 %
    [InlineData("Shaded", "Dark", "Clay", 191, 170, 145)] // other bases use the preset as it is
    public void CaptureActiveView_CaptureStylePaintsObjectsInTheStyleColour(string baseMode, string background, string objectColor, int r, int g, int b)
    {
        AddWallAndGlass();
        // The wall pixel must match the object colour that the base mode and presets give.
        var style = new CaptureStyleSettings { BaseMode = baseMode, BackgroundPreset = background, ObjectColorPreset = objectColor };

        var set = new ViewportPreviewCaptureService().CaptureActiveView(Width, Height, style);

        Assert.Equal((r, g, b), Rgb(Wall(set.CaptureStyle)));
    }

    [Fact]
    public void CaptureActiveView_WithoutCompatibleVisibleObjects_LeavesLayerAndNormalPassesOut()
    {
        var wall = _doc.Layers.Add("Muros");
        // A hidden object and a block instance are the only geometry, and the layer and normal
        // passes use neither.
        var hidden = _doc.Objects.AddMesh(FlatQuad(-30, -5, -10, 10, 0), wall);
        hidden.IsHidden = true;
        var block = new InstanceObject(new InstanceDefinition(new MeshObject(FlatQuad(5, 30, -10, 10, 0))), Transform.Identity);
        _doc.Objects.Add(block);

        var set = new ViewportPreviewCaptureService().CaptureActiveView(Width, Height, CaptureStyleSettings.CreateDefault());

        Assert.Null(set.SemanticLayer);
        Assert.Null(set.Normal);
        Assert.Equal(("no disponible", "sin objetos compatibles"), (set.SemanticLayerSubtitle, set.SemanticLayerDiagnostic));
        Assert.Equal(("no disponible", "sin objetos compatibles"), (set.NormalSubtitle, set.NormalDiagnostic));
        // The hidden mesh gets no vertex colours, so the analysis mode was never enabled on it.
        Assert.Equal(0, ((Mesh)hidden.Geometry!).VertexColors.Count);
        // The other four passes do not depend on compatible objects and are still produced.
        Assert.All(new[] { set.Main, set.CaptureStyle, set.Depth, set.Edge }, Assert.NotNull);
    }

    [Fact]
    public void CaptureActiveView_WithoutActiveDocument_Throws()
    {
        // The constructor made a document active; clearing it checks that the service refuses to
        // run without one.
        RhinoDoc.ActiveDoc = null;

        Assert.Throws<InvalidOperationException>(() =>
            new ViewportPreviewCaptureService().CaptureActiveView(Width, Height, CaptureStyleSettings.CreateDefault()));
    }
}

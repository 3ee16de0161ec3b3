// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public sealed class RhinoView
{
    private static int _nextSerial;

    internal RhinoView(RhinoDoc document, int width, int height)
    {
        Document = document;
        RuntimeSerialNumber = (uint)Interlocked.Increment(ref _nextSerial);
        ActiveViewport = new RhinoViewport(this, width, height);
    }

    internal RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
    public uint RuntimeSerialNumber { get; }

    /// <summary>Runs the enabled conduits' foreground drawing for this view (the pipeline draws nothing).</summary>
    public void Redraw() => DisplayConduit.DrawForegroundAll(ActiveViewport);
}

/// <summary>
/// A viewport with a plain camera. Its frustum, unless set, is that of a 35 mm lens over a 36 mm
/// wide frame (near plane at distance 1), or for a parallel projection the same frame at the
/// target's distance; its height follows the image's aspect.
/// </summary>
public sealed class RhinoViewport
{
    private DisplayModeDescription _displayMode;
    private (double Left, double Right, double Bottom, double Top, double Near, double Far)? _frustum;

    internal RhinoViewport(RhinoView parentView, int width, int height)
    {
        ParentView = parentView;
        Bounds = new Rectangle(0, 0, width, height);
        _displayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId)!;
    }

    public RhinoView? ParentView { get; }
    public Rectangle Bounds { get; }

    /// <summary>The mode as currently stored (after UpdateDisplayMode); the last set copy once that mode is deleted.</summary>
    public DisplayModeDescription DisplayMode
    {
        get => DisplayModeDescription.GetDisplayMode(_displayMode.Id) ?? _displayMode;
        set => _displayMode = value;
    }

    public Point3d CameraLocation { get; private set; } = new(60, -90, 50);
    public Point3d CameraTarget { get; private set; } = new(0, 0, 0);
    public Vector3d CameraUp { get; set; } = new(0, 0, 1);
    public bool IsParallelProjection { get; private set; }

    public double Camera35mmLensLength
    {
        get => _lensLength;
        set
        {
            _lensLength = value;
            _frustum = null;
        }
    }

    private double _lensLength = 50.0;

    public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
        CameraTarget = targetLocation;
        CameraLocation = cameraLocation;
        return true;
    }

    /// <summary>
    /// symmetricFrustum is ignored here and in ChangeToPerspectiveProjection, and the frustum
    /// worked out below is always symmetric. Rhino uses the flag to choose between a symmetric and
    /// an asymmetric frustum.
    /// </summary>
    public bool ChangeToParallelProjection(bool symmetricFrustum)
    {
        IsParallelProjection = true;
        _frustum = null;
        return true;
    }

    public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
    {
        IsParallelProjection = false;
        Camera35mmLensLength = lensLength > 0 ? lensLength : _lensLength;
        return true;
    }

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
    {
        (left, right, bottom, top, nearDistance, farDistance) = Frustum(Bounds.Width, Bounds.Height);
        return true;
    }

    /// <summary>Takes the projection, camera location, up and frustum; the target stays where it is.</summary>
    public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
    {
        IsParallelProjection = projection.IsParallelProjection;
        CameraLocation = projection.CameraLocation;
        CameraUp = projection.CameraUp;
        _frustum = projection.Frustum;
        return true;
    }

    public Point2d WorldToClient(Point3d worldPoint)
    {
        var (x, y, _) = Project(worldPoint, Bounds.Width, Bounds.Height);
        return new Point2d(x, y);
    }

    /// <summary>Client x, y in a width x height image and the depth along the view direction.</summary>
    internal (double X, double Y, double Depth) Project(Point3d worldPoint, int width, int height)
    {
        var forward = CameraTarget - CameraLocation;
        if (!forward.Unitize())
            forward = new Vector3d(0, 1, 0);
        var right = Vector3d.CrossProduct(forward, CameraUp);
        if (!right.Unitize())
        {
            right = Vector3d.CrossProduct(forward, new Vector3d(0, 1, 0));
            if (!right.Unitize())
                right = new Vector3d(1, 0, 0);
        }

        var up = Vector3d.CrossProduct(right, forward);
        var offset = worldPoint - CameraLocation;
        var depth = offset * forward;
        var (l, r, b, t, n, _) = Frustum(width, height);
        var perspective = IsParallelProjection ? 1.0 : n / Math.Max(1e-9, depth);
        var u = offset * right * perspective;
        var v = offset * up * perspective;
        return (width * (u - l) / (r - l), height * (t - v) / (t - b), depth);
    }

    private (double Left, double Right, double Bottom, double Top, double Near, double Far) Frustum(int width, int height)
    {
        if (_frustum is { } frustum)
            return frustum;

        var distance = (CameraTarget - CameraLocation).Length;
        var lens = _lensLength > 0 ? _lensLength : 50.0;
        var near = IsParallelProjection ? 0.0 : 1.0;
        var halfWidth = (IsParallelProjection ? Math.Max(1e-6, distance) : near) * 18.0 / lens;
        var halfHeight = halfWidth * height / Math.Max(1, width);
        return (-halfWidth, halfWidth, -halfHeight, halfHeight, near, Math.Max(1000.0, distance * 10.0));
    }
}

public sealed class DisplayPipelineAttributes
{
    public enum LightingSchema
    {
        SceneLighting,
        AmbientLighting
    }

    public enum BackfaceStyle
    {
        Normal
    }

    /// <summary>Background set by SetFill: one colour, or top-left, bottom-left, top-right, bottom-right.</summary>
    internal Color[]? Fill { get; private set; }

    public void SetFill(Color fill) => Fill = new[] { fill };

    public void SetFill(Color topLeft, Color bottomLeft, Color topRight, Color bottomRight) => Fill = new[] { topLeft, bottomLeft, topRight, bottomRight };

    public bool ShadingEnabled { get; set; } = true;
    public bool ShadeVertexColors { get; set; }
    public bool DisableTransparency { get; set; }
    public bool ShowIsoCurves { get; set; }
    public bool ShowSurfaceEdges { get; set; }
    public bool ShowCurves { get; set; } = true;
    public bool UseSingleCurveColor { get; set; }
    public bool ShowMeshEdges { get; set; }
    public bool ShowMeshNakedEdges { get; set; }
    public bool ShowMeshNonmanifoldEdges { get; set; }
    public bool ShowSubDBoundary { get; set; }
    public bool ShowSubDCreases { get; set; }
    public bool ShowSubDEdges { get; set; }
    public bool ShowSubDNonmanifoldEdges { get; set; }
    public bool ShadowsOn { get; set; }
    public bool CastShadows { get; set; }
    public bool CustomGroundPlaneOn { get; set; }
    public bool UseAssignedObjectMaterial { get; set; }
    public bool UseCustomObjectMaterial { get; set; }
    public bool UseCustomObjectColor { get; set; }
    public bool UseLightColor { get; set; }
    public bool UseCustomObjectColorBackfaces { get; set; }
    public bool UseCustomObjectMaterialBackfaces { get; set; }
    public bool FrontOverrideObjectTransparency { get; set; }
    public bool FrontOverrideObjectReflectivity { get; set; }
    public bool FrontFlatShaded { get; set; }
    public bool ShowTangentEdges { get; set; }
    public bool ShowTangentSeams { get; set; }
    public Color ObjectColor { get; set; } = Color.FromArgb(200, 200, 200);
    public Color AmbientLightingColor { get; set; } = Color.FromArgb(40, 40, 40);
    public Color SurfaceEdgeColor { get; set; } = Color.Black;
    public Color FrontDiffuse { get; set; } = Color.FromArgb(200, 200, 200);
    public Color BackMaterialDiffuseColor { get; set; } = Color.FromArgb(200, 200, 200);
    public Color CurveColor { get; set; } = Color.Black;
    public Color ShadowColor { get; set; } = Color.FromArgb(100, 100, 100);
    public double FrontMaterialShine { get; set; }
    public double FrontMaterialTransparency { get; set; }
    public double BackMaterialShine { get; set; }
    public double BackMaterialTransparency { get; set; }
    public double ShadowEdgeBlur { get; set; }
    public int SurfaceEdgeThickness { get; set; } = 1;
    public int SurfaceEdgeColorReduction { get; set; }
    public int SurfaceEdgeColorReductionPercent { get; set; }
    public int CurveThickness { get; set; } = 1;
    public int ShadowIntensity { get; set; }
    public int ShadowSoftEdgeQuality { get; set; }
    public int SkylightShadowQuality { get; set; }
    public LightingSchema LightingScheme { get; set; }
    public BackfaceStyle BackfaceDisplayStyle { get; set; }

    internal DisplayPipelineAttributes Clone() => (DisplayPipelineAttributes)MemberwiseClone();
}

/// <summary>
/// Display modes are kept in one in-memory list. Lookups hand out copies; changes to a copy's
/// attributes stay in the copy until <see cref="UpdateDisplayMode"/>.
/// </summary>
public sealed class DisplayModeDescription
{
    public static Guid WireframeId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000001");
    public static Guid ShadedId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000002");
    public static Guid RenderedId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000003");
    public static Guid GhostedId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000004");
    public static Guid TechId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000005");
    public static Guid MonochromeId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000006");
    public static Guid AmbientOcclusionId { get; } = new("a1f1d5e0-0b5a-4c6e-9b1e-000000000007");

    private static readonly List<DisplayModeDescription> Modes = new()
    {
        BuiltIn(WireframeId, "Wireframe", a => a.ShadingEnabled = false),
        BuiltIn(ShadedId, "Shaded", a => { }),
        BuiltIn(RenderedId, "Rendered", a => a.ObjectColor = Color.FromArgb(214, 210, 200)),
        BuiltIn(GhostedId, "Ghosted", a => a.FrontMaterialTransparency = 0.5),
        BuiltIn(TechId, "Technical", a => { a.ObjectColor = Color.White; a.ShowSurfaceEdges = true; }),
        BuiltIn(MonochromeId, "Monochrome", a => a.ObjectColor = Color.FromArgb(244, 244, 244)),
        BuiltIn(AmbientOcclusionId, "Ambient Occlusion", a => a.ObjectColor = Color.FromArgb(235, 235, 235))
    };

    private DisplayModeDescription(Guid id, string englishName, DisplayPipelineAttributes attributes, bool isBuiltIn)
    {
        Id = id;
        EnglishName = englishName;
        DisplayAttributes = attributes;
        IsBuiltIn = isBuiltIn;
    }

    public Guid Id { get; }
    public string EnglishName { get; }
    public string LocalName => EnglishName;
    public DisplayPipelineAttributes DisplayAttributes { get; }
    private bool IsBuiltIn { get; }

    public static DisplayModeDescription[] GetDisplayModes()
    {
        lock (Modes)
            return Modes.Select(m => m.Copy()).ToArray();
    }

    public static DisplayModeDescription? GetDisplayMode(Guid id)
    {
        lock (Modes)
            return Modes.FirstOrDefault(m => m.Id == id)?.Copy();
    }

    /// <summary>A new mode with the source's attributes under a new name; Guid.Empty when the source is unknown.</summary>
    public static Guid CopyDisplayMode(Guid id, string newName)
    {
        lock (Modes)
        {
            var source = Modes.FirstOrDefault(m => m.Id == id);
            if (source is null)
                return Guid.Empty;

            var copy = new DisplayModeDescription(Guid.NewGuid(), newName, source.DisplayAttributes.Clone(), false);
            Modes.Add(copy);
            return copy.Id;
        }
    }

    public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
    {
        lock (Modes)
        {
            var index = Modes.FindIndex(m => m.Id == displayMode.Id);
            if (index < 0)
                return false;

            Modes[index] = new DisplayModeDescription(displayMode.Id, displayMode.EnglishName, displayMode.DisplayAttributes.Clone(), Modes[index].IsBuiltIn);
            return true;
        }
    }

    /// <summary>False for built-in and unknown modes.</summary>
    public static bool DeleteDisplayMode(Guid id)
    {
        lock (Modes)
            return Modes.RemoveAll(m => m.Id == id && !m.IsBuiltIn) > 0;
    }

    /// <summary>
    /// Reads the first <c>[DisplayMode\{id}]</c> section of a plain .ini file: <c>Name=</c> is the mode's
    /// name, <c>BackgroundColor=r,g,b</c> its fill, and any other key naming a
    /// <see cref="DisplayPipelineAttributes"/> property (bool y/n, number, colour r,g,b) sets it;
    /// other keys are ignored. The section's id is kept unless a mode already has it and
    /// <paramref name="replaceExisting"/> is false. Guid.Empty when the file is missing or has no named
    /// display-mode section.
    /// </summary>
    public static Guid ImportFromFile(string path, bool replaceExisting)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Guid.Empty;

        Guid? sectionId = null;
        string? name = null;
        var attributes = new DisplayPipelineAttributes();
        var inSection = false;
        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                continue;

            if (line[0] == '[')
            {
                if (inSection)
                    break;
                var match = Regex.Match(line, @"^\[DisplayMode\\?\{?([0-9a-fA-F-]{36})?\}?\]$", RegexOptions.IgnoreCase);
                inSection = match.Success;
                if (match.Success && Guid.TryParse(match.Groups[1].Value, out var parsed))
                    sectionId = parsed;
                continue;
            }

            var equals = line.IndexOf('=');
            if (!inSection || equals <= 0)
                continue;

            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim();
            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
                name = value;
            else
                ApplyIniValue(attributes, key, value);
        }

        if (string.IsNullOrWhiteSpace(name))
            return Guid.Empty;

        lock (Modes)
        {
            var id = sectionId ?? Guid.NewGuid();
            var index = Modes.FindIndex(m => m.Id == id);
            if (index >= 0 && (!replaceExisting || Modes[index].IsBuiltIn))
            {
                id = Guid.NewGuid();
                index = -1;
            }

            var mode = new DisplayModeDescription(id, name, attributes, false);
            if (index >= 0)
                Modes[index] = mode;
            else
                Modes.Add(mode);
            return id;
        }
    }

    private static void ApplyIniValue(DisplayPipelineAttributes attributes, string key, string value)
    {
        if (key.Equals("BackgroundColor", StringComparison.OrdinalIgnoreCase))
        {
            if (TryParseColor(value, out var background))
                attributes.SetFill(background);
            return;
        }

        var property = typeof(DisplayPipelineAttributes).GetProperty(key);
        if (property is null || !property.CanWrite)
            return;

        var type = property.PropertyType;
        var lower = value.ToLowerInvariant();
        if (type == typeof(bool) && lower is "y" or "yes" or "true" or "1" or "n" or "no" or "false" or "0")
            property.SetValue(attributes, lower is "y" or "yes" or "true" or "1");
        else if (type == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            property.SetValue(attributes, number);
        else if (type == typeof(double) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
            property.SetValue(attributes, real);
        else if (type == typeof(Color) && TryParseColor(value, out var color))
            property.SetValue(attributes, color);
    }

    private static bool TryParseColor(string value, out Color color)
    {
        var parts = value.Split(',').Select(p => int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1).ToArray();
        color = default;
        if (parts.Length is < 3 or > 4 || parts.Any(p => p is < 0 or > 255))
            return false;

        color = parts.Length == 4 ? Color.FromArgb(parts[3], parts[0], parts[1], parts[2]) : Color.FromArgb(parts[0], parts[1], parts[2]);
        return true;
    }

    private static DisplayModeDescription BuiltIn(Guid id, string name, Action<DisplayPipelineAttributes> setUp)
    {
        var attributes = new DisplayPipelineAttributes();
        setUp(attributes);
        return new DisplayModeDescription(id, name, attributes, true);
    }

    private DisplayModeDescription Copy() => new(Id, EnglishName, DisplayAttributes.Clone(), IsBuiltIn);
}

/// <summary>
/// Draws the view plainly: the mode's fill (or the application viewport background), then every
/// visible mesh face, far to near, in the mode's object colour (vertex colours where an analysis
/// mode asks for them), with face outlines when the mode shows surface edges or is not shaded.
/// </summary>
public sealed class ViewCapture
{
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// DrawAxes, DrawGrid, DrawGridAxes and ScaleScreenItems are never read in this stub. Rhino's
    /// ViewCapture draws the grid and axes when they are set.
    /// </summary>
    public bool DrawAxes { get; set; }
    public bool DrawGrid { get; set; }
    public bool DrawGridAxes { get; set; }
    public bool ScaleScreenItems { get; set; }
    public bool TransparentBackground { get; set; }

    public Bitmap? CaptureToBitmap(RhinoView view)
    {
        var viewport = view.ActiveViewport;
        var width = Width > 0 ? Width : viewport.Bounds.Width;
        var height = Height > 0 ? Height : viewport.Bounds.Height;
        var attributes = viewport.DisplayMode.DisplayAttributes;

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        if (TransparentBackground)
        {
            graphics.Clear(Color.Transparent);
        }
        else if (attributes.Fill is { Length: 4 } gradient)
        {
            // Only the two left-hand colours are used, as a top-to-bottom gradient. Rhino blends
            // all four corner colours.
            using var brush = new LinearGradientBrush(new Rectangle(0, 0, width, height), gradient[0], gradient[1], LinearGradientMode.Vertical);
            graphics.FillRectangle(brush, 0, 0, width, height);
        }
        else
        {
            graphics.Clear(attributes.Fill?[0] ?? AppearanceSettings.ViewportBackgroundColor);
        }

        foreach (var face in SceneFaces.Collect(viewport, width, height, attributes))
        {
            if (face.Fill is { } fill)
            {
                using var brush = new SolidBrush(fill);
                graphics.FillPolygon(brush, face.Points);
            }

            if (face.Edge is { } edge)
            {
                using var pen = new Pen(edge, Math.Max(1, face.EdgeThickness));
                graphics.DrawPolygon(pen, face.Points);
            }
        }

        return bitmap;
    }
}

/// <summary>A grey depth image of the viewport's size: black background, faces from white (near) to dark grey (far).</summary>
public sealed class ZBufferCapture : IDisposable
{
    private readonly RhinoViewport _viewport;

    public ZBufferCapture(RhinoViewport viewport) => _viewport = viewport;

    /// <summary>Depth does not depend on the display mode here.</summary>
    public void SetDisplayMode(Guid modeId)
    {
    }

    public Bitmap? GrayscaleDib()
    {
        var width = _viewport.Bounds.Width;
        var height = _viewport.Bounds.Height;
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Black);

        var faces = SceneFaces.Collect(_viewport, width, height, _viewport.DisplayMode.DisplayAttributes);
        if (faces.Count == 0)
            return bitmap;

        var near = faces.Min(f => f.Depth);
        var far = faces.Max(f => f.Depth);
        foreach (var face in faces)
        {
            var t = far > near ? (face.Depth - near) / (far - near) : 0.0;
            var grey = (int)Math.Round(255 - t * 191);
            using var brush = new SolidBrush(Color.FromArgb(grey, grey, grey));
            graphics.FillPolygon(brush, face.Points);
        }

        return bitmap;
    }

    public void Dispose()
    {
    }
}

/// <summary>Projected mesh faces of a viewport's document, sorted far to near.</summary>
internal static class SceneFaces
{
    internal sealed record Face(PointF[] Points, double Depth, Color? Fill, Color? Edge, int EdgeThickness);

    internal static List<Face> Collect(RhinoViewport viewport, int width, int height, DisplayPipelineAttributes modeAttributes)
    {
        var faces = new List<Face>();
        if (viewport.ParentView?.Document is { } doc)
        {
            foreach (var obj in doc.Objects.Visible)
                Add(faces, obj, obj, Transform.Identity, viewport, width, height, modeAttributes);
        }

        return faces.OrderByDescending(f => f.Depth).ToList();
    }

    private static void Add(List<Face> faces, RhinoObject owner, RhinoObject obj, Transform xform, RhinoViewport viewport, int width, int height, DisplayPipelineAttributes modeAttributes)
    {
        if (obj is InstanceObject instance)
        {
            foreach (var child in instance.InstanceDefinition.GetObjects())
                Add(faces, owner, child, xform * instance.InstanceXform, viewport, width, height, modeAttributes);
            return;
        }

        // Only mesh geometry is drawn. Curves, points, Breps and other objects add no faces here,
        // though Rhino's captures draw them.
        if (obj.Geometry is not Mesh mesh)
            return;

        var attributes = owner.SetUpAnalysisAttributes(modeAttributes);
        var vertexColors = attributes.ShadeVertexColors && mesh.VertexColors.Count == mesh.Vertices.Count;
        var edge = attributes.ShowSurfaceEdges || !attributes.ShadingEnabled ? attributes.SurfaceEdgeColor : (Color?)null;
        foreach (var face in mesh.Faces)
        {
            var corners = face.Corners;
            if (corners.Any(i => i < 0 || i >= mesh.Vertices.Count))
                continue;

            var projected = corners.Select(i =>
            {
                Point3d point = mesh.Vertices[i];
                point.Transform(xform);
                return viewport.Project(point, width, height);
            }).ToArray();
            if (projected.Any(p => p.Depth <= 0))
                continue;

            // Each face gets one flat colour with no lighting, unlike Rhino's lit shaded display.
            Color? fill = null;
            if (attributes.ShadingEnabled)
            {
                fill = vertexColors
                    ? Color.FromArgb(
                        (int)corners.Average(i => mesh.VertexColors[i].R),
                        (int)corners.Average(i => mesh.VertexColors[i].G),
                        (int)corners.Average(i => mesh.VertexColors[i].B))
                    : attributes.ObjectColor;
            }

            var points = projected.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
            faces.Add(new Face(points, projected.Average(p => p.Depth), fill, edge, attributes.SurfaceEdgeThickness));
        }
    }
}

public abstract class VisualAnalysisMode
{
    public enum AnalysisStyle
    {
        FalseColor = 4
    }

    private static readonly Dictionary<Type, VisualAnalysisMode> Registered = new();

    protected VisualAnalysisMode()
    {
    }

    public abstract string Name { get; }
    public abstract AnalysisStyle Style { get; }
    public virtual bool ShowIsoCurves => false;

    public abstract bool ObjectSupportsAnalysisMode(RhinoObject obj);

    protected virtual void SetUpDisplayAttributes(RhinoObject obj, DisplayPipelineAttributes attributes)
    {
    }

    protected virtual void UpdateVertexColors(RhinoObject obj, Mesh[] meshes)
    {
    }

    public static VisualAnalysisMode? Find(Type analysisModeType)
    {
        lock (Registered)
            return Registered.TryGetValue(analysisModeType, out var mode) ? mode : null;
    }

    /// <summary>Constructs one instance per type (a non-public constructor is fine); null for a type that is not a concrete mode.</summary>
    public static VisualAnalysisMode? Register(Type analysisModeType)
    {
        if (analysisModeType.IsAbstract || !analysisModeType.IsSubclassOf(typeof(VisualAnalysisMode)))
            return null;

        lock (Registered)
        {
            if (!Registered.TryGetValue(analysisModeType, out var mode))
            {
                mode = (VisualAnalysisMode)Activator.CreateInstance(analysisModeType, nonPublic: true)!;
                Registered[analysisModeType] = mode;
            }

            return mode;
        }
    }

    internal void ApplyVertexColors(RhinoObject obj, Mesh[] meshes) => UpdateVertexColors(obj, meshes);

    internal void ApplyDisplayAttributes(RhinoObject obj, DisplayPipelineAttributes attributes) => SetUpDisplayAttributes(obj, attributes);
}

public class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new();

    protected DisplayConduit()
    {
    }

    /// <summary>
    /// This property has a setter only, unlike Rhino's DisplayConduit.Enabled, which can also be
    /// read.
    /// </summary>
    public bool Enabled
    {
        set
        {
            lock (EnabledConduits)
            {
                EnabledConduits.Remove(this);
                if (value)
                    EnabledConduits.Add(this);
            }
        }
    }

    protected virtual void DrawForeground(DrawEventArgs e)
    {
    }

    internal static void DrawForegroundAll(RhinoViewport viewport)
    {
        DisplayConduit[] conduits;
        lock (EnabledConduits)
            conduits = EnabledConduits.ToArray();

        var args = new DrawEventArgs(viewport, new DisplayPipeline());
        foreach (var conduit in conduits)
            conduit.DrawForeground(args);
    }
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display)
    {
        Viewport = viewport;
        Display = display;
    }

    public RhinoViewport Viewport { get; }
    public DisplayPipeline Display { get; }
}

/// <summary>Draws nothing: the stand-in has no screen.</summary>
public sealed class DisplayPipeline
{
    internal DisplayPipeline()
    {
    }

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor)
    {
    }

    public void DrawSprite(DisplayBitmap bitmap, Point2d screenLocation, float size, Color blendColor)
    {
    }

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface)
    {
    }
}

/// <summary>Keeps its own copy of the pixels.</summary>
public sealed class DisplayBitmap : IDisposable
{
    private readonly Bitmap _bitmap;

    public DisplayBitmap(string name, Bitmap bitmap) => _bitmap = new Bitmap(bitmap);

    public void Dispose() => _bitmap.Dispose();
}

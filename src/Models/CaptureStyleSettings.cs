namespace MelneTo.Models;

/// <summary>
/// Look of the "Capture Style" tile: the base display mode, colour presets for background,
/// objects, edges and curves, and edge and curve display. The default is the native Rhino
/// monochrome look (Monochrome base, "Rhino Monochrome" background, "White" objects).
/// </summary>
public sealed class CaptureStyleSettings
{
    private const int MinimumThickness = 1;
    private const int MaximumThickness = 10;

    /// <summary>
    /// Canonical base modes; the capture service resolves any other name to Shaded.
    /// </summary>
    internal static readonly string[] BaseModes =
    {
        "Shaded", "Monochrome", "Ambient Occlusion", "Ghosted", "Rendered", "SceneLighting"
    };

    internal static readonly string[] ColorPresets =
    {
        "Rhino Monochrome", "Dark", "White", "Black", "WarmGray", "Clay", "BlueGray"
    };

    public string BaseMode { get; set; } = "Monochrome";
    public string BackgroundPreset { get; set; } = "Rhino Monochrome";
    public string ObjectColorPreset { get; set; } = "White";
    public string EdgeColorPreset { get; set; } = "Black";
    public string CurveColorPreset { get; set; } = "Black";
    public bool DisableTransparency { get; set; } = true;
    public bool ShowSurfaceEdges { get; set; } = true;
    public bool ShowCurves { get; set; } = true;
    public int EdgeThickness { get; set; } = 1;
    public int CurveThickness { get; set; } = 1;

    public static CaptureStyleSettings CreateDefault() => new();

    /// <summary>
    /// Returns a new copy. Names are matched ignoring case and surrounding spaces and stored in
    /// their canonical spelling: "AmbientOcclusion" becomes "Ambient Occlusion", "Scene Light" and
    /// "SceneLightingClay" become "SceneLighting", and an unknown or blank base mode becomes
    /// "Shaded". An unknown or blank colour preset takes that field's default, and thicknesses are
    /// clamped to 1..10.
    /// </summary>
    public CaptureStyleSettings Normalize()
    {
        var defaults = new CaptureStyleSettings();
        return new CaptureStyleSettings
        {
            BaseMode = NormalizeBaseMode(BaseMode),
            BackgroundPreset = NormalizeColorPreset(BackgroundPreset, defaults.BackgroundPreset),
            ObjectColorPreset = NormalizeColorPreset(ObjectColorPreset, defaults.ObjectColorPreset),
            EdgeColorPreset = NormalizeColorPreset(EdgeColorPreset, defaults.EdgeColorPreset),
            CurveColorPreset = NormalizeColorPreset(CurveColorPreset, defaults.CurveColorPreset),
            DisableTransparency = DisableTransparency,
            ShowSurfaceEdges = ShowSurfaceEdges,
            ShowCurves = ShowCurves,
            EdgeThickness = Math.Clamp(EdgeThickness, MinimumThickness, MaximumThickness),
            CurveThickness = Math.Clamp(CurveThickness, MinimumThickness, MaximumThickness)
        };
    }

    private static string NormalizeBaseMode(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (string.Equals(trimmed, "AmbientOcclusion", StringComparison.OrdinalIgnoreCase))
            return "Ambient Occlusion";

        if (string.Equals(trimmed, "Scene Light", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "SceneLightingClay", StringComparison.OrdinalIgnoreCase))
            return "SceneLighting";

        return FindCanonical(BaseModes, trimmed) ?? "Shaded";
    }

    private static string NormalizeColorPreset(string? value, string fallback)
    {
        return FindCanonical(ColorPresets, (value ?? string.Empty).Trim()) ?? fallback;
    }

    private static string? FindCanonical(string[] names, string value)
    {
        foreach (var name in names)
        {
            if (string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }
}

// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using System.Drawing;

namespace Rhino.ApplicationSettings;

public enum PaintColor
{
    PanelBackground,
    TextEnabled,
    TextDisabled,
    NormalBorder,
    NormalStart
}

public static class AppearanceSettings
{
    public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(163, 163, 163);

    /// <summary>Fixed colours of a dark theme.</summary>
    public static Color GetPaintColor(PaintColor whichColor) => whichColor switch
    {
        PaintColor.PanelBackground => Color.FromArgb(48, 48, 48),
        PaintColor.TextEnabled => Color.FromArgb(230, 230, 230),
        PaintColor.TextDisabled => Color.FromArgb(140, 140, 140),
        PaintColor.NormalBorder => Color.FromArgb(80, 80, 80),
        _ => Color.FromArgb(60, 60, 60)
    };
}

namespace MelneTo.Models;

/// <summary>
/// Pixel size of the captured pack. The default is the landscape size 1536 x 1024.
/// </summary>
public sealed class CaptureResolutionSettings
{
    private const int MinimumSide = 256;

    public int Width { get; set; } = 1536;
    public int Height { get; set; } = 1024;

    public static CaptureResolutionSettings CreateDefault() => new();

    /// <summary>
    /// Returns a new copy with each side raised to at least 256.
    /// </summary>
    public CaptureResolutionSettings Normalize()
    {
        return new CaptureResolutionSettings
        {
            Width = Math.Max(MinimumSide, Width),
            Height = Math.Max(MinimumSide, Height)
        };
    }
}

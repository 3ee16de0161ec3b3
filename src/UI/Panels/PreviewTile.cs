using System.Windows.Media;

namespace MelneTo.UI.Panels;

/// <summary>
/// One tile of the pack strip or of the reference slots. Tiles are replaced rather than edited, so
/// plain properties are enough for binding.
/// </summary>
public sealed class PreviewTile
{
    public string TileKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    /// <summary>
    /// Width divided by height.
    /// </summary>
    public double AspectRatio { get; set; } = 1.0;
    public int SlotIndex { get; set; }
    /// <summary>
    /// Holds a BitmapSource when the tile has an image.
    /// </summary>
    public ImageSource? Image { get; set; }
    public bool IsPlaceholder { get; set; }
    public bool IsSelected { get; set; }
    public string SourcePath { get; set; } = string.Empty;
}

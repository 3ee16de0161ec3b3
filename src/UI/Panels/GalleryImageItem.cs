using System.Windows.Media.Imaging;
using MelneTo.Models;

namespace MelneTo.UI.Panels;

/// <summary>
/// One image in the panel's gallery. IsBroken marks a file that could not be read; a non-null
/// ViewportSnapshot enables restoring the captured view.
/// </summary>
public sealed class GalleryImageItem
{
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public BitmapSource? Image { get; set; }
    public ViewportCameraSnapshot? ViewportSnapshot { get; set; }
    public bool IsBroken { get; set; }
}

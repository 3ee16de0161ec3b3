namespace MelneTo.Models;

/// <summary>
/// Metadata saved as a .json sidecar beside each generated PNG. ViewportSnapshot holds the camera
/// of the capture, so the gallery can restore that view.
/// </summary>
public sealed class GeneratedImageGalleryEntry
{
    public string FilePath { get; set; } = string.Empty;
    public string? MetadataPath { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public ViewportCameraSnapshot? ViewportSnapshot { get; set; }
}

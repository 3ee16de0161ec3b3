namespace MelneTo.Models;

/// <summary>
/// One style reference image slot stored in the Rhino document. The image is kept as Base64 PNG;
/// FilePath is only read from older entries.
/// </summary>
public sealed class ReferenceImageSlotEntry
{
    public int SlotIndex { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string ImageBase64 { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

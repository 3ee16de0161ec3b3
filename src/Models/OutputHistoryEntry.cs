namespace MelneTo.Models;

/// <summary>
/// One output PNG listed in the document's output history.
/// </summary>
public sealed class OutputHistoryEntry
{
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
}

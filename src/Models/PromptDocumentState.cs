namespace MelneTo.Models;

/// <summary>
/// Prompt state stored as JSON in the Rhino document. Tiles may load as null from older JSON; the
/// prompt store fills it in.
/// </summary>
public sealed class PromptDocumentState
{
    public string GlobalPrompt { get; set; } = string.Empty;
    public string? CompiledPrompt { get; set; }
    public string? ExtraPrompt { get; set; }
    public List<TilePromptData> Tiles { get; set; } = new();
    public PromptPresetSettings? Presets { get; set; }
}

/// <summary>
/// Notes and prompt draft of one pack tile, identified by its key (for example "depth").
/// </summary>
public sealed class TilePromptData
{
    public string TileKey { get; set; } = string.Empty;
    public string Observation { get; set; } = string.Empty;
    public string PromptDraft { get; set; } = string.Empty;
    public bool IncludeInCompilation { get; set; }
}

/*
 * Persists the image-edit mask state as one JSON string inside the active Rhino document's string
 * table, so it is saved with the drawing. Loading returns null unless the document, the string and
 * both required images are present. Saving stamps the time and flags the document as modified.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Rhino;

namespace MelneTo.Services;

public static class DocumentMaskStore
{
    private const string Section = "MelneTo";
    private const string Entry = "I2I.EditMaskState";

    public static DocumentMaskState? LoadState()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return null;
        }

        // The whole state sits under a single section and entry. Each save therefore replaces it
        // completely.
        var raw = doc.Strings.GetValue(Section, Entry) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<DocumentMaskState>(raw);
            if (state == null)
            {
                return null;
            }

            // A state missing either the API mask or the guide image counts as no state at all.
            // The preview image and the instructions may be empty.
            if (string.IsNullOrWhiteSpace(state.ApiMaskBase64)
                || string.IsNullOrWhiteSpace(state.GuideImageBase64))
            {
                return null;
            }

            state.Instructions ??= new List<DocumentMaskInstruction>();
            return state;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveState(DocumentMaskState? state)
    {
        if (state == null)
        {
            return;
        }

        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        // Null instructions are replaced by an empty list, so a load never has to deal with them.
        state.Instructions ??= new List<DocumentMaskInstruction>();
        state.UpdatedUtc = DateTime.UtcNow;
        var payload = JsonSerializer.Serialize(state);
        doc.Strings.SetString(Section, Entry, payload);
        // Marking the document modified flags the change as unsaved, so it reaches the file on the
        // next save.
        doc.Modified = true;
    }

    public static void ClearState()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return;
        }

        doc.Strings.Delete(Section, Entry);
        doc.Modified = true;
    }
}

public sealed class DocumentMaskState
{
    public string ApiMaskBase64 { get; set; } = string.Empty;
    public string GuideImageBase64 { get; set; } = string.Empty;
    public string PreviewImageBase64 { get; set; } = string.Empty;
    public List<DocumentMaskInstruction> Instructions { get; set; } = new();
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class DocumentMaskInstruction
{
    public string ColorName { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
}

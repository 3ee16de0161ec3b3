/*
 * Keeps a short history of output PNGs. The images sit under the roaming application data folder,
 * and their list is stored as JSON in the active Rhino document's string table. Each document gets
 * its own folder, named by a SHA-1 hash of its path or by its runtime serial number while unsaved.
 * Saving writes the PNG, puts the new entry first, deletes files that fall past the cap and stores
 * the trimmed list. Loading skips entries whose files no longer exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rhino;
using MelneTo.Models;

namespace MelneTo.Services;

public static class DocumentOutputHistoryStore
{
    private const string Section = "MelneTo";
    private const string Entry = "I2I.OutputHistory";
    /// <summary>
    /// Both the list returned by LoadEntries and the list that is saved are capped at this count,
    /// newest first.
    /// </summary>
    private const int MaxEntries = 6;

    public static IReadOnlyList<OutputHistoryEntry> LoadEntries()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return Array.Empty<OutputHistoryEntry>();
        }

        var raw = doc.Strings.GetValue(Section, Entry) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<OutputHistoryEntry>();
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<OutputHistoryEntry>>(raw);
            if (items == null)
            {
                return Array.Empty<OutputHistoryEntry>();
            }

            // Entries whose PNG is gone from disk are dropped when loading. The stored JSON is not
            // rewritten until the next save.
            return items
                .Where(e => !string.IsNullOrWhiteSpace(e.FilePath) && File.Exists(e.FilePath))
                .OrderByDescending(e => e.CreatedUtc)
                .Take(MaxEntries)
                .ToArray();
        }
        catch
        {
            return Array.Empty<OutputHistoryEntry>();
        }
    }

    public static OutputHistoryEntry SaveNewOutput(byte[] pngBytes, string title, string subtitle)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No hay documento activo.");
        var directory = GetOutputDirectory(doc);
        Directory.CreateDirectory(directory);

        var fileName = $"output_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.png";
        var filePath = Path.Combine(directory, fileName);
        File.WriteAllBytes(filePath, pngBytes);

        var entry = new OutputHistoryEntry
        {
            FilePath = filePath,
            Title = string.IsNullOrWhiteSpace(title) ? "Output" : title,
            Subtitle = subtitle ?? string.Empty,
            CreatedUtc = DateTime.UtcNow
        };

        // Example: with six entries listed, the new one makes seven. The seventh and oldest file
        // is deleted, and six entries are saved.
        var items = LoadEntries().ToList();
        items.Insert(0, entry);

        foreach (var stale in items.Skip(MaxEntries).ToArray())
        {
            TryDeleteFile(stale.FilePath);
        }

        items = items.Take(MaxEntries).ToList();
        SaveEntries(doc, items);

        return entry;
    }

    private static void SaveEntries(Rhino.RhinoDoc doc, List<OutputHistoryEntry> entries)
    {
        var payload = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = false });
        doc.Strings.SetString(Section, Entry, payload);
        doc.Modified = true;
    }

    private static string GetOutputDirectory(Rhino.RhinoDoc doc)
    {
        // Hashing the path turns any document path into a 40-character lowercase hex folder name.
        // Moving or renaming the drawing therefore sends new outputs to a different folder.
        var docKey = !string.IsNullOrWhiteSpace(doc.Path)
            ? ComputeSha1(doc.Path)
            : $"unsaved_{doc.RuntimeSerialNumber}";

        return Path.Combine(GetHistoryRoot(), docKey);
    }

    private static string GetHistoryRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Section,
            "OutputHistory");
    }

    private static bool IsInsideHistoryRoot(string path)
    {
        var root = Path.GetFullPath(GetHistoryRoot());
        // The trailing separator stops a sibling folder such as OutputHistoryOld from matching the
        // root as a plain string prefix.
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha1(string value)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(value));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Deletion only happens under the history root, so a stored path that points anywhere
            // else is never removed.
            if (!string.IsNullOrWhiteSpace(path) && IsInsideHistoryRoot(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignora errores de borrado de archivos antiguos.
        }
    }
}

/*
 * Saves generated images as PNGs into a folder derived from the active Rhino document and lists
 * them back for the gallery. Saving encodes the bitmap, passes it to the attribution writer and,
 * when metadata is given, writes a JSON sidecar next to the PNG with the same name. Listing reads
 * each top-level PNG and rebuilds its entry from the sidecar if present, or from file data
 * otherwise. It then returns the newest entries first. Saving and listing both call
 * GetOutputDirectory, so they find the same folder only while the same document is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;
using MelneTo.Models;

namespace MelneTo.Services;

public static class DocumentGeneratedImageStore
{
    private const string MetadataExtension = ".json";
    /// <summary>
    /// Used when LoadGalleryEntries gets zero or a negative count. For example, maxEntries 0
    /// returns the 48 newest.
    /// </summary>
    private const int DefaultMaxEntries = 48;

    public static string SaveGeneratedOutput(System.Drawing.Bitmap bitmap, string baseName)
        => SaveGeneratedOutput(bitmap, baseName, null);

    public static string SaveGeneratedOutput(
        System.Drawing.Bitmap bitmap,
        string baseName,
        GeneratedImageGalleryEntry? metadata)
    {
        if (bitmap == null)
        {
            throw new ArgumentNullException(nameof(bitmap));
        }

        // With no active document, the image goes into the shared unsaved root rather than into a
        // per-document subfolder.
        var folder = GetOutputDirectory(Rhino.RhinoDoc.ActiveDoc);
        Directory.CreateDirectory(folder);

        var safeBaseName = SanitizeFileName(string.IsNullOrWhiteSpace(baseName) ? "calsavex_ai_output" : baseName);
        // A creation time already set on the metadata is kept, so the file name and the sidecar
        // carry the same timestamp. Otherwise the current UTC time is used.
        var createdUtc = metadata?.CreatedUtc is { } existing && existing != default
            ? existing
            : DateTime.UtcNow;
        // Example: base "render" at 14:03:07.250 UTC gives render_<date>_140307_250.png. The file
        // name is built from the sanitized base name plus a timestamp down to milliseconds.
        var fileName = $"{safeBaseName}_{createdUtc:yyyyMMdd_HHmmss_fff}.png";
        var filePath = Path.Combine(folder, fileName);

        SavePngWithAttribution(bitmap, filePath);

        // The caller's metadata object is updated in place with the final paths and time, so the
        // caller sees them after this returns.
        if (metadata != null)
        {
            metadata.FilePath = filePath;
            metadata.MetadataPath = Path.ChangeExtension(filePath, MetadataExtension);
            metadata.CreatedUtc = createdUtc;
            // Sidecar write failures are swallowed inside SaveMetadata, so the PNG can exist
            // without its JSON. LoadGalleryEntry then falls back to file data.
            SaveMetadata(metadata.MetadataPath!, metadata);
        }

        return filePath;
    }

    /// <summary>
    /// Every top-level PNG yields an entry, with or without a sidecar. Sorting uses the sidecar
    /// time, or the file creation time when that time is unset or there is no usable sidecar.
    /// </summary>
    public static IReadOnlyList<GeneratedImageGalleryEntry> LoadGalleryEntries(int maxEntries = DefaultMaxEntries)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return Array.Empty<GeneratedImageGalleryEntry>();
        }

        var folder = GetOutputDirectory(doc);

        if (!Directory.Exists(folder))
        {
            return Array.Empty<GeneratedImageGalleryEntry>();
        }

        return Directory.EnumerateFiles(folder, "*.png", SearchOption.TopDirectoryOnly)
            .Select(LoadGalleryEntry)
            .Where(entry => entry != null)
            .Select(entry => entry!)
            .OrderByDescending(entry => entry.CreatedUtc)
            .Take(maxEntries > 0 ? maxEntries : DefaultMaxEntries)
            .ToList();
    }

    /// <summary>
    /// Saved documents get a sibling folder named after the drawing, e.g. C:\p\house.3dm gives
    /// C:\p\house_MelneTo_Outputs. Unsaved ones go under Pictures, split per runtime serial number,
    /// so their outputs are not found again after the session.
    /// </summary>
    private static string GetOutputDirectory(Rhino.RhinoDoc? doc)
    {
        const string FolderSuffix = "_MelneTo_Outputs";

        if (doc?.Path is { } path && !string.IsNullOrWhiteSpace(path))
        {
            // A path at a drive root has no parent directory, so the folder falls back to
            // Pictures.
            var parent = Path.GetDirectoryName(path)
                          ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var stem = Path.GetFileNameWithoutExtension(path);
            return Path.Combine(parent, SanitizeFileName(stem) + FolderSuffix);
        }

        var unsavedRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "MelneTo_Unsaved_Outputs");

        return doc is null
            ? unsavedRoot
            : Path.Combine(unsavedRoot, $"unsaved_{doc.RuntimeSerialNumber}");
    }

    private static GeneratedImageGalleryEntry? LoadGalleryEntry(string filePath)
    {
        // Covers a PNG that was removed between enumeration and loading.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        var metadataPath = Path.ChangeExtension(filePath, MetadataExtension);
        if (File.Exists(metadataPath))
        {
            try
            {
                var json = File.ReadAllText(metadataPath);
                var metadata = JsonSerializer.Deserialize<GeneratedImageGalleryEntry>(json);
                // A sidecar whose JSON is the literal null falls through to the fallback entry
                // below.
                if (metadata != null)
                {
                    // Stored paths are replaced with the files' current locations, so a folder
                    // that was moved still loads correctly.
                    metadata.FilePath = filePath;
                    metadata.MetadataPath = metadataPath;
                    if (metadata.CreatedUtc == default)
                    {
                        metadata.CreatedUtc = File.GetCreationTimeUtc(filePath);
                    }

                    if (string.IsNullOrWhiteSpace(metadata.Title))
                    {
                        metadata.Title = Path.GetFileNameWithoutExtension(filePath);
                    }

                    if (string.IsNullOrWhiteSpace(metadata.Subtitle))
                    {
                        metadata.Subtitle = string.Empty;
                    }

                    return metadata;
                }
            }
            catch
            {
                // Fallback basico si falla el metadata.
            }
        }

        // Used when there is no sidecar, when it fails to parse, or when it deserializes to null.
        // The title is the file name, and the time is the file's creation time.
        return new GeneratedImageGalleryEntry
        {
            FilePath = filePath,
            MetadataPath = metadataPath,
            Title = Path.GetFileNameWithoutExtension(filePath),
            Subtitle = string.Empty,
            CreatedUtc = File.GetCreationTimeUtc(filePath)
        };
    }

    private static void SaveMetadata(string metadataPath, GeneratedImageGalleryEntry metadata)
    {
        try
        {
            var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
            {
                WriteIndented = false
            });
            File.WriteAllText(metadataPath, json);
        }
        catch
        {
            // No bloquea el guardado de la imagen si falla la metadata.
        }
    }

    private static void SavePngWithAttribution(System.Drawing.Bitmap bitmap, string filePath)
    {
        using var memory = new MemoryStream();
        // The GDI+ bitmap is first encoded as PNG in memory so that WPF can decode it into a
        // frame.
        bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
        memory.Position = 0;
        // OnLoad reads every pixel during construction, so the frame stays usable after the memory
        // stream is disposed.
        var decoder = new PngBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        ImageAttributionMetadata.Save(decoder.Frames[0], filePath);
    }

    /// <summary>
    /// Trimming happens before replacement, so "a:b " becomes "a_b". A name that ends up blank
    /// falls back to the default base name. A null value would throw, and the callers avoid this by
    /// substituting first.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var trimmed = value.Trim();
        var invalidChars = Path.GetInvalidFileNameChars();

        foreach (var invalid in invalidChars)
        {
            trimmed = trimmed.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(trimmed) ? "calsavex_ai_output" : trimmed;
    }
}

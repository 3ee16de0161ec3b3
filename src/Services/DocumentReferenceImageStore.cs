/*
 * Keeps reference images for slot indices 0 to 5 inside the active Rhino document, as one JSON
 * list in its string table, with each entry's image held as base64 text. LoadEntries is the only
 * read path: it filters and sorts the stored list, moves entries that still point at a file on
 * disk into inline base64, and writes the list back when it did so. Each changing method loads the
 * list, edits it in memory and passes the whole list to SaveEntries, which replaces the stored
 * text and marks the document modified. New images are cropped and scaled to the requested size
 * and stored as PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelneTo.Models;
using Rhino;

namespace MelneTo.Services;

public static class DocumentReferenceImageStore
{
    /// <summary>
    /// Section and key of the stored list in the document's string table; changing either hides
    /// lists already saved in existing documents.
    /// </summary>
    private const string Section = "MelneTo";
    private const string Entry = "I2I.ReferenceImages";
    /// <summary>
    /// Every public method that takes a slot index checks it against 0 to SlotCount - 1, and
    /// LoadEntries drops stored entries outside that range.
    /// </summary>
    public const int SlotCount = 6;

    /// <summary>
    /// A list that cannot be read, or an older file entry that cannot be moved inline, gives an
    /// empty list, or an exception when <paramref name="throwOnError"/> is set, so a writer never
    /// saves over entries it could not read.
    /// </summary>
    public static IReadOnlyList<ReferenceImageSlotEntry> LoadEntries(bool throwOnError = false)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return Array.Empty<ReferenceImageSlotEntry>();
        }

        var raw = doc.Strings.GetValue(Section, Entry) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<ReferenceImageSlotEntry>();
        }

        try
        {
            var stored = JsonSerializer.Deserialize<List<ReferenceImageSlotEntry>>(raw);
            if (stored is null)
            {
                return Array.Empty<ReferenceImageSlotEntry>();
            }

            // Out-of-range entries are dropped from the result; they leave storage only when a
            // later save writes this filtered list back.
            var normalized = stored
                .Where(e => e.SlotIndex >= 0 && e.SlotIndex < SlotCount)
                .OrderBy(e => e.SlotIndex)
                .ToList();

            var changed = false;
            foreach (var entry in normalized)
            {
                // The entry already holds inline data, so no file access is needed.
                if (!string.IsNullOrWhiteSpace(entry.ImageBase64))
                {
                    continue;
                }

                // An entry whose file is gone keeps no data; it is filtered out below and
                // disappears from storage at the next save.
                if (string.IsNullOrWhiteSpace(entry.FilePath) || !File.Exists(entry.FilePath))
                {
                    continue;
                }

                // The file's bytes are stored without re-encoding, so a migrated entry keeps its
                // original file format; clearing FilePath cuts the entry loose from the disk.
                var bytes = File.ReadAllBytes(entry.FilePath);
                entry.ImageBase64 = Convert.ToBase64String(bytes);
                entry.FilePath = string.Empty;
                changed = true;
            }

            normalized = normalized.Where(e => !string.IsNullOrWhiteSpace(e.ImageBase64)).ToList();
            if (changed)
            {
                // The list is written back only after a migration, so a plain read leaves the
                // document unmodified.
                SaveEntries(doc, normalized);
            }

            return normalized;
        }
        catch when (!throwOnError)
        {
            // Any exception in the try lands here, including a file read failure during migration,
            // so a single unreadable file also empties the result.
            return Array.Empty<ReferenceImageSlotEntry>();
        }
    }

    public static ReferenceImageSlotEntry SaveOrReplace(int slotIndex, string sourceFilePath, int targetWidth, int targetHeight)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount)
        {
            throw new ArgumentOutOfRangeException(nameof(slotIndex));
        }

        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("No se encontro la imagen de referencia.", sourceFilePath);
        }

        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No hay documento activo.");
        var title = Path.GetFileNameWithoutExtension(sourceFilePath);
        byte[] pngBytes;

        // The source is decoded, center-cropped to the target aspect ratio, scaled and re-encoded
        // as PNG, and both bitmaps are disposed before the list is loaded, so a decode failure
        // leaves storage unchanged.
        using (var original = new Bitmap(sourceFilePath))
        using (var normalized = ResizeAndCenterCrop(original, targetWidth, targetHeight))
        {
            pngBytes = ToPngBytes(normalized);
        }

        // The slot is removed and then added again instead of being edited in place, so the saved
        // list holds one entry per slot from this call. A stored list that cannot be read throws,
        // and is left as it is.
        var entries = LoadEntries(throwOnError: true).ToList();
        var existing = entries.FirstOrDefault(e => e.SlotIndex == slotIndex);
        if (existing is not null)
        {
            entries.Remove(existing);
        }

        // FilePath stays empty because the image is inline; a path with no usable file name gives
        // a one-based label, so slot 2 becomes "Referencia 3". New images start selected.
        var entry = new ReferenceImageSlotEntry
        {
            SlotIndex = slotIndex,
            FilePath = string.Empty,
            ImageBase64 = Convert.ToBase64String(pngBytes),
            Title = string.IsNullOrWhiteSpace(title) ? $"Referencia {slotIndex + 1}" : title,
            IsSelected = true,
            UpdatedUtc = DateTime.UtcNow
        };

        entries.Add(entry);
        SaveEntries(doc, entries);
        return entry;
    }

    public static bool TryExportToFile(int slotIndex, string destinationPath)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return false;
        }

        // An unreadable list yields no entry here, so the method returns false rather than
        // throwing; a failing write to the destination still throws.
        var entry = LoadEntries().FirstOrDefault(e => e.SlotIndex == slotIndex);
        if (entry is null)
        {
            return false;
        }

        var bytes = GetImageBytes(entry);
        if (bytes.Length == 0)
        {
            return false;
        }

        // Bytes are written exactly as stored: PNG for images added through SaveOrReplace, the
        // original file format for migrated entries.
        File.WriteAllBytes(destinationPath, bytes);
        return true;
    }

    public static void Remove(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount)
        {
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // Loaded without throwOnError: an unreadable list yields no entry, so the method returns
        // before SaveEntries and the stored text stays untouched.
        var entries = LoadEntries().ToList();
        var entry = entries.FirstOrDefault(e => e.SlotIndex == slotIndex);
        if (entry is null)
        {
            return;
        }

        entries.Remove(entry);
        SaveEntries(doc, entries);
    }

    public static void SetSelected(int slotIndex, bool isSelected)
    {
        if (slotIndex < 0 || slotIndex >= SlotCount)
        {
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // Same guard as in Remove: an unreadable list is never overwritten.
        var entries = LoadEntries().ToList();
        var entry = entries.FirstOrDefault(e => e.SlotIndex == slotIndex);
        if (entry is null)
        {
            return;
        }

        entry.IsSelected = isSelected;
        // UpdatedUtc changes on a selection change too, not only when the image changes.
        entry.UpdatedUtc = DateTime.UtcNow;
        SaveEntries(doc, entries);
    }

    public static byte[] GetImageBytes(ReferenceImageSlotEntry entry)
    {
        if (entry is null)
        {
            return Array.Empty<byte>();
        }

        // Inline data wins; malformed base64 gives an empty array and does not fall back to
        // FilePath.
        if (!string.IsNullOrWhiteSpace(entry.ImageBase64))
        {
            try
            {
                return Convert.FromBase64String(entry.ImageBase64);
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        // An entry without inline data is read from its file directly, and the bytes are not
        // stored back into the entry.
        if (!string.IsNullOrWhiteSpace(entry.FilePath) && File.Exists(entry.FilePath))
        {
            return File.ReadAllBytes(entry.FilePath);
        }

        return Array.Empty<byte>();
    }

    private static void SaveEntries(RhinoDoc doc, List<ReferenceImageSlotEntry> entries)
    {
        // Sorting keeps the stored JSON in slot order whatever order the caller's list has;
        // Modified flags unsaved changes, since the images live only in the document.
        var payload = JsonSerializer.Serialize(entries.OrderBy(e => e.SlotIndex).ToList());
        doc.Strings.SetString(Section, Entry, payload);
        doc.Modified = true;
    }

    private static byte[] ToPngBytes(Bitmap bitmap)
    {
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    private static Bitmap ResizeAndCenterCrop(Bitmap source, int targetWidth, int targetHeight)
    {
        var sourceAspect = source.Width / (float)source.Height;
        var targetAspect = targetWidth / (float)targetHeight;

        Rectangle crop;
        // A source wider than the target keeps its full height and loses equal strips on the left
        // and right. Example: 4000x2000 into 1024x1024 gives aspects 2 and 1, cropWidth 2000 and x
        // 1000, so the middle 2000x2000 square is scaled to 1024x1024.
        if (sourceAspect > targetAspect)
        {
            var cropWidth = (int)Math.Round(source.Height * targetAspect);
            var x = Math.Max(0, (source.Width - cropWidth) / 2);
            crop = new Rectangle(x, 0, Math.Max(1, cropWidth), source.Height);
        }
        else
        {
            // A source as wide or narrower keeps its full width and loses equal strips at the top
            // and bottom; Max(1, ...) keeps the crop at least one pixel high.
            var cropHeight = (int)Math.Round(source.Width / targetAspect);
            var y = Math.Max(0, (source.Height - cropHeight) / 2);
            crop = new Rectangle(0, y, source.Width, Math.Max(1, cropHeight));
        }

        // The caller owns the returned bitmap and must dispose it.
        var output = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(output);
        // Opaque black background: transparent source pixels are drawn over it, so they come out
        // black in the stored PNG.
        g.Clear(Color.Black);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight), crop, GraphicsUnit.Pixel);
        return output;
    }
}

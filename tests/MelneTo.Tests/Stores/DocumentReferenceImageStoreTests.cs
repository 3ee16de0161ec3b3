/*
 * Checks the document's reference-image slots. An image is cropped from its centre to the
 * requested size and stored in the document, and each slot can be selected, exported, replaced and
 * removed. A bad slot, a missing file or no document makes saving throw. A stored list that fails
 * to parse makes saving throw and stays unchanged. Loading moves an older entry that pointed at a
 * file into the document, and drops entries whose file is lost or whose slot is out of range.
 */
using System.Drawing;
using System.Text.Json;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class DocumentReferenceImageStoreTests : IDisposable
{
    public void Dispose() => StoreTestHost.CleanUp();

    [Fact]
    public void Slot_SavesCentreCropSelectsExportsReplacesAndRemoves()
    {
        var doc = StoreTestHost.NewDocument();
        var folder = StoreTestHost.NewFolder();
        // 400 by 200 pixels, with red, green and blue bands 100, 200 and 100 wide. The middle 200
        // by 200 square spans columns 100 to 300, which are all green.
        var wide = StoreTestHost.WritePng(Path.Combine(folder, "fachada.png"), 200, (Color.Red, 100), (Color.Lime, 200), (Color.Blue, 100));

        // A newly saved slot takes the file name without its extension as its title and starts
        // selected.
        var saved = DocumentReferenceImageStore.SaveOrReplace(2, wide, 100, 100);
        Assert.Equal(("fachada", true), (saved.Title, saved.IsSelected));
        Assert.True(doc.Modified);

        DocumentReferenceImageStore.SetSelected(2, false);
        Assert.False(Assert.Single(DocumentReferenceImageStore.LoadEntries()).IsSelected);

        var exported = Path.Combine(folder, "export.png");
        AssertExportIsTheGreenCentreBand(exported);

        // The same bands stacked: the crop of a taller source keeps the middle rows.
        var tall = Path.Combine(folder, "interior.png");
        // The same bands stacked in a 100 by 300 image, so rows 100 to 200 of the middle square
        // are the green ones.
        using (var bitmap = new Bitmap(100, 300))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Red);
            graphics.FillRectangle(Brushes.Lime, 0, 100, 100, 100);
            graphics.FillRectangle(Brushes.Blue, 0, 200, 100, 100);
            bitmap.Save(tall, System.Drawing.Imaging.ImageFormat.Png);
        }

        // Replacing slot 2 keeps a single entry, takes the new title, and selects it again even
        // though it had been deselected.
        DocumentReferenceImageStore.SaveOrReplace(2, tall, 100, 100);
        var replaced = Assert.Single(DocumentReferenceImageStore.LoadEntries());
        Assert.Equal((2, "interior", true), (replaced.SlotIndex, replaced.Title, replaced.IsSelected));
        AssertExportIsTheGreenCentreBand(exported);

        // After removal, export reports failure instead of throwing.
        DocumentReferenceImageStore.Remove(2);
        Assert.Empty(DocumentReferenceImageStore.LoadEntries());
        Assert.False(DocumentReferenceImageStore.TryExportToFile(2, exported));
    }

    /// <summary>
    /// Exports slot 2 and samples the diagonal at 2, 50 and 97, near both corners and the centre.
    /// Any red or blue left in the crop would fail the check.
    /// </summary>
    private static void AssertExportIsTheGreenCentreBand(string exported)
    {
        Assert.True(DocumentReferenceImageStore.TryExportToFile(2, exported));
        using var image = new Bitmap(exported);
        Assert.Equal(new Size(100, 100), image.Size);
        foreach (var corner in new[] { 2, 50, 97 })
        {
            var pixel = image.GetPixel(corner, corner);
            Assert.True(pixel.G > 200 && pixel.R < 40 && pixel.B < 40, $"pixel {corner},{corner} is {pixel}"); // only the centre band survives
        }
    }

    [Fact]
    public void Slot_RejectsABadSlotAMissingFileAnUnreadableListAndNoDocument()
    {
        var doc = StoreTestHost.NewDocument();
        var folder = StoreTestHost.NewFolder();
        var png = StoreTestHost.WritePng(Path.Combine(folder, "ref.png"), 64, (Color.Gray, 64));

        // Slots run from 0 to 5, so 6 and -1 are rejected before the file is read.
        Assert.Throws<ArgumentOutOfRangeException>(() => DocumentReferenceImageStore.SaveOrReplace(6, png, 64, 64));
        Assert.Throws<ArgumentOutOfRangeException>(() => DocumentReferenceImageStore.SaveOrReplace(-1, png, 64, 64));
        Assert.Throws<FileNotFoundException>(() => DocumentReferenceImageStore.SaveOrReplace(0, Path.Combine(folder, "none.png"), 64, 64));
        DocumentReferenceImageStore.SaveOrReplace(0, png, 64, 64);
        // An out-of-range slot or a blank target path makes export return false rather than throw.
        Assert.False(DocumentReferenceImageStore.TryExportToFile(6, Path.Combine(folder, "out.png")));
        Assert.False(DocumentReferenceImageStore.TryExportToFile(0, " "));

        // A stored list it cannot read is left as it is, not saved over.
        var unreadable = doc.Strings.GetValue("MelneTo", "I2I.ReferenceImages")![..^1];
        doc.Strings.SetString("MelneTo", "I2I.ReferenceImages", unreadable);
        // Saving throws the parse error instead of treating the list as empty and writing over it.
        Assert.ThrowsAny<JsonException>(() => DocumentReferenceImageStore.SaveOrReplace(1, png, 64, 64));
        Assert.Equal(unreadable, doc.Strings.GetValue("MelneTo", "I2I.ReferenceImages"));

        // With no active document, saving throws and loading gives an empty list.
        RhinoDoc.ActiveDoc = null;
        Assert.Throws<InvalidOperationException>(() => DocumentReferenceImageStore.SaveOrReplace(0, png, 64, 64));
        Assert.Empty(DocumentReferenceImageStore.LoadEntries());
    }

    [Fact]
    public void LoadEntries_MovesAnOlderFileEntryIntoTheDocumentAndDropsLostOrOutOfRangeSlots()
    {
        var doc = StoreTestHost.NewDocument();
        var folder = StoreTestHost.NewFolder();
        var file = StoreTestHost.WritePng(Path.Combine(folder, "antigua.png"), 32, (Color.Orange, 32));
        // Slot 4 points at an existing file, slot 1 at a missing one, and slot 9 lies outside the
        // range 0 to 5.
        doc.Strings.SetString("MelneTo", "I2I.ReferenceImages", JsonSerializer.Serialize(new[]
        {
            new ReferenceImageSlotEntry { SlotIndex = 4, FilePath = file, Title = "antigua" },
            new ReferenceImageSlotEntry { SlotIndex = 1, FilePath = Path.Combine(folder, "perdida.png") },
            new ReferenceImageSlotEntry { SlotIndex = 9, ImageBase64 = "AAAA" }
        }));

        var entry = Assert.Single(DocumentReferenceImageStore.LoadEntries());
        // The file's bytes are copied into the entry and its path is cleared.
        Assert.Equal((4, ""), (entry.SlotIndex, entry.FilePath));
        Assert.Equal(File.ReadAllBytes(file), DocumentReferenceImageStore.GetImageBytes(entry));

        // With the source deleted, the export can come only from the bytes stored in the document.
        File.Delete(file);
        Assert.True(DocumentReferenceImageStore.TryExportToFile(4, Path.Combine(folder, "copia.png")));
    }
}

/*
 * Checks the gallery, camera snapshots and output history. The gallery lists the PNGs in the
 * folder named after the saved drawing, pairs each with a JSON sidecar of the same name and orders
 * them newest first. A snapshot stored in a sidecar restores a viewport's camera and projection.
 * The output history saves new images and keeps the six newest for the current document. It
 * deletes a dropped file written into its own folder, but not a file that lies elsewhere.
 */
using System.Drawing;
using System.Text.Json;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class GalleryAndHistoryTests : IDisposable
{
    public void Dispose() => StoreTestHost.CleanUp();

    [Fact]
    public void Gallery_PairsTheOutputPngsWithTheirMetadataNewestFirst()
    {
        var folder = StoreTestHost.NewFolder();
        StoreTestHost.NewDocument(Path.Combine(folder, "casa.3dm"));
        // The outputs folder is named after the drawing file, casa.3dm, with the suffix added.
        var outputs = Directory.CreateDirectory(Path.Combine(folder, "casa_MelneTo_Outputs")).FullName;
        WriteOutput(outputs, "render_a", new GeneratedImageGalleryEntry { Title = "Fachada", Model = "gpt-image-2", CreatedUtc = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        WriteOutput(outputs, "render_b", new GeneratedImageGalleryEntry { CreatedUtc = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc) });
        // render_c has no sidecar and render_d's sidecar fails to parse, yet both are still
        // listed, titled by their file name.
        WriteOutput(outputs, "render_c", null);
        WriteOutput(outputs, "render_d", null);
        File.WriteAllText(Path.Combine(outputs, "render_d.json"), "{not json");

        var entries = DocumentGeneratedImageStore.LoadGalleryEntries();

        Assert.Equal(4, entries.Count);
        // After the two without usable metadata come render_b and then render_a. render_b is
        // titled by its file name, render_a by its sidecar title.
        Assert.Equal(new[] { "render_b", "Fachada" }, entries.Skip(2).Select(e => e.Title));
        // The two without metadata come first, in either order.
        Assert.Equal(new[] { "render_c", "render_d" }, entries.Take(2).Select(e => e.Title).Order());
        var oldest = entries[^1];
        // Both paths point into the outputs folder, and the model is read from the sidecar.
        Assert.Equal((Path.Combine(outputs, "render_a.png"), Path.Combine(outputs, "render_a.json"), "gpt-image-2"), (oldest.FilePath, oldest.MetadataPath, oldest.Model));
        // maxEntries caps the list, here at one.
        Assert.Single(DocumentGeneratedImageStore.LoadGalleryEntries(maxEntries: 1));
    }

    [Fact]
    public void Gallery_IsEmptyWithoutADocumentOrOutputs()
    {
        // An unsaved document has no outputs folder, so its gallery is empty, as it is with no
        // document at all.
        StoreTestHost.NewDocument();
        Assert.Empty(DocumentGeneratedImageStore.LoadGalleryEntries());
        RhinoDoc.ActiveDoc = null;
        Assert.Empty(DocumentGeneratedImageStore.LoadGalleryEntries());
    }

    [Fact]
    public void CameraSnapshot_StoredWithAGalleryImageRestoresTheViewport()
    {
        var folder = StoreTestHost.NewFolder();
        var viewport = ActiveViewport(StoreTestHost.NewDocument(Path.Combine(folder, "vista.3dm")));
        viewport.ChangeToPerspectiveProjection(true, 85);
        // SetCameraLocations takes the target first and then the camera position.
        viewport.SetCameraLocations(new Point3d(1, 2, 3), new Point3d(40, -30, 25));
        WriteOutput(Directory.CreateDirectory(Path.Combine(folder, "vista_MelneTo_Outputs")).FullName, "render",
            new GeneratedImageGalleryEntry { ViewportSnapshot = ViewportCameraSnapshot.Capture(viewport) });

        // Changes the projection, the camera position and the up vector, so the restore below must
        // undo all three.
        viewport.ChangeToParallelProjection(true);
        viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(0, 0, 100));
        viewport.CameraUp = new Vector3d(0, 1, 0);

        // The snapshot is read back from the sidecar through the gallery, not taken from memory.
        Assert.Single(DocumentGeneratedImageStore.LoadGalleryEntries()).ViewportSnapshot!.ApplyTo(viewport);
        Assert.Equal((new Point3d(40, -30, 25), new Point3d(1, 2, 3), new Vector3d(0, 0, 1)), (viewport.CameraLocation, viewport.CameraTarget, viewport.CameraUp));
        Assert.False(viewport.IsParallelProjection);
        Assert.Equal(85, viewport.Camera35mmLensLength);
    }

    [Fact]
    public void CameraSnapshot_OfAParallelViewKeepsItsZoom()
    {
        var viewport = ActiveViewport(StoreTestHost.NewDocument());
        viewport.ChangeToParallelProjection(true);
        var projection = new Rhino.DocObjects.ViewportInfo(viewport);
        // A frustum of -4 to 4 by -3 to 3 is the parallel view's zoom, which the snapshot has to
        // bring back along with the projection.
        projection.SetFrustum(-4, 4, -3, 3, 0, 500);
        viewport.SetViewProjection(projection, false);
        var snapshot = ViewportCameraSnapshot.Capture(viewport);

        // Switching to perspective replaces that frustum, so equal extents below can only come
        // from the snapshot.
        viewport.ChangeToPerspectiveProjection(true, 35);
        snapshot.ApplyTo(viewport);

        Assert.True(viewport.IsParallelProjection);
        viewport.GetFrustum(out var left, out var right, out var bottom, out var top, out _, out _);
        Assert.Equal((-4d, 4d, -3d, 3d), (left, right, bottom, top));
    }

    [Fact]
    public void OutputHistory_KeepsTheLastSixOutputsOfTheDocumentNewestFirst()
    {
        StoreTestHost.NewDocument();
        var saved = new List<OutputHistoryEntry>();
        // Seven saves into a history that keeps six push the first one out.
        for (var i = 1; i <= 7; i++)
        {
            // The seventh save has a blank title, which is stored as "Output".
            saved.Add(DocumentOutputHistoryStore.SaveNewOutput(PngBytes(), i == 7 ? " " : $"Render {i}", "gpt-image-2"));
            Thread.Sleep(5); // outputs are named by the millisecond
        }

        var entries = DocumentOutputHistoryStore.LoadEntries();
        // Entries two to seven in reverse order, newest first.
        Assert.Equal(saved.Skip(1).Reverse().Select(e => e.FilePath), entries.Select(e => e.FilePath));
        Assert.Equal("Output", entries[0].Title);
        // The dropped output's file has been deleted.
        Assert.False(File.Exists(saved[0].FilePath));
        Assert.All(entries, e => Assert.True(File.Exists(e.FilePath)));

        // The history belongs to the document, so a new document starts empty.
        StoreTestHost.NewDocument();
        Assert.Empty(DocumentOutputHistoryStore.LoadEntries());
    }

    [Fact]
    public void OutputHistory_DropsLostFilesAndNeverDeletesOutsideItsFolder()
    {
        var doc = StoreTestHost.NewDocument();
        var folder = StoreTestHost.NewFolder();
        // Seven entries a day apart, newest first. old0's file is never written.
        var listed = Enumerable.Range(0, 7).Select(i => new OutputHistoryEntry
        {
            FilePath = Path.Combine(folder, $"old{i}.png"),
            CreatedUtc = new DateTime(2025, 1, 10, 0, 0, 0, DateTimeKind.Utc).AddDays(-i)
        }).ToList();
        foreach (var entry in listed.Skip(1))
            File.WriteAllBytes(entry.FilePath, PngBytes());
        doc.Strings.SetString("MelneTo", "I2I.OutputHistory", JsonSerializer.Serialize(listed));

        // The lost old0 is dropped on load, which leaves six entries.
        Assert.Equal(listed.Skip(1).Select(e => e.FilePath), DocumentOutputHistoryStore.LoadEntries().Select(e => e.FilePath));

        // A new output makes seven again, so the oldest entry, old6, leaves the list.
        DocumentOutputHistoryStore.SaveNewOutput(PngBytes(), "Render", string.Empty);
        Assert.DoesNotContain(listed[6].FilePath, DocumentOutputHistoryStore.LoadEntries().Select(e => e.FilePath));
        // old6 lies outside the history's own folder, so its file stays on disk.
        Assert.True(File.Exists(listed[6].FilePath));

        RhinoDoc.ActiveDoc = null;
        // With no document, saving throws and the history reads as empty.
        Assert.Throws<InvalidOperationException>(() => DocumentOutputHistoryStore.SaveNewOutput(PngBytes(), "Render", string.Empty));
        Assert.Empty(DocumentOutputHistoryStore.LoadEntries());
    }

    private static RhinoViewport ActiveViewport(RhinoDoc doc) => doc.Views.ActiveView!.ActiveViewport;

    /// <summary>Writes an output as the render job leaves it: the PNG and, when given, its JSON sidecar.</summary>
    private static void WriteOutput(string folder, string name, GeneratedImageGalleryEntry? metadata)
    {
        // An 8 by 8 PNG filled with a single colour.
        StoreTestHost.WritePng(Path.Combine(folder, name + ".png"), 8, (Color.SteelBlue, 8));
        if (metadata is not null)
            File.WriteAllText(Path.Combine(folder, name + ".json"), JsonSerializer.Serialize(metadata));
    }

    /// <summary>
    /// The bytes of a 4 by 4 black PNG, written to a fresh work folder and read back.
    /// </summary>
    private static byte[] PngBytes()
    {
        var path = StoreTestHost.WritePng(Path.Combine(StoreTestHost.NewFolder(), "out.png"), 4, (Color.Black, 4));
        return File.ReadAllBytes(path);
    }
}

/*
 * Checks that the edit-mask state is kept as JSON in the active document's string table and that
 * saving marks the document modified. Loading treats an incomplete entry or one that fails to
 * parse as no mask.
 */
using MelneTo.Services;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class DocumentMaskStoreTests
{
    [Fact]
    public void State_IsSavedLoadedAndClearedInTheDocument()
    {
        var doc = StoreTestHost.NewDocument();
        DocumentMaskStore.SaveState(new DocumentMaskState
        {
            ApiMaskBase64 = "bWFzaw==",
            GuideImageBase64 = "Z3VpZGU=",
            Instructions = { new DocumentMaskInstruction { ColorName = "Rojo", ColorHex = "#D64541", Prompt = "abre una ventana" } }
        });
        Assert.True(doc.Modified);

        var loaded = DocumentMaskStore.LoadState()!;
        Assert.Equal(("bWFzaw==", "Z3VpZGU="), (loaded.ApiMaskBase64, loaded.GuideImageBase64));
        Assert.Equal("abre una ventana", Assert.Single(loaded.Instructions).Prompt);

        DocumentMaskStore.ClearState();
        Assert.Null(DocumentMaskStore.LoadState());
    }

    [Fact]
    public void LoadState_TreatsAnIncompleteOrUnreadableStateAsNoMask()
    {
        var doc = StoreTestHost.NewDocument();
        // Writes the raw entry straight into the section and key that LoadState reads, so nothing
        // checks it on the way in.
        void Store(string raw) => doc.Strings.SetString("MelneTo", "I2I.EditMaskState", raw);

        // A blank guide image makes the state incomplete, even though a mask is present.
        Store("{\"ApiMaskBase64\":\"bWFzaw==\",\"GuideImageBase64\":\" \"}");
        Assert.Null(DocumentMaskStore.LoadState());
        Store("{not json");
        Assert.Null(DocumentMaskStore.LoadState());
        // A null instruction list loads as an empty list rather than failing the load.
        Store("{\"ApiMaskBase64\":\"bWFzaw==\",\"GuideImageBase64\":\"Z3VpZGU=\",\"Instructions\":null}");
        Assert.Empty(DocumentMaskStore.LoadState()!.Instructions);
    }
}

/*
 * Checks how the prompt store keeps the global prompt, extra prompt, scene presets and per-tile
 * drafts in the active document and compiles them into one text. Compiling writes headed sections
 * in a fixed order, leaves out excluded tiles and turns preset values into Spanish phrases.
 * Rhino's location and sun are added only when the presets ask for them and the sun is enabled.
 * Loading refills defaults, lower-cases preset values and still accepts an older prompt stored as
 * plain text. Each new document starts over.
 */
using System.Globalization;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class DocumentPromptStoreTests
{
    /// <summary>
    /// The compiled sections are joined with the platform's line break, so the expected text uses
    /// it too.
    /// </summary>
    private static readonly string Nl = Environment.NewLine;

    [Fact]
    public void CompilePrompt_BuildsTheFinalPromptFromWhatTheDocumentKeeps()
    {
        var doc = StoreTestHost.NewDocument();
        DocumentPromptStore.SavePrompt("Casa de madera en el bosque");
        DocumentPromptStore.SaveExtraPrompt("  añade niebla baja  ");
        DocumentPromptStore.SavePresets(new PromptPresetSettings { SubjectType = "Interior", TimeOfDay = "night", Climate = "hail" });
        // A known tile key yields its tile. Clearing its flag and saving it removes its section
        // from the compiled text.
        var depth = DocumentPromptStore.GetTileData("DEPTH");
        depth.IncludeInCompilation = false;
        DocumentPromptStore.SaveTileData(depth);
        DocumentPromptStore.SaveTileData(new TilePromptData { TileKey = "sketch", PromptDraft = "Sigue el boceto.", IncludeInCompilation = true });

        var compiled = DocumentPromptStore.CompilePrompt();

        // Every marker must be found, and the ordering check below requires them in this sequence.
        var sections = new[] { "GLOBAL PROMPT" + Nl + "Casa de madera en el bosque" + Nl, "SCENE PRESETS", "EXTRA PROMPT" + Nl + "añade niebla baja" + Nl, "TILE capture_style", "TILE sketch" + Nl + "Prompt: Sigue el boceto.", "INTERPRETATION RULES" };
        var positions = sections.Select(s => compiled.IndexOf(s, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, positions);
        // The positions equal their sorted copy only if each section follows the previous one.
        Assert.Equal(positions.Order(), positions);
        Assert.Contains("espacio interior", compiled);
        Assert.Contains("nocturna", compiled);
        Assert.Contains("despejado", compiled); // an unknown climate reads as clear
        Assert.DoesNotContain("TILE depth", compiled);
        Assert.DoesNotContain("TILE output", compiled);
        // Compiling also stores its result, so loading it afterwards returns the same text.
        Assert.Equal(compiled, DocumentPromptStore.LoadCompiledPrompt());
        Assert.True(doc.Modified);

        // A fresh document holds none of the previous document's prompts.
        StoreTestHost.NewDocument();
        Assert.NotEqual("Casa de madera en el bosque", DocumentPromptStore.LoadPrompt());
        Assert.Empty(DocumentPromptStore.LoadExtraPrompt());
    }

    /// <summary>
    /// The location text formats numbers and the date with the current culture; the test pins it to
    /// the invariant one so its expected text holds on a machine set to any language.
    /// </summary>
    [Fact]
    public void CompilePrompt_AddsRhinoLocationAndSunOnlyWithIncludeLocationAndAnEnabledSun()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var doc = StoreTestHost.NewDocument();
            var sun = doc.RenderSettings.Sun;
            sun.Enabled = true;
            sun.SkylightOn = true;
            sun.TimeZone = 5.5;
            sun.SetDateTime(new DateTime(2025, 1, 15, 18, 30, 0), DateTimeKind.Local);
            doc.EarthAnchorPoint.Name = "Valparaíso";
            doc.EarthAnchorPoint.EarthBasepointLatitude = -33.0472;
            doc.EarthAnchorPoint.EarthBasepointLongitude = -71.6127;

            // Location is off by default, so an enabled sun alone adds no location text.
            Assert.DoesNotContain("ubicacion", DocumentPromptStore.CompilePrompt());

            DocumentPromptStore.SavePresets(new PromptPresetSettings { IncludeLocation = true });
            var withLocation = DocumentPromptStore.CompilePrompt();
            Assert.Contains("Usar ubicacion Rhino", withLocation);
            Assert.Contains("\"Valparaíso\"", withLocation);
            Assert.Contains("latitud -33.0472 y longitud -71.6127", withLocation);
            // The sun's time is printed as it was set, with the 5.5-hour offset written as
            // UTC+5.5.
            Assert.Contains("Fecha y hora solar del documento: 2025-01-15 18:30:00. Zona horaria: UTC+5.5.", withLocation);
            Assert.Contains("Skylight activo", withLocation);

            // The new document's sun is not enabled, so asking for the location still adds
            // nothing.
            StoreTestHost.NewDocument();
            DocumentPromptStore.SavePresets(new PromptPresetSettings { IncludeLocation = true });
            Assert.DoesNotContain("ubicacion", DocumentPromptStore.CompilePrompt());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void LoadState_RefillsDefaultsAndKeepsAnOlderPlainTextPrompt()
    {
        var doc = StoreTestHost.NewDocument();
        // An older document kept the prompt as plain text instead of JSON. It loads as the global
        // prompt.
        doc.Strings.SetString("MelneTo", "I2I.PromptState", "Render nocturno de la casa");
        Assert.Equal("Render nocturno de la casa", DocumentPromptStore.LoadPrompt());

        // A blank prompt, a null tile list and an upper-case season are each repaired on load.
        doc.Strings.SetString("MelneTo", "I2I.PromptState", "{\"GlobalPrompt\":\" \",\"Tiles\":null,\"Presets\":{\"Season\":\"WINTER\"}}");
        var state = DocumentPromptStore.LoadState();
        Assert.False(string.IsNullOrWhiteSpace(state.GlobalPrompt));
        // The six default tiles, in this order.
        Assert.Equal(new[] { "capture_style", "depth", "normals", "semantic_layer", "edges", "output" }, state.Tiles.Select(t => t.TileKey));
        Assert.Equal("winter", DocumentPromptStore.LoadPresets().Season);

        // With no active document, saving is dropped and loading does not return the unsaved text.
        RhinoDoc.ActiveDoc = null;
        DocumentPromptStore.SavePrompt("sin documento");
        Assert.NotEqual("sin documento", DocumentPromptStore.LoadPrompt());
    }
}

/*
 * Checks that the user settings store rewrites, limits and defaults each kind of preference when
 * saving and loading. Every test shares StoreTestHost.Settings: some values are written through
 * the store, and others are seeded or read straight from the raw keys to check what was persisted.
 * The tests also cover a version stamp that resets capture styles once, fallback to
 * legacy-prefixed keys, and defaults for malformed or rejected values.
 */
using MelneTo.Models;
using MelneTo.Services;
using Xunit;

namespace MelneTo.Tests.Stores;

/// <summary>
/// Every test writes to the same settings host, so the tests must not run in parallel with other
/// tests in this xUnit collection.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class UserSettingsStoreTests
{
    [Fact]
    public void Preferences_AreKeptInThePlugInSettingsNormalised()
    {
        var settings = StoreTestHost.Settings;
        // Two rows are saved but only one is expected back: the Gemini row is dropped, and "openai
        // api" is renamed to "OpenAI" with its key and endpoint kept.
        UserSettingsStore.SaveApiCredentials(new[]
        {
            new ApiCredentialRow { Service = "Gemini", ApiKey = "g-key" },
            new ApiCredentialRow { Service = "openai api", ApiKey = "sk-test", Endpoint = "http://127.0.0.1:5100/v1/images/edits" }
        });
        var row = Assert.Single(UserSettingsStore.LoadApiCredentials());
        Assert.Equal(("OpenAI", "sk-test", "http://127.0.0.1:5100/v1/images/edits"), (row.Service, row.ApiKey, row.Endpoint));

        // The padded " OpenAI personal " is expected back as "OpenAI API", and a model saved under
        // "OpenAI" is read under "OpenAI API", so both spellings must share one key.
        UserSettingsStore.SavePreferredEngine(" OpenAI personal ");
        Assert.Equal("OpenAI API", UserSettingsStore.LoadPreferredEngine());
        UserSettingsStore.SavePreferredModel("OpenAI", "gpt-image-2");
        Assert.Equal("gpt-image-2", UserSettingsStore.LoadPreferredModel("OpenAI API"));

        // A height of 100 is expected back as 256, which points to a lower bound; the width of
        // 1024 passes unchanged.
        UserSettingsStore.SaveCaptureResolutionSettings(new CaptureResolutionSettings { Width = 1024, Height = 100 });
        var resolution = UserSettingsStore.LoadCaptureResolutionSettings();
        Assert.Equal((1024, 256), (resolution.Width, resolution.Height));

        // The free-text mode and preset map to fixed names, and an edge thickness of 40 is
        // expected to be capped at 10.
        UserSettingsStore.SaveCaptureStyleSettings(new CaptureStyleSettings { BaseMode = "scene light", BackgroundPreset = "clay", EdgeThickness = 40 });
        var style = UserSettingsStore.LoadCaptureStyleSettings();
        Assert.Equal(("SceneLighting", "Clay", 10), (style.BaseMode, style.BackgroundPreset, style.EdgeThickness));

        // " clp " is trimmed and upper-cased, the blank RateSource becomes "Manual", and the
        // symbol, rate and flag are kept as given.
        UserSettingsStore.SaveUsageDisplaySettings(new UsageDisplaySettings { CurrencyCode = " clp ", CurrencySymbol = "$", UsdToCurrencyRate = 950.5m, RateSource = " ", AutoRefreshRateOnOpen = true });
        var usage = UserSettingsStore.LoadUsageDisplaySettings();
        Assert.Equal(("CLP", "$", 950.5m, "Manual", true), (usage.CurrencyCode, usage.CurrencySymbol, usage.UsdToCurrencyRate, usage.RateSource, usage.AutoRefreshRateOnOpen));

        // Only the spaces are trimmed, and the host's case is kept; the raw key is read as well to
        // prove that the trimmed value was stored.
        UserSettingsStore.SaveCloudDashboardUrl("  https://Dash.Example.test/app  ");
        Assert.Equal("https://Dash.Example.test/app", UserSettingsStore.LoadCloudDashboardUrl());
        Assert.Equal("https://Dash.Example.test/app", settings.GetString("MelneTo.CloudDashboardUrl", string.Empty));
    }

    [Fact]
    public void CaptureStyle_StoredUnderAnotherVersionIsResetToDefaultsOnce()
    {
        var settings = StoreTestHost.Settings;
        // Both the current and the legacy version keys hold 3, so neither matches the version that
        // the store expects.
        settings.SetString("MelneTo.CaptureStyleSettings", "{\"BaseMode\":\"Ghosted\"}");
        settings.SetInteger("MelneTo.CaptureStyleSettings.Version", 3);
        settings.SetInteger("CalsavexRhinoIA.CaptureStyleSettings.Version", 3);

        // The first load discards the stored JSON and stamps version 4, so the same JSON written
        // again is accepted and "Ghosted" comes back.
        Assert.Equal("Monochrome", UserSettingsStore.LoadCaptureStyleSettings().BaseMode);
        Assert.Equal(4, settings.GetInteger("MelneTo.CaptureStyleSettings.Version", 0));

        settings.SetString("MelneTo.CaptureStyleSettings", "{\"BaseMode\":\"Ghosted\"}");
        Assert.Equal("Ghosted", UserSettingsStore.LoadCaptureStyleSettings().BaseMode);

        // Malformed JSON yields the defaults, and the raw key afterwards holds them, so the
        // defaults were written back.
        settings.SetString("MelneTo.CaptureStyleSettings", "{not json");
        Assert.Equal("Monochrome", UserSettingsStore.LoadCaptureStyleSettings().BaseMode);
        Assert.Contains("Monochrome", settings.GetString("MelneTo.CaptureStyleSettings", string.Empty));
    }

    [Fact]
    public void Load_ReadsTheLegacyKeyWhenTheCurrentOneIsBlankAndFallsBackToDefaults()
    {
        var settings = StoreTestHost.Settings;
        // Whitespace counts as blank, so the legacy key is used: legacy "OpenAI" maps to "OpenAI
        // API", and legacy "Gemini" maps to the other engine.
        settings.SetString("MelneTo.PreferredEngine", " ");
        settings.SetString("CalsavexRhinoIA.PreferredEngine", "OpenAI");
        Assert.Equal("OpenAI API", UserSettingsStore.LoadPreferredEngine());

        settings.SetString("CalsavexRhinoIA.PreferredEngine", "Gemini");
        Assert.Equal("Calsavex Cloud", UserSettingsStore.LoadPreferredEngine());

        // Both prefixes are blanked for both engines, so each result shows that engine's own
        // default: a model name for one and an empty string for OpenAI API.
        foreach (var prefix in new[] { "MelneTo.PreferredModel.", "CalsavexRhinoIA.PreferredModel." })
        {
            settings.SetString(prefix + "Calsavex Cloud", string.Empty);
            settings.SetString(prefix + "OpenAI API", string.Empty);
        }

        Assert.Equal("gpt-image-1.5", UserSettingsStore.LoadPreferredModel("Calsavex Cloud"));
        Assert.Empty(UserSettingsStore.LoadPreferredModel("OpenAI API"));
    }

    [Fact]
    public void Load_GivesDefaultsForUnreadableOrRejectedValues()
    {
        var settings = StoreTestHost.Settings;
        // Malformed text, an empty array and a JSON null each give one default OpenAI row with an
        // empty key.
        foreach (var raw in new[] { "{not json", "[]", "null" })
        {
            settings.SetString("MelneTo.ApiCredentials", raw);
            var row = Assert.Single(UserSettingsStore.LoadApiCredentials());
            Assert.Equal(("OpenAI", ""), (row.Service, row.ApiKey));
        }

        settings.SetString("MelneTo.UsageDisplaySettings", "{not json");
        Assert.Equal("USD", UserSettingsStore.LoadUsageDisplaySettings().CurrencyCode);
        settings.SetString("MelneTo.CaptureResolutionSettings", "{not json");
        Assert.Equal(1536, UserSettingsStore.LoadCaptureResolutionSettings().Width);

        // A relative path and an absolute URL on a specific host are each rejected, replaced by
        // the default, and written back to the raw key.
        foreach (var rejected in new[] { "dashboard/relative", "https://melneto.vercel.app/panel" })
        {
            settings.SetString("MelneTo.CloudDashboardUrl", rejected);
            Assert.Equal("https://cloud-dashboard.example", UserSettingsStore.LoadCloudDashboardUrl());
            Assert.Equal("https://cloud-dashboard.example", settings.GetString("MelneTo.CloudDashboardUrl", string.Empty));
        }
    }
}

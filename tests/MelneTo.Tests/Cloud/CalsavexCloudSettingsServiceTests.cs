/*
 * Checks how CalsavexCloudSettingsService.GetConfig builds its config from the Rhino persistent
 * settings shared through StoreTestHost. It covers defaults when nothing is stored, which of the
 * two key prefixes wins, how stored URLs and the service id are normalised, and how the device id
 * is created and kept. The collection attribute stops xUnit from running these tests in parallel
 * with others in the same collection.
 */
using MelneTo.Core.Services.Cloud;
using MelneTo.Tests.Stores;
using Xunit;

namespace MelneTo.Tests.Cloud;

/// <summary>
/// GetConfig reads and writes the plug-in's settings (in memory in the Rhino stand-in, no file);
/// every key touched here is blanked again afterwards.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class CalsavexCloudSettingsServiceTests : IDisposable
{
    /// <summary>
    /// Each setting exists under both prefixes. A blank value counts as not stored, which is what
    /// the defaults test relies on.
    /// </summary>
    private static readonly string[] Keys =
    {
        "MelneTo.Cloud.ApiBaseUrl", "CalsavexRhinoIA.Cloud.ApiBaseUrl",
        "MelneTo.Cloud.DashboardBaseUrl", "CalsavexRhinoIA.Cloud.DashboardBaseUrl",
        "MelneTo.Cloud.ServiceId", "CalsavexRhinoIA.Cloud.ServiceId",
        "MelneTo.Cloud.DeviceId", "CalsavexRhinoIA.Cloud.DeviceId"
    };

    private readonly Rhino.PersistentSettings _settings = StoreTestHost.Settings;

    /// <summary>
    /// The constructor calls Dispose so that values left by earlier tests are cleared before this
    /// test runs.
    /// </summary>
    public CalsavexCloudSettingsServiceTests() => Dispose();

    public void Dispose()
    {
        foreach (var key in Keys)
            _settings.SetString(key, string.Empty);
    }

    [Fact]
    public void GetConfig_WithNothingStoredUsesDefaults()
    {
        var config = CalsavexCloudSettingsService.GetConfig();

        Assert.Equal(("https://api.cloud-service.example", "https://cloud-service.example", "melneto"), (config.ApiBaseUrl, config.DashboardBaseUrl, config.ServiceId));
    }

    [Fact]
    public void GetConfig_NormalisesStoredUrlsAndServiceId()
    {
        // Only the second prefix holds the API URL, so it is read as the fallback. The dashboard
        // URL is set under both prefixes, so the MelneTo one should win.
        _settings.SetString("CalsavexRhinoIA.Cloud.ApiBaseUrl", " api.example.test/v1/ ");
        _settings.SetString("MelneTo.Cloud.DashboardBaseUrl", "http://127.0.0.1:5000/");
        _settings.SetString("CalsavexRhinoIA.Cloud.DashboardBaseUrl", "https://ignored.example");
        _settings.SetString("MelneTo.Cloud.ServiceId", " MELNETO ");

        var config = CalsavexCloudSettingsService.GetConfig();

        // A scheme-less URL gets https and loses its trailing slash. An id matching "melneto"
        // regardless of case comes back lowercase.
        Assert.Equal(("https://api.example.test/v1", "http://127.0.0.1:5000", "melneto"), (config.ApiBaseUrl, config.DashboardBaseUrl, config.ServiceId));

        _settings.SetString("MelneTo.Cloud.ServiceId", " Other ");
        // An id other than the default is only trimmed; its case is kept.
        Assert.Equal("Other", CalsavexCloudSettingsService.GetConfig().ServiceId);
        // An id passed as an argument overrides the stored one and is trimmed.
        Assert.Equal("Custom", CalsavexCloudSettingsService.GetConfig(" Custom ").ServiceId);
    }

    [Fact]
    public void GetConfig_CreatesDeviceIdOnceAndStoresItUnderBothKeys()
    {
        // The first call creates the id and stores it, and the second call reads it back.
        var first = CalsavexCloudSettingsService.GetConfig().DeviceId;
        var second = CalsavexCloudSettingsService.GetConfig().DeviceId;

        Assert.Matches("^rhino-win-[0-9a-f]{32}$", first);
        Assert.Equal(first, second);
        // The generated id is also written under the second prefix.
        Assert.Equal(first, _settings.GetString("CalsavexRhinoIA.Cloud.DeviceId", string.Empty));

        // Both keys now hold the generated id, and the trimmed MelneTo value wins, so that key is
        // read first.
        _settings.SetString("MelneTo.Cloud.DeviceId", " dev-1 ");
        Assert.Equal("dev-1", CalsavexCloudSettingsService.GetConfig().DeviceId);
    }
}

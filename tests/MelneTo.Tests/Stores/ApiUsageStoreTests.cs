/*
 * Checks that the usage snapshot round-trips through a JSON cache file in the user's
 * application-data folder, that loading normalises values and completes an older cache, and that
 * the exchange-rate lookup answers the US dollar and a blank code at once. The cache tests read,
 * overwrite and delete that shared file, so they run in the Rhino collection and the host removes
 * the folder after each test.
 */
using MelneTo.Models;
using MelneTo.Services;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class ApiUsageStoreTests : IDisposable
{
    /// <summary>
    /// The cache file the store reads and writes. Off Windows, application data resolves under the
    /// XDG_CONFIG_HOME folder that the test host redirected into its temp root.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calsavex_AI", "openai_usage_cache.json");

    public void Dispose() => StoreTestHost.CleanUp();

    [Fact]
    public void OpenAiUsage_SnapshotIsCachedAndLoadsBackNormalised()
    {
        var synced = new DateTime(2025, 5, 4, 10, 30, 0, DateTimeKind.Utc);
        ApiUsageStore.SaveOpenAiUsage(new ApiUsageSnapshot
        {
            BudgetUsd = 20m, SpentUsd = 4.5m, RemainingUsd = 15.5m, LastEstimatedRequestUsd = -1m,
            GeneratedImages = 3, Source = " local ", LastSyncUtc = synced
        });

        var loaded = ApiUsageStore.LoadOpenAiUsage()!;
        // A negative request estimate loads back as 0 and the padded source comes back trimmed.
        // The other figures keep their saved values.
        Assert.Equal((20m, 4.5m, 15.5m, 0m, 3, "local", synced), (loaded.BudgetUsd, loaded.SpentUsd, loaded.RemainingUsd, loaded.LastEstimatedRequestUsd, loaded.GeneratedImages, loaded.Source, loaded.LastSyncUtc));
        Assert.Contains("\"spent_usd\": 4.5", File.ReadAllText(CachePath));
    }

    [Fact]
    public void OpenAiUsage_MissingOrUnreadableCacheIsNullAndAnOlderCacheIsCompleted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.Delete(CachePath);
        Assert.Null(ApiUsageStore.LoadOpenAiUsage());

        File.WriteAllText(CachePath, "{not json");
        Assert.Null(ApiUsageStore.LoadOpenAiUsage());

        // An older cache holding only spent and source still loads: the budget defaults to 10, and
        // organisation spending takes the 2.5 spent.
        File.WriteAllText(CachePath, "{\"spent_usd\": 2.5, \"source\": \"admin_costs\"}");
        var older = ApiUsageStore.LoadOpenAiUsage()!;
        Assert.Equal((10m, 2.5m, 2.5m), (older.BudgetUsd, older.SpentUsd, older.OrganizationSpentUsd));
    }
}

public sealed class ExchangeRateServiceTests
{
    [Fact]
    public async Task TryGetUsdRate_AnswersUsdAndABlankCodeWithoutTheNetwork()
    {
        // The code is trimmed and matched without regard to case, and the dollar's own rate is 1.
        var usd = await ExchangeRateService.TryGetUsdRateAsync(" usd ");
        Assert.True(usd.IsSuccess);
        Assert.Equal(1m, usd.Rate);

        var blank = await ExchangeRateService.TryGetUsdRateAsync("  ");
        Assert.False(blank.IsSuccess);
        Assert.Equal("Divisa invalida.", blank.Error);
    }
}

namespace MelneTo.Models;

/// <summary>
/// How usage amounts, kept in USD, are shown: the display currency, its symbol and the rate of one
/// USD in that currency.
/// </summary>
public sealed class UsageDisplaySettings
{
    private static readonly string[] SupportedCurrencies = { "USD", "CLP", "EUR" };

    public string CurrencyCode { get; set; } = "USD";
    public string CurrencySymbol { get; set; } = "USD";
    public decimal UsdToCurrencyRate { get; set; } = 1m;
    public string RateSource { get; set; } = "Manual";
    public DateTime LastRateSyncUtc { get; set; }
    public bool AutoRefreshRateOnOpen { get; set; }

    public static UsageDisplaySettings CreateDefault() => new();

    /// <summary>
    /// Returns a new copy: an unknown or blank code becomes USD, a blank symbol becomes the code, a
    /// zero or negative rate becomes 1 and a blank source becomes "Manual". The instance itself is
    /// left unchanged.
    /// </summary>
    public UsageDisplaySettings Normalize()
    {
        var code = (CurrencyCode ?? string.Empty).Trim().ToUpperInvariant();
        if (Array.IndexOf(SupportedCurrencies, code) < 0)
            code = "USD";

        return new UsageDisplaySettings
        {
            CurrencyCode = code,
            CurrencySymbol = string.IsNullOrWhiteSpace(CurrencySymbol) ? code : CurrencySymbol.Trim(),
            UsdToCurrencyRate = UsdToCurrencyRate > 0m ? UsdToCurrencyRate : 1m,
            RateSource = string.IsNullOrWhiteSpace(RateSource) ? "Manual" : RateSource.Trim(),
            LastRateSyncUtc = LastRateSyncUtc,
            AutoRefreshRateOnOpen = AutoRefreshRateOnOpen
        };
    }
}

/*
 * Fetches how many units of a currency equal one US dollar from two public rate services,
 * Frankfurter first and open.er-api.com as fallback, and reports the outcome as an
 * ExchangeRateResult. TryGetUsdRateAsync normalizes the code, answers USD locally, then calls the
 * two source methods in order. Each source method checks the HTTP status, the response shape and a
 * positive rate before returning a success. Both sources share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MelneTo.Services;

public static class ExchangeRateService
{
    /// <summary>
    /// One client serves every request in the process; the 10-second Timeout makes a hanging
    /// service end in an exception instead of an endless wait.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Set only through its two factory methods: a success carries Rate, Source and SyncUtc, a
    /// failure only Error, leaving Rate at 0 and SyncUtc at its default.
    /// </summary>
    public sealed class ExchangeRateResult
    {
        public bool IsSuccess { get; private set; }
        public decimal Rate { get; private set; }
        public string Source { get; private set; } = string.Empty;
        public string Error { get; private set; } = string.Empty;
        public DateTime SyncUtc { get; private set; }

        public static ExchangeRateResult Success(decimal rate, string source, DateTime syncUtc)
        {
            return new ExchangeRateResult
            {
                IsSuccess = true,
                Rate = rate,
                Source = source,
                SyncUtc = syncUtc
            };
        }

        /// <summary>
        /// A null message is replaced with a fixed text, so Error is never null.
        /// </summary>
        public static ExchangeRateResult Fail(string error)
        {
            return new ExchangeRateResult
            {
                IsSuccess = false,
                Error = error ?? "Error desconocido."
            };
        }
    }

    /// <summary>
    /// The code is trimmed and upper-cased, and the rate means units of that currency per 1 USD.
    /// Frankfurter is tried first. The fallback is used when Frankfurter returns a failure result
    /// or throws, as on a network error, a timeout or a malformed body.
    /// </summary>
    public static async Task<ExchangeRateResult> TryGetUsdRateAsync(string currencyCode)
    {
        var code = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code))
        {
            return ExchangeRateResult.Fail("Divisa invalida.");
        }

        // USD needs no request: rate 1, labeled with the primary source and the current time.
        if (string.Equals(code, "USD", StringComparison.OrdinalIgnoreCase))
        {
            return ExchangeRateResult.Success(1m, "api.frankfurter.dev", DateTime.UtcNow);
        }

        ExchangeRateResult primary;
        try
        {
            primary = await TryGetFromFrankfurterAsync(code).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            primary = ExchangeRateResult.Fail(ex.Message);
        }

        if (primary.IsSuccess)
        {
            return primary;
        }

        // This call is not wrapped, so an exception thrown by the fallback reaches the caller.
        var fallback = await TryGetFromOpenErApiAsync(code).ConfigureAwait(false);
        if (fallback.IsSuccess)
        {
            return fallback;
        }

        // Both error texts are kept, so the message shows why each source failed, such as "HTTP
        // 503" for one and "divisa XYZ no disponible" for the other.
        return ExchangeRateResult.Fail($"No se pudo actualizar {code}. Frankfurter: {primary.Error} | open.er-api.com: {fallback.Error}");
    }

    private static async Task<ExchangeRateResult> TryGetFromFrankfurterAsync(string code)
    {
        // Only the requested symbol is asked for; the code is URL-escaped because the caller's
        // text has only been trimmed and upper-cased.
        var url = $"https://api.frankfurter.dev/v1/latest?base=USD&symbols={Uri.EscapeDataString(code)}";
        using var response = await Client.GetAsync(url).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return ExchangeRateResult.Fail($"HTTP {(int)response.StatusCode}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var payload = await JsonSerializer.DeserializeAsync<FrankfurterResponse>(stream).ConfigureAwait(false);

        // A body whose base is not USD would hold rates against another currency, so it is
        // rejected along with a missing rates map.
        if (payload?.Rates is null || !string.Equals(payload.Base, "USD", StringComparison.OrdinalIgnoreCase))
        {
            return ExchangeRateResult.Fail("respuesta invalida");
        }

        // The dictionary lookup is case-sensitive, which is why the code was upper-cased; zero or
        // negative rates count as unavailable.
        if (!payload.Rates.TryGetValue(code, out var rate) || rate <= 0m)
        {
            return ExchangeRateResult.Fail($"divisa {code} no disponible");
        }

        // A missing or unparseable date falls back to the current time.
        var synced = payload.Date ?? DateTime.UtcNow;
        return ExchangeRateResult.Success(rate, "api.frankfurter.dev", synced);
    }

    private static async Task<ExchangeRateResult> TryGetFromOpenErApiAsync(string code)
    {
        // Pulls the whole USD table in one request and picks the code out locally.
        using var response = await Client.GetAsync("https://open.er-api.com/v6/latest/USD").ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return ExchangeRateResult.Fail($"HTTP {(int)response.StatusCode}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var payload = await JsonSerializer.DeserializeAsync<OpenErApiResponse>(stream).ConfigureAwait(false);

        if (payload?.Rates is null || !string.Equals(payload.Result, "success", StringComparison.OrdinalIgnoreCase))
        {
            return ExchangeRateResult.Fail("respuesta invalida");
        }

        if (!payload.Rates.TryGetValue(code, out var rate) || rate <= 0m)
        {
            return ExchangeRateResult.Fail($"divisa {code} no disponible");
        }

        // A missing or unparseable update time falls back to the current time.
        var synced = payload.TimeLastUpdateUtc ?? DateTime.UtcNow;
        return ExchangeRateResult.Success(rate, "open.er-api.com", synced);
    }

    private sealed class FrankfurterResponse
    {
        [JsonPropertyName("base")]
        public string? Base { get; set; }

        [JsonPropertyName("rates")]
        public Dictionary<string, decimal>? Rates { get; set; }

        [JsonPropertyName("date")]
        public string? DateRaw { get; set; }

        /// <summary>
        /// Computed on each read from DateRaw and kept out of JSON; the parsed value is marked UTC
        /// without conversion.
        /// </summary>
        [JsonIgnore]
        public DateTime? Date
        {
            get
            {
                return DateTime.TryParse(DateRaw, out var value)
                    ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                    : null;
            }
        }
    }

    private sealed class OpenErApiResponse
    {
        [JsonPropertyName("result")]
        public string? Result { get; set; }

        [JsonPropertyName("rates")]
        public Dictionary<string, decimal>? Rates { get; set; }

        [JsonPropertyName("time_last_update_utc")]
        public string? TimeLastUpdateUtcRaw { get; set; }

        [JsonIgnore]
        public DateTime? TimeLastUpdateUtc
        {
            // ToUniversalTime treats the parsed value as local time and converts it to UTC.
            get
            {
                return DateTime.TryParse(TimeLastUpdateUtcRaw, out var value)
                    ? value.ToUniversalTime()
                    : null;
            }
        }
    }
}

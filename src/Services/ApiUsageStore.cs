/*
 * Keeps one small JSON usage cache per AI provider under the roaming application data folder and
 * converts it to and from ApiUsageSnapshot. Each public method only chooses the provider's path
 * and hands off to the shared load or save routine. Loading maps the file's fields into a snapshot
 * and fills gaps: the organization spend comes from a fallback rule, negative image counts become
 * zero and a missing source becomes "unknown". Saving normalizes the snapshot first and writes
 * indented JSON. Both directions swallow I/O and parse errors.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelneTo.Models;

namespace MelneTo.Services;

public static class ApiUsageStore
{
    /// <summary>
    /// The two providers' caches sit side by side in the same folder. They differ only in file
    /// name.
    /// </summary>
    private static readonly string OpenAiUsageCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Calsavex_AI",
        "openai_usage_cache.json");

    private static readonly string GeminiUsageCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Calsavex_AI",
        "gemini_usage_cache.json");

    public static ApiUsageSnapshot? LoadOpenAiUsage()
        => LoadUsageFile(OpenAiUsageCachePath);

    public static ApiUsageSnapshot? LoadGeminiUsage()
        => LoadUsageFile(GeminiUsageCachePath);

    public static void SaveOpenAiUsage(ApiUsageSnapshot snapshot)
        => SaveUsageFile(OpenAiUsageCachePath, snapshot);

    public static void SaveGeminiUsage(ApiUsageSnapshot snapshot)
        => SaveUsageFile(GeminiUsageCachePath, snapshot);

    /// <summary>
    /// Returns null if the file is missing, if its JSON is the literal null, or if any read or
    /// parse step throws. Callers therefore cannot tell an absent cache from a corrupt one.
    /// </summary>
    private static ApiUsageSnapshot? LoadUsageFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var rawJson = File.ReadAllText(path);
            // Both providers share one file shape, so both caches are read through this one type.
            var raw = JsonSerializer.Deserialize<UsageCacheFile>(rawJson);
            if (raw == null)
            {
                return null;
            }

            // The snapshot goes through Normalize, which SaveUsageFile also calls before writing,
            // so values read from disk are handled the same way as values about to be written.
            return new ApiUsageSnapshot
            {
                BudgetUsd = raw.BudgetUsd,
                SpentUsd = ResolvePluginSpent(raw),
                OrganizationSpentUsd = ResolveOrganizationSpent(raw),
                RemainingUsd = raw.RemainingUsd,
                LastEstimatedRequestUsd = raw.LastEstimatedRequestUsd,
                GeneratedImages = Math.Max(0, raw.GeneratedImages),
                Source = raw.Source ?? "unknown",
                LastError = raw.LastError ?? string.Empty,
                LastSyncUtc = raw.LastSyncUtc
            }.Normalize();
        }
        catch
        {
            return null;
        }
    }

    private static void SaveUsageFile(string path, ApiUsageSnapshot snapshot)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A null snapshot is not skipped. A default snapshot is written in its place.
            var normalized = (snapshot ?? new ApiUsageSnapshot()).Normalize();
            var payload = new UsageCacheFile
            {
                BudgetUsd = normalized.BudgetUsd,
                SpentUsd = normalized.SpentUsd,
                OrganizationSpentUsd = normalized.OrganizationSpentUsd,
                RemainingUsd = normalized.RemainingUsd,
                LastEstimatedRequestUsd = normalized.LastEstimatedRequestUsd,
                GeneratedImages = normalized.GeneratedImages,
                Source = normalized.Source,
                LastError = normalized.LastError,
                LastSyncUtc = normalized.LastSyncUtc
            };
            // Null strings are left out of the file. When the file is read back, those missing
            // keys come in as null and LoadUsageFile turns them into "unknown" and an empty error.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });
            File.WriteAllText(path, json);
        }
        catch
        {
            // Ignore cache write errors.
        }
    }

    private static decimal ResolvePluginSpent(UsageCacheFile raw)
    {
        // Plugin cache should reflect plugin-side usage, not org-wide billing.
        return raw.SpentUsd;
    }

    /// <summary>
    /// A positive stored organization figure always wins. Example: organization_spent_usd 0, source
    /// "ADMIN_COSTS" and spent_usd 3.2 give 3.2, because the source match ignores case. The same
    /// file with source "estimate" gives 0.
    /// </summary>
    private static decimal ResolveOrganizationSpent(UsageCacheFile raw)
    {
        if (raw.OrganizationSpentUsd > 0m)
        {
            return raw.OrganizationSpentUsd;
        }

        if (string.Equals(raw.Source, "admin_costs", StringComparison.OrdinalIgnoreCase))
        {
            return raw.SpentUsd;
        }

        return 0m;
    }

    private sealed class UsageCacheFile
    {
        [JsonPropertyName("spent_usd")]
        public decimal SpentUsd { get; set; }

        [JsonPropertyName("organization_spent_usd")]
        public decimal OrganizationSpentUsd { get; set; }

        [JsonPropertyName("remaining_usd")]
        public decimal RemainingUsd { get; set; }

        /// <summary>
        /// A file with no budget_usd key loads a budget of 10. An explicit 0 in the file stays 0.
        /// </summary>
        [JsonPropertyName("budget_usd")]
        public decimal BudgetUsd { get; set; } = 10m;

        [JsonPropertyName("last_estimated_request_usd")]
        public decimal LastEstimatedRequestUsd { get; set; }

        [JsonPropertyName("generated_images")]
        public int GeneratedImages { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("last_error")]
        public string? LastError { get; set; }

        /// <summary>
        /// A file without last_sync_utc loads DateTime.MinValue here.
        /// </summary>
        [JsonPropertyName("last_sync_utc")]
        public DateTime LastSyncUtc { get; set; }
    }
}

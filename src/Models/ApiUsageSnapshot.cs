namespace MelneTo.Models;

/// <summary>
/// Local tracking of API spending in USD, against a local budget.
/// </summary>
public sealed class ApiUsageSnapshot
{
    public decimal BudgetUsd { get; set; }
    public decimal SpentUsd { get; set; }
    public decimal OrganizationSpentUsd { get; set; }
    public decimal RemainingUsd { get; set; }
    public decimal LastEstimatedRequestUsd { get; set; }
    public int GeneratedImages { get; set; }
    public string Source { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public DateTime LastSyncUtc { get; set; }

    /// <summary>
    /// Remaining as a share of the budget, 0 to 100; 0 when there is no positive budget. Example:
    /// 3 remaining of 10 gives 30.
    /// </summary>
    public double RemainingPercent => BudgetUsd > 0m
        ? Math.Clamp((double)RemainingUsd / (double)BudgetUsd * 100d, 0d, 100d)
        : 0d;

    /// <summary>
    /// Returns a new copy with negative amounts and image counts raised to 0 and null text made
    /// empty; a blank Source becomes "unknown".
    /// </summary>
    public ApiUsageSnapshot Normalize()
    {
        return new ApiUsageSnapshot
        {
            BudgetUsd = Math.Max(0m, BudgetUsd),
            SpentUsd = Math.Max(0m, SpentUsd),
            OrganizationSpentUsd = Math.Max(0m, OrganizationSpentUsd),
            RemainingUsd = Math.Max(0m, RemainingUsd),
            LastEstimatedRequestUsd = Math.Max(0m, LastEstimatedRequestUsd),
            GeneratedImages = Math.Max(0, GeneratedImages),
            Source = string.IsNullOrWhiteSpace(Source) ? "unknown" : Source.Trim(),
            LastError = LastError ?? string.Empty,
            LastSyncUtc = LastSyncUtc
        };
    }
}

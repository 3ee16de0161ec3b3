namespace MelneTo.Models;

/// <summary>
/// What the signed-in Calsavex Cloud account may do: its role and plan, the models it may use,
/// its limits and its feature flags.
/// </summary>
public sealed class CloudEntitlements
{
    public CloudRole Role { get; set; } = CloudRole.User;
    public CloudPlan Plan { get; set; } = CloudPlan.Free;
    public string[] AllowedModels { get; set; } = Array.Empty<string>();
    public int MaxResolutionMegaPixels { get; set; }
    public int DailyLimitUnits { get; set; }
    public int MonthlyLimitUnits { get; set; }
    public bool FeaturePublicGalleryPublish { get; set; }
    public bool FeatureBatchRender { get; set; }
    public bool FeaturePacksAccess { get; set; }
    public bool FeaturePriorityQueue { get; set; }
    public bool FeatureApiAccess { get; set; }
    public DateTimeOffset SyncedAtUtc { get; set; }

    /// <summary>
    /// Local defaults for a plan, used when the service is unreachable or leaves a limit unset.
    /// Every plan allows both image models and has positive limits; higher plans raise the limits
    /// and add features:
    /// Free 2 MP, 10/day, 100/month, no features;
    /// Creator 4 MP, 50/200, packs and gallery publishing;
    /// Pro 8 MP, 200/1000, plus batch render and priority queue;
    /// Studio 16 MP, 500/5000, plus API access;
    /// Enterprise 32 MP, 2000/20000, every feature.
    /// Role is User and SyncedAtUtc is left unset.
    /// </summary>
    public static CloudEntitlements CreateFallback(CloudPlan plan)
    {
        var (megaPixels, daily, monthly) = plan switch
        {
            CloudPlan.Creator => (4, 50, 200),
            CloudPlan.Pro => (8, 200, 1000),
            CloudPlan.Studio => (16, 500, 5000),
            CloudPlan.Enterprise => (32, 2000, 20000),
            _ => (2, 10, 100)
        };

        return new CloudEntitlements
        {
            Role = CloudRole.User,
            Plan = plan,
            AllowedModels = new[] { "gpt-image-1.5", "gpt-image-2" },
            MaxResolutionMegaPixels = megaPixels,
            DailyLimitUnits = daily,
            MonthlyLimitUnits = monthly,
            FeaturePublicGalleryPublish = plan >= CloudPlan.Creator,
            FeaturePacksAccess = plan >= CloudPlan.Creator,
            FeatureBatchRender = plan >= CloudPlan.Pro,
            FeaturePriorityQueue = plan >= CloudPlan.Pro,
            FeatureApiAccess = plan >= CloudPlan.Studio
        };
    }
}

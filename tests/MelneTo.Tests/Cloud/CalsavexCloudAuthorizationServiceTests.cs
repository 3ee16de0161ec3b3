/*
 * Covers the static mapping from the service's capability reply to CloudEntitlements, and the
 * three permission checks built on it. The mapping trims role and plan and matches them without
 * regard to case. It falls back to a Free user on null or unknown values, and takes plan defaults
 * from CloudEntitlements.CreateFallback for limits that are missing or not positive. It also
 * cleans the model list and replaces everything for admins. The Evaluate tests build entitlements
 * with CreateFallback, then overwrite the role, and check each decision's IsAllowed and Code.
 */
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using Xunit;

namespace MelneTo.Tests.Cloud;

public sealed class CalsavexCloudAuthorizationServiceTests
{
    /// <summary>
    /// All five feature flags are off, so the tests built on Caps never depend on service features.
    /// </summary>
    private static readonly CalsavexCloudCapabilityFeatures NoFeatures = new(false, false, false, false, false);

    /// <summary>
    /// models may contain null entries and limits may be null. The null-forgiving operators only
    /// silence warnings, so these nulls reach MapCapabilities unchanged.
    /// </summary>
    private static CalsavexCloudCapabilities Caps(string role, string plan, CalsavexCloudCapabilityLimits? limits, params string?[] models)
        => new(role, plan, new CalsavexCloudCapabilityModels(models!), limits!, NoFeatures);

    [Fact]
    public void MapCapabilities_CopiesServiceLimitsAndFeatures()
    {
        var caps = new CalsavexCloudCapabilities("user", "pro", new CalsavexCloudCapabilityModels(new[] { "gpt-image-2" }),
            new CalsavexCloudCapabilityLimits(6, 40, 400), new CalsavexCloudCapabilityFeatures(true, false, true, false, true));

        var result = CalsavexCloudAuthorizationService.MapCapabilities(caps);

        // Limits map in order to max megapixels, daily units and monthly units: 6, 40 and 400.
        Assert.Equal((CloudRole.User, CloudPlan.Pro, 6, 40, 400), (result.Role, result.Plan, result.MaxResolutionMegaPixels, result.DailyLimitUnits, result.MonthlyLimitUnits));
        Assert.Equal((true, false, true, false, true), (result.FeaturePublicGalleryPublish, result.FeatureBatchRender, result.FeaturePacksAccess, result.FeaturePriorityQueue, result.FeatureApiAccess));
        Assert.Equal(new[] { "gpt-image-2" }, result.AllowedModels);
    }

    [Fact]
    public void MapCapabilities_PlanDefaultsFillMissingOrNonPositiveLimits()
    {
        var expected = CloudEntitlements.CreateFallback(CloudPlan.Creator);

        // " Creator " still maps to the Creator plan. The limits 0 and -5 are replaced by Creator
        // defaults, while the positive 300 is kept.
        var result = CalsavexCloudAuthorizationService.MapCapabilities(Caps("user", " Creator ", new CalsavexCloudCapabilityLimits(0, -5, 300)));
        // A null limits object makes every limit come from the plan default.
        var withoutLimits = CalsavexCloudAuthorizationService.MapCapabilities(Caps("user", "creator", null));

        Assert.Equal((CloudPlan.Creator, expected.MaxResolutionMegaPixels, expected.DailyLimitUnits, 300), (result.Plan, result.MaxResolutionMegaPixels, result.DailyLimitUnits, result.MonthlyLimitUnits));
        Assert.Equal(expected.MonthlyLimitUnits, withoutLimits.MonthlyLimitUnits);
        // Caps was given no models, so the model list falls back to the plan's defaults.
        Assert.Equal(expected.AllowedModels, result.AllowedModels);
    }

    [Fact]
    public void MapCapabilities_NullOrUnknownValuesFallBackToFreeUser()
    {
        // A null reply still yields entitlements instead of throwing.
        var fromNull = CalsavexCloudAuthorizationService.MapCapabilities(null!);
        // The unknown role "guest" and the unknown plan "platinum" both fall back, and the
        // service's limits of 1 are not what the test checks.
        var unknown = CalsavexCloudAuthorizationService.MapCapabilities(Caps("guest", "platinum", new CalsavexCloudCapabilityLimits(1, 1, 1)));

        Assert.Equal((CloudRole.User, CloudPlan.Free), (fromNull.Role, fromNull.Plan));
        Assert.Equal(CloudEntitlements.CreateFallback(CloudPlan.Free).MaxResolutionMegaPixels, fromNull.MaxResolutionMegaPixels);
        Assert.Equal((CloudRole.User, CloudPlan.Free), (unknown.Role, unknown.Plan));
    }

    [Fact]
    public void MapCapabilities_AdminIsPromotedOverServiceValues()
    {
        // " ADMIN " is matched after trimming and regardless of case. The service's free plan, its
        // limits of 1 and its single model are all overridden.
        var result = CalsavexCloudAuthorizationService.MapCapabilities(Caps(" ADMIN ", "free", new CalsavexCloudCapabilityLimits(1, 1, 1), "only-model"));

        // An admin gets the Enterprise plan, 999 megapixels, int.MaxValue daily units, the checked
        // features, and both known models in a fixed order.
        Assert.Equal((CloudRole.Admin, CloudPlan.Enterprise, 999, int.MaxValue), (result.Role, result.Plan, result.MaxResolutionMegaPixels, result.DailyLimitUnits));
        Assert.True(result.FeaturePacksAccess && result.FeatureApiAccess && result.FeatureBatchRender);
        Assert.Equal(new[] { "gpt-image-1.5", "gpt-image-2" }, result.AllowedModels);
        // The mapping stamps SyncedAtUtc with a non-default time.
        Assert.NotEqual(default, result.SyncedAtUtc);
    }

    [Fact]
    public void MapCapabilities_AllowedModelsTrimmedDeduplicatedOrPlanDefaultWhenNoneLeft()
    {
        // " gpt-image-2 " and "GPT-IMAGE-2" collapse into one entry without regard to case,
        // keeping the first trimmed spelling. Blank and null entries are dropped, and first-seen
        // order is kept.
        var cleaned = CalsavexCloudAuthorizationService.MapCapabilities(Caps("user", "pro", null, " gpt-image-2 ", "GPT-IMAGE-2", "", null, "gpt-image-1.5"));
        // When no model is left after cleaning, the Pro defaults are used.
        var blank = CalsavexCloudAuthorizationService.MapCapabilities(Caps("user", "pro", null, " ", null));

        Assert.Equal(new[] { "gpt-image-2", "gpt-image-1.5" }, cleaned.AllowedModels);
        Assert.Equal(CloudEntitlements.CreateFallback(CloudPlan.Pro).AllowedModels, blank.AllowedModels);
    }

    /// <summary>
    /// EvaluateRender decides on resolution only (its own doc comment); the panel offers only
    /// AllowedModels, so a model outside the list is not refused here.
    /// </summary>
    [Theory]
    [InlineData(CloudPlan.Free, CloudRole.User, "not-allowed", 2000, 1000, true)]
    [InlineData(CloudPlan.Pro, CloudRole.User, "gpt-image-2", 4000, 3000, false)]
    [InlineData(CloudPlan.Free, CloudRole.Admin, "gpt-image-2", 8000, 8000, true)]
    public void EvaluateRender_RefusesOnlyResolutionOverPlanMegapixels(CloudPlan plan, CloudRole role, string model, int width, int height, bool allowed)
    {
        var entitlements = CloudEntitlements.CreateFallback(plan);
        // Setting the role after CreateFallback keeps the plan's limits while the role varies, so
        // the admin case runs with Free limits.
        entitlements.Role = role;

        var decision = CalsavexCloudAuthorizationService.EvaluateRender(entitlements, model, width, height);

        // A Free user at 2000x1000 (2 MP) is allowed. A Pro user at 4000x3000 (12 MP) is refused.
        // An admin on Free limits at 8000x8000 (64 MP) is allowed, so the role is checked as well
        // as the plan's megapixels.
        Assert.Equal(allowed, decision.IsAllowed);
        // An allowed decision carries an empty code instead of null.
        Assert.Equal(allowed ? "" : "LIMIT_RESOLUTION_EXCEEDED", decision.Code);
    }

    [Theory]
    [InlineData(CloudPlan.Free, CloudRole.User, false)]
    [InlineData(CloudPlan.Creator, CloudRole.User, true)]
    [InlineData(CloudPlan.Free, CloudRole.Admin, true)]
    public void PackAndTechnicalTileExport_FollowPacksFlagWithOwnDenialCodes(CloudPlan plan, CloudRole role, bool allowed)
    {
        var entitlements = CloudEntitlements.CreateFallback(plan);
        entitlements.Role = role;

        var pack = CalsavexCloudAuthorizationService.EvaluatePackExport(entitlements);
        var tiles = CalsavexCloudAuthorizationService.EvaluateTechnicalTileExport(entitlements);

        // A Free user is denied, Creator is allowed, and an admin is allowed even on Free. Both
        // exports follow the same rule.
        Assert.Equal((allowed, allowed), (pack.IsAllowed, tiles.IsAllowed));
        Assert.Equal(allowed ? "" : "AUTHZ_FEATURE_DISABLED", pack.Code);
        // The tile export shares the pack export's condition but has its own denial code.
        Assert.Equal(allowed ? "" : "AUTHZ_TECHNICAL_TILE_EXPORT_REQUIRED", tiles.Code);
    }

    [Fact]
    public void Evaluate_WithoutEntitlementsDenies()
    {
        var decisions = new[]
        {
            CalsavexCloudAuthorizationService.EvaluateRender(null!, "gpt-image-2", 512, 512),
            CalsavexCloudAuthorizationService.EvaluatePackExport(null!),
            CalsavexCloudAuthorizationService.EvaluateTechnicalTileExport(null!)
        };

        // Without entitlements, all three checks deny with AUTHZ_FEATURE_DISABLED. This includes
        // render, which otherwise denies only with the resolution code.
        Assert.All(decisions, d => Assert.Equal((false, "AUTHZ_FEATURE_DISABLED"), (d.IsAllowed, d.Code)));
    }
}

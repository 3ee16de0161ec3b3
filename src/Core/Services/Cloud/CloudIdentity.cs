/*
 * Immutable records describe a cloud service with its license, and a capability set grouping role,
 * plan, allowed models, limits and features.
 */
using System.Collections.Generic;

namespace MelneTo.Core.Services.Cloud;

internal sealed record CalsavexCloudMyService(
    string ServiceId,
    string Name,
    string Version,
    CalsavexCloudServiceLicense License);

internal sealed record CalsavexCloudCapabilities(
    string Role,
    string Plan,
    CalsavexCloudCapabilityModels Models,
    CalsavexCloudCapabilityLimits Limits,
    CalsavexCloudCapabilityFeatures Features);

internal sealed record CalsavexCloudCapabilityModels(
    IReadOnlyList<string> Allowed);

/// <summary>
/// Limits are plain ints, so these records enforce no range or sign.
/// </summary>
internal sealed record CalsavexCloudCapabilityLimits(
    int MaxResolutionMp,
    int DailyLimitUnits,
    int MonthlyLimitUnits);

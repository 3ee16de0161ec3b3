using System;
using System.Collections.Generic;

namespace MelneTo.Core.Services.Cloud;

internal sealed record CalsavexCloudConfig(
    string ApiBaseUrl,
    string DashboardBaseUrl,
    string ServiceId,
    string DeviceId);

/// <summary>
/// Built from the shared session file; Email, DisplayName and AvatarUrl are never null, and
/// ExpiresAtUtc is always a real time.
/// </summary>
internal sealed record CalsavexCloudSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAtUtc,
    string Email,
    string DisplayName,
    string AvatarUrl);

/// <summary>
/// Image metadata as a plain record; Width, Height and CreditsUsed are ints with no range enforced
/// here.
/// </summary>
internal sealed record CalsavexCloudGalleryAsset(
    string Id,
    string Title,
    string Prompt,
    string Model,
    int Width,
    int Height,
    int CreditsUsed,
    string Visibility,
    string ImageUrl,
    DateTimeOffset CreatedAt);

/// <summary>
/// One flag per feature the account may use.
/// </summary>
internal sealed record CalsavexCloudCapabilityFeatures(
    bool PublicGalleryPublish,
    bool BatchRender,
    bool PacksAccess,
    bool PriorityQueue,
    bool ApiAccess);

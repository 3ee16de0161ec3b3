/*
 * Immutable records that carry a gallery image's metadata and a set of capability feature flags.
 * They hold values only, with no logic or validation.
 */
using System;
using System.Collections.Generic;

namespace MelneTo.Core.Services.Cloud;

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

internal sealed record CalsavexCloudCapabilityFeatures(
    bool PublicGalleryPublish,
    bool BatchRender,
    bool PacksAccess,
    bool PriorityQueue,
    bool ApiAccess);

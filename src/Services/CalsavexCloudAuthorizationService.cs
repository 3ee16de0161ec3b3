/*
 * Turns the capabilities a cloud service reports into a CloudEntitlements object, then answers
 * render and export permission checks against that object. MapCapabilities parses role and plan,
 * takes the plan's fallback entitlements as defaults for any missing or non-positive value, and
 * hands an Admin role to PromoteAdmin, which replaces every grant. The Evaluate methods take the
 * entitlements MapCapabilities produced and return an AuthorizationDecision. They deny on null
 * entitlements, let Admin through without further checks, and otherwise test one limit or feature
 * flag. The class holds no state, so its methods can be called in any order.
 */
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using System;
using System.Collections.Generic;

namespace MelneTo.Services
{
    internal static class CalsavexCloudAuthorizationService
    {
        /// <summary>
        /// A null capabilities object yields Free-plan fallback entitlements rather than an
        /// exception. Otherwise the result combines server values with the parsed plan's defaults,
        /// and SyncedAtUtc is stamped at mapping time.
        /// </summary>
        public static CloudEntitlements MapCapabilities(CalsavexCloudCapabilities caps)
        {
            // The fallback is built before the null check but is only returned when caps is null.
            var fallback = CreateConnectivityFallback();
            if (caps is null)
            {
                return fallback;
            }

            // Parsing trims and ignores case, and any unknown or missing text becomes User and
            // Free, so a bad response never raises privileges.
            var role = ParseRole(caps.Role);
            var plan = ParsePlan(caps.Plan);
            // The parsed plan's fallback entitlements supply the default models and limits
            // whenever the server omits a value or sends one that is unusable.
            var baseEntitlements = CloudEntitlements.CreateFallback(plan);
            var allowedModels = ResolveAllowedModels(caps, baseEntitlements);
            // A null Limits makes the lifted comparison false, so each limit takes the plan
            // default unless the server sent a value above zero. For example, MaxResolutionMp 0
            // keeps the plan's megapixel limit, and DailyLimitUnits 50 replaces it. Feature flags
            // are copied from the server as sent, with no plan defaults.
            var entitlements = new CloudEntitlements
            {
                Role = role,
                Plan = plan,
                AllowedModels = allowedModels,
                MaxResolutionMegaPixels = caps.Limits?.MaxResolutionMp > 0 ? caps.Limits.MaxResolutionMp : baseEntitlements.MaxResolutionMegaPixels,
                DailyLimitUnits = caps.Limits?.DailyLimitUnits > 0 ? caps.Limits.DailyLimitUnits : baseEntitlements.DailyLimitUnits,
                MonthlyLimitUnits = caps.Limits?.MonthlyLimitUnits > 0 ? caps.Limits.MonthlyLimitUnits : baseEntitlements.MonthlyLimitUnits,
                FeaturePublicGalleryPublish = caps.Features.PublicGalleryPublish,
                FeatureBatchRender = caps.Features.BatchRender,
                FeaturePacksAccess = caps.Features.PacksAccess,
                FeaturePriorityQueue = caps.Features.PriorityQueue,
                FeatureApiAccess = caps.Features.ApiAccess,
                SyncedAtUtc = DateTimeOffset.UtcNow
            };

            // Admin gets a fixed, maximal entitlement set, and the values mapped above are
            // discarded.
            return role == CloudRole.Admin
                ? PromoteAdmin(entitlements)
                : entitlements;
        }

        /// <summary>
        /// Trims each name, drops null and blank entries, and removes case-insensitive duplicates
        /// while keeping the first spelling and the server's order. For example, [" a ", "A", "",
        /// "b"] becomes ["a", "b"].
        /// </summary>
        private static string[] ResolveAllowedModels(CalsavexCloudCapabilities caps, CloudEntitlements fallback)
        {
            var list = caps.Models?.Allowed;
            if (list is null || list.Count == 0)
            {
                return fallback.AllowedModels;
            }

            var normalized = new List<string>();
            foreach (var item in list)
            {
                var trimmed = (item ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    bool exists = false;
                    // A linear scan with OrdinalIgnoreCase comparison, so "Model" and "model"
                    // count as the same entry.
                    foreach (var existing in normalized)
                    {
                        if (string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                    {
                        normalized.Add(trimmed);
                    }
                }
            }

            // If every entry was blank, the plan's model list is used instead of an empty array.
            return normalized.Count > 0 ? normalized.ToArray() : fallback.AllowedModels;
        }

        /// <summary>
        /// Only resolution is checked here.
        /// </summary>
        public static AuthorizationDecision EvaluateRender(CloudEntitlements entitlements, string model, int width, int height)
        {
            if (entitlements is null)
            {
                return AuthorizationDecision.Deny("AUTHZ_FEATURE_DISABLED", "No se pudo resolver entitlements.");
            }

            if (entitlements.Role == CloudRole.Admin)
            {
                return AuthorizationDecision.Allow();
            }

            // Casting to double before multiplying keeps large dimensions from overflowing int.
            // For example, 4096x4096 gives 16.777216 MP. A request exactly at the limit is
            // allowed, because only a strictly greater value is denied.
            var requestedMp = (double)width * height / 1_000_000d;
            if (requestedMp > entitlements.MaxResolutionMegaPixels)
            {
                return AuthorizationDecision.Deny(
                    "LIMIT_RESOLUTION_EXCEEDED",
                    $"Resolucion {width}x{height} excede el limite del plan ({entitlements.MaxResolutionMegaPixels} MP).");
            }

            return AuthorizationDecision.Allow();
        }

        public static AuthorizationDecision EvaluatePackExport(CloudEntitlements entitlements)
        {
            if (entitlements is null)
            {
                return AuthorizationDecision.Deny("AUTHZ_FEATURE_DISABLED", "No se pudo resolver entitlements.");
            }

            if (entitlements.Role == CloudRole.Admin)
            {
                return AuthorizationDecision.Allow();
            }

            // Pack export depends only on FeaturePacksAccess.
            return entitlements.FeaturePacksAccess
                ? AuthorizationDecision.Allow()
                : AuthorizationDecision.Deny("AUTHZ_FEATURE_DISABLED", "Tu plan no incluye exportacion de packs.");
        }

        public static AuthorizationDecision EvaluateTechnicalTileExport(CloudEntitlements entitlements)
        {
            if (entitlements is null)
            {
                return AuthorizationDecision.Deny("AUTHZ_FEATURE_DISABLED", "No se pudo resolver entitlements.");
            }

            if (entitlements.Role == CloudRole.Admin)
            {
                return AuthorizationDecision.Allow();
            }

            // Gated by the same FeaturePacksAccess flag as pack export, but it returns its own
            // error code so callers can tell the two denials apart.
            return entitlements.FeaturePacksAccess
                ? AuthorizationDecision.Allow()
                : AuthorizationDecision.Deny(
                    "AUTHZ_TECHNICAL_TILE_EXPORT_REQUIRED",
                    "La descarga de tiles tecnicos requiere un pack o membresia activa de MelneTo.");
        }

        private static CloudEntitlements CreateConnectivityFallback()
        {
            return CloudEntitlements.CreateFallback(CloudPlan.Free);
        }

        /// <summary>
        /// Every limit and feature is overwritten with fixed maximum values, and int.MaxValue
        /// stands in for unlimited units. Only SyncedAtUtc is kept from the mapped entitlements.
        /// </summary>
        private static CloudEntitlements PromoteAdmin(CloudEntitlements baseEntitlements)
        {
            return new CloudEntitlements
            {
                Role = CloudRole.Admin,
                Plan = CloudPlan.Enterprise,
                AllowedModels = new[] { "gpt-image-1.5", "gpt-image-2" },
                MaxResolutionMegaPixels = 999,
                DailyLimitUnits = int.MaxValue,
                MonthlyLimitUnits = int.MaxValue,
                FeaturePublicGalleryPublish = true,
                FeatureBatchRender = true,
                FeaturePacksAccess = true,
                FeaturePriorityQueue = true,
                FeatureApiAccess = true,
                SyncedAtUtc = baseEntitlements.SyncedAtUtc
            };
        }

        /// <summary>
        /// Null becomes an empty string, so it falls through to the default arm instead of
        /// throwing.
        /// </summary>
        private static CloudRole ParseRole(string value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "admin" => CloudRole.Admin,
            "moderator" => CloudRole.Moderator,
            "service" => CloudRole.Service,
            _ => CloudRole.User
        };

        private static CloudPlan ParsePlan(string value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "creator" => CloudPlan.Creator,
            "pro" => CloudPlan.Pro,
            "studio" => CloudPlan.Studio,
            "enterprise" => CloudPlan.Enterprise,
            _ => CloudPlan.Free
        };
    }
}

/*
 * Resolves cloud configuration and a cached license state from the plug-in's settings store. It
 * also reads the session that the login plug-in keeps as JSON under the user's application data
 * folder. Each setting has two key names: reads take the first non-blank one, and writes update
 * both. Session tokens are decrypted with Windows DPAPI for the current user. Session reads turn
 * any failure into null or false rather than throwing, so callers only check the result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelneTo.Core.Services.Cloud;

internal static class CalsavexCloudSettingsService
{
    /// <summary>
    /// Each key array lists the current name first. ReadFirstExisting falls back to the second
    /// name, and WriteSetting writes both.
    /// </summary>
    private static readonly string[] ApiBaseUrlKeys = new[]
    {
        "MelneTo.Cloud.ApiBaseUrl",
        "CalsavexRhinoIA.Cloud.ApiBaseUrl"
    };

    private static readonly string[] DashboardBaseUrlKeys = new[]
    {
        "MelneTo.Cloud.DashboardBaseUrl",
        "CalsavexRhinoIA.Cloud.DashboardBaseUrl"
    };

    private static readonly string[] ServiceIdKeys = new[]
    {
        "MelneTo.Cloud.ServiceId",
        "CalsavexRhinoIA.Cloud.ServiceId"
    };

    private static readonly string[] DeviceIdKeys = new[]
    {
        "MelneTo.Cloud.DeviceId",
        "CalsavexRhinoIA.Cloud.DeviceId"
    };

    private static readonly string[] LastLicenseActiveKeys = new[]
    {
        "MelneTo.Cloud.LastLicenseActive",
        "CalsavexRhinoIA.Cloud.LastLicenseActive"
    };

    private static readonly string[] LastLicenseStatusKeys = new[]
    {
        "MelneTo.Cloud.LastLicenseStatus",
        "CalsavexRhinoIA.Cloud.LastLicenseStatus"
    };
    private static readonly TimeSpan DefaultTrustedWindow = TimeSpan.FromDays(3);
    /// <summary>
    /// A fixed file under the current Windows user's roaming application data folder. This class
    /// only reads and deletes it.
    /// </summary>
    private static readonly string SharedSessionFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CalsavexCloudLogin",
        "session.v1.json");
    private const string DefaultApiBaseUrl = "https://api.cloud-service.example";
    private const string DefaultDashboardBaseUrl = "https://cloud-service.example";
    private const string DefaultServiceId = "melneto";

    /// <summary>
    /// The URLs and service id fall back to the constants when their settings are blank or
    /// unreadable. The first call also creates and stores a device id.
    /// </summary>
    public static CalsavexCloudConfig GetConfig(string? serviceIdOverride = null)
    {
        var apiBaseUrl = ReadUrlSetting(ApiBaseUrlKeys, DefaultApiBaseUrl);
        var dashboardBaseUrl = ReadUrlSetting(DashboardBaseUrlKeys, DefaultDashboardBaseUrl);
        // A non-blank override wins and is only trimmed. It bypasses both the settings store and
        // NormalizeServiceId.
        var serviceId = string.IsNullOrWhiteSpace(serviceIdOverride)
            ? NormalizeServiceId(ReadPlainSetting(ServiceIdKeys, DefaultServiceId))
            : serviceIdOverride.Trim();
        var deviceId = ReadOrCreateDeviceId();

        return new CalsavexCloudConfig(apiBaseUrl, dashboardBaseUrl, serviceId, deviceId);
    }

    /// <summary>
    /// GetLastLicenseState treats anything other than "1" as inactive, so a state that was never
    /// saved reads back as (false, "").
    /// </summary>
    public static void SaveLastLicenseState(bool isActive, string? status)
    {
        WriteSetting(LastLicenseActiveKeys, isActive ? "1" : "0");
        WriteSetting(LastLicenseStatusKeys, status ?? string.Empty);
    }

    public static (bool IsActive, string Status) GetLastLicenseState()
    {
        var isActive = string.Equals(ReadPlainSetting(LastLicenseActiveKeys, "0"), "1", StringComparison.OrdinalIgnoreCase);
        var status = ReadPlainSetting(LastLicenseStatusKeys, string.Empty);
        return (isActive, status);
    }

    /// <summary>
    /// Returns null when the file is missing, the JSON or base64 is malformed, DPAPI decryption
    /// fails or the access token is blank. A refresh token that fails to decrypt also discards the
    /// whole session.
    /// </summary>
    public static CalsavexCloudSession? GetSession()
    {
        try
        {
            return TryReadSharedSessionFile();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reports whether the session was validated within DefaultTrustedWindow. For example, a
    /// validation 2 days ago gives true and one 4 days ago gives false. Any exception gives false.
    /// </summary>
    public static bool IsValidationTrustedWindow()
    {
        try
        {
            var dto = ReadSessionDto();
            if (dto is null)
            {
                return false;
            }

            // Timestamps missing from the JSON stay at default(DateTimeOffset), which equals
            // MinValue. The server validation time is used when set, otherwise the interactive
            // sign-in time. If neither is set, the result is false.
            var sensitiveTrustedAt = dto.LastValidationAtUtc > DateTimeOffset.MinValue
                ? dto.LastValidationAtUtc
                : dto.LastInteractiveSignInAtUtc;
            if (sensitiveTrustedAt <= DateTimeOffset.MinValue)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            if (dto.LastLocalValidationAtUtc > DateTimeOffset.MinValue)
            {
                // A local stamp more than two minutes ahead of now means the clock reads earlier
                // than when the stamp was written. In that case trust is refused.
                var skew = now - dto.LastLocalValidationAtUtc;
                if (skew < TimeSpan.FromMinutes(-2))
                {
                    // Clock tampering protection.
                    return false;
                }
            }

            // When the server confirmed the last check, the window runs from the local stamp
            // instead of from the server-side times.
            if (dto.LastValidatedWithServer && dto.LastLocalValidationAtUtc > DateTimeOffset.MinValue)
            {
                var elapsed = now - dto.LastLocalValidationAtUtc;
                return elapsed <= DefaultTrustedWindow;
            }

            var trustedElapsed = now - sensitiveTrustedAt;
            return trustedElapsed <= DefaultTrustedWindow;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors such as a locked file are swallowed, so the file may still exist afterwards.
    /// </summary>
    public static void ClearSharedSession()
    {
        try
        {
            if (File.Exists(SharedSessionFilePath))
            {
                File.Delete(SharedSessionFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A new id is generated only when both keys are blank. It is then written to both keys so
    /// later calls reuse it.
    /// </summary>
    private static string ReadOrCreateDeviceId()
    {
        var existing = ReadPlainSetting(DeviceIdKeys, string.Empty);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing.Trim();
        }

        // The "N" format gives 32 hex digits without hyphens.
        var created = $"rhino-win-{Guid.NewGuid():N}";
        WriteSetting(DeviceIdKeys, created);
        return created;
    }

    private static string NormalizeUrlOrFallback(string? value, string fallback)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return fallback;
        }

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "https://" + normalized;
        }

        return normalized.TrimEnd('/');
    }

    private static string ReadUrlSetting(string[] keys, string fallback)
    {
        try
        {
            var current = ReadFirstExisting(keys, fallback);
            return string.IsNullOrWhiteSpace(current)
                ? fallback
                : NormalizeUrlOrFallback(current.Trim(), fallback);
        }
        catch
        {
            return fallback;
        }
    }

    private static string ReadPlainSetting(string[] keys, string fallback)
    {
        try
        {
            var current = ReadFirstExisting(keys, fallback);
            return string.IsNullOrWhiteSpace(current) ? fallback : current.Trim();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Store errors are ignored, so a failed write is silent and later reads return the old value
    /// or the fallback.
    /// </summary>
    private static void WriteSetting(string[] keys, string value)
    {
        try
        {
            foreach (var key in keys)
            {
                MelneToPlugin.Instance.Settings.SetString(key, value ?? string.Empty);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blank values count as missing. The fallback is returned only when every key is blank.
    /// </summary>
    private static string ReadFirstExisting(string[] keys, string fallback)
    {
        foreach (var key in keys)
        {
            var current = MelneToPlugin.Instance.Settings.GetString(key, string.Empty);
            if (!string.IsNullOrWhiteSpace(current))
            {
                return current;
            }
        }

        return fallback;
    }

    /// <summary>
    /// A value equal to DefaultServiceId, ignoring case, comes back in DefaultServiceId's exact
    /// casing. Any other value is returned trimmed.
    /// </summary>
    private static string NormalizeServiceId(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (!string.Equals(normalized, DefaultServiceId, StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        return DefaultServiceId;
    }

    private static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return string.Empty;
        }

        var cipher = Convert.FromBase64String(protectedValue);
        // CurrentUser scope means only the same Windows user account can decrypt, and no extra
        // entropy is used. Corrupt data throws here, and GetSession turns that into null.
        var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain).Trim();
    }

    private static CalsavexCloudSession? TryReadSharedSessionFile()
    {
        var dto = ReadSessionDto();
        if (dto is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(dto.AccessTokenProtected))
        {
            return null;
        }

        var accessToken = Unprotect(dto.AccessTokenProtected);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        var refreshToken = string.IsNullOrWhiteSpace(dto.RefreshTokenProtected)
            ? string.Empty
            : Unprotect(dto.RefreshTokenProtected);

        // A missing expiry becomes ten minutes from now, so the session is kept but short-lived.
        var expiresAt = dto.ExpiresAtUtc > DateTimeOffset.MinValue
            ? dto.ExpiresAtUtc
            : DateTimeOffset.UtcNow.AddMinutes(10);

        return new CalsavexCloudSession(
            accessToken,
            refreshToken,
            expiresAt,
            dto.Email ?? string.Empty,
            dto.DisplayName ?? string.Empty,
            dto.AvatarUrl ?? string.Empty);
    }

    private static SharedSessionDto? ReadSessionDto()
    {
        if (!File.Exists(SharedSessionFilePath))
        {
            return null;
        }

        var raw = File.ReadAllText(SharedSessionFilePath, Encoding.UTF8);
        // Uses default serializer options, so property names must match SharedSessionDto exactly.
        // A JSON literal null yields null.
        var dto = JsonSerializer.Deserialize<SharedSessionDto>(raw);
        return dto;
    }

    /// <summary>
    /// Mirrors the session file's JSON. The token fields hold base64 text of DPAPI-protected UTF-8
    /// strings.
    /// </summary>
    private sealed class SharedSessionDto
    {
        public string AccessTokenProtected { get; set; } = string.Empty;
        public string RefreshTokenProtected { get; set; } = string.Empty;
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public string? AvatarUrl { get; set; }
        public DateTimeOffset LastInteractiveSignInAtUtc { get; set; }
        public DateTimeOffset LastValidationAtUtc { get; set; }
        public DateTimeOffset LastLocalValidationAtUtc { get; set; }
        public bool LastValidatedWithServer { get; set; }
    }
}

/*
 * Keeps a stored cloud session usable and uses it to call the cloud API. Each public method loads
 * the config and gets the stored session. It renews the access token when that token is within two
 * minutes of expiry, then passes the token to the API client. Renewal is serialized across all
 * instances by one static gate and rechecks the stored session once the gate is held. New tokens
 * are written, encrypted for the current Windows user, to a JSON file under the application data
 * folder before the session is read back from the settings store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace MelneTo.Core.Services.Cloud;

internal sealed class CalsavexCloudLicenseService
{
    /// <summary>
    /// Static, so every instance shares it. A count of one lets only one refresh run at a time in
    /// the process.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private readonly string? _serviceIdOverride;
    private readonly CalsavexCloudApiClient _apiClient = new();

    public CalsavexCloudLicenseService(string? serviceIdOverride = null)
    {
        // Blank or whitespace-only overrides become null, so GetConfig receives null rather than
        // an empty id. Other values are trimmed.
        _serviceIdOverride = string.IsNullOrWhiteSpace(serviceIdOverride) ? null : serviceIdOverride.Trim();
    }

    /// <summary>
    /// Throws unless the service list holds an entry matching the configured id that is licensed
    /// and has status "active". Only then is activation called, and the service it returns, not the
    /// listed one, is paired with the session.
    /// </summary>
    public async Task<(CalsavexCloudSession Session, CalsavexCloudMyService Service)> EnsureAuthorizedServiceAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = CalsavexCloudSettingsService.GetSession()
            ?? throw new InvalidOperationException("No hay sesion activa en Calsavex Cloud.");

        session = await EnsureFreshAccessTokenAsync(config, session, cancellationToken).ConfigureAwait(false);
        var services = await _apiClient.GetMyServicesAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        // Matching ignores case, so "Abc" and "abc" select the same entry. With duplicates the
        // first one wins.
        var currentService = services.FirstOrDefault(x => string.Equals(x.ServiceId, config.ServiceId, StringComparison.OrdinalIgnoreCase));
        if (currentService is null || !currentService.License.Licensed || !string.Equals(currentService.License.LicenseStatus, "active", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Tu cuenta no tiene una licencia activa para el servicio '{config.ServiceId}'.");

        currentService = await _apiClient.ActivateServiceLicenseAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        return (session, currentService);
    }

    public async Task<MelneTo.Models.CloudEntitlements> ResolveEntitlementsAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var capabilities = await _apiClient.GetCapabilitiesAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        // Entitlements come from the capabilities response as mapped by the authorization service.
        return MelneTo.Services.CalsavexCloudAuthorizationService.MapCapabilities(capabilities);
    }

    public async Task<CalsavexCloudCreditSummary> GetCreditSummaryAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.GetCreditSummaryAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CalsavexCloudGalleryAsset>> GetGalleryAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.GetMyGalleryAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> DownloadGalleryImageAsync(string imageUrl, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.DownloadGalleryImageAsync(config, imageUrl, session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the read-only calls. It throws when no session is stored and otherwise returns it,
    /// renewed if needed.
    /// </summary>
    private async Task<CalsavexCloudSession> EnsureSessionAsync(CalsavexCloudConfig config, CancellationToken cancellationToken)
    {
        var session = CalsavexCloudSettingsService.GetSession()
            ?? throw new InvalidOperationException("No hay sesion activa en Calsavex Cloud.");
        return await EnsureFreshAccessTokenAsync(config, session, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CalsavexCloudSession> EnsureFreshAccessTokenAsync(CalsavexCloudConfig config, CalsavexCloudSession session, CancellationToken cancellationToken)
    {
        // The two-minute margin means a token with 90 seconds left is renewed, while one with 3
        // minutes left is returned unchanged.
        if (session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
            return session;

        if (string.IsNullOrWhiteSpace(session.RefreshToken))
            throw new InvalidOperationException("La sesion cloud expiro y no existe refresh token.");

        var gateTaken = false;
        try
        {
            // Waits at most ten seconds, and a timeout throws rather than proceeding unlocked. If
            // cancellation throws here, gateTaken stays false, so the finally block skips Release.
            gateTaken = await RefreshGate.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            if (!gateTaken)
                throw new InvalidOperationException("No se pudo obtener lock de refresco de sesion cloud.");

            // Another caller may have renewed the session while this one waited. Rereading the
            // store returns that result instead of refreshing a second time.
            var latest = CalsavexCloudSettingsService.GetSession();
            if (latest is not null && latest.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
                return latest;

            var tokens = await _apiClient.RefreshAsync(config, session.RefreshToken, cancellationToken).ConfigureAwait(false);
            var refreshed = new CalsavexCloudSession(
                tokens.AccessToken,
                tokens.RefreshToken,
                DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, tokens.ExpiresInSeconds)),
                session.Email,
                session.DisplayName,
                session.AvatarUrl);
            PersistSharedSession(refreshed);
            // Returns the session as the settings store now reports it rather than the local
            // object. A null result throws.
            return CalsavexCloudSettingsService.GetSession()
                ?? throw new InvalidOperationException("No se pudo persistir la sesion cloud.");
        }
        finally
        {
            // Releases only when the wait succeeded. Otherwise the count would exceed its maximum
            // of one and SemaphoreSlim would throw SemaphoreFullException.
            if (gateTaken)
                RefreshGate.Release();
        }
    }

    /// <summary>
    /// Overwrites the whole file on each call. All three timestamps get the current time, and
    /// rememberSession is written as true.
    /// </summary>
    private static void PersistSharedSession(CalsavexCloudSession session)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsavexCloudLogin");
        var path = Path.Combine(dir, "session.v1.json");
        Directory.CreateDirectory(dir);

        var protectedAccess = Protect(session.AccessToken);
        var protectedRefresh = Protect(session.RefreshToken);

        var existing = CalsavexCloudSettingsService.GetSession();
        var payload = new
        {
            AccessTokenProtected = protectedAccess,
            RefreshTokenProtected = protectedRefresh,
            ExpiresAtUtc = session.AccessTokenExpiresAtUtc,
            Email = session.Email,
            DisplayName = session.DisplayName,
            AvatarUrl = session.AvatarUrl,
            createdAtUtc = DateTimeOffset.UtcNow,
            lastLoginAtUtc = DateTimeOffset.UtcNow,
            updatedAtUtc = DateTimeOffset.UtcNow,
            rememberSession = true
        };

        // Property names are written as declared, so the file mixes PascalCase keys with camelCase
        // ones.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json, Encoding.UTF8);
    }

    /// <summary>
    /// Empty or whitespace input yields an empty string. Other text is trimmed, encrypted with
    /// DPAPI in current-user scope with no extra entropy, and base64-encoded, so it can be
    /// decrypted only through DPAPI under the same user account.
    /// </summary>
    private static string Protect(string plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
            return string.Empty;

        var bytes = Encoding.UTF8.GetBytes(plainText.Trim());
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }
}

internal sealed record CalsavexCloudConfig(string ApiBaseUrl, string DashboardBaseUrl, string ServiceId, string DeviceId);

/// <summary>
/// AccessTokenExpiresAtUtc is the value the two-minute freshness checks compare against the current
/// UTC time.
/// </summary>
internal sealed record CalsavexCloudSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string Email,
    string DisplayName,
    string AvatarUrl);

internal sealed record CalsavexCloudAuthUser(string Id, string Email, string DisplayName);

internal sealed record CalsavexCloudAuthResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresInSeconds,
    CalsavexCloudAuthUser User);

/// <summary>
/// The license is treated as usable only when Licensed is true and LicenseStatus equals "active"
/// ignoring case.
/// </summary>
internal sealed record CalsavexCloudServiceLicense(
    bool Licensed,
    string LicenseStatus,
    int? DeviceLimit,
    IReadOnlyList<string> ActiveDeviceIds);

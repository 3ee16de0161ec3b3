/*
 * Wraps a cloud HTTP API for token refresh, service listing and license activation for the
 * configured device, capabilities, credit summary, and gallery listing and image download. Most
 * public methods build a relative path and call GetAsync or PostAsync. These helpers combine it
 * with the base URL in BuildUri, add a trimmed bearer token when one is given, send through a
 * single shared static HttpClient, check the status with EnsureSuccess and deserialize the body.
 * Private DTO records are then mapped to the public types, with missing strings filled with
 * defaults. The image download builds its own request instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelneTo.Core.Services.Cloud;

internal sealed class CalsavexCloudApiClient
{
    /// <summary>
    /// Shared by every call and instance; tokens are set per HttpRequestMessage and never on
    /// DefaultRequestHeaders, so concurrent calls with different tokens do not mix headers.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the JsonPropertyName
    /// attributes on the DTOs take precedence, which is how snake_case fields such as refresh_token
    /// are bound.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Posts the trimmed refresh token with no bearer header. The refresh response carries no user
    /// data, so the user is filled with three empty strings. A null refreshToken fails at Trim
    /// before any request is sent.
    /// </summary>
    public async Task<CalsavexCloudAuthResponse> RefreshAsync(CalsavexCloudConfig config, string refreshToken, CancellationToken cancellationToken)
    {
        var dto = await PostAsync<RefreshRequest, RefreshResponseDto>(
            config.ApiBaseUrl,
            "/auth/refresh",
            new RefreshRequest(refreshToken.Trim()),
            null,
            cancellationToken);

        return new CalsavexCloudAuthResponse(
            dto.AccessToken,
            dto.RefreshToken,
            dto.ExpiresIn,
            new CalsavexCloudAuthUser(string.Empty, string.Empty, string.Empty));
    }

    public Task<IReadOnlyList<CalsavexCloudMyService>> GetMyServicesAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetMyServicesCompatAsync(config, accessToken, cancellationToken);

    /// <summary>
    /// The service id is escaped so it stays a single path segment; for example "a/b" becomes
    /// "a%2Fb". The device id travels in the JSON body, and the reply goes through the same
    /// MapService as the list, but a blank resolved id is not filtered out here.
    /// </summary>
    public async Task<CalsavexCloudMyService> ActivateServiceLicenseAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var serviceId = Uri.EscapeDataString(config.ServiceId);
        var dto = await PostAsync<ActivateServiceLicenseRequest, MyServiceCompatDto>(
            config.ApiBaseUrl,
            $"/me/services/{serviceId}/license/activate",
            new ActivateServiceLicenseRequest(config.DeviceId),
            accessToken,
            cancellationToken).ConfigureAwait(false);
        return MapService(dto);
    }

    /// <summary>
    /// The response is bound directly to the public type, with no DTO or defaults in between.
    /// </summary>
    public Task<CalsavexCloudCapabilities> GetCapabilitiesAsync(CalsavexCloudConfig config, string accessToken, CancellationToken cancellationToken)
        => GetAsync<CalsavexCloudCapabilities>(config.ApiBaseUrl, "/me/capabilities", accessToken, cancellationToken);

    /// <summary>
    /// The final argument records when the client fetched the summary, taken from the local UTC
    /// clock, not a server value. The nullable pack fields pass through unchanged.
    /// </summary>
    public async Task<CalsavexCloudCreditSummary> GetCreditSummaryAsync(CalsavexCloudConfig config, string accessToken, CancellationToken cancellationToken)
    {
        var dto = await GetAsync<CreditSummaryDto>(config.ApiBaseUrl, "/billing/credits/summary", accessToken, cancellationToken).ConfigureAwait(false);
        return new CalsavexCloudCreditSummary(
            dto.CurrentCredits,
            dto.MonthlyConsumption,
            dto.MonthlyLimit,
            dto.LastRechargeDate,
            dto.PackId,
            dto.PackLabel,
            dto.PackCredits,
            dto.PackConsumed,
            dto.PackRemaining,
            dto.PackStatus,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Null strings become empty, except visibility, which becomes "private". A JSON null body
    /// throws in GetAsync, and an empty array gives an empty result. ToArray makes the mapping run
    /// once.
    /// </summary>
    public async Task<IReadOnlyList<CalsavexCloudGalleryAsset>> GetMyGalleryAsync(CalsavexCloudConfig config, string accessToken, CancellationToken cancellationToken)
    {
        var payload = await GetAsync<IReadOnlyList<GalleryAssetDto>>(config.ApiBaseUrl, "/me/gallery", accessToken, cancellationToken).ConfigureAwait(false);
        return payload.Select(item => new CalsavexCloudGalleryAsset(
            item.Id ?? string.Empty,
            item.Title ?? string.Empty,
            item.Prompt ?? string.Empty,
            item.Model ?? string.Empty,
            item.Width,
            item.Height,
            item.CreditsUsed,
            item.Visibility ?? "private",
            item.ImageUrl ?? string.Empty,
            item.CreatedAt
        )).ToArray();
    }

    public async Task<byte[]> DownloadGalleryImageAsync(CalsavexCloudConfig config, string imageUrl, string accessToken, CancellationToken cancellationToken)
    {
        // A relative imageUrl is resolved against the scheme, host and port of ApiBaseUrl only, so any
        // path in the base URL is dropped; an absolute imageUrl is used as given.
        var imageUri = Uri.TryCreate(imageUrl, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(new Uri(new Uri(config.ApiBaseUrl).GetLeftPart(UriPartial.Authority), UriKind.Absolute), imageUrl);

        using var request = new HttpRequestMessage(HttpMethod.Get, imageUri);
        // The bearer token goes only to the API's own scheme, host and port, never to another
        // host that an absolute imageUrl names. Unlike GetAsync, it is neither trimmed nor
        // skipped when blank.
        if (Uri.Compare(imageUri, new Uri(config.ApiBaseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // EnsureSuccessStatusCode throws HttpRequestException without reading the body, unlike the
        // InvalidOperationException with the server's message that GetAsync and PostAsync raise.
        // The whole image is buffered in memory.
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Items keep their server order. Any item whose id resolves to blank in MapService, taking
    /// serviceId then id, is dropped, so the result can be shorter than the payload.
    /// </summary>
    private async Task<IReadOnlyList<CalsavexCloudMyService>> GetMyServicesCompatAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var payload = await GetAsync<IReadOnlyList<MyServiceCompatDto>>(config.ApiBaseUrl, "/me/services", accessToken, cancellationToken);
        var list = new List<CalsavexCloudMyService>();
        foreach (var item in payload)
        {
            var mapped = MapService(item);
            if (!string.IsNullOrWhiteSpace(mapped.ServiceId))
            {
                list.Add(mapped);
            }
        }

        return list;
    }

    /// <summary>
    /// The id prefers a non-blank serviceId and falls back to id. For example,
    /// {"id":"x","serviceId":" "} maps to "x". A missing license becomes an unlicensed one with
    /// status "none", a zero device limit and no devices. The device limit takes deviceLimit, or
    /// seatsTotal when that is null: deviceLimit null with seatsTotal 3 gives 3, and both null
    /// gives null. seatsUsed and the license's own serviceId are not read.
    /// </summary>
    private static CalsavexCloudMyService MapService(MyServiceCompatDto item)
    {
        var id = !string.IsNullOrWhiteSpace(item.ServiceId) ? item.ServiceId : item.Id ?? string.Empty;
        var license = item.License ?? new MyServiceLicenseCompatDto(id, false, "none", 0, Array.Empty<string>(), 0, 0);
        var serviceId = id;
        var name = item.Name ?? string.Empty;
        var version = item.Version;
        var licensed = license.Licensed;
        var status = license.LicenseStatus ?? string.Empty;
        var deviceLimit = license.DeviceLimit ?? license.SeatsTotal;
        return new CalsavexCloudMyService(
            serviceId,
            name,
            version,
            new CalsavexCloudServiceLicense(licensed, status, deviceLimit, license.ActiveDeviceIds ?? Array.Empty<string>()));
    }

    /// <summary>
    /// The body is read before EnsureSuccess so an error response can supply its message. A blank
    /// token sends no Authorization header. A body of "null" throws the InvalidOperationException
    /// below, while an empty or non-JSON success body throws JsonException from Deserialize.
    /// </summary>
    private static async Task<TResponse> GetAsync<TResponse>(
        string baseUrl,
        string relativeUrl,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(baseUrl, relativeUrl);
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        }

        using var res = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(res, body);
        return JsonSerializer.Deserialize<TResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("Respuesta cloud vacia o invalida.");
    }

    /// <summary>
    /// Same flow as GetAsync, plus the payload serialized with the shared options and sent as
    /// application/json in UTF-8. RefreshAsync passes a null token, so no header is added.
    /// </summary>
    private static async Task<TResponse> PostAsync<TRequest, TResponse>(
        string baseUrl,
        string relativeUrl,
        TRequest payload,
        string? bearerToken,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(baseUrl, relativeUrl);
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken.Trim());
        }

        var body = JsonSerializer.Serialize(payload, JsonOptions);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var content = await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(res, content);
        return JsonSerializer.Deserialize<TResponse>(content, JsonOptions)
            ?? throw new InvalidOperationException("Respuesta cloud vacia o invalida.");
    }

    /// <summary>
    /// Surrounding spaces and every trailing slash are removed from the base, and a leading slash
    /// is added to the relative path if it lacks one. For example, a base ending in "/api/ " with
    /// "me/x" gives ".../api/me/x". Unlike the image download, any path in the base is kept. A null
    /// or blank base throws before any request is made. The relative path is not escaped here, so
    /// callers escape their segments.
    /// </summary>
    private static Uri BuildUri(string baseUrl, string relativeUrl)
    {
        var normalizedBase = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalizedBase))
        {
            throw new InvalidOperationException("ApiBaseUrl no configurado.");
        }

        var normalizedRelative = relativeUrl.StartsWith("/", StringComparison.Ordinal) ? relativeUrl : "/" + relativeUrl;
        return new Uri(normalizedBase + normalizedRelative, UriKind.Absolute);
    }

    /// <summary>
    /// Any 2xx status returns at once, and every other status throws.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error text prefers error.message, then a top-level message, and otherwise falls back
        // to the status code and reason phrase, e.g. "Calsavex Cloud error 401 Unauthorized".
        var explicitError = ExtractErrorMessage(body);
        var message = string.IsNullOrWhiteSpace(explicitError)
            ? $"Calsavex Cloud error {(int)response.StatusCode} {response.ReasonPhrase}"
            : explicitError!;
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Returns null for any body it cannot use. This covers empty or non-JSON text, and a root that
    /// is not an object, where TryGetProperty throws into the catch. For example,
    /// {"error":{"message":"x"}} gives "x", while {"error":"x","message":"y"} gives "y" because
    /// error is not an object.
    /// </summary>
    private static string? ExtractErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                return message.GetString();
            }

            if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
            {
                return msg.GetString();
            }
        }
        catch
        {
            // ignore parse errors
        }

        return null;
    }
    /// <summary>
    /// Serialized as {"refresh_token": ...}, matching the snake_case form of the refresh response.
    /// </summary>
    private sealed record RefreshRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string RefreshToken);

    private sealed record ActivateServiceLicenseRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId);

    /// <summary>
    /// expires_in is bound as an int and passed to the auth response unchanged.
    /// </summary>
    private sealed record RefreshResponseDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("access_token")] string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>
    /// MapService accepts a null license and a null id, filling in defaults, so items without them
    /// still map.
    /// </summary>
    private sealed record MyServiceCompatDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("serviceId")] string? ServiceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("license")] MyServiceLicenseCompatDto License);

    /// <summary>
    /// seatsTotal serves only as the fallback for deviceLimit in MapService.
    /// </summary>
    private sealed record MyServiceLicenseCompatDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("serviceId")] string? ServiceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("licensed")] bool Licensed,
        [property: System.Text.Json.Serialization.JsonPropertyName("licenseStatus")] string? LicenseStatus,
        [property: System.Text.Json.Serialization.JsonPropertyName("deviceLimit")] int? DeviceLimit,
        [property: System.Text.Json.Serialization.JsonPropertyName("activeDeviceIds")] IReadOnlyList<string>? ActiveDeviceIds,
        [property: System.Text.Json.Serialization.JsonPropertyName("seatsTotal")] int? SeatsTotal,
        [property: System.Text.Json.Serialization.JsonPropertyName("seatsUsed")] int? SeatsUsed);

    /// <summary>
    /// The non-nullable numbers and date take their default values when the JSON omits them, and
    /// the pack fields stay null.
    /// </summary>
    private sealed record CreditSummaryDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("currentCredits")] int CurrentCredits,
        [property: System.Text.Json.Serialization.JsonPropertyName("monthlyConsumption")] int MonthlyConsumption,
        [property: System.Text.Json.Serialization.JsonPropertyName("monthlyLimit")] int MonthlyLimit,
        [property: System.Text.Json.Serialization.JsonPropertyName("lastRechargeDate")] DateTimeOffset LastRechargeDate,
        [property: System.Text.Json.Serialization.JsonPropertyName("packId")] string? PackId,
        [property: System.Text.Json.Serialization.JsonPropertyName("packLabel")] string? PackLabel,
        [property: System.Text.Json.Serialization.JsonPropertyName("packCredits")] int? PackCredits,
        [property: System.Text.Json.Serialization.JsonPropertyName("packConsumed")] int? PackConsumed,
        [property: System.Text.Json.Serialization.JsonPropertyName("packRemaining")] int? PackRemaining,
        [property: System.Text.Json.Serialization.JsonPropertyName("packStatus")] string? PackStatus);

    /// <summary>
    /// The string fields are checked for null in GetMyGalleryAsync, so omitted values become empty
    /// strings or "private".
    /// </summary>
    private sealed record GalleryAssetDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("title")] string Title,
        [property: System.Text.Json.Serialization.JsonPropertyName("prompt")] string Prompt,
        [property: System.Text.Json.Serialization.JsonPropertyName("model")] string Model,
        [property: System.Text.Json.Serialization.JsonPropertyName("width")] int Width,
        [property: System.Text.Json.Serialization.JsonPropertyName("height")] int Height,
        [property: System.Text.Json.Serialization.JsonPropertyName("creditsUsed")] int CreditsUsed,
        [property: System.Text.Json.Serialization.JsonPropertyName("visibility")] string Visibility,
        [property: System.Text.Json.Serialization.JsonPropertyName("imageUrl")] string ImageUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
}

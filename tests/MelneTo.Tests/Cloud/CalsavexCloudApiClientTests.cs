/*
 * Runs the cloud API client against a LocalCloudServer on a loopback port. Each test maps one path
 * to a fixed status and body, calls one client method with a config from Config, and checks the
 * returned model and the single recorded request. Together the tests fix how the base URL and
 * token are trimmed and joined, how sparse JSON replies get defaults, which requests carry the
 * bearer token, and how error replies become exception messages. xUnit builds a new class instance
 * for each test, so each test gets its own client.
 */
using MelneTo.Core.Services.Cloud;
using Xunit;

namespace MelneTo.Tests.Cloud;

/// <summary>
/// The cloud API client against a local listener; the access token is a placeholder string the
/// listener only echoes back, no session is involved.
/// </summary>
public sealed class CalsavexCloudApiClientTests
{
    private const string Token = "test-access";
    private readonly CalsavexCloudApiClient _client = new();

    /// <summary>
    /// The positional arguments are API base URL, dashboard URL, service id and device id. The
    /// device id "rhino-win-test" is the value the activation test expects in the request body.
    /// </summary>
    private static CalsavexCloudConfig Config(string baseUrl, string serviceId = "melneto")
        => new(baseUrl, "http://127.0.0.1", serviceId, "rhino-win-test");

    [Fact]
    public async Task GetMyServices_SendsTrimmedBearerToBaseUrlPath()
    {
        using var server = new LocalCloudServer().Map("/api/me/services", 200, "[]");

        // The base URL ends in "/api " and the token has spaces around it. The request must still
        // reach /api/me/services with "Bearer test-access", so the client trims both and appends
        // the route to the base path instead of replacing it.
        var services = await _client.GetMyServicesAsync(Config(server.BaseUrl + "/api/ "), $" {Token} ", default);

        Assert.Empty(services);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("GET", "/api/me/services", $"Bearer {Token}"), (request.Method, request.Path, request.Authorization));
    }

    [Fact]
    public async Task GetMyServices_MapsIdFallbackLicenceDefaultsAndDropsBlankIds()
    {
        // The four entries cover four cases: both id and serviceId set; only id, with a licence
        // that lacks deviceLimit; no licence at all; and a blank id with an empty serviceId.
        using var server = new LocalCloudServer().Map("/me/services", 200, """
            [
              { "id": "ignored", "serviceId": "melneto", "name": "MelneTo", "version": "1.2",
                "license": { "licensed": true, "licenseStatus": "active", "deviceLimit": 5, "seatsTotal": 3, "activeDeviceIds": ["d1"] } },
              { "id": "other", "license": { "licensed": true, "licenseStatus": "active", "seatsTotal": 2 } },
              { "id": "legacy", "name": "Legacy" },
              { "id": " ", "serviceId": "" }
            ]
            """);

        var services = await _client.GetMyServicesAsync(Config(server.BaseUrl), Token, default);

        // serviceId wins over id when present, so "ignored" never appears. id is the fallback, and
        // the entry where both are blank is dropped, leaving three of the four.
        Assert.Equal(new[] { "melneto", "other", "legacy" }, services.Select(s => s.ServiceId));
        Assert.Equal((true, "active", (int?)5, "d1"), (services[0].License.Licensed, services[0].License.LicenseStatus, services[0].License.DeviceLimit, services[0].License.ActiveDeviceIds.Single()));
        // With no deviceLimit in the reply, the limit comes from seatsTotal, here 2.
        Assert.Equal(2, services[1].License.DeviceLimit);
        Assert.Empty(services[1].License.ActiveDeviceIds);
        // A service without a licence object maps to unlicensed with status "none", and its device
        // list is empty rather than null.
        Assert.Equal((false, "none"), (services[2].License.Licensed, services[2].License.LicenseStatus));
        Assert.Empty(services[2].License.ActiveDeviceIds);
    }

    [Fact]
    public async Task ActivateServiceLicense_PostsDeviceIdToEscapedServicePath()
    {
        // The route is mapped in escaped form because LocalCloudServer matches the raw path. The
        // service id "mel neto" must therefore reach the server percent-escaped.
        using var server = new LocalCloudServer().Map("/me/services/mel%20neto/license/activate", 200,
            """{ "serviceId": "mel neto", "license": { "licensed": true, "licenseStatus": "active" } }""");

        var service = await _client.ActivateServiceLicenseAsync(Config(server.BaseUrl, "mel neto"), Token, default);

        Assert.Equal(("mel neto", true), (service.ServiceId, service.License.Licensed));
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", $"Bearer {Token}"), (request.Method, request.Authorization));
        // The body is compact camelCase JSON holding only the device id; the service id travels in
        // the path.
        Assert.Equal("""{"deviceId":"rhino-win-test"}""", request.Body);
    }

    [Fact]
    public async Task Refresh_SendsSnakeCaseBodyWithoutBearerAndReadsSnakeCaseReply()
    {
        using var server = new LocalCloudServer().Map("/auth/refresh", 200,
            """{ "access_token": "new-access", "refresh_token": "new-refresh", "expires_in": 900 }""");

        var reply = await _client.RefreshAsync(Config(server.BaseUrl), " old-refresh ", default);

        Assert.Equal(("new-access", "new-refresh", 900), (reply.AccessToken, reply.RefreshToken, reply.ExpiresInSeconds));
        var request = Assert.Single(server.Requests);
        // The refresh call sends no Authorization header at all. The refresh token, trimmed of its
        // spaces, goes only in the snake_case body.
        Assert.Null(request.Authorization);
        Assert.Equal("""{"refresh_token":"old-refresh"}""", request.Body);
    }

    [Fact]
    public async Task GetMyGallery_FillsMissingTextAndDefaultsVisibilityToPrivate()
    {
        using var server = new LocalCloudServer().Map("/me/gallery", 200, """
            [ { "id": "g1", "title": "Casa", "width": 1536, "height": 1024, "creditsUsed": 4, "visibility": "public", "imageUrl": "/files/g1.png" },
              { "id": "g2" } ]
            """);

        var items = await _client.GetMyGalleryAsync(Config(server.BaseUrl), Token, default);

        Assert.Equal(("Casa", 1536, "public", "/files/g1.png"), (items[0].Title, items[0].Width, items[0].Visibility, items[0].ImageUrl));
        // An item with only an id comes back with empty strings instead of nulls, and its
        // visibility defaults to "private".
        Assert.Equal(("g2", "", "", "", "private", ""), (items[1].Id, items[1].Title, items[1].Prompt, items[1].Model, items[1].Visibility, items[1].ImageUrl));
    }

    [Fact]
    public async Task DownloadGalleryImage_ResolvesRelativeUrlAgainstHostOnly_AndSendsTheTokenToNoOtherHost()
    {
        // Two servers are used: this one holds the image, and the second stands for a different
        // host, on another port.
        using var server = new LocalCloudServer().Map("/files/g1.png", 200, "PNGDATA", "image/png");
        using var otherHost = new LocalCloudServer().Map("/g1.png", 200, "CDN", "image/png");

        // No leading slash: off Windows Uri reads "/files/..." as an absolute file: URI.
        var bytes = await _client.DownloadGalleryImageAsync(Config(server.BaseUrl + "/api"), "files/g1.png", Token, default);

        // The relative URL is resolved against scheme, host and port only, so the base's "/api"
        // path is dropped and the request goes to /files/g1.png.
        Assert.Equal("PNGDATA"u8.ToArray(), bytes);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("/files/g1.png", $"Bearer {Token}"), (request.Path, request.Authorization));
        // The unmapped path gets a 404 from LocalCloudServer, and the client surfaces it as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.DownloadGalleryImageAsync(Config(server.BaseUrl), server.BaseUrl + "/files/missing.png", Token, default));

        // The absolute URL on the other host is fetched, and the recorded request shows that no
        // Authorization header was sent there.
        Assert.Equal("CDN"u8.ToArray(), await _client.DownloadGalleryImageAsync(Config(server.BaseUrl), otherHost.BaseUrl + "/g1.png", Token, default));
        Assert.Null(Assert.Single(otherHost.Requests).Authorization);
    }

    [Theory]
    [InlineData("""{ "error": { "message": "Token caducado" }, "message": "otro" }""", "Token caducado")]
    [InlineData("""{ "error": "plain", "message": "Sin licencia" }""", "Sin licencia")]
    [InlineData("<html>denied</html>", "Calsavex Cloud error 403 Forbidden")]
    public async Task ErrorReply_TakesErrorMessageThenMessageThenStatusLine(string body, string expected)
    {
        // All three cases answer 403 and differ only in the body. The message precedence is:
        // error.message when error is an object, then the top-level message, then a status line
        // built from the code and reason phrase when the body is not JSON.
        using var server = new LocalCloudServer().Map("/me/capabilities", 403, body);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetCapabilitiesAsync(Config(server.BaseUrl), Token, default));

        Assert.Equal(expected, error.Message);
    }

    [Fact]
    public async Task BlankBaseUrl_FailsBeforeAnyRequest()
    {
        // " / " trims to an empty base URL, and the client throws before sending anything, so this
        // test needs no server.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetCreditSummaryAsync(Config(" / "), Token, default));

        Assert.Equal("ApiBaseUrl no configurado.", error.Message);
    }
}

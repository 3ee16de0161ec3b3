namespace MelneTo.Models;

/// <summary>
/// One stored API credential, edited in the API settings grid. A blank Endpoint means the
/// service's default address.
/// </summary>
public sealed class ApiCredentialRow
{
    public string Service { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
}

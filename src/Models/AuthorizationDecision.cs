namespace MelneTo.Models;

/// <summary>
/// Result of an authorization check: allowed, or denied with a code (for example
/// "LIMIT_RESOLUTION_EXCEEDED") and a message for the user.
/// </summary>
public sealed class AuthorizationDecision
{
    private AuthorizationDecision(bool isAllowed, string code, string message)
    {
        IsAllowed = isAllowed;
        Code = code;
        Message = message;
    }

    public bool IsAllowed { get; }
    public string Code { get; }
    public string Message { get; }

    public static AuthorizationDecision Allow() => new(true, string.Empty, string.Empty);

    public static AuthorizationDecision Deny(string code, string message)
        => new(false, code ?? string.Empty, message ?? string.Empty);
}

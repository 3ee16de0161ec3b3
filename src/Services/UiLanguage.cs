namespace MelneTo.Services;

/// <summary>
/// Interface language mode.
/// </summary>
public enum UiLanguage
{
    /// <summary>
    /// Auto comes first, so it is the default value 0.
    /// </summary>
    Auto,
    Spanish,
    English,
    Chinese,
}

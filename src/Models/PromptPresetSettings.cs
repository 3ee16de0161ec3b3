namespace MelneTo.Models;

/// <summary>
/// Scene presets added to the compiled prompt. Values are lower-case; the first value of each list
/// is the default.
/// </summary>
public sealed class PromptPresetSettings
{
    private static readonly string[] SubjectTypes = { "building", "object", "interior", "urban" };
    private static readonly string[] EnvironmentTypes = { "real", "studio", "landscape", "street" };
    private static readonly string[] TimesOfDay = { "day", "sunrise", "sunset", "night" };
    private static readonly string[] Seasons = { "summer", "autumn", "winter", "spring" };
    private static readonly string[] Climates = { "clear", "cloudy", "rain", "snow", "fog" };

    public string SubjectType { get; set; } = SubjectTypes[0];
    public string EnvironmentType { get; set; } = EnvironmentTypes[0];
    public string TimeOfDay { get; set; } = TimesOfDay[0];
    public string Season { get; set; } = Seasons[0];
    public string Climate { get; set; } = Climates[0];
    public bool IncludeLocation { get; set; }

    public static PromptPresetSettings CreateDefault() => new();

    /// <summary>
    /// Returns a new copy with each value trimmed and lower-cased; a value outside its list becomes
    /// the list's default. IncludeLocation is copied as is.
    /// </summary>
    public PromptPresetSettings Normalize()
    {
        return new PromptPresetSettings
        {
            SubjectType = NormalizeValue(SubjectType, SubjectTypes),
            EnvironmentType = NormalizeValue(EnvironmentType, EnvironmentTypes),
            TimeOfDay = NormalizeValue(TimeOfDay, TimesOfDay),
            Season = NormalizeValue(Season, Seasons),
            Climate = NormalizeValue(Climate, Climates),
            IncludeLocation = IncludeLocation
        };
    }

    private static string NormalizeValue(string? value, string[] allowed)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return Array.IndexOf(allowed, normalized) >= 0 ? normalized : allowed[0];
    }
}

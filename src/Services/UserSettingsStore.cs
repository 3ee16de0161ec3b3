/*
 * Persists plugin preferences as strings and integers in the plugin's settings store, using JSON
 * for the structured settings. Each setting has a current key and a legacy key; reads return the
 * first non-blank value in array order, and writes set every key. Credentials, engine names and
 * URLs are normalised on both load and save, and unreadable or missing data falls back to
 * defaults. Some loaders write the normalised or default value back, so calling a Load method can
 * change stored settings. All access goes through MelneToPlugin.Instance.Settings, so the plugin
 * instance must exist before any member is called.
 */
using System.Collections.Generic;
using System.Text.Json;
using MelneTo.Models;

namespace MelneTo.Services;

public static class UserSettingsStore
{
    /// <summary>
    /// Each key array lists the current key first and the legacy key second. The order matters
    /// because ReadFirstString returns the first key with a non-blank value.
    /// </summary>
    private static readonly string[] ApiCredentialsKeys = new[]
    {
        "MelneTo.ApiCredentials",
        "CalsavexRhinoIA.ApiCredentials",
    };

    private static readonly string[] PreferredEngineKeys = new[]
    {
        "MelneTo.PreferredEngine",
        "CalsavexRhinoIA.PreferredEngine",
    };

    private static readonly string[] PreferredModelPrefixes = new[]
    {
        "MelneTo.PreferredModel.",
        "CalsavexRhinoIA.PreferredModel.",
    };

    private static readonly string[] UsageDisplaySettingsKeys = new[]
    {
        "MelneTo.UsageDisplaySettings",
        "CalsavexRhinoIA.UsageDisplaySettings",
    };

    private static readonly string[] CaptureStyleSettingsKeys = new[]
    {
        "MelneTo.CaptureStyleSettings",
        "CalsavexRhinoIA.CaptureStyleSettings",
    };

    private static readonly string[] CaptureResolutionSettingsKeys = new[]
    {
        "MelneTo.CaptureResolutionSettings",
        "CalsavexRhinoIA.CaptureResolutionSettings",
    };

    /// <summary>
    /// Stored alongside the style JSON; LoadCaptureStyleSettings checks it against
    /// CurrentCaptureStyleSettingsVersion before reading the JSON.
    /// </summary>
    private static readonly string[] CaptureStyleSettingsVersionKeys = new[]
    {
        "MelneTo.CaptureStyleSettings.Version",
        "CalsavexRhinoIA.CaptureStyleSettings.Version",
    };

    private static readonly string[] CloudDashboardUrlKeys = new[]
    {
        "MelneTo.CloudDashboardUrl",
        "CalsavexRhinoIA.CloudDashboardUrl",
    };

    private static readonly string[] UiLanguageKeys = new[]
    {
        "MelneTo.UiLanguage",
        "CalsavexRhinoIA.UiLanguage",
    };

    /// <summary>
    /// NormalizeEngine maps the three OpenAI spellings to EngineOpenAiPersonal, and every other
    /// input to EngineCalsavexCloud. Credential rows are still saved under LegacyEngineOpenAi.
    /// </summary>
    private const string EngineCalsavexCloud = "Calsavex Cloud";
    private const string EngineOpenAiPersonal = "OpenAI API";
    private const string LegacyEngineOpenAi = "OpenAI";
    private const string LegacyEngineOpenAiPersonal = "OpenAI personal";
    /// <summary>
    /// Any stored version other than this one, including a missing value that reads as 0, makes
    /// LoadCaptureStyleSettings discard the stored style JSON and save defaults.
    /// </summary>
    private const int CurrentCaptureStyleSettingsVersion = 4;

    public static List<ApiCredentialRow> LoadApiCredentials()
    {
        // An empty fallback sends a missing value to the blank check below, which returns the
        // default row.
        var raw = ReadFirstString(ApiCredentialsKeys, string.Empty);

        if (string.IsNullOrWhiteSpace(raw))
            return CreateDefaultRows();

        try
        {
            var rows = JsonSerializer.Deserialize<List<ApiCredentialRow>>(raw);
            // A JSON literal null deserialises to a null list without throwing, so it is handled
            // here together with an empty array.
            if (rows == null || rows.Count == 0)
                return CreateDefaultRows();

            // Whatever rows were stored, the caller always receives a single reshaped row.
            return EnsureRequiredServices(rows);
        }
        catch
        {
            return CreateDefaultRows();
        }
    }

    public static void SaveApiCredentials(IEnumerable<ApiCredentialRow> rows)
    {
        // The rows are copied so that EnsureRequiredServices works on fresh objects and never
        // touches the caller's instances.
        var copy = new List<ApiCredentialRow>();
        foreach (var row in rows)
        {
            copy.Add(new ApiCredentialRow
            {
                Service = row.Service,
                ApiKey = row.ApiKey,
                Endpoint = row.Endpoint
            });
        }

        // After reshaping, the stored JSON always holds a one-element array, so any extra rows
        // passed in are dropped.
        var json = JsonSerializer.Serialize(
            EnsureRequiredServices(copy),
            new JsonSerializerOptions { WriteIndented = false });

        WriteString(ApiCredentialsKeys, json);
    }

    public static string LoadPreferredEngine()
    {
        var engine = ReadFirstString(PreferredEngineKeys, EngineCalsavexCloud);
        return NormalizeEngine(engine);
    }

    public static void SavePreferredEngine(string engine)
    {
        WriteString(PreferredEngineKeys, NormalizeEngine(engine));
    }

    public static string LoadPreferredModel(string engine)
    {
        var normalizedEngine = NormalizeEngine(engine);
        // The key suffix uses the normalised engine, e.g. "OpenAI personal" reads
        // "MelneTo.PreferredModel.OpenAI API".
        var key = PreferredModelPrefixes[0] + normalizedEngine;
        var legacyKey = PreferredModelPrefixes[1] + normalizedEngine;
        // Only the cloud engine has a built-in model fallback. For the other engine a missing
        // model returns an empty string.
        var fallback = string.Equals(normalizedEngine, EngineCalsavexCloud, System.StringComparison.OrdinalIgnoreCase)
            ? "gpt-image-1.5"
            : string.Empty;

        // Both keys are built from the same normalised engine, so the current and legacy entries
        // always refer to the same engine.
        var model = ReadFirstString(new[] { key, legacyKey }, string.Empty);

        if (!string.IsNullOrWhiteSpace(model))
            return model;

        return fallback;
    }

    public static void SavePreferredModel(string engine, string model)
    {
        var normalizedEngine = NormalizeEngine(engine);
        // A null model is stored as an empty string. On the next load this counts as missing and
        // falls back to the default model.
        WriteString(new[] { PreferredModelPrefixes[0] + normalizedEngine, PreferredModelPrefixes[1] + normalizedEngine }, model ?? string.Empty);
    }

    public static UsageDisplaySettings LoadUsageDisplaySettings()
    {
        var raw = ReadFirstString(UsageDisplaySettingsKeys, string.Empty);

        if (string.IsNullOrWhiteSpace(raw))
            return UsageDisplaySettings.CreateDefault();

        try
        {
            // A JSON literal null makes Deserialize return null, and the ?? then supplies
            // defaults. Any parse exception is caught below.
            return JsonSerializer.Deserialize<UsageDisplaySettings>(raw)?.Normalize()
                   ?? UsageDisplaySettings.CreateDefault();
        }
        catch
        {
            return UsageDisplaySettings.CreateDefault();
        }
    }

    public static void SaveUsageDisplaySettings(UsageDisplaySettings settings)
    {
        // Normalize runs before saving, so the stored JSON is already normalised when it is loaded
        // back.
        var copy = (settings ?? UsageDisplaySettings.CreateDefault()).Normalize();
        var json = JsonSerializer.Serialize(copy, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        WriteString(UsageDisplaySettingsKeys, json);
    }

    public static CaptureResolutionSettings LoadCaptureResolutionSettings()
    {
        var raw = ReadFirstString(CaptureResolutionSettingsKeys, string.Empty);

        if (string.IsNullOrWhiteSpace(raw))
            return CaptureResolutionSettings.CreateDefault();

        try
        {
            return JsonSerializer.Deserialize<CaptureResolutionSettings>(raw)?.Normalize()
                   ?? CaptureResolutionSettings.CreateDefault();
        }
        catch
        {
            return CaptureResolutionSettings.CreateDefault();
        }
    }

    public static void SaveCaptureResolutionSettings(CaptureResolutionSettings settings)
    {
        var copy = (settings ?? CaptureResolutionSettings.CreateDefault()).Normalize();
        var json = JsonSerializer.Serialize(copy, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        WriteString(CaptureResolutionSettingsKeys, json);
    }

    public static CaptureStyleSettings LoadCaptureStyleSettings()
    {
        // ReadFirstInt returns 0 when neither version key has a value, which forces the reset path
        // on first run.
        var version = ReadFirstInt(CaptureStyleSettingsVersionKeys, 0);
        if (version != CurrentCaptureStyleSettingsVersion)
        {
            var defaults = CaptureStyleSettings.CreateDefault().Normalize();
            // The defaults are written back together with the current version, so the next load
            // skips this branch.
            SaveCaptureStyleSettings(defaults);
            return defaults;
        }

        var raw = ReadFirstString(CaptureStyleSettingsKeys, string.Empty);

        if (string.IsNullOrWhiteSpace(raw))
        {
            var defaults = CaptureStyleSettings.CreateDefault().Normalize();
            SaveCaptureStyleSettings(defaults);
            return defaults;
        }

        try
        {
            // When the JSON is the literal null, this returns non-normalised defaults and does not
            // save them, unlike the other fallback paths.
            return JsonSerializer.Deserialize<CaptureStyleSettings>(raw)?.Normalize()
                   ?? CaptureStyleSettings.CreateDefault();
        }
        catch
        {
            var defaults = CaptureStyleSettings.CreateDefault().Normalize();
            SaveCaptureStyleSettings(defaults);
            return defaults;
        }
    }

    public static void SaveCaptureStyleSettings(CaptureStyleSettings settings)
    {
        var copy = (settings ?? CaptureStyleSettings.CreateDefault()).Normalize();
        var json = JsonSerializer.Serialize(copy, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        WriteString(CaptureStyleSettingsKeys, json);
        // The style JSON is written before the version, so the version number marks settings
        // written in the current format.
        WriteInt(CaptureStyleSettingsVersionKeys, CurrentCaptureStyleSettingsVersion);
    }

    public static string LoadCloudDashboardUrl()
    {
        // When nothing is stored, the fallback already equals the normalised value, so the
        // comparison below skips the write.
        var raw = ReadFirstString(CloudDashboardUrlKeys, "https://cloud-dashboard.example");
        var normalized = NormalizeCloudDashboardUrl(raw);
        var rawTrimmed = raw?.Trim();
        // Compares against the trimmed raw value, so stray whitespace alone causes a rewrite. An
        // invalid URL, or a host on the rejected suffix, gets the default written back.
        if (!string.Equals(rawTrimmed, normalized, System.StringComparison.Ordinal))
        {
            WriteString(CloudDashboardUrlKeys, normalized);
        }

        return normalized;
    }

    public static void SaveCloudDashboardUrl(string url)
    {
        var normalized = NormalizeCloudDashboardUrl(url);
        WriteString(CloudDashboardUrlKeys, normalized);
    }

    public static string LoadUiLanguage()
    {
        return UiText.NormalizePreference(ReadFirstString(UiLanguageKeys, "auto"));
    }

    public static void SaveUiLanguage(string language)
    {
        WriteString(UiLanguageKeys, UiText.NormalizePreference(language));
        // Among the setters, only this one calls the plugin's SaveSettings after writing.
        MelneToPlugin.Instance.SaveSettings();
    }

    /// <summary>
    /// Returns the trimmed input only if it parses as an absolute URI whose host does not end in
    /// the rejected suffix. Blank, relative or unparseable input gets the default URL.
    /// </summary>
    private static string NormalizeCloudDashboardUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "https://cloud-dashboard.example";

        var trimmed = url.Trim();
        if (!System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var uri))
        {
            return "https://cloud-dashboard.example";
        }

        // Uri.Host is lower-cased and then compared case-insensitively, so hosts with any mix of
        // letter cases are matched.
        var host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
        if (host.EndsWith(".vercel.app", System.StringComparison.OrdinalIgnoreCase))
        {
            return "https://cloud-dashboard.example";
        }

        return trimmed;
    }

    /// <summary>
    /// Gives the single expected row with an empty key and endpoint, in the same shape
    /// EnsureRequiredServices produces.
    /// </summary>
    private static List<ApiCredentialRow> CreateDefaultRows()
    {
        return new List<ApiCredentialRow>
        {
            new() { Service = LegacyEngineOpenAi }
        };
    }

    /// <summary>
    /// Keeps the key and endpoint of the first row whose Service matches any of the three OpenAI
    /// names, ignoring case, and drops every other row. If no row matches, the result holds one row
    /// with empty strings.
    /// </summary>
    private static List<ApiCredentialRow> EnsureRequiredServices(List<ApiCredentialRow> rows)
    {
        var openAiPersonal = rows.Find(row =>
            string.Equals(row.Service, LegacyEngineOpenAi, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Service, EngineOpenAiPersonal, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Service, LegacyEngineOpenAiPersonal, System.StringComparison.OrdinalIgnoreCase));

        return new List<ApiCredentialRow>
        {
            new()
            {
                // The row is always renamed to the legacy name, so a stored "OpenAI API" row is
                // read back as "OpenAI".
                Service = LegacyEngineOpenAi,
                ApiKey = openAiPersonal?.ApiKey ?? string.Empty,
                Endpoint = openAiPersonal?.Endpoint ?? string.Empty
            }
        };
    }

    /// <summary>
    /// The input is trimmed and compared ignoring case, so " openai " gives "OpenAI API". Null,
    /// empty or unknown names all give "Calsavex Cloud".
    /// </summary>
    private static string NormalizeEngine(string engine)
    {
        if (string.Equals(engine?.Trim(), EngineOpenAiPersonal, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(engine?.Trim(), LegacyEngineOpenAi, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(engine?.Trim(), LegacyEngineOpenAiPersonal, System.StringComparison.OrdinalIgnoreCase))
        {
            return EngineOpenAiPersonal;
        }

        return EngineCalsavexCloud;
    }

    /// <summary>
    /// Whitespace-only values count as missing, so a blank current key falls through to the legacy
    /// key and then to the fallback.
    /// </summary>
    private static string ReadFirstString(IEnumerable<string> keys, string fallback)
    {
        foreach (var key in keys)
        {
            var value = MelneToPlugin.Instance.Settings.GetString(key, string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return fallback;
    }

    private static int ReadFirstInt(IEnumerable<string> keys, int fallback)
    {
        foreach (var key in keys)
        {
            // int.MinValue serves as the "not set" sentinel, so a stored int.MinValue is treated
            // as missing.
            var value = MelneToPlugin.Instance.Settings.GetInteger(key, int.MinValue);
            if (value != int.MinValue)
                return value;
        }

        return fallback;
    }

    /// <summary>
    /// Writing every key keeps the current and legacy entries identical, so either key yields the
    /// same value on the next read.
    /// </summary>
    private static void WriteString(IEnumerable<string> keys, string value)
    {
        foreach (var key in keys)
        {
            MelneToPlugin.Instance.Settings.SetString(key, value);
        }
    }

    private static void WriteInt(IEnumerable<string> keys, int value)
    {
        foreach (var key in keys)
        {
            MelneToPlugin.Instance.Settings.SetInteger(key, value);
        }
    }
}

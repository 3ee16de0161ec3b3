/*
 * Supplies translated interface text in Spanish, English and Chinese. The language comes from a
 * preference stored through UserSettingsStore; when that preference is "auto" or unrecognized, the
 * current UI culture decides instead. T takes a dotted key and searches the current language's
 * table, then falls back through English, EnglishExtras and Spanish, and finally returns the key
 * itself. TranslateSourceText takes literal interface text, maps it back to a key and translates
 * that key the same way. SetLanguagePreference saves a normalized code and raises LanguageChanged,
 * and T rereads the stored preference on every call. Text returned by T passes through
 * RepairMojibake, and the Spanish extras table is built during type initialization from the
 * literal-text map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelneTo.Services;

/// <summary>
/// Everything here is static. The four string tables, the literal-text map and the derived Spanish
/// extras are created once by the type initializer and are only read afterwards. The language
/// choice itself is not kept in a field here; it lives in UserSettingsStore.
/// </summary>
public static class UiText
{
    /// <summary>
    /// These are the preference codes saved through UserSettingsStore, and NormalizePreference only
    /// ever produces one of these four. LanguageAuto means the language is taken from
    /// CultureInfo.CurrentUICulture each time it is resolved, so nothing is fixed at save time.
    /// </summary>
    public const string LanguageAuto = "auto";
    public const string LanguageSpanish = "es";
    public const string LanguageEnglish = "en";
    /// <summary>
    /// The Chinese code matches only as the whole string "zh-cn" after trimming and lower-casing. A
    /// stored "zh" or "zh-tw" is not recognized and falls through to the culture check in
    /// ResolveLanguage, where any culture whose two-letter name is "zh" still gives Chinese.
    /// </summary>
    public const string LanguageChinese = "zh-cn";

    /// <summary>
    /// Nothing is cached. Every read calls UserSettingsStore.LoadUiLanguage and resolves the result
    /// again, so two things take effect on the next read and on every T call: a newly saved
    /// preference, and a change of UI culture under an auto preference.
    /// </summary>
    public static UiLanguage CurrentLanguage => ResolveLanguage(UserSettingsStore.LoadUiLanguage());

    /// <summary>
    /// Converts the resolved language back to a concrete code, so it never yields LanguageAuto.
    /// With an auto preference under a German UI culture, for example, this gives "en", because
    /// ResolveLanguage has already fallen back to English.
    /// </summary>
    public static string CurrentLanguageCode => CurrentLanguage switch
    {
        UiLanguage.Spanish => LanguageSpanish,
        UiLanguage.Chinese => LanguageChinese,
        _ => LanguageEnglish
    };

    /// <summary>
    /// Raised with a null sender and empty arguments after every SetLanguagePreference call, even
    /// when the saved value is the same as before. Handlers run synchronously on the caller's
    /// thread, and this static event keeps them referenced until they unsubscribe.
    /// </summary>
    public static event System.EventHandler? LanguageChanged;

    /// <summary>
    /// Turns a raw preference string into a language. An explicit supported code wins. Anything
    /// else defers to the operating UI culture, including null, "auto", an empty string and an
    /// unknown code.
    /// </summary>
    public static UiLanguage ResolveLanguage(string? preference)
    {
        // Null is treated as auto. Trimming and invariant lower-casing let differently cased or
        // padded input match the constants: " Es\t" becomes "es" and returns Spanish, and "ZH-CN"
        // becomes "zh-cn" and returns Chinese.
        var normalized = (preference ?? LanguageAuto).Trim().ToLowerInvariant();
        if (normalized == LanguageSpanish)
            return UiLanguage.Spanish;
        if (normalized == LanguageEnglish)
            return UiLanguage.English;
        if (normalized == LanguageChinese)
            return UiLanguage.Chinese;

        // Fallback for auto and for unrecognized preferences. Only the two-letter ISO name of
        // CurrentUICulture is checked: "es-MX" gives Spanish, "zh-TW" or any other "zh" culture
        // gives Chinese, and every other culture, such as "fr-FR" or "pt-BR", gives English.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            LanguageSpanish => UiLanguage.Spanish,
            "zh" => UiLanguage.Chinese,
            _ => UiLanguage.English
        };
    }

    /// <summary>
    /// Persists a new choice and then notifies listeners. The value is normalized first, so an
    /// unsupported code such as "fr" is stored as "auto" rather than as given, and a later read
    /// resolves it through the culture.
    /// </summary>
    public static void SetLanguagePreference(string? preference)
    {
        // Saving happens before the event is raised. Handlers that call T or CurrentLanguage go
        // back to the store, so they read the preference that was just written.
        UserSettingsStore.SaveUiLanguage(NormalizePreference(preference));
        // The null-conditional call does nothing when nobody is subscribed. An exception thrown by
        // a handler reaches this method's caller, and by that point the preference is already
        // saved.
        LanguageChanged?.Invoke(null, System.EventArgs.Empty);
    }

    /// <summary>
    /// Reduces any input to one of the four stored codes: trimmed, lower-cased supported codes pass
    /// through, and everything else becomes "auto". For example, " ZH-CN " gives "zh-cn", while
    /// null, "", "   " and "pt" all give "auto".
    /// </summary>
    public static string NormalizePreference(string? preference)
    {
        // Uses the same normalization as ResolveLanguage. A value stored here therefore resolves
        // to the same language that ResolveLanguage would have picked for the raw input; "fr" and
        // "auto" both end at the culture check.
        var normalized = (preference ?? LanguageAuto).Trim().ToLowerInvariant();
        return normalized == LanguageSpanish || normalized == LanguageEnglish || normalized == LanguageChinese
            ? normalized
            : LanguageAuto;
    }

    /// <summary>
    /// Looks up the display text for a dotted key in the current language. The search order is the
    /// current language's table, then its extras table (English and Spanish only), then English,
    /// EnglishExtras and Spanish, and finally the key itself. A missing translation therefore shows
    /// text from another language instead of failing. Every table compares keys ignoring case, so
    /// "Tabs.Gallery" finds "tabs.gallery".
    /// </summary>
    public static string T(string key)
    {
        // Null, empty or whitespace-only keys return an empty string immediately, without reading
        // the stored preference or touching any table.
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        // Read once into a local. The store is then consulted only once per lookup, and the table
        // choice and both extras checks below see the same language.
        var language = CurrentLanguage;
        // Any value other than Spanish or Chinese uses English. Chinese has no extras table, so
        // for Chinese the search goes straight from this table to the shared English fallbacks
        // further down.
        var dictionary = language switch
        {
            UiLanguage.Spanish => Spanish,
            UiLanguage.Chinese => Chinese,
            _ => English
        };

        // A hit in the chosen table ends the search. For Chinese with the key
        // "balance.lastRecharge", the Chinese entry is returned directly, and its {0} placeholder
        // is left for the formatting overload.
        if (dictionary.TryGetValue(key, out var value))
            return RepairMojibake(value);

        // Many English labels, such as panel tabs, tile names, prompt presets and mask tools,
        // exist only in EnglishExtras. English relies on this second step for keys such as
        // "mask.brush" or "tabs.render".
        if (language == UiLanguage.English && EnglishExtras.TryGetValue(key, out value))
            return RepairMojibake(value);

        // SpanishExtras is consulted only after the Spanish table. For a key in both, such as
        // "cloud.user.hint", T returns the Spanish table's wording, and the extras text derived
        // from the literal map is never shown.
        if (language == UiLanguage.Spanish && SpanishExtras.TryGetValue(key, out value))
            return RepairMojibake(value);

        // Cross-language fallback shared by all languages. A Spanish or Chinese key with no entry
        // of its own takes the English text. For example, Chinese "status.gallery.restored"
        // returns "view restored from gallery".
        if (English.TryGetValue(key, out value))
            return RepairMojibake(value);

        // Second English fallback. In Spanish, "status.technicalTileExportBlocked" is in neither
        // Spanish table nor in English, so it is found here and shown in English. Chinese
        // "status.readyLine" also resolves here, to "Status: ready".
        if (EnglishExtras.TryGetValue(key, out value))
            return RepairMojibake(value);

        // Last table checked. A key that exists only in the Spanish table is still shown, in
        // Spanish, whatever the current language is.
        if (Spanish.TryGetValue(key, out value))
            return RepairMojibake(value);

        // Unknown keys come back as the key text itself, so a literal passed to T is displayed
        // unchanged apart from the encoding repair, which still applies.
        return RepairMojibake(key);
    }

    /// <summary>
    /// Formatting overload. It translates the key first and then substitutes the arguments into the
    /// translated template. The placeholder numbers and format specifiers must therefore agree
    /// across every table that holds the key.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var text = T(key);
        // With no arguments, the template is returned untouched, so literal braces in it are never
        // parsed. Formatting uses CurrentCulture, not the chosen panel language. In
        // "usage.modeStatusSynced", the {2:yyyy-MM-dd HH:mm} date has a fixed custom pattern, but
        // a decimal passed as {0} gets the user's culture separator. A template that refers to {1}
        // when only one argument is given makes string.Format throw FormatException.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>
    /// Translates text written literally in the interface rather than as a key. Line endings are
    /// normalized, the text is repaired, and if it maps back to a key, the current language's text
    /// for that key is returned. For example, "Guardar Pack" resolves through the literal map to
    /// "actions.savePack", which T returns as "Save pack" when the language is English.
    /// </summary>
    public static string TranslateSourceText(string? text)
    {
        // Null, empty and whitespace-only input is returned exactly as given, and null stays null.
        if (string.IsNullOrWhiteSpace(text))
            return text!;

        // CRLF is collapsed to LF before lookup because multi-line entries, such as the three-step
        // cloud instructions, are stored with "\n". The repair also runs here, so text with
        // misdecoded accents can still match the tables exactly.
        var repaired = RepairMojibake(text.Replace("\r\n", "\n", StringComparison.Ordinal));
        // When nothing matches, the repaired text is returned rather than the input. The caller
        // still gets the line-ending and encoding corrections even for text with no translation.
        return TryResolveSourceTextKey(repaired, out var key)
            ? T(key!)
            : repaired;
    }

    /// <summary>
    /// Maps displayed text back to its key. The literal map is tried first as an exact,
    /// case-sensitive match. Then the values of Spanish, English, EnglishExtras and Chinese are
    /// scanned in that order, and the first equal value wins. Every comparison is ordinal, so
    /// "guardar imagen" finds nothing, because only "Guardar imagen" and "Guardar Imagen" exist.
    /// </summary>
    public static bool TryResolveSourceTextKey(string? text, out string? key)
    {
        // The out value starts as an empty string. Every false return therefore leaves the key
        // empty rather than null, including the early return for blank text.
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Applies the same CRLF-to-LF step as TranslateSourceText, so callers that come here
        // directly get the same matches for multi-line text.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Exact literal map first. Both "Config" and "Config." give "tabs.config", and a literal
        // found here skips all of the linear scans below.
        if (SourceTextKeys.TryGetValue(normalized, out var resolvedKey))
        {
            key = resolvedKey;
            return true;
        }

        // Each reverse scan is linear in the size of its table. Some keys share a value: "Galería"
        // is stored under both "tabs.gallery" and "gallery.title". The key returned is whichever
        // the dictionary enumerates first, and the text later shown comes from that key's entries.
        foreach (var entry in Spanish)
        {
            if (string.Equals(entry.Value, normalized, StringComparison.Ordinal))
            {
                key = entry.Key;
                return true;
            }
        }

        // English values are reached only when no Spanish value matched. Text such as "English" is
        // already found in the Spanish scan, because both tables hold it under
        // "config.language.en".
        foreach (var entry in English)
        {
            if (string.Equals(entry.Value, normalized, StringComparison.Ordinal))
            {
                key = entry.Key;
                return true;
            }
        }

        // EnglishExtras values cover labels missing from the main English table. "Drag to pan
        // view", for example, resolves here to "mask.dragHint".
        foreach (var entry in EnglishExtras)
        {
            if (string.Equals(entry.Value, normalized, StringComparison.Ordinal))
            {
                key = entry.Key;
                return true;
            }
        }

        // Chinese is scanned last, so interface text already shown in Chinese can still be mapped
        // back to its key. SpanishExtras is never scanned here.
        foreach (var entry in Chinese)
        {
            if (string.Equals(entry.Value, normalized, StringComparison.Ordinal))
            {
                key = entry.Key;
                return true;
            }
        }

        // Neither the literal map nor any scanned table holds the text, and key stays as the empty
        // string set at the start.
        return false;
    }

    /// <summary>
    /// Builds the Spanish extras by inverting the literal map. Each key gets the literal that maps
    /// to it, repaired, and a few keys are then set to hand-written Spanish. It reads
    /// SourceTextKeys, so it can run only after that field has been initialized.
    /// </summary>
    private static Dictionary<string, string> BuildSpanishExtras()
    {
        // Keys compare ignoring case, the same as the other translation tables that T consults.
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in SourceTextKeys)
        {
            // When several literals share one key, each assignment overwrites the previous one.
            // "actions.saveImage" ends up with whichever of "Guardar Imagen" and "Guardar imagen"
            // is enumerated last. English literals such as "Main Preview" become the
            // Spanish-language text for their key.
            dictionary[entry.Value] = RepairMojibake(entry.Key);
        }

        // These assignments run after the inversion, so they replace derived values.
        // "prompt.presets" would otherwise hold the literal "Prompt presets", and
        // "prompt.presetsHint" gets wording different from its literal. The next five repeat text
        // already derived from the map, and the three status keys exist only here.
        dictionary["prompt.presets"] = "Preajustes de prompt";
        dictionary["prompt.presetsHint"] = "Elige sujeto, ambiente, luz, temporada y clima";
        dictionary["prompt.time.day"] = "Día";
        dictionary["prompt.season.autumn"] = "Otoño";
        dictionary["prompt.location"] = "Ubicación";
        dictionary["prompt.useRhinoDataTooltip"] = "Incluye ubicación, fecha, hora y datos de Sun de Rhino";
        dictionary["prompt.rhinoSunHint"] = "Activa Sun en Rhino para habilitar estos datos";
        dictionary["status.rhinoDataUnavailable"] = "datos de Rhino no disponibles: activa Sun en Rhino";
        dictionary["status.rhinoDataBlocked"] = "datos de Rhino bloqueados: activa Sun en Rhino";
        dictionary["status.promptPresetsSaved"] = "preajustes de prompt guardados";

        return dictionary;
    }

    /// <summary>
    /// Re-decodes text that looks like UTF-8 bytes misread as Windows-1252. The string is encoded
    /// back to 1252 bytes, and those bytes are read as UTF-8. For example, the two characters "Ã©"
    /// become the bytes C3 A9, which decode as "é".
    /// </summary>
    private static string RepairMojibake(string? value)
    {
        // Only strings containing one of the four marker characters are converted. Null becomes an
        // empty string. Everything else, including correctly accented Spanish and Chinese text, is
        // returned unchanged without calling any encoding API.
        if (string.IsNullOrEmpty(value) || (!value.Contains('Ã') && !value.Contains('Â') && !value.Contains('â') && !value.Contains('�')))
            return value ?? string.Empty;

        try
        {
            // On .NET Core and later, code page 1252 is only available when a code-pages encoding
            // provider has been registered. Without one, GetEncoding throws and the text is
            // returned as it was.
            return Encoding.UTF8.GetString(Encoding.GetEncoding(1252).GetBytes(value));
        }
        catch
        {
            // The catch covers any exception from the conversion, not only a missing code page, so
            // this method returns text instead of throwing.
            return value;
        }
    }

    /// <summary>
    /// Main Spanish table. Keys compare ignoring case, and TryResolveSourceTextKey scans its values
    /// first, so editing a Spanish string changes which literal texts map back to its key.
    /// Placeholders such as {0}, and the date format in "usage.modeStatusSynced", must match the
    /// English and Chinese entries for the same key.
    /// </summary>
    private static readonly Dictionary<string, string> Spanish = new(StringComparer.OrdinalIgnoreCase)
    {
        ["config.language.title"] = "Idioma / Language",
        ["config.language.description"] = "Elige el idioma del panel. Automático usa el idioma de Rhino/Windows.",
        ["config.language.auto"] = "Automatico",
        ["config.language.es"] = "Español",
        ["config.language.en"] = "English",
        ["config.language.changed"] = "idioma actualizado",

        ["actions.saveImage"] = "Guardar imagen",
        ["actions.technicalTileExportRequired"] = "La descarga de tiles técnicos requiere un pack o membresía activa de MelneTo.",
        ["actions.savePack"] = "Guardar pack",
        ["actions.apply"] = "Aplicar",
        ["actions.save"] = "Guardar",
        ["actions.close"] = "Cerrar",
        ["actions.cancel"] = "Cancelar",
        ["actions.refresh"] = "Actualizar",

        ["tabs.balance"] = "Saldo",
        ["tabs.gallery"] = "Galería",
        ["status.prefix"] = "Estado:",
        ["status.ready"] = "listo",
        ["status.panelReady"] = "panel listo",
        ["status.panelLoadError"] = "error de carga panel: revisa command line",
        ["status.captureNone"] = "sin captura",

        ["balance.metric.available"] = "Saldo disponible",
        ["balance.metric.monthlyUsage"] = "Consumo mensual",
        ["balance.metric.monthlyLimit"] = "Límite mensual",
        ["balance.metric.galleryCount"] = "Renders guardados",
        ["balance.metric.pack"] = "Pack activo",
        ["balance.noSession"] = "Inicia sesión en Calsavex Cloud para ver tu saldo.",
        ["balance.syncing"] = "Sincronizando saldo...",
        ["balance.lastRecharge"] = "Última recarga: {0}",
        ["balance.noTopUp"] = "sin recargas",

        ["gallery.title"] = "Galería",
        ["gallery.count"] = "{0} imágenes guardadas",
        ["gallery.empty.title"] = "No hay imágenes guardadas",
        ["gallery.empty.description"] = "Cuando guardes renders aparecerán aquí con un acceso directo a la vista capturada.",
        ["gallery.fileMissing"] = "Archivo no disponible",
        ["gallery.fileMissingHint"] = "El archivo sigue en el historial, pero no se pudo cargar desde disco.",
        ["gallery.restore"] = "Restaurar vista",
        ["gallery.refresh"] = "Actualizar",
        ["gallery.openWeb"] = "Abrir web",
        ["gallery.loading"] = "Cargando tu galeria privada...",
        ["gallery.synced"] = "Cloud: {0} | este archivo: {1}",
        ["gallery.cloudError"] = "No se pudo sincronizar la galeria cloud. Se muestran los renders locales.",

        ["preview.optionalPrompt"] = "Prompt opcional",
        ["preview.optionalPromptHint"] = "Se agrega al siguiente render sin cambiar la informacion tecnica del tile.",

        ["status.developer.prompt"] = "ingresar contraseña",
        ["status.developer.promptHint"] = "ingresar contraseña ({0})",
        ["status.developer.shortcutProgress"] = "atajo secreto {0}/{1}",
        ["status.developer.enabled"] = "modo desarrollador habilitado",
        ["status.developer.invalidPassword"] = "contraseña incorrecta",
        ["status.developer.canceled"] = "modo desarrollador cancelado",
        ["status.developer.alreadyEnabled"] = "modo desarrollador ya habilitado",
        ["status.gallery.noView"] = "esta imagen no tiene vista guardada",
        ["status.gallery.restored"] = "vista restaurada desde la galeria",
        ["status.gallery.refreshed"] = "galeria actualizada",
        ["status.openingApiSettings"] = "abriendo configuracion de APIs",
        ["status.apiSettingsClosed"] = "configuracion de APIs cerrada",
        ["status.openingUsageSettings"] = "abriendo configuracion de costo y saldo",
        ["status.usageSettingsCancelled"] = "configuracion de costo y saldo cancelada",
        ["status.usageSettingsSaved"] = "configuracion de costo y saldo guardada",
        ["status.cloudConnectorOpenFailed"] = "no se pudo abrir conector cloud",
        ["status.centralSessionClosed"] = "sesion central cerrada",
        ["status.promptRun"] = "Ejecutar prompt",
        ["status.aiWorking"] = "IA trabajando",

        ["cloud.status.none"] = "Estado: no conectado",
        ["cloud.status.prefix"] = "Estado:",
        ["cloud.status.activeAccess"] = "acceso activo para MelneTo",
        ["cloud.status.sessionDetected"] = "sesión detectada",
        ["cloud.status.notAuthorized"] = "no autorizada para MelneTo",
        ["cloud.status.accountDelegated"] = "gestión de cuenta delegada a CalsavexCloudLogin",
        ["cloud.status.signInGoogle"] = "inicia sesión con Google desde CalsavexCloudLogin",
        ["cloud.status.signInPassword"] = "inicia sesión con email/contraseña desde CalsavexCloudLogin",
        ["cloud.status.syncFromConnector"] = "sincroniza desde CalsavexCloudLogin",
        ["cloud.user.none"] = "Sin sesion en CalsavexCloudLogin",
        ["cloud.user.activeSession"] = "Sesión activa",
        ["cloud.user.authenticatedAccount"] = "Cuenta autenticada",
        ["cloud.user.hint"] = "Abre CalsavexCloud Login para iniciar o administrar tu sesion.",
        ["cloud.footer.none"] = "Conexion cloud: sin sesion",
        ["cloud.footer.format"] = "Conexión cloud: {0}",

        ["errors.cloudLoginRequired"] = "Debes iniciar sesion en Calsavex Cloud para renderizar.",
        ["errors.cloudRetryLoginRequired"] = "No se pudo enviar la solicitud. Debes iniciar sesion en Calsavex Cloud para renderizar y luego reintentar.",
        ["dialog.sessionRequired.title"] = "Sesión requerida",
        ["dialog.sessionRequired.message"] = "Debes iniciar sesión en Calsavex Cloud para renderizar.\n\nVe a Config. > Calsavex Cloud y selecciona \"Iniciar sesión con Google\".",
        ["errors.calsavexCloudOnly"] = "Solo Calsavex Cloud puede ejecutar renders.",
        ["errors.openAiApiKeyRequired"] = "Configura una API key de OpenAI en Config. > APIs antes de renderizar.",
        ["errors.technicalTileExportRequired"] = "La descarga de tiles técnicos requiere un pack o membresía activa de MelneTo.",
        ["errors.technicalTileExportRequiresSession"] = "Debes iniciar sesión en Calsavex Cloud y tener un pack o membresía activa de MelneTo.",
        ["dialog.actionNotAllowed.title"] = "Acción no permitida",
        ["usage.selectCurrency"] = "Selecciona una divisa.",
        ["usage.invalidRate"] = "Ingresa un tipo de cambio valido usando punto decimal.",
        ["usage.updatingOnline"] = "Actualizando online...",
        ["usage.manual"] = "Manual",
        ["usage.updateFailed"] = "No se pudo actualizar online. Se mantiene el valor manual. {0}",
        ["usage.modeStatus"] = "Modo: {0} | Fuente actual: {1}.",
        ["usage.modeStatusSynced"] = "Modo: {0} | Fuente actual: {1} | Ultima actualizacion: {2:yyyy-MM-dd HH:mm}"
    };

    /// <summary>
    /// Main English table, parallel to the Spanish one. T uses it as the first fallback for every
    /// language, so a key added only here is shown in English to Spanish and Chinese users until
    /// they get their own entry.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.OrdinalIgnoreCase)
    {
        ["config.language.title"] = "Language / Idioma",
        ["config.language.description"] = "Choose the panel language. Automatic uses the Rhino/Windows language.",
        ["config.language.auto"] = "Automatic",
        ["config.language.es"] = "Español",
        ["config.language.en"] = "English",
        ["config.language.changed"] = "language updated",

        ["actions.saveImage"] = "Save image",
        ["actions.technicalTileExportRequired"] = "Technical tile downloads require an active MelneTo pack or membership.",
        ["actions.savePack"] = "Save pack",
        ["actions.apply"] = "Apply",
        ["actions.save"] = "Save",
        ["actions.close"] = "Close",
        ["actions.cancel"] = "Cancel",
        ["actions.refresh"] = "Refresh",

        ["tabs.balance"] = "Balance",
        ["tabs.gallery"] = "Gallery",
        ["status.prefix"] = "Status:",
        ["status.ready"] = "ready",
        ["status.panelReady"] = "panel ready",
        ["status.panelLoadError"] = "panel load error: check Rhino command line",
        ["status.captureNone"] = "no capture",

        ["balance.metric.available"] = "Available balance",
        ["balance.metric.monthlyUsage"] = "Monthly usage",
        ["balance.metric.monthlyLimit"] = "Monthly limit",
        ["balance.metric.galleryCount"] = "Saved renders",
        ["balance.metric.pack"] = "Active pack",
        ["balance.noSession"] = "Sign in to Calsavex Cloud to see your balance.",
        ["balance.syncing"] = "Synchronizing balance...",
        ["balance.lastRecharge"] = "Latest top-up: {0}",
        ["balance.noTopUp"] = "no top-ups",

        ["gallery.title"] = "Gallery",
        ["gallery.count"] = "{0} saved images",
        ["gallery.empty.title"] = "No saved images yet",
        ["gallery.empty.description"] = "When you save renders they will appear here with a shortcut to the captured view.",
        ["gallery.fileMissing"] = "File unavailable",
        ["gallery.fileMissingHint"] = "The file is still in the history, but it could not be loaded from disk.",
        ["gallery.restore"] = "Restore view",
        ["gallery.refresh"] = "Refresh",
        ["gallery.openWeb"] = "Open web",
        ["gallery.loading"] = "Loading your private gallery...",
        ["gallery.synced"] = "Cloud: {0} | this file: {1}",
        ["gallery.cloudError"] = "The cloud gallery could not be synchronized. Local renders are shown.",

        ["preview.optionalPrompt"] = "Optional prompt",
        ["preview.optionalPromptHint"] = "Added to the next render without changing the tile technical information.",

        ["status.developer.prompt"] = "enter password",
        ["status.developer.promptHint"] = "enter password ({0})",
        ["status.developer.shortcutProgress"] = "secret shortcut {0}/{1}",
        ["status.developer.enabled"] = "developer mode enabled",
        ["status.developer.invalidPassword"] = "incorrect password",
        ["status.developer.canceled"] = "developer mode canceled",
        ["status.developer.alreadyEnabled"] = "developer mode already enabled",
        ["status.gallery.noView"] = "this image has no saved view",
        ["status.gallery.restored"] = "view restored from gallery",
        ["status.gallery.refreshed"] = "gallery refreshed",
        ["status.openingApiSettings"] = "opening API settings",
        ["status.apiSettingsClosed"] = "API settings closed",
        ["status.openingUsageSettings"] = "opening cost and balance settings",
        ["status.usageSettingsCancelled"] = "cost and balance settings cancelled",
        ["status.usageSettingsSaved"] = "cost and balance settings saved",
        ["status.cloudConnectorOpenFailed"] = "could not open cloud connector",
        ["status.centralSessionClosed"] = "central session closed",
        ["status.promptRun"] = "Run prompt",
        ["status.aiWorking"] = "AI working",

        ["cloud.status.none"] = "Status: not connected",
        ["cloud.status.prefix"] = "Status:",
        ["cloud.status.activeAccess"] = "active access for MelneTo",
        ["cloud.status.sessionDetected"] = "session detected",
        ["cloud.status.notAuthorized"] = "not authorized for MelneTo",
        ["cloud.status.accountDelegated"] = "account management delegated to CalsavexCloudLogin",
        ["cloud.status.signInGoogle"] = "sign in with Google from CalsavexCloudLogin",
        ["cloud.status.signInPassword"] = "sign in with email/password from CalsavexCloudLogin",
        ["cloud.status.syncFromConnector"] = "sync from CalsavexCloudLogin",
        ["cloud.user.none"] = "No CalsavexCloudLogin session",
        ["cloud.user.activeSession"] = "Active session",
        ["cloud.user.authenticatedAccount"] = "Authenticated account",
        ["cloud.user.hint"] = "Open CalsavexCloud Login to sign in or manage your session.",
        ["cloud.footer.none"] = "Cloud connection: no session",
        ["cloud.footer.format"] = "Cloud connection: {0}",

        ["errors.cloudLoginRequired"] = "You must sign in to Calsavex Cloud to render.",
        ["errors.cloudRetryLoginRequired"] = "The request could not be sent. Sign in to Calsavex Cloud to render, then try again.",
        ["dialog.sessionRequired.title"] = "Sign-in required",
        ["dialog.sessionRequired.message"] = "Sign in to Calsavex Cloud before rendering.\n\nGo to Config. > Calsavex Cloud and choose \"Sign in with Google\".",
        ["errors.calsavexCloudOnly"] = "Only Calsavex Cloud can execute renders.",
        ["errors.openAiApiKeyRequired"] = "Configure an OpenAI API key in Config. > APIs before rendering.",
        ["errors.technicalTileExportRequired"] = "Technical tile downloads require an active MelneTo pack or membership.",
        ["errors.technicalTileExportRequiresSession"] = "You must sign in to Calsavex Cloud and have an active MelneTo pack or membership.",
        ["dialog.actionNotAllowed.title"] = "Action not permitted",
        ["usage.selectCurrency"] = "Select a currency.",
        ["usage.invalidRate"] = "Enter a valid exchange rate using a decimal point.",
        ["usage.updatingOnline"] = "Updating online...",
        ["usage.manual"] = "Manual",
        ["usage.updateFailed"] = "Could not update online. Keeping the manual value. {0}",
        ["usage.modeStatus"] = "Mode: {0} | Current source: {1}.",
        ["usage.modeStatusSynced"] = "Mode: {0} | Current source: {1} | Last update: {2:yyyy-MM-dd HH:mm}"
    };

    /// <summary>
    /// Case-sensitive map from literal interface text to translation keys. TryResolveSourceTextKey
    /// uses it, and BuildSpanishExtras inverts it. Because matching is case-sensitive, casing
    /// variants need separate entries. Index initializers assign through the indexer, so a literal
    /// listed twice does not throw; the later key replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, string> SourceTextKeys = new(StringComparer.Ordinal)
    {
        ["Render"] = "tabs.render",
        ["Config"] = "tabs.config",
        ["Config."] = "tabs.config",
        ["Capture Style"] = "tile.captureStyle.title",
        ["estilo configurable"] = "tile.captureStyle.subtitle",
        ["Depth"] = "tile.depth.title",
        ["mapa de profundidad"] = "tile.depth.subtitle",
        ["CalsavexNormal"] = "tile.normals.title",
        ["normal false color"] = "tile.normals.subtitle",
        ["Layer Color"] = "tile.semantic.title",
        ["semantica por capas"] = "tile.semantic.subtitle",
        ["Edges"] = "tile.edges.title",
        ["mapa geometrico"] = "tile.edges.subtitle",
        ["Edit Mask"] = "tile.mask.title",
        ["sin mascara"] = "tile.mask.subtitle",
        ["Output"] = "tile.output.title",
        ["resultado / variante"] = "tile.output.subtitle",
        ["Sin captura"] = "preview.noCapture.title",
        ["Presiona Actualizar"] = "preview.noCapture.hint",
        ["Capturando..."] = "preview.capturing.title",
        ["Leyendo viewport activo"] = "preview.capturing.hint",
        ["Sin preview"] = "preview.unavailable.title",
        ["no disponible"] = "preview.unavailable.hint",
        ["preparar"] = "stage.prepare",
        ["capturar viewport"] = "stage.captureViewport",
        ["generar referencias"] = "stage.buildReferences",
        ["actualizar preview"] = "stage.updatePreview",
        ["iniciando captura"] = "stage.startingCapture",
        ["leyendo viewport activo"] = "stage.readingViewport",
        ["construyendo referencias"] = "stage.buildingReferences",
        ["captura lista"] = "stage.captureReady",
        ["ventana flotante abierta"] = "status.lightboxOpened",
        ["ventana flotante cerrada"] = "status.lightboxClosed",
        ["Motor IA"] = "render.engine",
        ["Modelo IA"] = "render.model",
        ["Actualizar tiles"] = "render.refreshTiles",
        ["Editar Mask"] = "render.editMask",
        ["Main Preview"] = "render.mainPreview",
        ["Viewport / resultado principal"] = "render.mainPreviewSubtitle",
        ["Referencias"] = "render.references",
        ["Clic izquierdo: activar o desactivar envío"] = "render.referencesHint",
        ["Abrir"] = "actions.open",
        ["Cargar referencia..."] = "references.load",
        ["Guardar..."] = "actions.saveEllipsis",
        ["Eliminar"] = "actions.delete",
        ["Resolución del pack"] = "render.packResolution",
        ["Prompt presets"] = "prompt.presets",
        ["Selecciona sujeto, ambiente, luz, temporada y clima"] = "prompt.presetsHint",
        ["Sujeto"] = "prompt.subject",
        ["Edificio"] = "prompt.subject.building",
        ["Objeto"] = "prompt.subject.object",
        ["Interior"] = "prompt.subject.interior",
        ["Urbano"] = "prompt.subject.urban",
        ["Ambiente"] = "prompt.environment",
        ["Real"] = "prompt.environment.real",
        ["Estudio"] = "prompt.environment.studio",
        ["Paisaje"] = "prompt.environment.landscape",
        ["Calle"] = "prompt.environment.street",
        ["Luz"] = "prompt.time",
        ["Amanecer"] = "prompt.time.sunrise",
        ["Día"] = "prompt.time.day",
        ["Atardecer"] = "prompt.time.sunset",
        ["Noche"] = "prompt.time.night",
        ["Temporada"] = "prompt.season",
        ["Verano"] = "prompt.season.summer",
        ["Otoño"] = "prompt.season.autumn",
        ["Invierno"] = "prompt.season.winter",
        ["Primavera"] = "prompt.season.spring",
        ["Clima"] = "prompt.climate",
        ["Despejado"] = "prompt.climate.clear",
        ["Nublado"] = "prompt.climate.cloudy",
        ["Lluvia"] = "prompt.climate.rain",
        ["Nieve"] = "prompt.climate.snow",
        ["Niebla"] = "prompt.climate.fog",
        ["Ubicación"] = "prompt.location",
        ["Usar datos Rhino"] = "prompt.useRhinoData",
        ["Incluye ubicación, fecha, hora y datos de Sun de Rhino"] = "prompt.useRhinoDataTooltip",
        ["Activa Sun en Rhino para habilitar estos datos"] = "prompt.rhinoSunHint",
        ["Configuración del panel"] = "config.panelSettings",
        ["Costos y saldo"] = "config.costsBalance",
        ["Estado de sesión CalsavexCloudLogin"] = "config.cloudSessionStatus",
        ["MelneTo depende del conector central CalsavexCloudLogin para autenticar sesión y validar acceso al servicio."] = "config.cloudSessionDescription",
        ["Estado: no conectado"] = "cloud.status.none",
        ["Sin sesión en CalsavexCloudLogin"] = "cloud.user.none",
        ["Abre el conector para iniciar o administrar tu sesión."] = "cloud.user.hint",
        ["Abrir CalsavexCloud Login"] = "config.openCloudLogin",
        ["Instrucciones"] = "config.instructions",
        ["1) Abre CalsavexCloud Login.\n2) Inicia sesión con tu cuenta CalsavexCloud.\n3) Vuelve a esta pestaña para confirmar el estado de acceso de MelneTo."] = "config.cloudInstructions",
        ["prompt extra"] = "prompt.extra",
        ["Ejecutar prompt"] = "status.promptRun",
        ["Guardar Imagen"] = "actions.saveImage",
        ["Guardar imagen"] = "actions.saveImage",
        ["Guardar Pack"] = "actions.savePack",
        ["Guardar pack"] = "actions.savePack",
        ["Estado: listo"] = "status.readyLine",
        ["Conexión cloud: sin sesión"] = "cloud.footer.none",
        ["API Settings"] = "api.title",
        ["Service"] = "api.service",
        ["API Key"] = "api.apiKey",
        ["Admin Key (costos)"] = "api.adminKey",
        ["Endpoint"] = "api.endpoint",
        ["La Admin Key de OpenAI es opcional. Solo se usa para leer costos acumulados de organizacion y no para generar imagenes."] = "api.adminKeyHelp",
        ["Visualizacion de cobro"] = "usage.title",
        ["Visualizacion de costo y saldo"] = "usage.heading",
        ["Divisa"] = "usage.currency",
        ["USD - Dolar estadounidense"] = "usage.usd",
        ["CLP - Peso chileno"] = "usage.clp",
        ["EUR - Euro"] = "usage.eur",
        ["Simbolo"] = "usage.symbol",
        ["Tipo de cambio"] = "usage.exchangeRate",
        ["Actualizar"] = "actions.refresh",
        ["Usar ultima tasa online al abrir Rhino / panel"] = "usage.autoRefresh",
        ["Esta configuracion cambia solo la visualizacion del saldo y el costo. Puedes usar el cambio manual persistente o actualizarlo online para el dia actual."] = "usage.help",
        ["Cancelar"] = "actions.cancel",
        ["Guardar"] = "actions.save",
        ["Cerrar"] = "actions.close",
        ["Edit Mask"] = "mask.title",
        ["Tools"] = "mask.tools",
        ["Varita"] = "mask.wand",
        ["Tolerancia"] = "mask.tolerance",
        ["Contiguo"] = "mask.contiguous",
        ["Operacion"] = "mask.operation",
        ["Expandir +1"] = "mask.expand",
        ["Contraer -1"] = "mask.contract",
        ["Invertir"] = "mask.invert",
        ["Bordes"] = "mask.edges",
        ["Suavizar"] = "mask.smooth",
        ["Navegador"] = "mask.navigator",
        ["Arrastra para mover vista"] = "mask.dragHint",
        ["Color"] = "mask.color",
        ["Brocha"] = "mask.brush",
        ["Prompt por color"] = "mask.promptByColor",
        ["Cada línea se añadirá al prompt final como guía local de edición para gpt-image-2."] = "mask.promptHelp",
        ["Limpiar Mask"] = "mask.clear",
        ["Dibujar (Alt+B)"] = "mask.draw",
        ["Borrar (Alt+E)"] = "mask.erase",
        ["Varita mágica (Alt+W)"] = "mask.magicWand",
        ["Encuadrar vista completa"] = "mask.fitView",
        ["Feather"] = "mask.feather",
        ["Rojo"] = "mask.red",
        ["Verde"] = "mask.green",
        ["Azul"] = "mask.blue",
        ["Amarillo"] = "mask.yellow",
        ["Mostrar/Ocultar mascara roja"] = "mask.toggleRed",
        ["Mostrar/Ocultar mascara verde"] = "mask.toggleGreen",
        ["Mostrar/Ocultar mascara azul"] = "mask.toggleBlue",
        ["Mostrar/Ocultar mascara amarilla"] = "mask.toggleYellow",
        ["Limpiar mascara roja"] = "mask.clearRedMask",
        ["Limpiar mascara verde"] = "mask.clearGreenMask",
        ["Limpiar mascara azul"] = "mask.clearBlueMask",
        ["Limpiar mascara amarilla"] = "mask.clearYellowMask",
        ["Limpiar texto rojo"] = "mask.clearRedText",
        ["Limpiar texto verde"] = "mask.clearGreenText",
        ["Limpiar texto azul"] = "mask.clearBlueText",
        ["Limpiar texto amarillo"] = "mask.clearYellowText",
        ["Aplicar"] = "actions.apply",
        ["Pinta zonas a editar. Modo borrar: botón Borrar o tecla Alt temporal."] = "mask.footerHint",
        ["Preview"] = "preview.title",
        ["Observacion del tile"] = "preview.observation",
        ["Prompt draft del tile"] = "preview.promptDraft",
        ["Incluir este tile al compilar prompt global"] = "preview.includeTile",
        ["Guardar tile"] = "preview.saveTile",
        ["Prompt Compiler"] = "promptEditor.title",
        ["Prompt I2I"] = "promptEditor.heading",
        ["Edita el prompt general y compila el prompt final combinando los tiles del documento."] = "promptEditor.help",
        ["Prompt compilado"] = "promptEditor.compiled",
        ["Compilar desde tiles"] = "promptEditor.compile"
    };

    /// <summary>
    /// English text for keys missing from the English table: panel tabs, prompt presets, mask
    /// tools, tile names and capture stages. T reads it right after the English table when English
    /// is chosen, and after the English fallback for the other languages.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishExtras = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tabs.render"] = "Render",
        ["tabs.config"] = "Config",
        ["render.engine"] = "AI engine",
        ["render.model"] = "AI model",
        ["render.refreshTiles"] = "Refresh tiles",
        ["render.editMask"] = "Edit mask",
        ["render.mainPreview"] = "Main preview",
        ["render.mainPreviewSubtitle"] = "Viewport / main result",
        ["render.references"] = "References",
        ["render.referencesHint"] = "Left click: include or exclude from prompt",
        ["actions.open"] = "Open",
        ["references.load"] = "Load reference...",
        ["actions.saveEllipsis"] = "Save...",
        ["actions.delete"] = "Delete",
        ["render.packResolution"] = "Pack resolution",
        ["prompt.presets"] = "Prompt presets",
        ["prompt.presetsHint"] = "Choose subject, environment, light, season, and weather",
        ["prompt.subject"] = "Subject",
        ["prompt.subject.building"] = "Building",
        ["prompt.subject.object"] = "Object",
        ["prompt.subject.interior"] = "Interior",
        ["prompt.subject.urban"] = "Urban",
        ["prompt.environment"] = "Environment",
        ["prompt.environment.real"] = "Real",
        ["prompt.environment.studio"] = "Studio",
        ["prompt.environment.landscape"] = "Landscape",
        ["prompt.environment.street"] = "Street",
        ["prompt.time"] = "Light",
        ["prompt.time.sunrise"] = "Sunrise",
        ["prompt.time.day"] = "Day",
        ["prompt.time.sunset"] = "Sunset",
        ["prompt.time.night"] = "Night",
        ["prompt.season"] = "Season",
        ["prompt.season.summer"] = "Summer",
        ["prompt.season.autumn"] = "Autumn",
        ["prompt.season.winter"] = "Winter",
        ["prompt.season.spring"] = "Spring",
        ["prompt.climate"] = "Weather",
        ["prompt.climate.clear"] = "Clear",
        ["prompt.climate.cloudy"] = "Cloudy",
        ["prompt.climate.rain"] = "Rain",
        ["prompt.climate.snow"] = "Snow",
        ["prompt.climate.fog"] = "Fog",
        ["prompt.location"] = "Location",
        ["prompt.useRhinoData"] = "Use Rhino data",
        ["prompt.useRhinoDataTooltip"] = "Includes Rhino location, date, time, and Sun data",
        ["prompt.rhinoSunHint"] = "Enable Sun in Rhino to use this data",
        ["config.panelSettings"] = "Panel settings",
        ["config.costsBalance"] = "Costs and balance",
        ["config.cloudSessionStatus"] = "CalsavexCloudLogin session status",
        ["config.cloudSessionDescription"] = "MelneTo uses the central CalsavexCloudLogin connector to authenticate the session and validate service access.",
        ["config.openCloudLogin"] = "Open CalsavexCloud Login",
        ["config.instructions"] = "Instructions",
        ["config.cloudInstructions"] = "1) Open CalsavexCloud Login.\n2) Sign in with your CalsavexCloud account.\n3) Return to this tab to confirm MelneTo access.",
        ["prompt.extra"] = "extra prompt",
        ["status.readyLine"] = "Status: ready",
        ["api.title"] = "API Settings",
        ["api.service"] = "Service",
        ["api.apiKey"] = "API Key",
        ["api.adminKey"] = "Admin Key (costs)",
        ["api.endpoint"] = "Endpoint",
        ["api.adminKeyHelp"] = "The OpenAI Admin Key is optional. It is only used to read accumulated organization costs, not to generate images.",
        ["usage.title"] = "Billing display",
        ["usage.heading"] = "Cost and balance display",
        ["usage.currency"] = "Currency",
        ["usage.usd"] = "USD - US dollar",
        ["usage.clp"] = "CLP - Chilean peso",
        ["usage.eur"] = "EUR - Euro",
        ["usage.symbol"] = "Symbol",
        ["usage.exchangeRate"] = "Exchange rate",
        ["usage.autoRefresh"] = "Use latest online rate when opening Rhino / panel",
        ["usage.help"] = "This setting only changes how balance and cost are displayed. You can keep a persistent manual rate or update it online for today.",
        ["mask.title"] = "Edit mask",
        ["mask.tools"] = "Tools",
        ["mask.wand"] = "Wand",
        ["mask.tolerance"] = "Tolerance",
        ["mask.contiguous"] = "Contiguous",
        ["mask.operation"] = "Operation",
        ["mask.expand"] = "Expand +1",
        ["mask.contract"] = "Contract -1",
        ["mask.invert"] = "Invert",
        ["mask.edges"] = "Edges",
        ["mask.smooth"] = "Smooth",
        ["mask.navigator"] = "Navigator",
        ["mask.dragHint"] = "Drag to pan view",
        ["mask.color"] = "Color",
        ["mask.brush"] = "Brush",
        ["mask.promptByColor"] = "Prompt by color",
        ["mask.promptHelp"] = "Each line will be added to the final prompt as a local edit guide for gpt-image-2.",
        ["mask.clear"] = "Clear mask",
        ["mask.footerHint"] = "Paint areas to edit. Erase mode: Erase button or hold Alt.",
        ["mask.draw"] = "Draw (Alt+B)",
        ["mask.erase"] = "Erase (Alt+E)",
        ["mask.magicWand"] = "Magic wand (Alt+W)",
        ["mask.fitView"] = "Fit view",
        ["mask.feather"] = "Feather",
        ["mask.red"] = "Red",
        ["mask.green"] = "Green",
        ["mask.blue"] = "Blue",
        ["mask.yellow"] = "Yellow",
        ["mask.toggleRed"] = "Show/hide red mask",
        ["mask.toggleGreen"] = "Show/hide green mask",
        ["mask.toggleBlue"] = "Show/hide blue mask",
        ["mask.toggleYellow"] = "Show/hide yellow mask",
        ["mask.clearRedMask"] = "Clear red mask",
        ["mask.clearGreenMask"] = "Clear green mask",
        ["mask.clearBlueMask"] = "Clear blue mask",
        ["mask.clearYellowMask"] = "Clear yellow mask",
        ["mask.clearRedText"] = "Clear red text",
        ["mask.clearGreenText"] = "Clear green text",
        ["mask.clearBlueText"] = "Clear blue text",
        ["mask.clearYellowText"] = "Clear yellow text",
        ["preview.title"] = "Preview",
        ["preview.observation"] = "Tile observation",
        ["preview.promptDraft"] = "Tile prompt draft",
        ["preview.includeTile"] = "Include this tile when compiling the global prompt",
        ["preview.saveTile"] = "Save tile",
        ["promptEditor.title"] = "Prompt Compiler",
        ["promptEditor.heading"] = "I2I Prompt",
        ["promptEditor.help"] = "Edit the general prompt and compile the final prompt using the document tiles.",
        ["promptEditor.compiled"] = "Compiled prompt",
        ["promptEditor.compile"] = "Compile from tiles",
        ["tile.captureStyle.title"] = "Capture Style",
        ["tile.captureStyle.subtitle"] = "configurable style",
        ["tile.depth.title"] = "Depth",
        ["tile.depth.subtitle"] = "depth map",
        ["tile.normals.title"] = "CalsavexNormal",
        ["tile.normals.subtitle"] = "false-color normal map",
        ["tile.semantic.title"] = "Layer Color",
        ["tile.semantic.subtitle"] = "semantic layers",
        ["tile.edges.title"] = "Edges",
        ["tile.edges.subtitle"] = "geometric map",
        ["tile.mask.title"] = "Edit Mask",
        ["tile.mask.subtitle"] = "no mask",
        ["tile.output.title"] = "Output",
        ["tile.output.subtitle"] = "result / variation",
        ["preview.noCapture.title"] = "No capture",
        ["preview.noCapture.hint"] = "Press Refresh",
        ["preview.capturing.title"] = "Capturing...",
        ["preview.capturing.hint"] = "Reading active viewport",
        ["preview.unavailable.title"] = "Preview unavailable",
        ["preview.unavailable.hint"] = "unavailable",
        ["stage.prepare"] = "prepare",
        ["stage.captureViewport"] = "capture viewport",
        ["stage.buildReferences"] = "build references",
        ["stage.updatePreview"] = "update preview",
        ["stage.startingCapture"] = "starting capture",
        ["stage.readingViewport"] = "reading active viewport",
        ["stage.buildingReferences"] = "building references",
        ["stage.captureReady"] = "capture ready",
        ["status.lightboxOpened"] = "floating window opened",
        ["status.lightboxClosed"] = "floating window closed",
        ["status.rhinoDataUnavailable"] = "Rhino data unavailable: enable Sun in Rhino",
        ["status.rhinoDataBlocked"] = "Rhino data blocked: enable Sun in Rhino",
        ["status.promptPresetsSaved"] = "prompt presets saved",
        ["status.technicalTileExportBlocked"] = "technical tile download blocked: an MelneTo pack or membership is required"
    };

    /// <summary>
    /// Static field initializers run in declaration order, and BuildSpanishExtras reads
    /// SourceTextKeys. Declared after that map, this field sees a filled dictionary. Placed above
    /// it, the builder would read a null field, and the first use of UiText would fail with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, string> SpanishExtras = BuildSpanishExtras();

    /// <summary>
    /// Chinese table, consulted only when the resolved language is Chinese. It has no extras table,
    /// so keys it lacks, such as "status.gallery.noView", are shown in English. Its values are
    /// scanned last by TryResolveSourceTextKey.
    /// </summary>
    private static readonly Dictionary<string, string> Chinese = new(StringComparer.OrdinalIgnoreCase)
    {
        ["actions.technicalTileExportRequired"] = "技术图块下载需要有效的 MelneTo 套餐或会员资格。",
        ["errors.technicalTileExportRequired"] = "技术图块下载需要有效的 MelneTo 套餐或会员资格。",
        ["errors.technicalTileExportRequiresSession"] = "必须登录 Calsavex Cloud，并拥有有效的 MelneTo 套餐或会员资格。",
        ["dialog.actionNotAllowed.title"] = "不允许的操作",
        ["status.technicalTileExportBlocked"] = "技术图块下载已阻止：需要 MelneTo 套餐或会员资格",
        ["tabs.render"] = "渲染",
        ["tabs.config"] = "设置",
        ["config.language.title"] = "语言 / Language",
        ["config.language.description"] = "选择面板语言。自动模式使用 Rhino/Windows 的语言。",
        ["config.language.auto"] = "自动",
        ["config.language.es"] = "西班牙语",
        ["config.language.en"] = "英语",
        ["config.language.changed"] = "语言已更新",
        ["actions.saveImage"] = "保存图像",
        ["actions.savePack"] = "保存图像包",
        ["actions.apply"] = "应用",
        ["actions.save"] = "保存",
        ["actions.close"] = "关闭",
        ["actions.cancel"] = "取消",
        ["actions.refresh"] = "刷新",
        ["status.prefix"] = "状态:",
        ["status.ready"] = "就绪",
        ["status.panelReady"] = "面板已就绪",
        ["status.panelLoadError"] = "面板加载错误：请检查 Rhino 命令行",
        ["status.captureNone"] = "未捕捉",
        ["tabs.balance"] = "余额",
        ["tabs.gallery"] = "图库",
        ["balance.metric.available"] = "可用余额",
        ["balance.metric.monthlyUsage"] = "每月用量",
        ["balance.metric.monthlyLimit"] = "每月限额",
        ["balance.metric.galleryCount"] = "已保存渲染",
        ["balance.metric.pack"] = "当前套餐",
        ["balance.noSession"] = "登录 Calsavex Cloud 以查看余额。",
        ["balance.syncing"] = "正在同步余额...",
        ["balance.lastRecharge"] = "最近充值：{0}",
        ["balance.noTopUp"] = "无充值记录",
        ["status.promptRun"] = "运行提示词",
        ["status.aiWorking"] = "AI 正在工作",
        ["status.openingApiSettings"] = "正在打开 API 设置",
        ["status.apiSettingsClosed"] = "API 设置已关闭",
        ["status.openingUsageSettings"] = "正在打开成本和余额设置",
        ["status.usageSettingsCancelled"] = "成本和余额设置已取消",
        ["status.usageSettingsSaved"] = "成本和余额设置已保存",
        ["status.cloudConnectorOpenFailed"] = "无法打开云连接器",
        ["status.centralSessionClosed"] = "中央会话已关闭",
        ["errors.cloudLoginRequired"] = "必须登录 Calsavex Cloud 才能渲染。",
        ["errors.cloudRetryLoginRequired"] = "无法发送请求。请登录 Calsavex Cloud 后重试。",
        ["dialog.sessionRequired.title"] = "需要登录",
        ["dialog.sessionRequired.message"] = "渲染前请先登录 Calsavex Cloud。\n\n前往设置 > Calsavex Cloud，然后选择\"使用 Google 登录\"。",
        ["errors.calsavexCloudOnly"] = "只有 Calsavex Cloud 可以执行渲染。",
        ["errors.openAiApiKeyRequired"] = "渲染前请先在设置 > API 中配置 OpenAI API 密钥。",
        ["usage.selectCurrency"] = "请选择一种货币。",
        ["usage.invalidRate"] = "请输入有效汇率，并使用小数点。",
        ["usage.updatingOnline"] = "正在在线更新...",
        ["usage.manual"] = "手动",
        ["usage.updateFailed"] = "无法在线更新。保留手动值。{0}",
        ["usage.modeStatus"] = "模式：{0} | 当前来源：{1}。",
        ["usage.modeStatusSynced"] = "模式：{0} | 当前来源：{1} | 最近更新：{2:yyyy-MM-dd HH:mm}",
        ["preview.optionalPrompt"] = "可选提示词",
        ["preview.optionalPromptHint"] = "将添加到下一次渲染，不会改变 tile 的技术信息。",
        ["status.developer.prompt"] = "输入密码",
        ["status.developer.promptHint"] = "输入密码 ({0})",
        ["status.developer.shortcutProgress"] = "隐藏快捷键 {0}/{1}",
        ["status.developer.enabled"] = "开发者模式已启用",
        ["status.developer.invalidPassword"] = "密码错误",
        ["status.developer.canceled"] = "开发者模式已取消",
        ["status.developer.alreadyEnabled"] = "开发者模式已启用",
        ["cloud.status.none"] = "状态：未连接",
        ["cloud.status.prefix"] = "状态：",
        ["cloud.status.activeAccess"] = "MelneTo 访问已启用",
        ["cloud.status.sessionDetected"] = "已检测到会话",
        ["cloud.status.notAuthorized"] = "未获 MelneTo 授权",
        ["cloud.status.accountDelegated"] = "帐户管理已交由 CalsavexCloudLogin",
        ["cloud.status.signInGoogle"] = "请通过 CalsavexCloudLogin 使用 Google 登录",
        ["cloud.status.signInPassword"] = "请通过 CalsavexCloudLogin 使用邮箱和密码登录",
        ["cloud.status.syncFromConnector"] = "正在从 CalsavexCloudLogin 同步",
        ["cloud.user.none"] = "CalsavexCloudLogin 未登录",
        ["cloud.user.activeSession"] = "活动会话",
        ["cloud.user.authenticatedAccount"] = "已验证帐户",
        ["cloud.user.hint"] = "打开 CalsavexCloud Login 以登录或管理会话。",
        ["cloud.footer.none"] = "云连接：未登录",
        ["cloud.footer.format"] = "云连接：{0}",
        ["gallery.title"] = "图库",
        ["gallery.count"] = "已保存 {0} 张图像",
        ["gallery.empty.title"] = "尚无已保存图像",
        ["gallery.empty.description"] = "保存渲染后，它们会显示在此处，并可恢复捕捉视图。",
        ["gallery.fileMissing"] = "文件不可用",
        ["gallery.fileMissingHint"] = "文件仍在历史记录中，但无法从磁盘加载。",
        ["gallery.restore"] = "恢复视图",
        ["gallery.refresh"] = "刷新",
        ["gallery.openWeb"] = "打开网页",
        ["gallery.loading"] = "正在加载你的私有图库...",
        ["gallery.synced"] = "云端：{0} | 当前文件：{1}",
        ["gallery.cloudError"] = "无法同步云端图库。正在显示本地渲染。",
        ["render.mainPreview"] = "主预览",
        ["render.mainPreviewSubtitle"] = "视口 / 主结果",
        ["render.engine"] = "AI 引擎",
        ["render.model"] = "AI 模型",
        ["render.refreshTiles"] = "刷新 tiles",
        ["render.editMask"] = "编辑蒙版",
        ["render.references"] = "参考图",
        ["render.referencesHint"] = "左键点击：在提示词中包含或排除",
        ["actions.open"] = "打开",
        ["actions.saveEllipsis"] = "保存...",
        ["actions.delete"] = "删除",
        ["references.load"] = "加载参考图...",
        ["render.packResolution"] = "图像包分辨率",
        ["prompt.presets"] = "提示词预设",
        ["prompt.presetsHint"] = "选择主题、环境、光线、季节和天气",
        ["prompt.subject"] = "主题",
        ["prompt.subject.building"] = "建筑",
        ["prompt.subject.object"] = "物体",
        ["prompt.subject.interior"] = "室内",
        ["prompt.subject.urban"] = "城市",
        ["prompt.environment"] = "环境",
        ["prompt.environment.real"] = "真实",
        ["prompt.environment.studio"] = "工作室",
        ["prompt.environment.landscape"] = "景观",
        ["prompt.environment.street"] = "街道",
        ["prompt.time"] = "光线",
        ["prompt.time.sunrise"] = "日出",
        ["prompt.time.day"] = "白天",
        ["prompt.time.sunset"] = "日落",
        ["prompt.time.night"] = "夜晚",
        ["prompt.season"] = "季节",
        ["prompt.season.summer"] = "夏季",
        ["prompt.season.autumn"] = "秋季",
        ["prompt.season.winter"] = "冬季",
        ["prompt.season.spring"] = "春季",
        ["prompt.climate"] = "天气",
        ["prompt.climate.clear"] = "晴朗",
        ["prompt.climate.cloudy"] = "多云",
        ["prompt.climate.rain"] = "下雨",
        ["prompt.climate.snow"] = "下雪",
        ["prompt.climate.fog"] = "雾",
        ["prompt.location"] = "位置",
        ["prompt.useRhinoData"] = "使用 Rhino 数据",
        ["prompt.useRhinoDataTooltip"] = "包含 Rhino 的位置、日期、时间和太阳数据",
        ["prompt.rhinoSunHint"] = "在 Rhino 中启用太阳以使用这些数据",
        ["config.panelSettings"] = "面板设置",
        ["config.costsBalance"] = "成本和余额",
        ["config.cloudSessionStatus"] = "CalsavexCloudLogin 会话状态",
        ["config.cloudSessionDescription"] = "MelneTo 使用中央 CalsavexCloudLogin 连接器验证会话和服务访问。",
        ["config.openCloudLogin"] = "打开 CalsavexCloud Login",
        ["config.instructions"] = "说明",
        ["config.cloudInstructions"] = "1) 打开 CalsavexCloud Login。\n2) 使用 CalsavexCloud 帐户登录。\n3) 返回此选项卡确认 MelneTo 访问状态。",
        ["prompt.extra"] = "额外提示词",
        ["api.title"] = "API 设置",
        ["api.service"] = "服务",
        ["api.apiKey"] = "API 密钥",
        ["api.endpoint"] = "端点",
        ["api.adminKey"] = "管理员密钥（成本）",
        ["api.adminKeyHelp"] = "OpenAI 管理员密钥为可选项，仅用于读取组织累计成本。",
        ["usage.title"] = "账单显示",
        ["usage.heading"] = "成本和余额显示",
        ["usage.currency"] = "货币",
        ["usage.usd"] = "USD - 美元",
        ["usage.clp"] = "CLP - 智利比索",
        ["usage.eur"] = "EUR - 欧元",
        ["usage.symbol"] = "符号",
        ["usage.exchangeRate"] = "汇率",
        ["usage.autoRefresh"] = "打开 Rhino / 面板时使用最新在线汇率",
        ["usage.help"] = "此设置仅改变余额和成本的显示方式。",
        ["mask.title"] = "编辑蒙版",
        ["mask.tools"] = "工具",
        ["mask.wand"] = "魔棒",
        ["mask.tolerance"] = "容差",
        ["mask.contiguous"] = "连续",
        ["mask.operation"] = "操作",
        ["mask.expand"] = "扩展 +1",
        ["mask.contract"] = "收缩 -1",
        ["mask.invert"] = "反转",
        ["mask.edges"] = "边缘",
        ["mask.smooth"] = "平滑",
        ["mask.navigator"] = "导航",
        ["mask.dragHint"] = "拖动以平移视图",
        ["mask.color"] = "颜色",
        ["mask.brush"] = "画笔",
        ["mask.promptByColor"] = "按颜色提示词",
        ["mask.promptHelp"] = "每一行都会作为 gpt-image-2 的局部编辑指南加入最终提示词。",
        ["mask.clear"] = "清除蒙版",
        ["mask.footerHint"] = "绘制要编辑的区域。擦除模式：使用擦除按钮或按住 Alt。",
        ["mask.draw"] = "绘制 (Alt+B)",
        ["mask.erase"] = "擦除 (Alt+E)",
        ["mask.magicWand"] = "魔棒 (Alt+W)",
        ["mask.fitView"] = "适应视图",
        ["mask.feather"] = "羽化",
        ["mask.red"] = "红色",
        ["mask.green"] = "绿色",
        ["mask.blue"] = "蓝色",
        ["mask.yellow"] = "黄色",
        ["mask.toggleRed"] = "显示/隐藏红色蒙版",
        ["mask.toggleGreen"] = "显示/隐藏绿色蒙版",
        ["mask.toggleBlue"] = "显示/隐藏蓝色蒙版",
        ["mask.toggleYellow"] = "显示/隐藏黄色蒙版",
        ["mask.clearRedMask"] = "清除红色蒙版",
        ["mask.clearGreenMask"] = "清除绿色蒙版",
        ["mask.clearBlueMask"] = "清除蓝色蒙版",
        ["mask.clearYellowMask"] = "清除黄色蒙版",
        ["mask.clearRedText"] = "清除红色文本",
        ["mask.clearGreenText"] = "清除绿色文本",
        ["mask.clearBlueText"] = "清除蓝色文本",
        ["mask.clearYellowText"] = "清除黄色文本",
        ["preview.title"] = "预览",
        ["preview.observation"] = "Tile 说明",
        ["preview.promptDraft"] = "Tile 提示词草稿",
        ["preview.includeTile"] = "编译全局提示词时包含此 tile",
        ["preview.saveTile"] = "保存 tile",
        ["promptEditor.title"] = "提示词编译器",
        ["promptEditor.heading"] = "图像到图像提示词",
        ["promptEditor.help"] = "编辑通用提示词，并使用文档 tiles 编译最终提示词。",
        ["promptEditor.compiled"] = "已编译提示词",
        ["promptEditor.compile"] = "从 tiles 编译",
        ["tile.captureStyle.title"] = "捕捉风格",
        ["tile.captureStyle.subtitle"] = "可配置风格",
        ["tile.depth.title"] = "深度",
        ["tile.depth.subtitle"] = "深度图",
        ["tile.normals.title"] = "Calsavex 法线",
        ["tile.normals.subtitle"] = "伪彩色法线图",
        ["tile.semantic.title"] = "图层颜色",
        ["tile.semantic.subtitle"] = "语义图层",
        ["tile.edges.title"] = "边缘",
        ["tile.edges.subtitle"] = "几何图",
        ["tile.mask.title"] = "编辑蒙版",
        ["tile.mask.subtitle"] = "无蒙版",
        ["tile.output.title"] = "输出",
        ["tile.output.subtitle"] = "结果 / 变体",
        ["preview.noCapture.title"] = "未捕捉",
        ["preview.noCapture.hint"] = "按刷新按钮",
        ["preview.capturing.title"] = "正在捕捉...",
        ["preview.capturing.hint"] = "正在读取活动视口",
        ["preview.unavailable.title"] = "预览不可用",
        ["preview.unavailable.hint"] = "不可用",
        ["stage.prepare"] = "准备",
        ["stage.captureViewport"] = "捕捉视口",
        ["stage.buildReferences"] = "生成参考图",
        ["stage.updatePreview"] = "更新预览",
        ["stage.startingCapture"] = "开始捕捉",
        ["stage.readingViewport"] = "正在读取活动视口",
        ["stage.buildingReferences"] = "正在构建参考图",
        ["stage.captureReady"] = "捕捉完成",
        ["status.lightboxOpened"] = "浮动窗口已打开",
        ["status.lightboxClosed"] = "浮动窗口已关闭",
        ["status.rhinoDataUnavailable"] = "Rhino 数据不可用：请在 Rhino 中启用 Sun",
        ["status.rhinoDataBlocked"] = "Rhino 数据已阻止：请在 Rhino 中启用 Sun",
        ["status.promptPresetsSaved"] = "提示词预设已保存"
    };
}

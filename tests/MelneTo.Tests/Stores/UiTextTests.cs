/*
 * Checks UI text localisation. A stored preference chooses Spanish, English or simplified Chinese.
 * Any other preference is stored as auto and follows the UI culture. Missing texts fall back to
 * English and then to the key or caption itself. The tests change both the UI culture and the
 * stored preference, so they run in the Rhino collection and restore both afterwards.
 */
using System.Globalization;
using MelneTo.Services;
using Xunit;

namespace MelneTo.Tests.Stores;

[Collection(RhinoCollection.Name)]
public sealed class UiTextTests : IDisposable
{
    /// <summary>
    /// Captured when the test is constructed and restored in Dispose.
    /// </summary>
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Reading the settings loads the plug-in, so the preference has a place to be stored.
    /// </summary>
    public UiTextTests() => _ = StoreTestHost.Settings;

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = _uiCulture;
        UiText.SetLanguagePreference("auto");
    }

    [Fact]
    public void StoredPreferenceChoosesTheLanguageOfTextsAndPanelCaptions()
    {
        var changes = 0;
        EventHandler onChanged = (_, _) => changes++;
        UiText.LanguageChanged += onChanged;
        try
        {
            UiText.SetLanguagePreference("en");
            Assert.Equal("Gallery", UiText.T("tabs.gallery"));
            Assert.Equal("Save image", UiText.TranslateSourceText("Guardar Imagen"));

            // The preference is trimmed and lower-cased before it is stored.
            UiText.SetLanguagePreference(" ZH-CN ");
            Assert.Equal("zh-cn", UserSettingsStore.LoadUiLanguage());
            Assert.Equal("保存图像", UiText.TranslateSourceText("Guardar Imagen"));

            UiText.SetLanguagePreference("es");
            Assert.Equal("Galería", UiText.T("tabs.gallery"));
            Assert.Equal("Guardar imagen", UiText.TranslateSourceText("Guardar Imagen"));
            // Each of the three preference changes raised LanguageChanged once.
            Assert.Equal(3, changes);
        }
        finally
        {
            UiText.LanguageChanged -= onChanged;
        }
    }

    /// <summary>
    /// An unsupported preference lets the culture decide: zh-TW maps to simplified Chinese and
    /// fr-FR to English. A bare "zh" is not supported either.
    /// </summary>
    [Theory]
    [InlineData("auto", "es-MX", "Galería")]
    [InlineData("fr", "zh-TW", "图库")]
    [InlineData("zh", "fr-FR", "Gallery")]
    public void AnyOtherPreferenceFollowsTheUiCultureWithEnglishForTheRest(string preference, string culture, string gallery)
    {
        UiText.SetLanguagePreference(preference);
        CultureInfo.CurrentUICulture = new CultureInfo(culture);

        // Every preference in these cases is stored as auto.
        Assert.Equal("auto", UserSettingsStore.LoadUiLanguage());
        Assert.Equal(gallery, UiText.T("tabs.gallery"));
    }

    [Fact]
    public void MissingTextFallsBackToEnglishThenToTheKeyOrCaptionItself()
    {
        UiText.SetLanguagePreference("zh-cn");
        // A key with no Chinese text returns the English text.
        Assert.Equal("this image has no saved view", UiText.T("status.gallery.noView"));
        Assert.Equal("Status: ready", UiText.TranslateSourceText("Estado: listo"));
        Assert.Equal("no.such.key", UiText.T("no.such.key"));
        Assert.Equal("Texto libre", UiText.TranslateSourceText("Texto libre"));
        // The caption still matches with CRLF breaks, and the translation comes back with LF.
        Assert.StartsWith("1) 打开 CalsavexCloud Login。\n2)", UiText.TranslateSourceText(
            "1) Abre CalsavexCloud Login.\r\n2) Inicia sesión con tu cuenta CalsavexCloud.\r\n3) Vuelve a esta pestaña para confirmar el estado de acceso de MelneTo."));

        // A caption already translated maps back to its key, so switching language again retranslates it.
        UiText.SetLanguagePreference("en");
        Assert.Equal("Save image", UiText.TranslateSourceText("保存图像"));
    }
}

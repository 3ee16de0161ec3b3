using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using MelneTo.UI.Windows;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace MelneTo.UI.Panels;

[Guid("5c9ca56d-87f1-4d2e-98ee-c18f03df5426")]
public partial class MelneToPanel : UserControl
{
    public static Guid PanelId { get; } = new("5c9ca56d-87f1-4d2e-98ee-c18f03df5426");
    /// <summary>
    /// One shared client serves every avatar download, so repeated requests reuse its connections
    /// instead of opening new sockets.
    /// </summary>
    private static readonly HttpClient AvatarHttpClient = new();

    /// <summary>
    /// Engine names are matched case-insensitively. Both engines currently offer the same two model
    /// ids; each engine still restores its own stored model preference when selected.
    /// </summary>
    private static readonly Dictionary<string, string[]> EngineModelOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        [EngineCalsavexCloud] = new[] { "gpt-image-1.5", "gpt-image-2" },
        [EngineOpenAiPersonal] = new[] { "gpt-image-1.5", "gpt-image-2" }
    };

    private sealed class ProviderExecutionSettings
    {
        public string DisplayName { get; init; } = string.Empty;
        public string ApiKey { get; init; } = string.Empty;
        public string AdminKey { get; init; } = string.Empty;
        public string Endpoint { get; init; } = string.Empty;
        public bool SupportsStyleAnalysis { get; init; }
        public bool TrackOpenAiUsage { get; init; }
    }

    /// <summary>
    /// The counts are stored apart from the lists, so a caller can report included references and
    /// technical images without re-counting.
    /// </summary>
    private sealed class OpenAiPackBuildResult
    {
        /// <summary>
        /// The pack owns these bitmaps, and whoever consumes the result must dispose them.
        /// </summary>
        public List<Bitmap> Images { get; init; } = new List<Bitmap>();
        public List<string> ReferenceTitles { get; init; } = new List<string>();
        public List<string> TechnicalTileKeys { get; init; } = new List<string>();
        public int IncludedReferenceCount { get; init; }
        public int TechnicalImageCount { get; init; }
    }

    private const string EngineCalsavexCloud = "Calsavex Cloud";
    private const string EngineOpenAiPersonal = "OpenAI API";
    /// <summary>
    /// Also the Service name of the OpenAI row in the stored API credentials.
    /// </summary>
    private const string LegacyEngineOpenAi = "OpenAI";
    private const string LegacyEngineOpenAiPersonal = "OpenAI personal";
    private const string PanelTitle = "MelneTo";
    /// <summary>
    /// Same heights as the mask editor's prompt boxes.
    /// </summary>
    private const double ExtraPromptCollapsedHeight = 30.0;
    private const double ExtraPromptExpandedMinHeight = 58.0;
    private const double ExtraPromptExpandedMaxHeight = 170.0;

    private readonly ObservableCollection<PreviewTile> _tiles = new();
    private readonly ObservableCollection<PreviewTile> _referenceTiles = new();
    private readonly ObservableCollection<GalleryImageItem> _galleryItems = new();
    private readonly ViewportPreviewCaptureService _captureService = new();
    private readonly IReadOnlyList<string> _captureStages = new[] { "preparar", "capturar viewport", "generar referencias", "actualizar preview" };
    private CaptureResolutionSettings _captureResolutionSettings = CaptureResolutionSettings.CreateDefault();
    private CaptureStyleSettings _captureStyleSettings = CaptureStyleSettings.CreateDefault();
    private ViewportCameraSnapshot? _lastCaptureViewportSnapshot;
    private bool _isRefreshingPreviews;
    private bool _isRunningPrompt;
    private BitmapSource? _currentMainImage;
    private string _currentMainTileKey = string.Empty;
    private double _currentMainAspectRatio = 16.0 / 9.0;
    private double _lastMainPreviewFrameHeight;
    private System.Windows.Media.ImageSource? _compareReferenceImage;
    private System.Windows.Media.ImageSource? _compareGeneratedImage;
    private Bitmap? _editMaskApiMask;
    private Bitmap? _editMaskGuideImage;
    private List<MaskColorInstruction> _editMaskInstructions = new();
    /// <summary>
    /// Developer mode is a gate: both flags start false and nothing sets them.
    /// </summary>
    private readonly bool _developerModeUnlocked = false;
    private readonly bool _awaitingDeveloperPassword = false;
    private PromptPresetSettings _promptPresetSettings = PromptPresetSettings.CreateDefault();
    private bool _updatingPromptPresetUi;
    private bool _updatingExtraPromptUi;
    private bool _updatingModelUi;
    /// <summary>
    /// True until the constructor ends, so selection, checked and text handlers raised while the
    /// controls are filled return at once.
    /// </summary>
    private bool _isInitializing = true;
    private UsageDisplaySettings _usageDisplaySettings = UsageDisplaySettings.CreateDefault();
    private bool _autoRefreshingUsageRate;
    private ApiUsageSnapshot? _latestOpenAiUsage;
    private CalsavexCloudCreditSummary? _latestCloudCreditSummary;
    private CloudEntitlements? _cloudEntitlements;
    private string _cloudAvatarUrl = string.Empty;
    private bool _lastCloudSessionPresent;
    private bool _refreshingGallery;
    private PreviewLightboxWindow? _lightboxWindow;

    /// <summary>
    /// Rhino creates the panel by reflection. A failure while building it is logged and shown in
    /// the status line instead of being thrown into Rhino.
    /// </summary>
    public MelneToPanel()
    {
        var cloudSessionWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        EventHandler onLanguageChanged = (_, _) =>
        {
            Loc.AutoLocalize(this);
            ApplyPromptPresetButtonContents();
            RefreshRhinoContextAvailability(false);
            SetTiles(_tiles.ToList());
            UpdateCloudSessionUi();
            UpdatePromptButton();
            SetStageStatus(UiText.T("config.language.changed"));
        };

        try
        {
            InitializeComponent();
            RhinoThemeService.Apply(this);
            Loc.AutoLocalize(this);

            _usageDisplaySettings = UserSettingsStore.LoadUsageDisplaySettings();
            _captureResolutionSettings = UserSettingsStore.LoadCaptureResolutionSettings();
            _captureStyleSettings = UserSettingsStore.LoadCaptureStyleSettings();
            _promptPresetSettings = DocumentPromptStore.LoadPresets();
            _cloudEntitlements = CloudEntitlements.CreateFallback(CloudPlan.Free);
            _lastCloudSessionPresent = CalsavexCloudSettingsService.GetSession() != null;

            TilesItemsControl.ItemsSource = _tiles;
            ReferenceTilesItemsControl.ItemsSource = _referenceTiles;
            GalleryItemsControl.ItemsSource = _galleryItems;
            ReferencesSection.Visibility = _developerModeUnlocked ? Visibility.Visible : Visibility.Collapsed;

            // Engine items are matched by caption, resolution and language items by tag; the
            // resolution tag follows the stored size's orientation.
            string engine = NormalizeEngineName(UserSettingsStore.LoadPreferredEngine());
            string resolution = _captureResolutionSettings.Width == _captureResolutionSettings.Height
                ? "Square"
                : _captureResolutionSettings.Width > _captureResolutionSettings.Height ? "Landscape" : "Portrait";
            string language = UserSettingsStore.LoadUiLanguage();
            EngineComboBox.SelectedItem = EngineComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Content as string, engine, StringComparison.OrdinalIgnoreCase));
            CaptureResolutionPresetComboBox.SelectedItem = CaptureResolutionPresetComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, resolution, StringComparison.OrdinalIgnoreCase));
            LanguageComboBox.SelectedItem = LanguageComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, language, StringComparison.OrdinalIgnoreCase));
            _updatingExtraPromptUi = true;
            try
            {
                ExtraPromptTextBox.Text = DocumentPromptStore.LoadExtraPrompt();
            }
            finally
            {
                _updatingExtraPromptUi = false;
            }

            // The model list comes before LoadPlaceholders, whose mask availability check reads
            // the selected model.
            ApplyModelOptionsForSelectedEngine();
            LoadPlaceholders();
            LoadReferenceTiles();

            RefreshRhinoContextAvailability();
            ApplyPromptPresetButtonContents();
            ApplyPromptPresetSettingsToUi();
            // The idle run visual resets the button tooltip, so the prompt summary comes after it.
            UpdateRunButtonVisual(null);
            UpdatePromptButton();
            UpdateExtraPromptPreviewState();
            SetExtraPromptExpanded(ExtraPromptTextBox, false);

            UpdateCloudSessionUi();
            UpdateApiUsageUi();
            UpdateBalanceTabUi();

            // The watchdog and the static language event live only while the panel is loaded, so
            // a closed panel is neither polled nor kept alive by the event.
            cloudSessionWatchdog.Tick += OnCloudSessionWatchdogTick;
            Loaded += async (_, _) =>
            {
                try
                {
                    cloudSessionWatchdog.Start();
                    UiText.LanguageChanged -= onLanguageChanged;
                    UiText.LanguageChanged += onLanguageChanged;
                    RhinoThemeService.Apply(this);
                    UpdateMainPreviewFrameHeight();
                    await RefreshGalleryItemsAsync().ConfigureAwait(true);
                    await RefreshUsageRateIfNeededAsync().ConfigureAwait(true);
                    UpdateApiUsageUi();
                    await RefreshCloudSessionConsistencyAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[MelneTo][Panel] " + ex);
                    SetStageStatus(UiText.T("status.panelLoadError"));
                }
            };
            Unloaded += (_, _) =>
            {
                cloudSessionWatchdog.Stop();
                UiText.LanguageChanged -= onLanguageChanged;
            };

            SetStageStatus(UiText.T("status.panelReady"));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[MelneTo][Panel] " + ex);
            SetStageStatus(UiText.T("status.panelLoadError"));
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Runs the function on Rhino's UI thread; its result or exception comes back through the task.
    /// </summary>
    private static Task<T> InvokeOnRhinoUiThreadAsync<T>(Func<T> function)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                completion.SetResult(function());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Returns a frozen copy; a bitmap that cannot be converted throws rather than giving null.
    /// </summary>
    private static BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        return BitmapToBitmapSource(bitmap)
            ?? throw new InvalidOperationException("No se pudo convertir la captura en imagen de preview.");
    }

    /// <summary>
    /// The inverse of LoadPlaceholders: shows the image with its info bar and enables saving.
    /// Compare images are left as they are.
    /// </summary>
    private void SetMainPreview(BitmapSource image, string tileKey, string title, string subtitle)
    {
        MainPreviewImage.Source = image;
        MainPreviewPlaceholder.Visibility = Visibility.Collapsed;
        MainPreviewEmptyState.Visibility = Visibility.Collapsed;
        MainPreviewInfoBar.Visibility = Visibility.Visible;
        MainPreviewTitle.Text = title;
        MainPreviewSubtitle.Text = subtitle;
        MainPreviewBarTitle.Text = title;
        MainPreviewBarSubtitle.Text = subtitle;
        _currentMainImage = image;
        _currentMainTileKey = tileKey;
        _currentMainAspectRatio = image.PixelHeight > 0 ? (double)image.PixelWidth / image.PixelHeight : 16.0 / 9.0;
        SaveImageButton.IsEnabled = true;
        SavePackButton.IsEnabled = true;
        UpdateMainPreviewFrameHeight();
        UpdateComparePreview();
        UpdateLightboxContent();
    }

    /// <summary>
    /// Reads the shared session; with one, the service licence is checked again unless the last
    /// saved state is active within the trusted validation window, and only an active licence
    /// brings entitlements and credits from the cloud. Without a session or an active licence (or
    /// when the entitlements call fails) the Free plan fallback applies.
    /// </summary>
    private async Task RefreshCloudSessionConsistencyAsync()
    {
        var session = CalsavexCloudSettingsService.GetSession();
        _cloudAvatarUrl = session?.AvatarUrl ?? string.Empty;
        // The entitlement and credit fields change only once the calls are done, so nothing reads
        // a half-updated state while they run.
        var entitlements = CloudEntitlements.CreateFallback(CloudPlan.Free);
        CalsavexCloudCreditSummary? creditSummary = null;
        if (session != null && !(CalsavexCloudSettingsService.IsValidationTrustedWindow() && CalsavexCloudSettingsService.GetLastLicenseState().IsActive))
        {
            try
            {
                var (_, service) = await new CalsavexCloudLicenseService("melneto").EnsureAuthorizedServiceAsync(CancellationToken.None).ConfigureAwait(true);
                CalsavexCloudSettingsService.SaveLastLicenseState(true, service.License.LicenseStatus);
            }
            catch (Exception ex)
            {
                CalsavexCloudSettingsService.SaveLastLicenseState(false, ex.Message);
                RhinoApp.WriteLine("[MelneTo][CloudLicense] " + ex);
            }
        }

        if (session != null && CalsavexCloudSettingsService.GetLastLicenseState().IsActive)
        {
            try
            {
                var cloudService = new CalsavexCloudLicenseService("melneto");
                entitlements = await cloudService.ResolveEntitlementsAsync(CancellationToken.None).ConfigureAwait(true);
                creditSummary = await cloudService.GetCreditSummaryAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][CloudSession] " + ex);
            }
        }

        _cloudEntitlements = entitlements;
        _latestCloudCreditSummary = creditSummary;
        ApplyModelOptionsForSelectedEngine();
        UpdateEditMaskAvailability();
        UpdateCloudSessionUi();
        UpdateApiUsageUi();
        UpdateBalanceTabUi();
    }

    /// <summary>
    /// Fills the Config tab's cloud block from the shared session: status, user, footer and avatar.
    /// </summary>
    private void UpdateCloudSessionUi()
    {
        var session = CalsavexCloudSettingsService.GetSession();
        if (session == null)
        {
            SetNamedTextBlockText("CloudStatusTextBlock", UiText.T("cloud.status.none"));
            SetNamedTextBlockText("CloudUserNameTextBlock", UiText.T("cloud.user.none"));
            SetNamedTextBlockText("CloudUserEmailTextBlock", UiText.T("cloud.user.hint"));
            SetNamedTextBlockText("CloudFooterTextBlock", UiText.T("cloud.footer.none"));
            CloudAvatarImage.Source = null;
            return;
        }

        // Credits load only when the service accepted the session, so they mark active access.
        SetCloudStatus(UiText.T(!CalsavexCloudSettingsService.GetLastLicenseState().IsActive
            ? "cloud.status.notAuthorized"
            : _latestCloudCreditSummary != null ? "cloud.status.activeAccess" : "cloud.status.sessionDetected"));
        SetNamedTextBlockText("CloudUserNameTextBlock", string.IsNullOrWhiteSpace(session.DisplayName) ? UiText.T("cloud.user.activeSession") : session.DisplayName);
        SetNamedTextBlockText("CloudUserEmailTextBlock", string.IsNullOrWhiteSpace(session.Email) ? UiText.T("cloud.user.authenticatedAccount") : session.Email);
        SetNamedTextBlockText("CloudFooterTextBlock", UiText.T("cloud.footer.format", string.IsNullOrWhiteSpace(session.Email) ? UiText.T("cloud.user.activeSession") : session.Email));
        _ = LoadCloudAvatarAsync(_cloudAvatarUrl);
    }

    /// <summary>
    /// A failed download only logs; an answer for a URL that has since changed is dropped.
    /// </summary>
    private async Task LoadCloudAvatarAsync(string url)
    {
        CloudAvatarImage.Source = null;
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            var bytes = await AvatarHttpClient.GetByteArrayAsync(url).ConfigureAwait(true);
            if (url == _cloudAvatarUrl)
                CloudAvatarImage.Source = LoadBitmapSourceFromBytes(bytes);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[MelneTo][CloudAvatar] " + ex);
        }
    }

    private void SetCloudStatus(string text)
    {
        SetNamedTextBlockText("CloudStatusTextBlock", $"{UiText.T("cloud.status.prefix")} {text}");
    }

    private static string GetCloudDashboardBaseUrl()
    {
        return UserSettingsStore.LoadCloudDashboardUrl();
    }

    /// <summary>
    /// Opens the dashboard's password reset page in the default browser.
    /// </summary>
    private void OpenPasswordResetInBrowser(string statusText)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = GetCloudDashboardBaseUrl().TrimEnd('/') + "/auth?mode=reset-password",
                UseShellExecute = true
            };
            Process.Start(psi);
            SetStageStatus(statusText);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[MelneTo][CloudPasswordReset] " + ex);
            MessageBox.Show("No se pudo abrir la recuperacion de contrasena en Calsavex Cloud.", PanelTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exporting needs a cloud session and a plan that includes technical tile downloads.
    /// </summary>
    private bool CanExportCurrentImage(out string reason)
    {
        if (CalsavexCloudSettingsService.GetSession() == null)
        {
            reason = UiText.T("errors.technicalTileExportRequiresSession");
            return false;
        }

        var decision = CalsavexCloudAuthorizationService.EvaluateTechnicalTileExport(_cloudEntitlements!);
        reason = decision.Message;
        return decision.IsAllowed;
    }

    /// <summary>
    /// Marks the radio of each stored preset and both location boxes; the guard keeps their
    /// handlers from saving the values back.
    /// </summary>
    private void ApplyPromptPresetSettingsToUi()
    {
        _updatingPromptPresetUi = true;
        try
        {
            SetPromptPresetSelection("subject", _promptPresetSettings.SubjectType);
            SetPromptPresetSelection("environment", _promptPresetSettings.EnvironmentType);
            SetPromptPresetSelection("time", _promptPresetSettings.TimeOfDay);
            SetPromptPresetSelection("season", _promptPresetSettings.Season);
            SetPromptPresetSelection("climate", _promptPresetSettings.Climate);
            IncludeLocationCheckBox.IsChecked = _promptPresetSettings.IncludeLocation;
            IncludeLocationCheckBoxCompact.IsChecked = _promptPresetSettings.IncludeLocation;
        }
        finally
        {
            _updatingPromptPresetUi = false;
        }
    }

    /// <summary>
    /// Gives each preset radio its two-line face (short code and localized label) from its
    /// "category:value" tag.
    /// </summary>
    private void ApplyPromptPresetButtonContents()
    {
        foreach (var radio in FindVisualChildren<RadioButton>(PromptPresetOptionsGrid))
        {
            if (radio.Tag is string tag && tag.Split(':') is [var category, var value])
                radio.Content = BuildPromptPresetButtonContent(category, value);
        }
    }
}

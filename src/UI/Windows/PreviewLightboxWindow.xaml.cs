/*
 * Shows an image in a window that the user can zoom with the wheel, pan with a right-button drag,
 * and close with Escape or a double-click. It can also host editors whose values go back to the
 * caller through callbacks. Callers fill it through UpdateContent and the Set methods, each of
 * which keeps its callback for later button clicks or text changes. Title and subtitle are kept as
 * source text and translated again on every language change. After the content or editors change,
 * the window width is recalculated once layout is done, so the image fills the available height at
 * its own aspect ratio.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MelneTo.Models;
using MelneTo.Services;

namespace MelneTo.UI.Windows;

public partial class PreviewLightboxWindow : Window
{
    /// <summary>
    /// The scale applied to the image. It changes in steps of 0.10 and is reset to 1 for new
    /// content.
    /// </summary>
    private double _zoom = 1.0;
    private bool _isPanning;
    private Point _lastPanPoint;
    /// <summary>
    /// Key of the tile the prompt editor belongs to. A blank key means the editor is hidden and
    /// saves are ignored.
    /// </summary>
    private string _activeTileKey = string.Empty;
    /// <summary>
    /// Callbacks supplied by the caller. Each stays null until its Set method runs, and until then
    /// the handlers call nothing.
    /// </summary>
    private Action<TilePromptData>? _saveTilePrompt;
    private Action<string>? _saveOptionalPrompt;
    private Action<CaptureStyleSettings>? _applyCaptureStyle;
    /// <summary>
    /// Set while SetOptionalPrompt fills the box, so the loaded text is not sent back through the
    /// save callback.
    /// </summary>
    private bool _updatingOptionalPrompt;
    private ImageSource? _contentImage;
    /// <summary>
    /// The untranslated title and subtitle, kept so ApplyLocalizedContent can translate them again
    /// after a language change.
    /// </summary>
    private string _sourceTitle = string.Empty;
    private string _sourceSubtitle = string.Empty;
    private bool _developerModeEnabled;
    private bool _imageExportEnabled;

    public PreviewLightboxWindow(ImageSource image, string title, string subtitle)
    {
        InitializeComponent();
        RhinoThemeService.Apply(this);
        Loc.AutoLocalize(this);
        UiText.LanguageChanged += OnLanguageChanged;
        // The handler is removed on close, so the event no longer refers to this window.
        Closed += (_, _) => UiText.LanguageChanged -= OnLanguageChanged;

        UpdateContent(image, title, subtitle);
        ResetView();

        // Width and placement need measured sizes, so they are applied again on Loaded.
        Loaded += (_, _) =>
        {
            RhinoThemeService.Apply(this);
            AdjustWindowWidthToImage();
            WindowPlacementService.CenterOnRhinoScreen(this);
        };
    }

    /// <summary>
    /// Replaces the image and texts and resets zoom and pan. It can be called on an open window to
    /// show another image.
    /// </summary>
    public void UpdateContent(ImageSource image, string title, string subtitle)
    {
        _contentImage = image;
        _sourceTitle = title ?? string.Empty;
        _sourceSubtitle = subtitle ?? string.Empty;
        ApplyLocalizedContent();
        ResetView();
        AdjustWindowWidthToImage();
    }

    public void RefreshLocalizedContent()
    {
        ApplyLocalizedContent();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Deferred through the dispatcher, so the update runs on the window's thread after the
        // event raiser returns.
        Dispatcher.BeginInvoke(ApplyLocalizedContent);
    }

    private void ApplyLocalizedContent()
    {
        PreviewImage.Source = _contentImage;
        string localizedTitle = UiText.TranslateSourceText(_sourceTitle);
        string localizedSubtitle = UiText.TranslateSourceText(_sourceSubtitle);
        // A blank translated title falls back to the generic preview title for the window caption,
        // while the title block itself stays empty.
        Title = string.IsNullOrWhiteSpace(localizedTitle) ? UiText.T("preview.title") : localizedTitle;
        TitleTextBlock.Text = localizedTitle;
        SubtitleTextBlock.Text = localizedSubtitle;
    }

    /// <summary>
    /// Fills the editor from the settings (normalized, so every name is one of the listed values)
    /// and keeps the callback that the apply button hands the edited settings to.
    /// </summary>
    public void SetCaptureStyleEditor(bool visible, CaptureStyleSettings settings, Action<CaptureStyleSettings> applyCallback)
    {
        _applyCaptureStyle = applyCallback;
        CaptureStyleSettings style = (settings ?? CaptureStyleSettings.CreateDefault()).Normalize();
        CaptureBaseModeComboBox.ItemsSource = CaptureStyleSettings.BaseModes;
        CaptureBaseModeComboBox.SelectedItem = style.BaseMode;
        CaptureBackgroundComboBox.ItemsSource = CaptureStyleSettings.ColorPresets;
        CaptureBackgroundComboBox.SelectedItem = style.BackgroundPreset;
        CaptureObjectColorComboBox.ItemsSource = CaptureStyleSettings.ColorPresets;
        CaptureObjectColorComboBox.SelectedItem = style.ObjectColorPreset;
        CaptureEdgeColorComboBox.ItemsSource = CaptureStyleSettings.ColorPresets;
        CaptureEdgeColorComboBox.SelectedItem = style.EdgeColorPreset;
        CaptureCurveColorComboBox.ItemsSource = CaptureStyleSettings.ColorPresets;
        CaptureCurveColorComboBox.SelectedItem = style.CurveColorPreset;
        CaptureDisableTransparencyCheckBox.IsChecked = style.DisableTransparency;
        CaptureShowSurfaceEdgesCheckBox.IsChecked = style.ShowSurfaceEdges;
        CaptureShowCurvesCheckBox.IsChecked = style.ShowCurves;
        CaptureEdgeThicknessSlider.Value = style.EdgeThickness;
        CaptureCurveThicknessSlider.Value = style.CurveThickness;
        CaptureStyleEditorBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AdjustWindowWidthToImage();
    }

    private void OnApplyCaptureStyleClick(object sender, RoutedEventArgs e)
    {
        // Combo boxes with no selection give empty strings, and slider values are rounded to whole
        // thicknesses.
        _applyCaptureStyle?.Invoke(new CaptureStyleSettings
        {
            BaseMode = CaptureBaseModeComboBox.SelectedItem as string ?? string.Empty,
            BackgroundPreset = CaptureBackgroundComboBox.SelectedItem as string ?? string.Empty,
            ObjectColorPreset = CaptureObjectColorComboBox.SelectedItem as string ?? string.Empty,
            EdgeColorPreset = CaptureEdgeColorComboBox.SelectedItem as string ?? string.Empty,
            CurveColorPreset = CaptureCurveColorComboBox.SelectedItem as string ?? string.Empty,
            DisableTransparency = CaptureDisableTransparencyCheckBox.IsChecked == true,
            ShowSurfaceEdges = CaptureShowSurfaceEdgesCheckBox.IsChecked == true,
            ShowCurves = CaptureShowCurvesCheckBox.IsChecked == true,
            EdgeThickness = (int)Math.Round(CaptureEdgeThicknessSlider.Value),
            CurveThickness = (int)Math.Round(CaptureCurveThicknessSlider.Value)
        });
    }

    public void SetTilePromptEditor(string tileKey, TilePromptData tileData, Action<TilePromptData> saveCallback)
    {
        _activeTileKey = tileKey ?? string.Empty;
        _saveTilePrompt = saveCallback;

        // A blank key hides the editor and skips filling its fields.
        TilePromptEditorGrid.Visibility = string.IsNullOrWhiteSpace(_activeTileKey)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (TilePromptEditorGrid.Visibility != Visibility.Visible)
            return;

        // A null tileData leaves the fields empty and IncludeInCompilation at its default.
        TilePromptData data = tileData ?? new TilePromptData { TileKey = _activeTileKey };
        TileObservationTextBox.Text = data.Observation ?? string.Empty;
        TilePromptDraftTextBox.Text = data.PromptDraft ?? string.Empty;
        IncludeTileInCompilationCheckBox.IsChecked = data.IncludeInCompilation;
        AdjustWindowWidthToImage();
    }

    public void SetDeveloperModeAccess(bool enabled)
    {
        _developerModeEnabled = enabled;
        UpdateImageExportVisibility();
    }

    public void SetImageExportAccess(bool enabled)
    {
        _imageExportEnabled = enabled;
        UpdateImageExportVisibility();
    }

    private void UpdateImageExportVisibility()
    {
        // The export button shows if either developer mode or image export is enabled; the click
        // handler checks the same two flags.
        SaveCurrentImageButton.Visibility = (_developerModeEnabled || _imageExportEnabled) ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetOptionalPrompt(string prompt, Action<string> saveCallback)
    {
        _saveOptionalPrompt = saveCallback;
        _updatingOptionalPrompt = true;
        try
        {
            OptionalPromptTextBox.Text = prompt ?? string.Empty;
        }
        finally
        {
            _updatingOptionalPrompt = false;
        }
        AdjustWindowWidthToImage();
    }

    private void AdjustWindowWidthToImage()
    {
        // Runs at Loaded priority so that ImageHost has been measured. Until then the sizes are 1
        // or less and the call does nothing.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (PreviewImage.Source is not System.Windows.Media.Imaging.BitmapSource imageSource)
                return;
            if (ImageHost.ActualHeight <= 1 || ImageHost.ActualWidth <= 1 || ActualWidth <= 1)
                return;

            // A 1600 by 900 image in a host 600 high wants a width of 1066.7. If that host is 900
            // wide inside a 1000-wide window, the window becomes 1166.7 wide. An image with zero
            // height uses a 16:9 ratio.
            double imageRatio = imageSource.PixelHeight > 0
                ? imageSource.PixelWidth / (double)imageSource.PixelHeight
                : 16.0 / 9.0;
            double desiredImageWidth = ImageHost.ActualHeight * imageRatio;
            double delta = desiredImageWidth - ImageHost.ActualWidth;
            double targetWidth = ActualWidth + delta;

            // The user's current height is kept; only the width changes so the whole image fits.
            double minWidth = MinWidth > 1 ? MinWidth : 640;
            // The width is clamped between MinWidth (640 if MinWidth is unset) and the work area
            // width less 24.
            double maxWidth = SystemParameters.WorkArea.Width - 24;
            Width = Math.Max(minWidth, Math.Min(maxWidth, targetWidth));
            WindowPlacementService.CenterOnRhinoScreen(this);
        });
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        Close();
        e.Handled = true;
    }

    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2)
            return;

        Close();
        e.Handled = true;
    }

    private void OnImageHostMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Zoom changes additively by 0.10 per wheel notch, clamped to 0.1..8.
        double zoomDelta = e.Delta > 0 ? 0.10 : -0.10;
        _zoom = Math.Max(0.1, Math.Min(8.0, _zoom + zoomDelta));
        ApplyTransforms();
        e.Handled = true;
    }

    private void OnImageHostMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isPanning = true;
        // Pan positions are in window coordinates, which the image transforms do not affect.
        _lastPanPoint = e.GetPosition(this);
        ImageHost.CaptureMouse();
        Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void OnImageHostMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning)
            return;

        _isPanning = false;
        ImageHost.ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
        e.Handled = true;
    }

    private void OnImageHostMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
            return;

        // The delta is taken from the previous move, not from the drag start, so each translation
        // adds to the last.
        Point current = e.GetPosition(this);
        Vector delta = current - _lastPanPoint;
        _lastPanPoint = current;

        PreviewTranslateTransform.X += delta.X;
        PreviewTranslateTransform.Y += delta.Y;
    }

    private void ResetView()
    {
        _zoom = 1.0;
        PreviewTranslateTransform.X = 0;
        PreviewTranslateTransform.Y = 0;
        ApplyTransforms();
    }

    private void ApplyTransforms()
    {
        PreviewScaleTransform.ScaleX = _zoom;
        PreviewScaleTransform.ScaleY = _zoom;
    }

    private void OnSaveCurrentImageClick(object sender, RoutedEventArgs e)
    {
        // Checked again here, because the button's visibility is the only other check.
        if (!_developerModeEnabled && !_imageExportEnabled)
            return;

        if (PreviewImage.Source is not System.Windows.Media.Imaging.BitmapSource imageSource)
            return;

        SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Save tile image",
            Filter = "PNG Image|*.png|JPEG Image|*.jpg;*.jpeg",
            DefaultExt = ".png",
            FileName = BuildSuggestedFileName()
        };

        if (dialog.ShowDialog(this) != true)
            return;

        ImageAttributionMetadata.Save(imageSource, dialog.FileName);
    }

    /// <summary>
    /// Turns the displayed title into a file name. Invalid file-name characters and spaces become
    /// underscores, a blank title becomes "tile", and ".png" is appended, so "Tile A/3" gives
    /// "Tile_A_3.png".
    /// </summary>
    private string BuildSuggestedFileName()
    {
        string title = (TitleTextBlock.Text ?? "tile").Trim();
        if (string.IsNullOrWhiteSpace(title))
            title = "tile";

        foreach (char c in Path.GetInvalidFileNameChars())
            title = title.Replace(c, '_');

        title = title.Replace(' ', '_');
        return $"{title}.png";
    }

    /// <summary>
    /// Sends the whole tile record, keyed by the active tile, to the caller. Nothing is sent when
    /// no tile is active.
    /// </summary>
    private void OnSaveTilePromptClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_activeTileKey))
            return;

        TilePromptData next = new TilePromptData
        {
            TileKey = _activeTileKey,
            Observation = TileObservationTextBox.Text ?? string.Empty,
            PromptDraft = TilePromptDraftTextBox.Text ?? string.Empty,
            IncludeInCompilation = IncludeTileInCompilationCheckBox.IsChecked == true
        };

        _saveTilePrompt?.Invoke(next);
    }

    private void OnOptionalPromptTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_updatingOptionalPrompt)
            return;

        // Every text change is passed to the caller at once.
        _saveOptionalPrompt?.Invoke(OptionalPromptTextBox.Text ?? string.Empty);
    }
}

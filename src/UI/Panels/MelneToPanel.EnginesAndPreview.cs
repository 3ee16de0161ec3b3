/*
 * Engine and model selection, usage and cost display, status text and the main preview area of the
 * panel, all working on the panel's shared fields. The engine combo drives which models are
 * listed: names are normalized, looked up in EngineModelOptions, filtered by cloud entitlements,
 * and the stored preferred model is preselected. Usage tooltips and the usage bar turn USD figures
 * into the configured currency through FormatCurrency, whose rate can be refreshed once in the
 * background. The preview side sizes the main frame from the current aspect ratio, picks which
 * tile to show, draws the reference/generated compare split and keeps the floating lightbox window
 * in step with the current image. BuildOpenAiOptimizedPack collects the technical tile bitmaps, in
 * a model-dependent order, for an OpenAI request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Runtime.InteropServices;
using MelneTo.Commands;
using MelneTo.Models;
using MelneTo.Services;
using MelneTo.UI.Windows;
using Rhino;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using JpegBitmapDecoder = System.Windows.Media.Imaging.JpegBitmapDecoder;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using Graphics = System.Drawing.Graphics;
using Bitmap = System.Drawing.Bitmap;
using ColorMatrix = System.Drawing.Imaging.ColorMatrix;
using ImageAttributes = System.Drawing.Imaging.ImageAttributes;
using Point = System.Windows.Point;

namespace MelneTo.UI.Panels
{
    public partial class MelneToPanel : UserControl
    {
        /// <summary>
        /// Builds the multi-line tooltip for the usage header from a usage snapshot. Amounts are
        /// USD converted by FormatCurrency with the given settings, at two decimals except the last
        /// request estimate, which uses three. A default (never set) sync time shows as "sin sync",
        /// and an organization total of zero or less shows the Admin Key notice instead of an
        /// amount.
        /// </summary>
        private static string BuildUsageTooltip(
            string engine,
            ApiUsageSnapshot usage,
            UsageDisplaySettings displaySettings)
        {
            string syncLabel = usage.LastSyncUtc == default
                ? "sin sync"
                : usage.LastSyncUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

            var lines = new List<string>
            {
                engine,
                $"Divisa: {displaySettings.CurrencyCode} | 1 USD = {displaySettings.UsdToCurrencyRate:0.####} {displaySettings.CurrencySymbol}",
                $"Cambio: {displaySettings.RateSource} | {(displaySettings.LastRateSyncUtc == default ? "sin sync" : displaySettings.LastRateSyncUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))}",
                $"Fuente: {usage.Source}",
                $"Ultimo sync: {syncLabel}",
                $"Presupuesto local: {FormatCurrency(usage.BudgetUsd, 2, displaySettings)}",
                $"Restante local: {FormatCurrency(usage.RemainingUsd, 2, displaySettings)}",
                $"Acumulado documento: {FormatCurrency(usage.SpentUsd, 2, displaySettings)}",
                $"Acumulado organizacion: {(usage.OrganizationSpentUsd > 0 ? FormatCurrency(usage.OrganizationSpentUsd, 2, displaySettings) : "n/a (requiere Admin Key)")}",
                $"Imagenes: {usage.GeneratedImages}",
                $"Ultima estimacion: {FormatCurrency(usage.LastEstimatedRequestUsd, 3, displaySettings)}"
            };

            // The warning line is appended only when the snapshot carries a non-blank error, so a
            // clean snapshot ends at the estimate line.
            if (!string.IsNullOrWhiteSpace(usage.LastError))
            {
                lines.Add($"Aviso: {usage.LastError}");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Shortens a prompt to at most three words for compact display. For example "  modern
        /// glass villa at dusk" splits on spaces, tabs and line breaks into five words and returns
        /// "modern glass villa..."; three words or fewer come back joined by single spaces with no
        /// ellipsis, and null or blank input gives "sin definir".
        /// </summary>
        private static string BuildPromptSummary(string prompt)
        {
            string trimmed = (prompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return "sin definir";
            }

            string[] words = trimmed.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length <= 3)
            {
                return string.Join(" ", words);
            }

            return string.Join(" ", words.Take(3)) + "...";
        }

        /// <summary>
        /// Switches the run button between its idle play icon and a spinning loading icon. A null
        /// stage index means nothing is running; any value, whatever its number, shows the spinner.
        /// </summary>
        private void UpdateRunButtonVisual(int? activeStageIndex)
        {
            // Returns early when any of the icon elements is null, so calling this before the
            // named elements exist does nothing.
            if (RunPromptPlayIcon == null || RunPromptLoadingIcon == null || RunPromptLoadingRotateTransform == null)
            {
                return;
            }

            if (!activeStageIndex.HasValue)
            {
                RunPromptPlayIcon.Visibility = Visibility.Visible;
                RunPromptLoadingIcon.Visibility = Visibility.Collapsed;
                // Passing null removes the running animation; the Angle is then reset to 0 so the
                // idle icon is not left at whatever rotation the animation had reached.
                RunPromptLoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                RunPromptLoadingRotateTransform.Angle = 0d;
                RunPromptButton.ToolTip = UiText.T("status.promptRun");
                return;
            }

            RunPromptPlayIcon.Visibility = Visibility.Collapsed;
            RunPromptLoadingIcon.Visibility = Visibility.Visible;
            RunPromptButton.ToolTip = UiText.T("status.aiWorking");

            // One full turn every 850 ms, repeated until the idle branch removes the animation.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(850),
                RepeatBehavior = RepeatBehavior.Forever
            };

            RunPromptLoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        /// <summary>
        /// Reads the engine from the selected combo item's text and normalizes it; with no
        /// selection or blank text the default cloud engine constant is returned.
        /// </summary>
        private string GetSelectedEngine()
        {
            ComboBoxItem selected = EngineComboBox.SelectedItem as ComboBoxItem;
            if (selected?.Content is string text && !string.IsNullOrWhiteSpace(text))
            {
                return NormalizeEngineName(text);
            }

            return EngineCalsavexCloud;
        }

        /// <summary>
        /// Returns the selected model text trimmed. With nothing selected it falls back to the
        /// first entry of the engine's full option list from GetModelOptionsForEngine, or an empty
        /// string when that list is empty.
        /// </summary>
        private string GetSelectedModel()
        {
            ComboBoxItem selected = ModelComboBox.SelectedItem as ComboBoxItem;
            if (selected?.Content is string text && !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }

            string[] options = GetModelOptionsForEngine(GetSelectedEngine());
            return options.Length > 0 ? options[0] : string.Empty;
        }

        private void ApplyModelOptionsForSelectedEngine()
        {
            ApplyModelOptionsForEngine(GetSelectedEngine());
        }

        /// <summary>
        /// Rebuilds the model combo for an engine. For the cloud engine with a non-empty
        /// AllowedModels list, options are kept only when they match an allowed model
        /// case-insensitively, preserving the engine's own order; if none match, the list ends up
        /// empty.
        /// </summary>
        private void ApplyModelOptionsForEngine(string engine)
        {
            string[] options = GetModelOptionsForEngine(engine);

            if (string.Equals(engine, EngineCalsavexCloud, StringComparison.OrdinalIgnoreCase)
                && _cloudEntitlements?.AllowedModels?.Length > 0)
            {
                List<string> filteredOptions = new List<string>();
                foreach (string option in options)
                {
                    foreach (string allowedModel in _cloudEntitlements.AllowedModels)
                    {
                        if (string.Equals(option, allowedModel, StringComparison.OrdinalIgnoreCase))
                        {
                            filteredOptions.Add(option);
                            break;
                        }
                    }
                }

                options = filteredOptions.ToArray();
            }

            // With no options the selection panel is collapsed and the combo disabled, and the
            // method returns after clearing the items.
            bool hasOptions = options.Length > 0;

            // The flag stays raised while items are cleared, added and selected, marking these
            // selection changes as programmatic; the finally block lowers it even on the early
            // return above.
            _updatingModelUi = true;
            try
            {
                ModelComboBox.Items.Clear();
                ModelSelectionPanel.Visibility = hasOptions ? Visibility.Visible : Visibility.Collapsed;
                ModelComboBox.IsEnabled = hasOptions;
                if (!hasOptions)
                {
                    return;
                }

                foreach (string option in options)
                {
                    ModelComboBox.Items.Add(new ComboBoxItem { Content = option });
                }

                // The stored preferred model for this engine is selected when it appears in the
                // list (case-insensitive); otherwise the first item is selected, so a non-empty
                // combo always ends with a selection.
                string preferredModel = UserSettingsStore.LoadPreferredModel(engine);
                bool selected = false;
                foreach (object item in ModelComboBox.Items)
                {
                    if (item is ComboBoxItem comboItem &&
                        comboItem.Content is string comboContent &&
                        string.Equals(comboContent, preferredModel, StringComparison.OrdinalIgnoreCase))
                    {
                        ModelComboBox.SelectedItem = comboItem;
                        selected = true;
                        break;
                    }
                }

                if (!selected && ModelComboBox.Items.Count > 0)
                {
                    ModelComboBox.SelectedIndex = 0;
                }
            }
            finally
            {
                _updatingModelUi = false;
            }
        }

        /// <summary>
        /// Looks up the model list for an engine after normalizing its name, so legacy OpenAI names
        /// share the personal engine's list and any other name uses the cloud engine's list. A
        /// normalized name missing from EngineModelOptions yields an empty array rather than an
        /// exception.
        /// </summary>
        private static string[] GetModelOptionsForEngine(string engine)
        {
            string normalized = NormalizeEngineName(engine);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return EngineModelOptions[EngineCalsavexCloud];
            }

            return EngineModelOptions.TryGetValue(normalized, out string[] options)
                ? options
                : Array.Empty<string>();
        }

        /// <summary>
        /// Maps the current and both legacy OpenAI engine names (trimmed, case-insensitive) to
        /// EngineOpenAiPersonal; every other value, including null and unknown names, becomes
        /// EngineCalsavexCloud.
        /// </summary>
        private static string NormalizeEngineName(string engine)
        {
            if (string.Equals(engine?.Trim(), EngineOpenAiPersonal, StringComparison.OrdinalIgnoreCase)
                || string.Equals(engine?.Trim(), LegacyEngineOpenAi, StringComparison.OrdinalIgnoreCase)
                || string.Equals(engine?.Trim(), LegacyEngineOpenAiPersonal, StringComparison.OrdinalIgnoreCase))
            {
                return EngineOpenAiPersonal;
            }

            return EngineCalsavexCloud;
        }

        private static bool IsOpenAiPersonalEngine(string engine)
        {
            return string.Equals(
                NormalizeEngineName(engine),
                EngineOpenAiPersonal,
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOpenAiEngine(string engine)
        {
            return IsOpenAiPersonalEngine(engine);
        }

        /// <summary>
        /// Prefix test, so "gpt-image-2" and any name starting with it (case-insensitive) count;
        /// null or blank is false.
        /// </summary>
        private static bool IsGptImage2Model(string model)
        {
            return !string.IsNullOrWhiteSpace(model)
                   && model.StartsWith("gpt-image-2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detects the verification failure from message text only: after lowercasing, the message
        /// must contain both "must be verified" and "gpt-image-2". A null exception gives an empty
        /// message and therefore false.
        /// </summary>
        private static bool IsGptImage2VerificationError(Exception ex)
        {
            string text = (ex?.Message ?? string.Empty).ToLowerInvariant();
            return text.Contains("must be verified") && text.Contains("gpt-image-2");
        }

        /// <summary>
        /// Maps technical tile keys to descriptive labels; any key not listed, including null, is
        /// returned unchanged.
        /// </summary>
        private static string ResolveTechnicalTileLabel(string tileKey)
        {
            return tileKey switch
            {
                "capture_style" => "Capture Style (referencia visual principal)",
                "depth" => "Depth (profundidad y distancia)",
                "edges" => "Edges (contornos estructurales)",
                "normals" => "CalsavexNormal (orientacion de superficies)",
                "semantic_layer" => "Layer Color (categorias semanticas, no paleta final)",
                "edit_mask_guide" => "Edit Mask Guide (zonas locales por color)",
                _ => tileKey
            };
        }

        /// <summary>
        /// Sets the main preview frame height to fit the current image aspect ratio at the frame's
        /// width. Example: width 420 and aspect 1.6 give inner width 400, image height 250 and a
        /// target of 270. The 20 units are removed from the width and added back to the height, the
        /// result is rounded to one decimal and floored at 160.
        /// </summary>
        private void UpdateMainPreviewFrameHeight()
        {
            if (MainPreviewFrame == null)
            {
                return;
            }

            double frameWidth = MainPreviewFrame.ActualWidth;
            // Width of 1 or less means the frame has not been laid out yet, so the height is left
            // alone.
            if (frameWidth <= 1d)
            {
                return;
            }

            double innerWidth = Math.Max(1d, frameWidth - 20d);
            // The aspect ratio is floored at 0.1 so a zero or negative value cannot divide by zero
            // or give a negative height.
            double imageHeight = innerWidth / Math.Max(0.1d, _currentMainAspectRatio);
            double target = Math.Max(
                160d,
                Math.Round(imageHeight + 20d, 1));

            // Skips reassigning Height when the new target differs from the last one by less than
            // one unit.
            if (_lastMainPreviewFrameHeight > 0 && Math.Abs(target - _lastMainPreviewFrameHeight) < 1d)
            {
                return;
            }

            _lastMainPreviewFrameHeight = target;
            MainPreviewFrame.Height = target;
        }

        /// <summary>
        /// Derives an export file name from the preview title. Each character invalid in file names
        /// becomes an underscore, so "Render: v2" becomes "Render_ v2.png"; a blank title falls
        /// back to "calsavex_ai_image.png".
        /// </summary>
        private string BuildSuggestedFileName()
        {
            string suggestedFileName = MainPreviewBarTitle.Text;
            if (string.IsNullOrWhiteSpace(suggestedFileName))
            {
                suggestedFileName = "calsavex_ai_image";
            }

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                suggestedFileName = suggestedFileName.Replace(invalid, '_');
            }

            return suggestedFileName + ".png";
        }

        /// <summary>
        /// Creates a non-placeholder tile with translated title and subtitle. The aspect ratio is
        /// width divided by height, e.g. 1920x1080 gives about 1.78, and an image with zero height
        /// gets 1.
        /// </summary>
        private static PreviewTile CreatePreviewTile(string tileKey, string title, string subtitle, BitmapSource image)
        {
            double aspectRatio = image.PixelHeight > 0
                ? (double)image.PixelWidth / image.PixelHeight
                : 1d;

            return new PreviewTile
            {
                TileKey = tileKey,
                Title = UiText.TranslateSourceText(title),
                Subtitle = UiText.TranslateSourceText(subtitle),
                Image = image,
                IsPlaceholder = false,
                AspectRatio = aspectRatio
            };
        }

        /// <summary>
        /// Shows a tile in the main preview, preferring the preferred key and falling back to the
        /// fallback key. Only tiles that hold a BitmapSource and are not placeholders qualify; keys
        /// compare case-insensitively.
        /// </summary>
        private void SelectMainPreviewFromTiles(
            IEnumerable<PreviewTile> tiles,
            string preferredTileKey,
            string fallbackTileKey)
        {
            PreviewTile preferredTile = null;
            PreviewTile fallbackTile = null;

            foreach (PreviewTile tile in tiles)
            {
                // The first qualifying fallback tile is remembered, but the loop keeps going in
                // case a preferred tile appears later.
                if (fallbackTile == null
                    && string.Equals(tile.TileKey, fallbackTileKey, StringComparison.OrdinalIgnoreCase)
                    && tile.Image is BitmapSource
                    && !tile.IsPlaceholder)
                {
                    fallbackTile = tile;
                }

                // A qualifying preferred tile wins outright and ends the scan.
                if (string.Equals(tile.TileKey, preferredTileKey, StringComparison.OrdinalIgnoreCase)
                    && tile.Image is BitmapSource
                    && !tile.IsPlaceholder)
                {
                    preferredTile = tile;
                    break;
                }
            }

            // When neither key matches a usable tile, the main preview is left as it was.
            PreviewTile selection = preferredTile ?? fallbackTile;
            if (selection?.Image is BitmapSource selectedImage)
            {
                SetMainPreview(selectedImage, selection.TileKey, selection.Title, selection.Subtitle);
            }
        }

        /// <summary>
        /// Formats with the panel's current display settings after normalizing them.
        /// </summary>
        private string FormatCurrency(decimal usdAmount, int decimals)
        {
            return FormatCurrency(usdAmount, decimals, _usageDisplaySettings.Normalize());
        }

        /// <summary>
        /// Converts a USD amount at the settings' rate and prefixes the currency code. A rate of
        /// zero or less is treated as 1; for example 0.04 USD at rate 17.5 with three decimals
        /// gives the code followed by 0.700.
        /// </summary>
        private static string FormatCurrency(decimal usdAmount, int decimals, UsageDisplaySettings settings)
        {
            string format = "F" + decimals;
            decimal rate = settings.UsdToCurrencyRate <= 0m ? 1m : settings.UsdToCurrencyRate;
            try
            {
                // Prevent decimal overflow when a large positive amount times the rate exceeds decimal.MaxValue.
                if (usdAmount > 0m && rate > (decimal.MaxValue / usdAmount))
                {
                    return $"{settings.CurrencyCode} n/a";
                }

                // Same overflow guard for negative amounts, using the magnitude; a zero amount
                // skips both checks and formats as zero.
                if (usdAmount < 0m && rate > (decimal.MaxValue / Math.Abs(usdAmount)))
                {
                    return $"{settings.CurrencyCode} n/a";
                }

                decimal converted = usdAmount * rate;
                return $"{settings.CurrencyCode} {converted.ToString(format)}";
            }
            catch (OverflowException)
            {
                return $"{settings.CurrencyCode} n/a";
            }
        }

        /// <summary>
        /// Splits the usage bar into two star-sized columns in proportion to the clamped
        /// percentages. Inputs are clamped to 0..100, so 30 and 70 give widths 30* and 70*, and 150
        /// and -5 give 100* and 0*.
        /// </summary>
        private void SetUsageBarSegments(double spentPercent, double remainingPercent)
        {
            double spent = Math.Max(0d, Math.Min(100d, spentPercent));
            double remaining = Math.Max(0d, Math.Min(100d, remainingPercent));
            double total = spent + remaining;

            // When both parts are zero the spent column is hidden and the remaining column fills
            // the bar.
            if (total <= 0d)
            {
                ApiUsageSpentColumn.Width = new GridLength(0, GridUnitType.Star);
                ApiUsageRemainingColumn.Width = new GridLength(1, GridUnitType.Star);
                return;
            }

            ApiUsageSpentColumn.Width = new GridLength(spent, GridUnitType.Star);
            ApiUsageRemainingColumn.Width = new GridLength(remaining, GridUnitType.Star);
        }

        /// <summary>
        /// Fetches a live USD rate for the configured currency when auto refresh is enabled, then
        /// stores and saves the updated display settings.
        /// </summary>
        private async Task RefreshUsageRateIfNeededAsync()
        {
            // Guard flag so overlapping calls while a fetch is awaited return immediately; it is
            // cleared in the finally block.
            if (_autoRefreshingUsageRate)
            {
                return;
            }

            UsageDisplaySettings current = (_usageDisplaySettings ?? UsageDisplaySettings.CreateDefault()).Normalize();
            if (!current.AutoRefreshRateOnOpen)
            {
                return;
            }

            _autoRefreshingUsageRate = true;
            try
            {
                var fetch = await ExchangeRateService.TryGetUsdRateAsync(current.CurrencyCode);
                // On an unsuccessful fetch the settings are not changed or saved, so the last
                // known rate stays in use.
                if (!fetch.IsSuccess)
                {
                    return;
                }

                current.UsdToCurrencyRate = fetch.Rate;
                current.RateSource = fetch.Source;
                current.LastRateSyncUtc = fetch.SyncUtc;
                _usageDisplaySettings = current.Normalize();
                UserSettingsStore.SaveUsageDisplaySettings(_usageDisplaySettings);
            }
            catch
            {
                // Best effort only. The header should keep the last known rate if live sync fails.
            }
            finally
            {
                _autoRefreshingUsageRate = false;
            }
        }

        /// <summary>
        /// Opens the floating preview window, or closes it when one is already open. Nothing opens
        /// when no main image is set.
        /// </summary>
        private void TogglePreviewLightbox()
        {
            if (_lightboxWindow != null)
            {
                _lightboxWindow.Close();
                return;
            }

            if (_currentMainImage == null)
            {
                return;
            }

            var lightbox = new PreviewLightboxWindow(_currentMainImage, MainPreviewBarTitle.Text, MainPreviewBarSubtitle.Text);
            // The capture style editor is enabled only when the current image has a tile key.
            lightbox.SetCaptureStyleEditor(
                !string.IsNullOrWhiteSpace(_currentMainTileKey),
                _captureStyleSettings,
                OnCaptureStyleSettingsApplied);
            lightbox.SetDeveloperModeAccess(_developerModeUnlocked);
            // Export is allowed in developer mode or when CanExportCurrentImage permits it.
            lightbox.SetImageExportAccess(_developerModeUnlocked || CanExportCurrentImage(out _));
            lightbox.SetOptionalPrompt(
                DocumentPromptStore.LoadExtraPrompt(),
                OnLightboxOptionalPromptChanged);
            if (_developerModeUnlocked)
            {
                // Only developer mode gets the tile prompt editor for the current tile; otherwise
                // the editor gets an empty key, empty data and no save callback.
                lightbox.SetTilePromptEditor(
                    _currentMainTileKey,
                    DocumentPromptStore.GetTileData(_currentMainTileKey),
                    OnTilePromptSaved);
            }
            else
            {
                lightbox.SetTilePromptEditor(string.Empty, new TilePromptData(), null);
            }

            // When the panel sits inside a WPF window that window owns the lightbox; otherwise the
            // Rhino main window handle becomes the owner through WindowInteropHelper, and with no
            // handle the lightbox has no owner.
            Window owner = Window.GetWindow(this);
            if (owner != null)
            {
                lightbox.Owner = owner;
            }
            else
            {
                var parentHandle = RhinoApp.MainWindowHandle();
                if (parentHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(lightbox).Owner = parentHandle;
                }
            }

            // The Closed handler clears _lightboxWindow, which is what lets the next toggle open a
            // new window instead of trying to close a closed one.
            lightbox.Closed += OnLightboxClosed;
            _lightboxWindow = lightbox;
            lightbox.Show();
            lightbox.Activate();
            SetStageStatus("ventana flotante abierta");
        }

        /// <summary>
        /// Pushes the current image, captions and editor settings into an open lightbox, doing
        /// nothing when no lightbox is open or no main image is set. The editor setup here repeats
        /// what TogglePreviewLightbox applies, so a change to one needs the same change in the
        /// other.
        /// </summary>
        private void UpdateLightboxContent()
        {
            if (_lightboxWindow == null || _currentMainImage == null)
            {
                return;
            }

            _lightboxWindow.UpdateContent(_currentMainImage, MainPreviewBarTitle.Text, MainPreviewBarSubtitle.Text);
            _lightboxWindow.SetCaptureStyleEditor(
                !string.IsNullOrWhiteSpace(_currentMainTileKey),
                _captureStyleSettings,
                OnCaptureStyleSettingsApplied);
            _lightboxWindow.SetDeveloperModeAccess(_developerModeUnlocked);
            _lightboxWindow.SetImageExportAccess(_developerModeUnlocked || CanExportCurrentImage(out _));
            _lightboxWindow.SetOptionalPrompt(
                DocumentPromptStore.LoadExtraPrompt(),
                OnLightboxOptionalPromptChanged);
            if (_developerModeUnlocked)
            {
                _lightboxWindow.SetTilePromptEditor(
                    _currentMainTileKey,
                    DocumentPromptStore.GetTileData(_currentMainTileKey),
                    OnTilePromptSaved);
            }
            else
            {
                _lightboxWindow.SetTilePromptEditor(string.Empty, new TilePromptData(), null);
            }
        }

        /// <summary>
        /// Detaches the handler and clears the field so the closed window is no longer referenced
        /// and the toggle opens a fresh one next time.
        /// </summary>
        private void OnLightboxClosed(object sender, EventArgs e)
        {
            if (_lightboxWindow != null)
            {
                _lightboxWindow.Closed -= OnLightboxClosed;
            }

            _lightboxWindow = null;
            SetStageStatus("ventana flotante cerrada");
        }

        /// <summary>
        /// Saves the optional prompt edited in the lightbox and mirrors it into the panel's text
        /// box. The text box is written under _updatingExtraPromptUi so that change is marked as
        /// programmatic; the preview state and prompt button are then refreshed.
        /// </summary>
        private void OnLightboxOptionalPromptChanged(string prompt)
        {
            DocumentPromptStore.SaveExtraPrompt(prompt);

            _updatingExtraPromptUi = true;
            try
            {
                ExtraPromptTextBox.Text = prompt ?? string.Empty;
            }
            finally
            {
                _updatingExtraPromptUi = false;
            }

            UpdateExtraPromptPreviewState();
            UpdatePromptButton();
            SetStageStatus("prompt extra guardado");
        }

        /// <summary>
        /// Shows a side-by-side compare split of reference and generated images over the main
        /// preview surface, driven by the slider's 0..100 value.
        /// </summary>
        private void UpdateComparePreview()
        {
            // Returns early if any element the split needs is null.
            if (CompareSlider == null
                || CompareReferenceImage == null
                || CompareGeneratedImage == null
                || CompareDivider == null
                || MainPreviewImage == null
                || MainPreviewSurface == null
                || CompareReferenceClip == null
                || CompareGeneratedClip == null)
            {
                return;
            }

            // Both compare images must be set; otherwise the slider is disabled, the compare
            // layers are cleared and hidden and the plain main image is shown.
            bool hasCompare = _compareReferenceImage != null && _compareGeneratedImage != null;
            CompareSlider.IsEnabled = hasCompare;
            if (!hasCompare)
            {
                CompareReferenceImage.Source = null;
                CompareGeneratedImage.Source = null;
                CompareReferenceImage.Visibility = Visibility.Collapsed;
                CompareGeneratedImage.Visibility = Visibility.Collapsed;
                CompareDivider.Visibility = Visibility.Collapsed;
                MainPreviewImage.Visibility = Visibility.Visible;
                return;
            }

            double surfaceWidth = Math.Max(0d, MainPreviewSurface.ActualWidth);
            double surfaceHeight = Math.Max(0d, MainPreviewSurface.ActualHeight);
            // An unmeasured surface leaves the current layers as they are, without swapping the
            // plain image for the compare layers.
            if (surfaceWidth <= 1d || surfaceHeight <= 1d)
            {
                return;
            }

            // Example: a 600 wide surface with the slider at 25 gives cutX 150, so the reference
            // shows from 0 to 150, the generated image from 150 to 600, and the divider sits at
            // margin 149.
            double cutX = surfaceWidth * (CompareSlider.Value / 100d);
            CompareReferenceImage.Source = _compareReferenceImage;
            CompareGeneratedImage.Source = _compareGeneratedImage;
            CompareReferenceImage.Visibility = Visibility.Visible;
            CompareGeneratedImage.Visibility = Visibility.Visible;
            CompareDivider.Visibility = Visibility.Visible;
            MainPreviewImage.Visibility = Visibility.Collapsed;

            CompareReferenceClip.Rect = new System.Windows.Rect(0d, 0d, cutX, surfaceHeight);
            CompareGeneratedClip.Rect = new System.Windows.Rect(cutX, 0d, Math.Max(0d, surfaceWidth - cutX), surfaceHeight);
            CompareDivider.Margin = new Thickness(Math.Max(0d, cutX - 1d), 0d, 0d, 0d);
            CompareDivider.Height = surfaceHeight;
            CompareDivider.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        }

        /// <summary>
        /// Normalizes and saves the capture style from the lightbox, then rebuilds the previews so
        /// the new style appears.
        /// </summary>
        private void OnCaptureStyleSettingsApplied(CaptureStyleSettings settings)
        {
            _captureStyleSettings = settings.Normalize();
            UserSettingsStore.SaveCaptureStyleSettings(_captureStyleSettings);
            SetStageStatus("estilo de captura guardado");
            RefreshPreviews();
        }

        private void OnTilePromptSaved(TilePromptData tilePrompt)
        {
            DocumentPromptStore.SaveTileData(tilePrompt);
            SetStageStatus($"prompt de tile guardado: {tilePrompt.TileKey}");
        }

        /// <summary>
        /// Writes a status line with the localized prefix. Blank text shows the ready message;
        /// other text is trimmed and translated, and the tooltip holds the same content.
        /// </summary>
        private void SetStageStatus(string text)
        {
            if (StatusTextBlock == null)
            {
                return;
            }

            // While the developer password is awaited, the status line keeps showing the password
            // prompt whatever text is passed.
            if (_awaitingDeveloperPassword)
            {
                string protectedPrompt = UiText.T("status.developer.prompt");
                StatusTextBlock.Text = $"{UiText.T("status.prefix")} {protectedPrompt}";
                StatusTextBlock.ToolTip = protectedPrompt;
                return;
            }

            string content = string.IsNullOrWhiteSpace(text)
                ? UiText.T("status.ready")
                : UiText.TranslateSourceText(text.Trim());
            StatusTextBlock.Text = $"{UiText.T("status.prefix")} {content}";
            StatusTextBlock.ToolTip = content;
        }

        /// <summary>
        /// Writes a stage progress line such as the prefix followed by "2/4 current | detail"; the
        /// tooltip lists every translated stage joined by arrows plus the detail.
        /// </summary>
        private void SetStageStatus(IReadOnlyList<string> stages, int activeStageIndex, string detail)
        {
            if (StatusTextBlock == null)
            {
                return;
            }

            if (_awaitingDeveloperPassword)
            {
                string protectedPrompt = UiText.T("status.developer.prompt");
                StatusTextBlock.Text = $"{UiText.T("status.prefix")} {protectedPrompt}";
                StatusTextBlock.ToolTip = protectedPrompt;
                return;
            }

            // With no stages it falls back to the plain status overload with the detail alone.
            if (stages == null || stages.Count == 0)
            {
                SetStageStatus(detail);
                return;
            }

            // Out-of-range indexes are clamped: with four stages, index 5 shows "4/4" with the
            // last stage and index -1 shows "1/4".
            int clampedIndex = Math.Max(0, Math.Min(activeStageIndex, stages.Count - 1));
            string progress = $"{clampedIndex + 1}/{stages.Count}";
            string current = UiText.TranslateSourceText(stages[clampedIndex]);
            string suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : $" | {UiText.TranslateSourceText(detail.Trim())}";
            string display = $"{UiText.T("status.prefix")} {progress} {current}{suffix}";

            StatusTextBlock.Text = display;
            StatusTextBlock.ToolTip = string.Join(" -> ", stages.Select(UiText.TranslateSourceText)) + suffix;
        }

        /// <summary>
        /// Collects the technical bitmaps for an OpenAI request. Capture Style is required and
        /// always first; for gpt-image-2 models the edit mask guide follows when present, then the
        /// other tiles in priority order, where gpt-image-2 places edges before normals and other
        /// models place edges last.
        /// </summary>
        private OpenAiPackBuildResult BuildOpenAiOptimizedPack(
            IReadOnlyList<OpenAiImagePackService.StyleReferenceInput> styleReferences,
            string selectedModel)
        {
            bool isGptImage2Model = IsGptImage2Model(selectedModel);
            string[] technicalPriority = isGptImage2Model
                ? new[] { "capture_style", "depth", "edges", "normals", "semantic_layer" }
                : new[] { "capture_style", "depth", "normals", "semantic_layer", "edges" };

            var images = new List<Bitmap>();
            var referenceTitles = new List<string>();
            var technicalTileKeys = new List<string>();

            PreviewTile captureStyleTile = FindTile("capture_style");
            // Throws when Capture Style is missing, not a BitmapSource or still a placeholder.
            if (!(captureStyleTile?.Image is BitmapSource captureStyleImage) || captureStyleTile.IsPlaceholder)
            {
                throw new InvalidOperationException("Capture Style es obligatorio para el pack OpenAI y no esta disponible.");
            }

            images.Add(ToBitmap(captureStyleImage));
            int technicalCount = 1;
            technicalTileKeys.Add("capture_style");

            if (isGptImage2Model && _editMaskGuideImage != null)
            {
                images.Add(new Bitmap(_editMaskGuideImage));
                technicalCount++;
                technicalTileKeys.Add("edit_mask_guide");
            }

            // Starts at index 1 because Capture Style, at index 0, is already added; each
            // remaining tile must pass ShouldIncludeTileInOpenAiPack and hold a BitmapSource.
            for (int i = 1; i < technicalPriority.Length; i++)
            {
                string key = technicalPriority[i];
                PreviewTile tile = FindTile(key);
                if (!ShouldIncludeTileInOpenAiPack(key, tile))
                {
                    continue;
                }

                if (tile?.Image is BitmapSource image)
                {
                    images.Add(ToBitmap(image));
                    technicalCount++;
                    technicalTileKeys.Add(key);
                }
            }

            // Only the titles of the style references are collected; IncludedReferenceCount is the
            // number of titles.
            foreach (OpenAiImagePackService.StyleReferenceInput styleReference in styleReferences)
            {
                referenceTitles.Add(styleReference.Title);
            }

            return new OpenAiPackBuildResult
            {
                Images = images,
                IncludedReferenceCount = referenceTitles.Count,
                TechnicalImageCount = technicalCount,
                ReferenceTitles = referenceTitles,
                TechnicalTileKeys = technicalTileKeys
            };
        }

        /// <summary>
        /// Counts reference tiles that are selected, not placeholders and hold an image; outside
        /// developer mode it returns 0 without looking at the tiles.
        /// </summary>
        private int GetSelectedReferenceCount()
        {
            if (!_developerModeUnlocked)
            {
                return 0;
            }

            int selectedReferenceCount = 0;
            foreach (PreviewTile referenceTile in _referenceTiles)
            {
                if (!referenceTile.IsPlaceholder && referenceTile.IsSelected && referenceTile.Image != null)
                {
                    selectedReferenceCount++;
                }
            }

            return selectedReferenceCount;
        }
    }
}

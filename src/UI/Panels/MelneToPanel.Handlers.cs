using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using MelneTo.UI.Windows;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.UI;

namespace MelneTo.UI.Panels
{
    public partial class MelneToPanel : UserControl
    {
        /// <summary>
        /// Sends the technical pack and the compiled prompt to the selected engine and shows, compares
        /// and stores the result as the output tile. Every failure ends on the status line; the pack
        /// and reference bitmaps are disposed however the run ends.
        /// </summary>
        private async void OnRunPromptClick(object sender, RoutedEventArgs e)
        {
            if (_isRunningPrompt)
                return;

            _isRunningPrompt = true;
            UpdateRunButtonVisual(0);
            List<OpenAiImagePackService.StyleReferenceInput>? styleReferences = null;
            OpenAiPackBuildResult? pack = null;
            try
            {
                string engine = GetSelectedEngine();
                string model = GetSelectedModel();
                // The cloud engine runs only with an active licence and a fresh session token,
                // which ResolveProviderExecution then reads from the session.
                if (!IsOpenAiPersonalEngine(engine))
                    await new CalsavexCloudLicenseService("melneto").EnsureAuthorizedServiceAsync(CancellationToken.None).ConfigureAwait(true);
                var provider = ResolveProviderExecution(engine);
                int width = _captureResolutionSettings.Width;
                int height = _captureResolutionSettings.Height;
                if (!IsOpenAiPersonalEngine(engine))
                {
                    var decision = CalsavexCloudAuthorizationService.EvaluateRender(_cloudEntitlements!, model, width, height);
                    if (!decision.IsAllowed)
                    {
                        SetStageStatus(decision.Message);
                        return;
                    }
                }

                if (!IsOpenAiSupportedCaptureResolution(width, height))
                {
                    SetStageStatus($"resolucion {width} x {height} no soportada por OpenAI");
                    return;
                }

                SetStageStatus($"preparando pack | {provider.DisplayName} | {model}");
                var service = new OpenAiImagePackService();
                styleReferences = BuildSelectedStyleReferences(model);
                string styleReferenceText = provider.SupportsStyleAnalysis
                    ? await service.AnalyzeStyleReferencesAsync(provider.ApiKey, styleReferences).ConfigureAwait(true)
                    : string.Empty;
                pack = BuildOpenAiOptimizedPack(styleReferences, model);
                string prompt = BuildRunPrompt(DocumentPromptStore.CompilePrompt(), pack, styleReferenceText, model);

                UpdateRunButtonVisual(1);
                SetStageStatus($"{UiText.T("status.aiWorking")} | {provider.DisplayName} | {model}");
                // Partial images streamed by the service are only reported on the status line and
                // disposed here, since nothing else takes ownership of them.
                var progress = new Progress<OpenAiImagePackService.RunProgress>(report =>
                {
                    report.PartialImage?.Dispose();
                    SetStageStatus($"{UiText.T("status.aiWorking")} | {report.Stage}");
                });
                var response = await service.GenerateAsync(new OpenAiImagePackService.RunRequest
                {
                    ApiKey = provider.ApiKey,
                    AdminKey = provider.AdminKey,
                    Endpoint = provider.Endpoint,
                    Images = pack.Images,
                    MaskImage = SupportsEditMask(model) ? _editMaskApiMask : null,
                    Model = model,
                    Prompt = prompt,
                    TargetWidth = width,
                    TargetHeight = height,
                    TrackOpenAiUsage = provider.TrackOpenAiUsage
                }, progress).ConfigureAwait(true);

                UpdateRunButtonVisual(2);
                using (var outputBitmap = response.Image)
                {
                    var outputImage = ToBitmapSource(outputBitmap);
                    var outputTile = CreatePreviewTile("output", "Output", $"{response.Model} | {response.ApiSize}", outputImage);
                    ReplaceTile(outputTile);
                    // The capture style image is the "before" side of the compare slider;
                    // SetMainPreview then redraws the compare layers.
                    _compareReferenceImage = FindTile("capture_style")?.Image;
                    _compareGeneratedImage = outputImage;
                    SetMainPreview(outputImage, outputTile.TileKey, outputTile.Title, outputTile.Subtitle);
                    DocumentGeneratedImageStore.SaveGeneratedOutput(outputBitmap, "calsavex_ai_output", new GeneratedImageGalleryEntry
                    {
                        Title = outputTile.Title,
                        Subtitle = outputTile.Subtitle,
                        Model = response.Model,
                        ViewportSnapshot = _lastCaptureViewportSnapshot
                    });
                }

                await RefreshGalleryItemsAsync().ConfigureAwait(true);
                if (response.Usage != null)
                    _latestOpenAiUsage = response.Usage;
                UpdateApiUsageUi();
                SetStageStatus($"render listo | {response.Model} | {response.ApiSize}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][Run] " + ex);
                SetStageStatus(IsGptImage2VerificationError(ex)
                    ? "gpt-image-2 requiere una organizacion verificada en OpenAI; usa gpt-image-1.5"
                    : "error de render: " + ex.Message);
            }
            finally
            {
                if (styleReferences != null)
                {
                    foreach (var reference in styleReferences)
                        reference.Image.Dispose();
                }

                if (pack != null)
                {
                    foreach (var image in pack.Images)
                        image.Dispose();
                }

                _isRunningPrompt = false;
                UpdateRunButtonVisual(null);
                UpdatePromptButton();
            }
        }

        /// <summary>
        /// Outside developer mode the current image is saved only when the plan allows it.
        /// </summary>
        private void OnSaveImageClick(object sender, RoutedEventArgs e)
        {
            if (_currentMainImage == null)
                return;

            if (!_developerModeUnlocked && !CanExportCurrentImage(out var reason))
            {
                SetStageStatus(UiText.T("status.technicalTileExportBlocked"));
                MessageBox.Show(reason, UiText.T("dialog.actionNotAllowed.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                DefaultExt = ".png",
                FileName = BuildSuggestedFileName()
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                SaveBitmapSourceAsPng(_currentMainImage, dialog.FileName);
                SetStageStatus("imagen guardada: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][SaveImage] " + ex);
                SetStageStatus("error al guardar imagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes every exportable tile as a PNG into a new timestamped folder inside the folder the
        /// user picks (starting at the document's folder or Pictures).
        /// </summary>
        private void OnSavePackClick(object sender, RoutedEventArgs e)
        {
            var decision = CalsavexCloudAuthorizationService.EvaluatePackExport(_cloudEntitlements!);
            if (!decision.IsAllowed)
            {
                SetStageStatus(decision.Message);
                MessageBox.Show(decision.Message, UiText.T("dialog.actionNotAllowed.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFolderDialog
            {
                InitialDirectory = GetInitialPackExportDirectory() ?? string.Empty
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                string folder = Path.Combine(dialog.FolderName, BuildPackExportFolderName());
                Directory.CreateDirectory(folder);
                var images = BuildPackExportImages();
                foreach (var (fileName, image) in images)
                    SaveBitmapSourceAsPng(image, Path.Combine(folder, fileName));
                SetStageStatus($"pack guardado: {images.Count} imagenes | {folder}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][SavePack] " + ex);
                SetStageStatus("error al guardar pack: " + ex.Message);
            }
        }

        /// <summary>
        /// The editor paints over the current capture style image; an existing mask is loaded into
        /// it so the user continues where they left off.
        /// </summary>
        private void OnEditMaskClick(object sender, RoutedEventArgs e)
        {
            if (FindTile("capture_style") is not { IsPlaceholder: false, Image: BitmapSource baseImage })
            {
                SetStageStatus("edit mask requiere una captura: presiona Actualizar");
                return;
            }

            var dialog = new MaskEditorWindow(baseImage);
            var owner = Window.GetWindow(this);
            if (owner != null)
                dialog.Owner = owner;
            if (_editMaskGuideImage != null)
                dialog.RestoreState(_editMaskGuideImage, _editMaskInstructions);

            if (dialog.ShowDialog() == true)
                ApplyMaskEditorResult(dialog.Result);
        }

        /// <summary>
        /// Drops the mask from the panel and the document; the edit_mask tile is rebuilt as a
        /// placeholder by the availability check.
        /// </summary>
        private void OnClearEditMaskClick(object sender, RoutedEventArgs e)
        {
            ClearEditMaskState();
            DocumentMaskStore.ClearState();
            var maskTile = FindTile("edit_mask");
            if (maskTile != null)
                _tiles.Remove(maskTile);
            UpdateEditMaskAvailability();
            UpdateEditMaskInlinePreview();
            SetStageStatus("edit mask eliminado");
        }

        /// <summary>
        /// Toggles whether a loaded reference is sent with the next run. Developer mode only.
        /// </summary>
        private void OnReferenceTileClick(object sender, RoutedEventArgs e)
        {
            if (!_developerModeUnlocked || sender is not Button { Tag: PreviewTile tile } || tile.IsPlaceholder)
                return;

            bool isSelected = !tile.IsSelected;
            DocumentReferenceImageStore.SetSelected(tile.SlotIndex, isSelected);
            RefreshReferenceTile(new PreviewTile
            {
                TileKey = tile.TileKey,
                SlotIndex = tile.SlotIndex,
                Title = tile.Title,
                Subtitle = BuildReferenceSubtitle(isSelected),
                Image = tile.Image,
                AspectRatio = tile.AspectRatio,
                IsSelected = isSelected,
                SourcePath = tile.SourcePath
            });
        }

        /// <summary>
        /// Stores a picked image in the tile's slot, cropped to the capture orientation. Developer
        /// mode only.
        /// </summary>
        private void OnLoadReferenceClick(object sender, RoutedEventArgs e)
        {
            if (!_developerModeUnlocked || sender is not Button { Tag: PreviewTile tile })
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.bmp"
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var (width, height) = GetReferenceStorageSize();
                var entry = DocumentReferenceImageStore.SaveOrReplace(tile.SlotIndex, dialog.FileName, width, height);
                var bitmap = LoadBitmapSourceFromBytes(DocumentReferenceImageStore.GetImageBytes(entry));
                RefreshReferenceTile(new PreviewTile
                {
                    TileKey = "reference",
                    SlotIndex = entry.SlotIndex,
                    Title = entry.Title,
                    Subtitle = BuildReferenceSubtitle(entry.IsSelected),
                    Image = bitmap,
                    IsPlaceholder = bitmap == null,
                    AspectRatio = bitmap != null && bitmap.PixelHeight > 0 ? (double)bitmap.PixelWidth / bitmap.PixelHeight : 1.0,
                    IsSelected = entry.IsSelected,
                    SourcePath = entry.Title
                });
                SetStageStatus("referencia cargada: " + entry.Title);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][Reference][Load] " + ex);
                SetStageStatus("error al cargar referencia: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the stored reference bytes to a file. Developer mode only.
        /// </summary>
        private void OnSaveReferenceClick(object sender, RoutedEventArgs e)
        {
            if (!_developerModeUnlocked || sender is not Button { Tag: PreviewTile tile } || tile.IsPlaceholder)
                return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                DefaultExt = ".png",
                FileName = BuildReferenceSuggestedFileName(tile)
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                SetStageStatus(DocumentReferenceImageStore.TryExportToFile(tile.SlotIndex, dialog.FileName)
                    ? "referencia guardada: " + dialog.FileName
                    : "no se pudo guardar la referencia");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][Reference][Save] " + ex);
                SetStageStatus("error al guardar referencia: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the tile's slot and shows its placeholder again. Developer mode only.
        /// </summary>
        private void OnDeleteReferenceClick(object sender, RoutedEventArgs e)
        {
            if (!_developerModeUnlocked || sender is not Button { Tag: PreviewTile tile } || tile.IsPlaceholder)
                return;

            DocumentReferenceImageStore.Remove(tile.SlotIndex);
            RefreshReferenceTile(new PreviewTile
            {
                TileKey = "reference",
                SlotIndex = tile.SlotIndex,
                Title = $"Referencia {tile.SlotIndex + 1}",
                Subtitle = "placeholder",
                IsPlaceholder = true,
                AspectRatio = 1.0
            });
            SetStageStatus("referencia eliminada");
        }

        private void OnOpenApiSettingsClick(object sender, RoutedEventArgs e)
        {
            SetStageStatus(UiText.T("status.openingApiSettings"));
            var dialog = new ApiSettingsWindow();
            var owner = Window.GetWindow(this);
            if (owner != null)
                dialog.Owner = owner;

            dialog.ShowDialog();
            SetStageStatus(UiText.T("status.apiSettingsClosed"));
        }

        /// <summary>
        /// The editor may save or compile the prompt even when closed without saving, so the run
        /// button's prompt summary is refreshed either way.
        /// </summary>
        private void OnOpenPromptEditorClick(object sender, RoutedEventArgs e)
        {
            var dialog = new PromptEditorWindow(DocumentPromptStore.LoadPrompt());
            var owner = Window.GetWindow(this);
            if (owner != null)
                dialog.Owner = owner;

            dialog.ShowDialog();
            UpdatePromptButton();
        }

        /// <summary>
        /// Stores the item's language code; the LanguageChanged subscription re-localises the
        /// panel.
        /// </summary>
        private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || LanguageComboBox.SelectedItem is not ComboBoxItem { Tag: string language })
                return;

            UiText.SetLanguagePreference(language);
        }

        private void OnEngineSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;

            UserSettingsStore.SavePreferredEngine(GetSelectedEngine());
            ApplyModelOptionsForSelectedEngine();
            UpdateEditMaskAvailability();
        }

        /// <summary>
        /// Model lists rebuilt by ApplyModelOptionsForEngine are not saved back. Only gpt-image-2
        /// takes a mask, so the mask button and tile follow the model.
        /// </summary>
        private void OnModelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _updatingModelUi)
                return;

            UserSettingsStore.SavePreferredModel(GetSelectedEngine(), GetSelectedModel());
            UpdateEditMaskAvailability();
        }

        /// <summary>
        /// Each preset is one of the three sizes OpenAI accepts: Square 1024 x 1024, Portrait
        /// 1024 x 1536, anything else Landscape 1536 x 1024. The next capture uses it.
        /// </summary>
        private void OnCaptureResolutionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;

            var (width, height) = GetSelectedResolutionPreset() switch
            {
                "Square" => (1024, 1024),
                "Portrait" => (1024, 1536),
                _ => (1536, 1024)
            };
            _captureResolutionSettings = new CaptureResolutionSettings { Width = width, Height = height };
            UserSettingsStore.SaveCaptureResolutionSettings(_captureResolutionSettings);
            SetStageStatus($"resolucion del pack: {width} x {height}");
        }

        /// <summary>
        /// Radio tags read "category:value", with the categories used by MapPromptPresetLabel.
        /// </summary>
        private void OnPromptPresetChecked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _updatingPromptPresetUi || sender is not RadioButton { Tag: string tag })
                return;

            var parts = tag.Split(':');
            if (parts.Length != 2)
                return;

            switch (parts[0].ToLowerInvariant())
            {
                case "subject": _promptPresetSettings.SubjectType = parts[1]; break;
                case "environment": _promptPresetSettings.EnvironmentType = parts[1]; break;
                case "time": _promptPresetSettings.TimeOfDay = parts[1]; break;
                case "season": _promptPresetSettings.Season = parts[1]; break;
                case "climate": _promptPresetSettings.Climate = parts[1]; break;
                default: return;
            }

            PersistPromptPresetSettings();
        }

        /// <summary>
        /// Both location checkboxes share this handler; PersistPromptPresetSettings re-applies the
        /// settings to the UI, which sets the other box to match.
        /// </summary>
        private void OnIncludeLocationChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _updatingPromptPresetUi || sender is not CheckBox checkBox)
                return;

            _promptPresetSettings.IncludeLocation = checkBox.IsChecked == true;
            PersistPromptPresetSettings();
        }

        private void OnExtraPromptPreviewClick(object sender, MouseButtonEventArgs e)
        {
            SetExtraPromptExpanded(ExtraPromptTextBox, true);
            ExtraPromptTextBox.Focus();
            ExtraPromptTextBox.CaretIndex = ExtraPromptTextBox.Text.Length;
        }

        /// <summary>
        /// Every keystroke is saved to the document, as in the lightbox's optional prompt.
        /// </summary>
        private void OnExtraPromptTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || _updatingExtraPromptUi)
                return;

            DocumentPromptStore.SaveExtraPrompt(ExtraPromptTextBox.Text);
            UpdatePromptButton();
            UpdateExtraPromptPreviewState();
        }

        private void OnExtraPromptLostFocus(object sender, RoutedEventArgs e)
        {
            SetExtraPromptExpanded(ExtraPromptTextBox, false);
        }

        private void OnMainPreviewClick(object sender, MouseButtonEventArgs e)
        {
            TogglePreviewLightbox();
        }

        /// <summary>
        /// The compare layers cover the main image, so they are kept only for the output tile,
        /// paired with the capture style image as after a run.
        /// </summary>
        private void OnTileClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PreviewTile { IsPlaceholder: false, Image: BitmapSource image } tile })
                return;

            bool isOutput = string.Equals(tile.TileKey, "output", StringComparison.OrdinalIgnoreCase);
            _compareReferenceImage = isOutput ? FindTile("capture_style")?.Image : null;
            _compareGeneratedImage = isOutput ? image : null;
            SetMainPreview(image, tile.TileKey, tile.Title, tile.Subtitle);
        }

        private void OnCompareSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateComparePreview();
        }

        private void OnMainPreviewFrameSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMainPreviewFrameHeight();
            UpdateComparePreview();
        }
    }
}

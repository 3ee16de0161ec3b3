/*
 * Runs the panel's capture previews, its gallery of local and cloud images, and its cloud account
 * actions. RefreshPreviews resets the panel through LoadPlaceholders and captures the active Rhino
 * view on the Rhino UI thread. It builds a fixed set of keyed tiles, stores them through SetTiles
 * and picks the main preview from them. RefreshGalleryItemsAsync merges stored local entries with
 * cloud assets, using a disk cache for cloud previews. The methods share the panel's fields:
 * _tiles, _galleryItems and _referenceTiles, plus the _refreshingGallery and _isRefreshingPreviews
 * flags that make overlapping refresh calls return at once. Most cloud buttons open the shared
 * connector window and then re-check the session, while a watchdog tick reacts only when session
 * presence changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using MelneTo.UI.Windows;
using Rhino;

namespace MelneTo.UI.Panels
{
    public partial class MelneToPanel : UserControl
    {
        /// <summary>
        /// Compares whether a session exists now with the last value seen, so the refresh and close
        /// below run only on a transition. For example, if the stored flag is true and GetSession
        /// returns null, the flag becomes false, consistency is refreshed and the panel is closed.
        /// </summary>
        private async void OnCloudSessionWatchdogTick(object sender, EventArgs e)
        {
            bool hasSession = CalsavexCloudSettingsService.GetSession() != null;
            if (hasSession == _lastCloudSessionPresent)
                return;

            // The flag is updated before the await, so a tick that fires during the refresh and
            // sees the same state returns early instead of starting a second refresh.
            _lastCloudSessionPresent = hasSession;
            await RefreshCloudSessionConsistencyAsync();

            // Only a lost session closes the panel; a newly found session just triggers the
            // refresh above.
            if (!hasSession)
                Rhino.UI.Panels.ClosePanel(PanelId);
        }

        /// <summary>
        /// Looks the element up by its XAML name at run time and sets the text only when it is a
        /// TextBlock; an unknown name or another element type is ignored without error.
        /// </summary>
        private void SetNamedTextBlockText(string name, string text)
        {
            if (FindName(name) is TextBlock textBlock)
                textBlock.Text = text;
        }

        /// <summary>
        /// Puts the panel back in its no-capture state: seven unfilled tiles in a fixed order, an
        /// empty main preview, disabled save buttons and cleared compare images.
        /// </summary>
        private void LoadPlaceholders()
        {
            var tiles = new List<PreviewTile>
            {
                new PreviewTile
                {
                    // TileKey is the identifier that FindTile, ReplaceTile and main-preview
                    // selection match on; Title and Subtitle are display text that SetTiles passes
                    // through UiText.TranslateSourceText.
                    TileKey = "capture_style",
                    Title = "Capture Style",
                    Subtitle = "estilo configurable",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "depth",
                    Title = "Depth",
                    Subtitle = "mapa de profundidad",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "normals",
                    Title = "CalsavexNormal",
                    Subtitle = "normal false color",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "semantic_layer",
                    Title = "Layer Color",
                    Subtitle = "semantica por capas",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "edges",
                    Title = "Edges",
                    Subtitle = "mapa geometrico",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "edit_mask",
                    Title = "Edit Mask",
                    Subtitle = "sin mascara",
                    AspectRatio = 1.0
                },
                new PreviewTile
                {
                    TileKey = "output",
                    Title = "Output",
                    Subtitle = "resultado / variante",
                    AspectRatio = 1.0
                }
            };

            // SetTiles replaces the whole tile list and refreshes the inline mask preview, which
            // now shows the edit_mask placeholder.
            SetTiles(tiles);
            MainPreviewImage.Source = null;
            MainPreviewPlaceholder.Visibility = Visibility.Visible;
            MainPreviewEmptyState.Visibility = Visibility.Visible;
            MainPreviewInfoBar.Visibility = Visibility.Collapsed;
            MainPreviewTitle.Text = UiText.T("preview.noCapture.title");
            MainPreviewSubtitle.Text = UiText.T("preview.noCapture.hint");
            MainPreviewBarTitle.Text = string.Empty;
            MainPreviewBarSubtitle.Text = string.Empty;
            // Clearing the current key here is why RefreshPreviews reads _currentMainTileKey
            // before it calls this method.
            _currentMainImage = null;
            _currentMainTileKey = string.Empty;
                    _compareReferenceImage = null;
                    _compareGeneratedImage = null;
                    // A 16:9 ratio gives UpdateMainPreviewFrameHeight a widescreen frame to size
                    // while no image supplies a real ratio.
                    _currentMainAspectRatio = 16.0 / 9.0;
                    // With no main image there is nothing to save, so both save actions are
                    // disabled until a capture selects an image.
                    SaveImageButton.IsEnabled = false;
                    SavePackButton.IsEnabled = false;
                    UpdateComparePreview();
                    UpdateMainPreviewFrameHeight();
                    // The persisted mask is reloaded after SetTiles so its restored edit_mask preview
                    // replaces the placeholder tile instead of being overwritten by it.
                    LoadPersistedEditMaskState();
                    // Depending on the selected model, this either removes the edit_mask tile or
                    // inserts one if it is missing.
                    UpdateEditMaskAvailability();
                    SetStageStatus(UiText.T("status.captureNone"));
        }

        /// <summary>
        /// Rebuilds the gallery from up to 48 local entries plus the cloud assets when a session
        /// exists, sorts everything newest first and updates the count, empty-state and status
        /// text.
        /// </summary>
        private async Task RefreshGalleryItemsAsync()
        {
            // A call made while a refresh is running returns at once instead of waiting, so that
            // caller continues with the list as it currently stands.
            if (_refreshingGallery)
                return;

            _refreshingGallery = true;
            try
            {
                // The named gallery elements are null-checked defensively.
                if (GalleryStatusTextBlock != null)
                    GalleryStatusTextBlock.Text = UiText.T("gallery.loading");

                // The 48 limits only the local entries; the cloud list below is added without a
                // limit.
                var entries = DocumentGeneratedImageStore.LoadGalleryEntries(48);
                var items = new List<GalleryImageItem>();
                int cloudItemCount = 0;
                string? cloudError = null;

                foreach (var entry in entries)
                {
                    // When LoadBitmapSourceFromFile gives null, the entry is still listed but
                    // marked IsBroken rather than dropped.
                    var bitmap = LoadBitmapSourceFromFile(entry.FilePath);
                    items.Add(new GalleryImageItem
                    {
                        FilePath = entry.FilePath,
                        Title = string.IsNullOrWhiteSpace(entry.Title) ? Path.GetFileNameWithoutExtension(entry.FilePath) : entry.Title,
                        Subtitle = BuildGallerySubtitle(entry),
                        CreatedUtc = entry.CreatedUtc,
                        Image = bitmap,
                        ViewportSnapshot = entry.ViewportSnapshot,
                        IsBroken = bitmap == null
                    });
                }

                // Cloud errors are caught here on their own, so local items still reach the
                // gallery and the error only changes the status text.
                try
                {
                    var session = CalsavexCloudSettingsService.GetSession();
                    if (session != null)
                    {
                        var cloudService = new CalsavexCloudLicenseService("melneto");
                        // ConfigureAwait(true) brings the continuation back to the UI thread,
                        // which the later updates to _galleryItems and named elements need.
                        var cloudAssets = await cloudService.GetGalleryAsync(CancellationToken.None).ConfigureAwait(true);
                        // Each preview is awaited in turn, so one slow download delays all the
                        // assets after it.
                        foreach (var asset in cloudAssets)
                        {
                            var bitmap = await LoadCloudGalleryPreviewAsync(cloudService, asset).ConfigureAwait(true);
                            // For cloud items FilePath holds the image URL and ViewportSnapshot
                            // stays unset, so restoring the view from one of them reports that no
                            // view exists.
                            items.Add(new GalleryImageItem
                            {
                                FilePath = asset.ImageUrl,
                                Title = string.IsNullOrWhiteSpace(asset.Title) ? "Output" : asset.Title,
                                Subtitle = BuildCloudGallerySubtitle(asset),
                                CreatedUtc = asset.CreatedAt.UtcDateTime,
                                Image = bitmap,
                                IsBroken = bitmap == null
                            });
                            // Counts every cloud asset added, including those whose preview failed
                            // and were marked broken.
                            cloudItemCount++;
                        }
                    }
                }
                catch (Exception exCloudGallery)
                {
                    // Cloud items added before the failure stay in the list; only the status text
                    // switches to the cloud error message.
                    cloudError = exCloudGallery.Message;
                    RhinoApp.WriteLine("[MelneTo][Gallery] " + exCloudGallery);
                }

                // The same collection instance is cleared and refilled rather than reassigned.
                _galleryItems.Clear();
                // LINQ ordering is stable, so items with equal CreatedUtc keep local entries ahead
                // of cloud ones, as they were added.
                foreach (var item in items.OrderByDescending(item => item.CreatedUtc))
                    _galleryItems.Add(item);

                if (GalleryCountTextBlock != null)
                    GalleryCountTextBlock.Text = UiText.T("gallery.count", _galleryItems.Count);
                if (GalleryEmptyStateBorder != null)
                    GalleryEmptyStateBorder.Visibility = _galleryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // On success the status shows the cloud count and the local count, for example 3
                // cloud and 12 local items.
                if (GalleryStatusTextBlock != null)
                    GalleryStatusTextBlock.Text = cloudError == null
                        ? UiText.T("gallery.synced", cloudItemCount, entries.Count)
                        : UiText.T("gallery.cloudError");
                UpdateBalanceTabUi();
            }
            finally
            {
                // Reset in finally so an exception from the local loading cannot leave every later
                // refresh blocked by the guard above.
                _refreshingGallery = false;
            }
        }

        /// <summary>
        /// Returns a preview for a cloud asset, cached on disk under LocalApplicationData, then
        /// PanelTitle, then GalleryCache, in a file named from the sanitized asset Id plus ".img".
        /// It returns null when the Id or URL is blank or any step throws.
        /// </summary>
        private async Task<BitmapSource?> LoadCloudGalleryPreviewAsync(CalsavexCloudLicenseService cloudService, CalsavexCloudGalleryAsset asset)
        {
            if (string.IsNullOrWhiteSpace(asset.Id) || string.IsNullOrWhiteSpace(asset.ImageUrl))
                return null;

            string cacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                PanelTitle,
                "GalleryCache");
            // SanitizeFileNamePart turns the asset Id into part of a file name, so one asset maps
            // to one cache file across sessions.
            string cachePath = Path.Combine(cacheDirectory, SanitizeFileNamePart(asset.Id) + ".img");
            try
            {
                byte[] bytes;
                // A cached file is used as it is, with no check against the remote image, so a
                // cache hit never downloads.
                if (File.Exists(cachePath))
                {
                    bytes = await File.ReadAllBytesAsync(cachePath);
                }
                else
                {
                    bytes = await cloudService.DownloadGalleryImageAsync(asset.ImageUrl, CancellationToken.None);
                    // The directory is created only on a cache miss, just before the first write;
                    // CreateDirectory does nothing if it already exists.
                    Directory.CreateDirectory(cacheDirectory);
                    await File.WriteAllBytesAsync(cachePath, bytes);
                }

                return LoadBitmapSourceFromBytes(bytes);
            }
            catch
            {
                // Any failure in reading, downloading, writing or decoding ends here as null,
                // which the caller records as a broken gallery item.
                return null;
            }
        }

        /// <summary>
        /// Builds a " | "-joined subtitle from the model, or EngineCalsavexCloud when blank, the
        /// size only when both sides are positive, and credits only when positive. For example,
        /// Width 1024, Height 0 and CreditsUsed 3 give the model followed by " | 3 cr".
        /// </summary>
        private static string BuildCloudGallerySubtitle(CalsavexCloudGalleryAsset asset)
        {
            var parts = new[]
            {
                string.IsNullOrWhiteSpace(asset.Model) ? EngineCalsavexCloud : asset.Model,
                asset.Width > 0 && asset.Height > 0 ? $"{asset.Width} x {asset.Height}" : string.Empty,
                asset.CreditsUsed > 0 ? $"{asset.CreditsUsed} cr" : string.Empty
            };
            return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Joins the trimmed model and subtitle with " · ". The local creation time in "yyyy-MM-dd
        /// HH:mm" form is used only when both are blank.
        /// </summary>
        private static string BuildGallerySubtitle(GeneratedImageGalleryEntry entry)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(entry.Model))
                parts.Add(entry.Model.Trim());
            if (!string.IsNullOrWhiteSpace(entry.Subtitle))
                parts.Add(entry.Subtitle.Trim());
            // ToLocalTime converts the stored UTC value, so the fallback shows the user's local
            // clock time.
            if (parts.Count == 0)
                parts.Add(entry.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// The button's Tag carries the gallery item; clicks from other senders, or without an item
        /// in the Tag, are ignored.
        /// </summary>
        private async void OnGalleryRestoreViewClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not GalleryImageItem item)
                return;
            if (item.ViewportSnapshot == null)
            {
                SetStageStatus(UiText.T("status.gallery.noView"));
                return;
            }

            // Applying the snapshot and redrawing go through InvokeOnRhinoUiThreadAsync because
            // they touch Rhino's active view; the lambda exits early when no document or active
            // view exists.
            await InvokeOnRhinoUiThreadAsync(() =>
            {
                var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
                if (view == null)
                    return false;
                item.ViewportSnapshot.ApplyTo(view.ActiveViewport);
                view.Redraw();
                return true;
            }).ConfigureAwait(true);
            SetStageStatus(UiText.T("status.gallery.restored"));
        }

        private async void OnRefreshGalleryClick(object sender, RoutedEventArgs e)
        {
            await RefreshGalleryItemsAsync().ConfigureAwait(true);
            SetStageStatus(UiText.T("status.gallery.refreshed"));
        }

        /// <summary>
        /// Opens the dashboard gallery page in the default browser through shell execution;
        /// failures are only written to the Rhino command line.
        /// </summary>
        private void OnOpenCloudGalleryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Trailing slashes are trimmed from the base URL so appending "/app/gallery"
                // cannot produce a double slash.
                var psi = new ProcessStartInfo
                {
                    FileName = GetCloudDashboardBaseUrl().TrimEnd('/') + "/app/gallery",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][Gallery][OpenWeb] " + ex);
            }
        }

        /// <summary>
        /// Fills _referenceTiles with one tile per slot from the document's reference image store,
        /// sorted by slot. Outside developer mode the list is just emptied.
        /// </summary>
        private void LoadReferenceTiles()
        {
            // With developer mode locked, no reference data is read at all.
            if (!_developerModeUnlocked)
            {
                _referenceTiles.Clear();
                return;
            }

            var tiles = new List<PreviewTile>();
            var entries = DocumentReferenceImageStore.LoadEntries();
            foreach (var entry in entries)
            {
                var imageBytes = DocumentReferenceImageStore.GetImageBytes(entry);
                var bitmap = LoadBitmapSourceFromBytes(imageBytes);
                // An entry whose bytes do not decode is skipped, so its slot is filled by a
                // placeholder in the loop below.
                if (bitmap == null)
                    continue;

                // The ratio comes from pixel size, for example 1920 by 1080 gives about 1.78, and
                // a zero height falls back to 1.0.
                tiles.Add(new PreviewTile
                {
                    TileKey = "reference",
                    SlotIndex = entry.SlotIndex,
                    Title = entry.Title,
                    Subtitle = BuildReferenceSubtitle(entry.IsSelected),
                    Image = bitmap,
                    IsPlaceholder = false,
                    AspectRatio = bitmap.PixelHeight > 0 ? (double)bitmap.PixelWidth / bitmap.PixelHeight : 1.0,
                    IsSelected = entry.IsSelected,
                    SourcePath = entry.Title
                });
            }

            // Fills every slot from 0 to SlotCount - 1 that has no tile. For example, with four
            // slots and entries in slots 0 and 2, placeholders titled "Referencia 2" and
            // "Referencia 4" are added for slots 1 and 3.
            for (int slot = 0; slot < DocumentReferenceImageStore.SlotCount; slot++)
            {
                bool exists = false;
                foreach (var tile in tiles)
                {
                    if (tile.SlotIndex == slot)
                    {
                        exists = true;
                        break;
                    }
                }

                // Entries with a slot index outside that range are kept as they are; this loop
                // only adds tiles and never removes any.
                if (!exists)
                {
                    tiles.Add(new PreviewTile
                    {
                        TileKey = "reference",
                        SlotIndex = slot,
                        Title = $"Referencia {slot + 1}",
                        Subtitle = "placeholder",
                        IsPlaceholder = true,
                        AspectRatio = 1.0
                    });
                }
            }

            // List.Sort is not stable, so tiles that share a slot index have no fixed order
            // between them.
            tiles.Sort(static (a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
            _referenceTiles.Clear();
            foreach (var tile in tiles)
                _referenceTiles.Add(tile);
        }

        /// <summary>
        /// Full capture pass: guard against re-entry, reset to placeholders, capture the active
        /// view, build the tile set, select the main preview, dispose the capture images and report
        /// stages 0 to 3. On any exception it falls back to the placeholder state.
        /// </summary>
        private async Task RefreshPreviews()
        {
            if (_isRefreshingPreviews)
                return;

            _isRefreshingPreviews = true;
            RefreshButton.IsEnabled = false;
            // Read before LoadPlaceholders clears _currentMainTileKey; with no current key the
            // capture_style tile is preferred.
            string preferredTileKey = string.IsNullOrWhiteSpace(_currentMainTileKey)
                ? "capture_style"
                : _currentMainTileKey;

            LoadPlaceholders();
            LoadPersistedEditMaskState();
            MainPreviewTitle.Text = UiText.T("preview.capturing.title");
            MainPreviewSubtitle.Text = UiText.T("preview.capturing.hint");
            SetStageStatus(_captureStages, 0, "iniciando captura");

            try
            {
                SetStageStatus(_captureStages, 1, "leyendo viewport activo");
                // The capture runs on the Rhino UI thread with the current resolution and style
                // settings, and the viewport snapshot is kept for later use.
                var captureSet = await InvokeOnRhinoUiThreadAsync(() =>
                    _captureService.CaptureActiveView(_captureResolutionSettings.Width, _captureResolutionSettings.Height, _captureStyleSettings)).ConfigureAwait(true);
                _lastCaptureViewportSnapshot = captureSet.ViewportSnapshot;

                SetStageStatus(_captureStages, 2, "construyendo referencias");

                // FindTile sees the tile left by LoadPlaceholders and LoadPersistedEditMaskState
                // above, so a persisted mask carries into the new set as a copy, with a
                // non-positive ratio normalized to 1.0.
                var existingEditMaskTile = FindTile("edit_mask");
                var editMaskTile = existingEditMaskTile == null
                    ? new PreviewTile
                    {
                        TileKey = "edit_mask",
                        Title = "Edit Mask",
                        Subtitle = "sin mascara",
                        IsPlaceholder = true,
                        AspectRatio = 1.0
                    }
                    : new PreviewTile
                    {
                        TileKey = existingEditMaskTile.TileKey,
                        SlotIndex = existingEditMaskTile.SlotIndex,
                        Title = existingEditMaskTile.Title,
                        Subtitle = existingEditMaskTile.Subtitle,
                        Image = existingEditMaskTile.Image,
                        IsPlaceholder = existingEditMaskTile.IsPlaceholder,
                        AspectRatio = existingEditMaskTile.AspectRatio <= 0 ? 1.0 : existingEditMaskTile.AspectRatio,
                        IsSelected = existingEditMaskTile.IsSelected,
                        SourcePath = existingEditMaskTile.SourcePath
                    };

                // Each optional channel that came back null becomes a placeholder whose subtitle
                // is its diagnostic text, or "no disponible" if that is blank; a present channel
                // gets its capture subtitle, or a default when blank.
                var tiles = new PreviewTile[]
                {
                    CreatePreviewTile(
                        "capture_style",
                        "Capture Style",
                        "estilo configurable",
                        ToBitmapSource(captureSet.CaptureStyle)),
                    captureSet.Depth == null
                        ? new PreviewTile { TileKey = "depth", Title = "Depth", Subtitle = string.IsNullOrWhiteSpace(captureSet.DepthDiagnostic) ? "no disponible" : captureSet.DepthDiagnostic, IsPlaceholder = true, AspectRatio = 1.0 }
                        : CreatePreviewTile(
                            "depth",
                            "Depth",
                            string.IsNullOrWhiteSpace(captureSet.DepthSubtitle) ? "render distance" : captureSet.DepthSubtitle,
                            ToBitmapSource(captureSet.Depth)),
                    captureSet.Normal == null
                        ? new PreviewTile { TileKey = "normals", Title = "CalsavexNormal", Subtitle = string.IsNullOrWhiteSpace(captureSet.NormalDiagnostic) ? "no disponible" : captureSet.NormalDiagnostic, IsPlaceholder = true, AspectRatio = 1.0 }
                        : CreatePreviewTile(
                            "normals",
                            "CalsavexNormal",
                            string.IsNullOrWhiteSpace(captureSet.NormalSubtitle) ? "normal false color" : captureSet.NormalSubtitle,
                            ToBitmapSource(captureSet.Normal)),
                    captureSet.SemanticLayer == null
                        ? new PreviewTile { TileKey = "semantic_layer", Title = "Layer Color", Subtitle = string.IsNullOrWhiteSpace(captureSet.SemanticLayerDiagnostic) ? "no disponible" : captureSet.SemanticLayerDiagnostic, IsPlaceholder = true, AspectRatio = 1.0 }
                        : CreatePreviewTile(
                            "semantic_layer",
                            "Layer Color",
                            string.IsNullOrWhiteSpace(captureSet.SemanticLayerSubtitle) ? "semantica por capas" : captureSet.SemanticLayerSubtitle,
                            ToBitmapSource(captureSet.SemanticLayer)),
                    captureSet.Edge == null
                        ? new PreviewTile { TileKey = "edges", Title = "Edges", Subtitle = string.IsNullOrWhiteSpace(captureSet.EdgeDiagnostic) ? "no disponible" : captureSet.EdgeDiagnostic, IsPlaceholder = true, AspectRatio = 1.0 }
                        : CreatePreviewTile(
                            "edges",
                            "Edges",
                            string.IsNullOrWhiteSpace(captureSet.EdgeSubtitle) ? "edges viewport" : captureSet.EdgeSubtitle,
                            ToBitmapSource(captureSet.Edge)),
                    editMaskTile,
                    new PreviewTile
                    {
                        TileKey = "output",
                        Title = "Output",
                        Subtitle = "pendiente conectar solver",
                        IsPlaceholder = true,
                        AspectRatio = 1.0
                    }
                };

                // The array always contains edit_mask; UpdateEditMaskAvailability runs right after
                // and removes that tile from _tiles when the selected model lacks mask support.
                SetTiles(tiles);
                UpdateEditMaskAvailability();
                // Shows the tile matching the preferred key, with capture_style as the fallback
                // key.
                SelectMainPreviewFromTiles(tiles, preferredTileKey, "capture_style");

                // The capture images are disposed only after ToBitmapSource has built the previews
                // from them.
                captureSet.Main.Dispose();
                captureSet.CaptureStyle.Dispose();
                captureSet.SemanticLayer?.Dispose();
                captureSet.Edge?.Dispose();
                captureSet.Depth?.Dispose();
                captureSet.Normal?.Dispose();

                // Collects the non-blank diagnostics, for example "captura lista | edges: "
                // followed by the edge diagnostic.
                string statusSummary = "captura lista";
                if (!string.IsNullOrWhiteSpace(captureSet.EdgeDiagnostic))
                    statusSummary += " | edges: " + captureSet.EdgeDiagnostic;
                if (!string.IsNullOrWhiteSpace(captureSet.DepthDiagnostic))
                    statusSummary += " | depth: " + captureSet.DepthDiagnostic;
                if (!string.IsNullOrWhiteSpace(captureSet.NormalDiagnostic))
                    statusSummary += " | normal: " + captureSet.NormalDiagnostic;
                // The timing text goes only into the command-line log below, not into the stage
                // status.
                string timingSummary = string.IsNullOrWhiteSpace(captureSet.TimingSummary)
                    ? string.Empty
                    : " | " + captureSet.TimingSummary;
                RhinoApp.WriteLine("[MelneTo][Capture] " + statusSummary + timingSummary);
                SetStageStatus(_captureStages, 3, statusSummary);
            }
            catch (Exception ex)
            {
                // Puts the main preview back into its empty state before LoadPlaceholders rebuilds
                // the tile list.
                MainPreviewImage.Source = null;
                MainPreviewPlaceholder.Visibility = Visibility.Visible;
                MainPreviewEmptyState.Visibility = Visibility.Visible;
                MainPreviewInfoBar.Visibility = Visibility.Collapsed;
                MainPreviewTitle.Text = "Sin preview";
                MainPreviewSubtitle.Text = ex.Message;
                _currentMainImage = null;
                _compareGeneratedImage = null;
                SaveImageButton.IsEnabled = false;
                SavePackButton.IsEnabled = false;
                LoadPlaceholders();
                LoadPersistedEditMaskState();
                // The exception message goes into the stage status line.
                SetStageStatus("error de captura: " + ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the guard flag is cleared and the refresh
                // button re-enabled in both cases.
                _isRefreshingPreviews = false;
                RefreshButton.IsEnabled = true;
                RefreshRhinoContextAvailability(false);
            }
        }

        /// <summary>
        /// Replaces the contents of _tiles with the given tiles. The tile objects themselves are
        /// modified, since their Title and Subtitle are translated in place.
        /// </summary>
        private void SetTiles(IEnumerable<PreviewTile> tiles)
        {
            _tiles.Clear();
            foreach (var tile in tiles)
            {
                // Titles and subtitles are translated here, so tiles built elsewhere can use
                // source text directly.
                tile.Title = UiText.TranslateSourceText(tile.Title);
                tile.Subtitle = UiText.TranslateSourceText(tile.Subtitle);
                _tiles.Add(tile);
            }
            UpdateEditMaskInlinePreview();
        }

        /// <summary>
        /// Swaps in a tile by key, matching TileKey without regard to case, or appends it at the
        /// end when no tile has that key.
        /// </summary>
        private void ReplaceTile(PreviewTile tile)
        {
            for (int i = 0; i < _tiles.Count; i++)
            {
                // Only the first matching tile is replaced; the method returns right after.
                if (string.Equals(_tiles[i].TileKey, tile.TileKey, StringComparison.OrdinalIgnoreCase))
                {
                    _tiles[i] = tile;
                    UpdateEditMaskInlinePreview();
                    return;
                }
            }

            // Unlike SetTiles, this path does not translate the tile's Title or Subtitle.
            _tiles.Add(tile);
            UpdateEditMaskInlinePreview();
        }

        /// <summary>
        /// Mirrors the edit_mask tile in the inline preview area. An image is shown only when the
        /// tile exists, holds a BitmapSource and is not a placeholder.
        /// </summary>
        private void UpdateEditMaskInlinePreview()
        {
            var maskTile = FindTile("edit_mask");
            // A placeholder tile with an image still counts as no mask, so the else branch runs
            // for it.
            if (maskTile?.Image is BitmapSource bitmap && !maskTile.IsPlaceholder)
            {
                EditMaskInlineImage.Source = bitmap;
                EditMaskInlinePlaceholder.Visibility = Visibility.Collapsed;
                EditMaskInlinePlaceholderLabel.Visibility = Visibility.Collapsed;
                EditMaskInlineSubtitleTextBlock.Text = string.IsNullOrWhiteSpace(maskTile.Subtitle)
                    ? "mascara aplicada"
                    : maskTile.Subtitle;
            }
            else
            {
                EditMaskInlineImage.Source = null;
                EditMaskInlinePlaceholder.Visibility = Visibility.Visible;
                EditMaskInlinePlaceholderLabel.Visibility = Visibility.Visible;
                EditMaskInlineSubtitleTextBlock.Text = maskTile?.Subtitle ?? "sin mascara";
            }
        }

        /// <summary>
        /// Mask support depends solely on the IsGptImage2Model check of the model name.
        /// </summary>
        private static bool SupportsEditMask(string model)
        {
            return IsGptImage2Model(model);
        }

        /// <summary>
        /// Keeps the mask button and the edit_mask tile in step with the selected model: it hides
        /// the button and removes the tile when unsupported, and shows the button and inserts a
        /// missing tile when supported.
        /// </summary>
        private void UpdateEditMaskAvailability()
        {
            bool supported = SupportsEditMask(GetSelectedModel());
            if (EditMaskOverlayButton != null)
                EditMaskOverlayButton.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;

            var maskTile = FindTile("edit_mask");
            if (!supported)
            {
                if (maskTile != null)
                    _tiles.Remove(maskTile);
                return;
            }

            if (maskTile == null)
            {
                // Inserts at index min(5, count). With the six other standard tiles present, index
                // 5 puts the mask back between edges and output; with fewer tiles it is appended.
                _tiles.Insert(Math.Min(5, _tiles.Count), new PreviewTile
                {
                    TileKey = "edit_mask",
                    Title = "Edit Mask",
                    Subtitle = _editMaskApiMask == null ? "sin mascara" : "mascara aplicada",
                    IsPlaceholder = _editMaskApiMask == null,
                    AspectRatio = 1.0
                });
            }
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            await RefreshPreviews().ConfigureAwait(true);
        }

        /// <summary>
        /// Edits the usage display settings in a modal dialog and persists them only when the
        /// dialog confirms.
        /// </summary>
        private void OnUsageDisplaySettingsClick(object sender, RoutedEventArgs e)
        {
            SetStageStatus(UiText.T("status.openingUsageSettings"));
            var dialog = new UsageDisplaySettingsWindow(_usageDisplaySettings);

            // When the panel's hosting window is found it owns the dialog, so the dialog stays
            // above that window.
            var owner = Window.GetWindow(this);
            if (owner != null)
                dialog.Owner = owner;

            // ShowDialog returns a nullable bool; both false and null are handled as a cancel.
            var result = dialog.ShowDialog();
            if (result != true)
            {
                SetStageStatus(UiText.T("status.usageSettingsCancelled"));
                return;
            }

            // The settings are normalized before they are stored, so the same values are saved and
            // used to refresh the usage UI.
            _usageDisplaySettings = dialog.ResultSettings.Normalize();
            UserSettingsStore.SaveUsageDisplaySettings(_usageDisplaySettings);
            UpdateApiUsageUi();
            SetStageStatus(UiText.T("status.usageSettingsSaved"));
        }

        /// <summary>
        /// Sends signed-in users to the dashboard overview and everyone else to its auth page;
        /// failures are logged and shown in a message box.
        /// </summary>
        private void OnOpenCloudPortalClick(object sender, RoutedEventArgs e)
        {
            string dashboardBase = GetCloudDashboardBaseUrl();
            bool hasSession = CalsavexCloudSettingsService.GetSession() != null;
            string url = hasSession
                ? dashboardBase + "/app/overview"
                : dashboardBase + "/auth";
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
                SetStageStatus(hasSession ? "abriendo Calsavex Cloud (panel de usuario)" : "abriendo Calsavex Cloud (login)");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][Dashboard] " + ex);
                SetStageStatus("no se pudo abrir portal Calsavex Cloud");
                MessageBox.Show("No se pudo abrir Calsavex Cloud web.", PanelTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by the connector, login and sync buttons: it shows the given cloud status, opens
        /// the connector window through the cloud account command and stops if that does not
        /// succeed.
        /// </summary>
        private async Task OpenCentralConnectorAsync(string cloudStatusKey, string stage)
        {
            SetCloudStatus(UiText.T(cloudStatusKey));
            var result = MelneTo.Commands.CloudAccountCommand.OpenConnectorWindow();
            if (result != Rhino.Commands.Result.Success)
            {
                SetStageStatus(UiText.T("status.cloudConnectorOpenFailed"));
                return;
            }

            SetStageStatus(stage);
            // After a fixed 1200 ms wait the session consistency is refreshed once.
            await Task.Delay(1200).ConfigureAwait(true);
            await RefreshCloudSessionConsistencyAsync().ConfigureAwait(true);
        }

        private async void OnOpenCloudConnectorClick(object sender, RoutedEventArgs e)
        {
            await OpenCentralConnectorAsync("cloud.status.accountDelegated", "conector cloud abierto").ConfigureAwait(true);
        }

        private async void OnCloudGoogleLoginClick(object sender, RoutedEventArgs e)
        {
            await OpenCentralConnectorAsync("cloud.status.signInGoogle", "login Google delegado a CalsavexCloudLogin").ConfigureAwait(true);
        }

        /// <summary>
        /// Clears the shared session and resets local cloud state: Free fallback entitlements, no
        /// credit summary and no avatar.
        /// </summary>
        private void OnCloudLogoutClick(object sender, RoutedEventArgs e)
        {
            CalsavexCloudSettingsService.ClearSharedSession();
            _cloudEntitlements = CloudEntitlements.CreateFallback(CloudPlan.Free);
            _latestCloudCreditSummary = null;
            _cloudAvatarUrl = string.Empty;
            // With the flag already false, the watchdog tick treats the missing session as
            // handled, so it neither refreshes again nor closes the panel for this logout.
            _lastCloudSessionPresent = false;
            UpdateCloudSessionUi();
            UpdateApiUsageUi();
            SetStageStatus(UiText.T("status.centralSessionClosed"));
        }

        private async void OnCloudSyncWebClick(object sender, RoutedEventArgs e)
        {
            await OpenCentralConnectorAsync("cloud.status.syncFromConnector", "sincronizacion delegada a CalsavexCloudLogin").ConfigureAwait(true);
        }

        private async void OnCloudPasswordLoginClick(object sender, RoutedEventArgs e)
        {
            await OpenCentralConnectorAsync("cloud.status.signInPassword", "login password delegado a CalsavexCloudLogin").ConfigureAwait(true);
        }

        /// <summary>
        /// Opens the web sign-up page, the auth path with mode=signup, in the default browser;
        /// failures are logged and shown in a message box.
        /// </summary>
        private void OnCloudSignUpClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = GetCloudDashboardBaseUrl() + "/auth?mode=signup",
                    UseShellExecute = true
                };
                Process.Start(psi);
                SetStageStatus("abriendo registro en Calsavex Cloud web");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[MelneTo][CloudSignUp] " + ex);
                MessageBox.Show("No se pudo abrir el registro en Calsavex Cloud.", PanelTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both password-reset buttons go through OpenPasswordResetInBrowser and differ only in the
        /// status text passed to it.
        /// </summary>
        private void OnCloudForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            OpenPasswordResetInBrowser("recuperacion de contrasena solicitada");
        }

        private void OnCloudProfileResetPasswordClick(object sender, RoutedEventArgs e)
        {
            OpenPasswordResetInBrowser("recuperacion de contrasena solicitada desde perfil");
        }
    }
}

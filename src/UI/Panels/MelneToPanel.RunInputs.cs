/*
 * Turns the panel's current state into generation-run inputs. BuildRunPrompt layers the compiled
 * prompt with sections for the edit mask, extracted style text, the pack order and per-reference
 * rules, each driven by the pack result and mask fields. The edit-mask bitmaps and colour
 * instructions live in panel fields shared by apply, clear, persist and load; applying an editor
 * result saves them through DocumentMaskStore as base64 PNG, and loading restores them. The
 * remaining helpers export visible tiles as PNG files, convert between WPF and GDI+ bitmaps, pick
 * up to two selected style references, and resolve whether a run uses a personal API key or a
 * cloud session token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using MelneTo.UI.Windows;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Bitmap = System.Drawing.Bitmap;

namespace MelneTo.UI.Panels
{
    /// <summary>
    /// Panel principal de MelneTo dentro de Rhino.
    /// </summary>
    public partial class MelneToPanel : UserControl
    {
        /// <summary>
        /// Builds the prompt text for a run. It starts from the compiled prompt and then appends
        /// blank-line-separated sections in a fixed order: the mask rules, the style text, the pack
        /// hierarchy, the external references, the real tile order and the colour guide. Each
        /// section after the first appears only when its own condition holds.
        /// </summary>
        private string BuildRunPrompt(
            string compiledPrompt,
            OpenAiPackBuildResult pack,
            string styleReferenceText,
            string selectedModel)
        {
            var isGptImage2 = IsGptImage2Model(selectedModel);
            // Mask mode needs both a GPT-image-2 model and a loaded API mask. With any other
            // model, a stored mask adds no mask sections to the prompt.
            var hasEditMask = isGptImage2 && _editMaskApiMask is not null;
            // Location data is mentioned only inside the mask section, and only when preset
            // settings exist and enable it. A null settings object counts as disabled.
            var includeLocation = _promptPresetSettings?.IncludeLocation ?? false;
            // Clamped to at least 1, so the hierarchy line never says "the first 0 images". For
            // example, a pack that reports 0 technical images still yields "Las primeras 1
            // imagenes".
            var technicalImageCount = Math.Max(1, pack.TechnicalImageCount);
            // Capped by the title list so the reference loop below cannot index past
            // ReferenceTitles. For example, an included count of 3 with only 2 titles produces 2
            // reference blocks.
            var includedReferenceCount = Math.Min(pack.IncludedReferenceCount, pack.ReferenceTitles.Count);
            var sb = new StringBuilder();

            // The compiled prompt is trimmed so the appended sections start on a clean line.
            sb.AppendLine(compiledPrompt.Trim());

            if (hasEditMask)
            {
                sb.AppendLine();
                sb.AppendLine("MODO EDICION CON MASCARA (PRIORIDAD MAXIMA)");
                sb.AppendLine("1. La mascara alpha manda sobre todo el resto del prompt.");
                sb.AppendLine("2. SOLO se permiten cambios dentro de las zonas pintadas de la mascara.");
                sb.AppendLine("3. Fuera de la mascara, conserva encuadre, geometria, materiales, iluminacion y contexto sin alteraciones.");
                sb.AppendLine("4. La Imagen 2 del pack tecnico es Edit Mask Guide: un mapa visual de colores que identifica subzonas dentro de la mascara.");
                sb.AppendLine("5. Usa la Imagen 2 para asociar cada zona de color con su instruccion textual especifica. No la interpretes como color final de material.");
                // Rule 6 exists only in this mask block, so the mask list ends at 5 when location
                // is off.
                if (includeLocation)
                {
                    sb.AppendLine("6. Los datos de ubicacion/Sun de Rhino son secundarios cuando hay mascara: usalos solo para atmosfera/luz de las zonas editadas, sin forzar cambios globales.");
                }
            }

            // Whitespace-only style text is treated as absent, and the heading is skipped with it.
            if (!string.IsNullOrWhiteSpace(styleReferenceText))
            {
                sb.AppendLine();
                sb.AppendLine("ESTILO EXTRAIDO DE REFERENCIAS ACTIVAS");
                sb.AppendLine("Las referencias activas NO forman parte del pack de imagenes. Fueron analizadas por separado y convertidas en la siguiente guia textual de estilo y contexto:");
                sb.AppendLine(styleReferenceText.Trim());
            }

            sb.AppendLine();
            sb.AppendLine("JERARQUIA DEL PACK OPENAI");
            sb.AppendLine($"1. Las primeras {technicalImageCount} imagenes del pack definen la geometria, la camara, la composicion, la masa, los vanos, la perspectiva y la estructura del proyecto actual. Estas imagenes son obligatorias y tienen prioridad total.");
            sb.AppendLine("2. Capture Style es la referencia perceptual principal para composicion, atmosfera, luz y lectura general.");
            sb.AppendLine("3. Depth, CalsavexNormal, Layer Color y Edges son mapas tecnicos de control. Deben reforzar geometria, profundidad, orientacion, categorias y contornos.");
            sb.AppendLine("4. En los mapas tecnicos, el negro debe leerse como vacio, fondo o ausencia de geometria util, no como material negro.");
            sb.AppendLine("5. Si hay conflicto entre estilo y geometria, prioriza siempre la geometria y estructura definida por las primeras imagenes del pack.");
            // Rules 6 to 8 continue the numbered hierarchy only for GPT-image-2 models. For other
            // models the list stops at 5.
            if (isGptImage2)
            {
                sb.AppendLine("6. MODO GPT-IMAGE-2 ESTRICTO: prioridad absoluta a geometria y perspectiva del pack tecnico actual; estilo solo como capa secundaria.");
                sb.AppendLine("7. Layer Color tiene prioridad baja y rol solo semantico por categorias. Nunca transfieras sus colores al render final.");
                sb.AppendLine("8. Si hay ambiguedad, conserva forma, volumen y posicion de elementos segun Capture Style + Depth + Edges.");
            }
            // Rule 9 follows rule 8 without a gap, because a mask already implies a GPT-image-2
            // model and rules 6 to 8 have been written.
            if (hasEditMask)
            {
                sb.AppendLine("9. Existe mascara de edicion alpha: SOLO modifica zonas pintadas en la mascara; evita cambios fuera de esas zonas.");
            }
            if (includedReferenceCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"REFERENCIAS DE ESTILO EXTERNAS: {includedReferenceCount} referencia(s) fueron analizadas fuera del pack de imagenes.");
                sb.AppendLine("REGLA CRITICA PARA TODAS LAS REFERENCIAS: queda prohibido copiar o aproximar geometria, forma, masa, silueta, encuadre, composicion, camara, perspectiva, posicion de objetos o disposicion espacial desde estas referencias.");
                sb.AppendLine("REGLA CRITICA PARA TODAS LAS REFERENCIAS: estas imagenes solo pueden influir en atmosfera, color, materialidad, tratamiento fotografico, iluminacion, clima, vegetacion, pavimentos, mobiliario contextual y caracter ambiental del lugar.");
                sb.AppendLine("OBJETIVO: la imagen final debe sentirse del mismo lugar y con el mismo lenguaje visual, pero desde el nuevo punto de vista definido por las imagenes tecnicas del pack.");
                // One block per included reference, numbered from 1 in the order of
                // pack.ReferenceTitles.
                for (var i = 0; i < includedReferenceCount; i++)
                {
                    var title = pack.ReferenceTitles[i];
                    sb.AppendLine();
                    sb.AppendLine($"REFERENCIA EXTERNA {i + 1}");
                    sb.AppendLine($"Titulo: \"{title}\".");
                    sb.AppendLine("Rol: referencia secundaria solo para estilo visual y contexto ambiental.");
                    sb.AppendLine("Permitido: transferir tono, atmosfera, materialidad, paleta cromatica, calidad de luz, clima, vegetacion, pavimentos, lenguaje fotografico y caracter contextual del lugar.");
                    sb.AppendLine("Prohibido: copiar o alterar geometria, forma, volumen, silueta, camara, encuadre, perspectiva, composicion, masa, posicion de elementos, proporcion de vanos o disposicion espacial segun esta referencia.");
                    sb.AppendLine("Interpretacion correcta: analiza esta referencia como look-dev y continuidad ambiental, no como referencia geometrica ni de encuadre.");
                }
            }

            // Lists the technical images in the exact order the pack reports, so "Imagen N" in the
            // text matches the N-th image sent. The mask rules above refer to Imagen 2 by this
            // same numbering.
            if (pack.TechnicalTileKeys.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ORDEN REAL DEL PACK TECNICO ENVIADO");
                for (var i = 0; i < pack.TechnicalTileKeys.Count; i++)
                {
                    var key = pack.TechnicalTileKeys[i];
                    // The label comes from ResolveTechnicalTileLabel, so the text shows a readable
                    // name rather than the raw tile key.
                    sb.AppendLine($"Imagen {i + 1}: {ResolveTechnicalTileLabel(key)}");
                }
            }

            // This section depends only on whether colour instructions exist, not on hasEditMask.
            // Each line has the form "- name (hex): prompt".
            if (_editMaskInstructions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("GUIA DE EDICION POR COLOR (EDIT MASK)");
                sb.AppendLine("Interpreta estos colores solo dentro de las zonas pintadas de la mascara y de la guia de color. No traslades estas instrucciones fuera de la mascara.");
                foreach (var item in _editMaskInstructions)
                {
                    sb.AppendLine($"- {item.ColorName} ({item.ColorHex}): {item.Prompt}");
                }
            }

            // The final Trim removes the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Decides whether a preview tile may enter the image pack. The tile needs a real
        /// BitmapSource image, must not be a placeholder, and its subtitle must not signal a
        /// missing or failed capture.
        /// </summary>
        private static bool ShouldIncludeTileInOpenAiPack(string tileKey, PreviewTile tile)
        {
            if (tile?.Image is not BitmapSource || tile.IsPlaceholder)
            {
                return false;
            }

            // The subtitle is lowercased before matching, so "Error" or "NULL" also exclude the
            // tile. A null subtitle becomes empty and passes these checks.
            var subtitle = (tile.Subtitle ?? string.Empty).Trim().ToLowerInvariant();
            if (subtitle.Contains("no disponible") || subtitle.Contains("error") || subtitle.Contains("null"))
            {
                return false;
            }

            // Only depth and normals are dropped when their subtitle contains "desactivado". Every
            // other key, known or not, is kept once the checks above pass.
            return tileKey switch
            {
                "depth" => !subtitle.Contains("desactivado"),
                "normals" => !subtitle.Contains("desactivado"),
                "semantic_layer" => true,
                "edges" => true,
                _ => true
            };
        }

        /// <summary>
        /// Case-insensitive lookup of the first tile with this key. It returns null when no tile
        /// matches, and callers null-check the result.
        /// </summary>
        private PreviewTile FindTile(string tileKey)
        {
            return _tiles.FirstOrDefault(item =>
                string.Equals(item.TileKey, tileKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Installs an edit-mask result from the editor. It replaces the panel's mask bitmaps and
        /// instructions, saves them to the document, and shows a preview tile whose subtitle counts
        /// the colour prompts.
        /// </summary>
        private void ApplyMaskEditorResult(MaskEditorResult result)
        {
            // The previous panel bitmaps are disposed before the fields are overwritten, since
            // nothing else holds them.
            _editMaskApiMask?.Dispose();
            _editMaskGuideImage?.Dispose();
            // The editor result's bitmaps are copied into panel-owned ones and disposed below, so
            // the caller must not reuse ApiMask or GuideImage afterwards.
            _editMaskApiMask = new Bitmap(result.ApiMask);
            _editMaskGuideImage = new Bitmap(result.GuideImage);
            _editMaskInstructions = result.Instructions ?? new List<MaskColorInstruction>();
            // Persisting reads the panel fields just assigned, so it must run after those
            // assignments and before the editor bitmaps are released.
            PersistEditMaskState(result);
            result.ApiMask.Dispose();
            result.GuideImage.Dispose();
            var instructionsCount = _editMaskInstructions.Count;
            // Example: two instructions give the subtitle "zonas editables | prompts color: 2",
            // while zero gives plain "zonas editables". LoadPersistedEditMaskState builds the same
            // text.
            var editMaskTile = CreatePreviewTile("edit_mask", "Edit Mask", instructionsCount > 0
                ? $"zonas editables | prompts color: {instructionsCount}"
                : "zonas editables", result.PreviewImage);
            ReplaceTile(editMaskTile);
            SetStageStatus($"edit mask aplicado | prompts color: {instructionsCount}");
        }

        /// <summary>
        /// Releases both mask bitmaps and resets the instructions to an empty list rather than
        /// null. BuildRunPrompt reads _editMaskInstructions.Count without a null check.
        /// </summary>
        private void ClearEditMaskState()
        {
            _editMaskApiMask?.Dispose();
            _editMaskGuideImage?.Dispose();
            _editMaskApiMask = null;
            _editMaskGuideImage = null;
            _editMaskInstructions = new List<MaskColorInstruction>();
        }

        /// <summary>
        /// Restores the mask state saved with the document. It returns without changes when nothing
        /// is stored or when either required image is missing or fails to decode. Any exception is
        /// written to the Rhino command line instead of propagating.
        /// </summary>
        private void LoadPersistedEditMaskState()
        {
            try
            {
                var persisted = DocumentMaskStore.LoadState();
                if (persisted is null)
                {
                    return;
                }

                // DecodeBase64 returns an empty array for missing or malformed data, so the length
                // check below covers both cases.
                var apiMaskBytes = DecodeBase64(persisted.ApiMaskBase64);
                var guideImageBytes = DecodeBase64(persisted.GuideImageBase64);
                if (apiMaskBytes.Length == 0 || guideImageBytes.Length == 0)
                {
                    return;
                }

                var apiMask = LoadBitmapFromBytes(apiMaskBytes);
                var guideImage = LoadBitmapFromBytes(guideImageBytes);
                // Both images are required. If only one decodes, it is disposed and the current
                // panel state stays as it was.
                if (apiMask is null || guideImage is null)
                {
                    apiMask?.Dispose();
                    guideImage?.Dispose();
                    return;
                }

                // The old bitmaps are swapped out only after both new ones have loaded, so a
                // failed load never leaves the panel with one mask image.
                _editMaskApiMask?.Dispose();
                _editMaskGuideImage?.Dispose();
                _editMaskApiMask = apiMask;
                _editMaskGuideImage = guideImage;
                // Stored instructions pass the same filter used when saving, so blank prompts are
                // dropped again on load.
                _editMaskInstructions = ConvertMaskInstructionsFromDocument(persisted.Instructions);

                // When no stored preview decodes, the guide is composed over the capture style
                // tile or, when there is no usable capture image, the raw guide image is used.
                var previewBitmap = LoadBitmapSourceFromBytes(DecodeBase64(persisted.PreviewImageBase64));
                if (previewBitmap is null)
                {
                    var captureTile = FindTile("capture_style");
                    if (captureTile?.Image is BitmapSource baseImage && !captureTile.IsPlaceholder)
                    {
                        previewBitmap = ComposeMaskPreview(baseImage, _editMaskGuideImage);
                    }
                    else
                    {
                        previewBitmap = LoadBitmapSourceFromBytes(guideImageBytes);
                    }
                }

                // If every preview fallback fails, the mask state is still restored but no Edit
                // Mask tile replaces the current one.
                if (previewBitmap is not null)
                {
                    var instructionsCount = _editMaskInstructions.Count;
                    ReplaceTile(CreatePreviewTile(
                        "edit_mask",
                        "Edit Mask",
                        instructionsCount > 0
                            ? $"zonas editables | prompts color: {instructionsCount}"
                            : "zonas editables",
                        previewBitmap));
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[MelneTo][EditMask][LoadState] {ex}");
            }
        }

        /// <summary>
        /// Writes the panel's current mask bitmaps, the editor preview and the instructions to the
        /// document store as base64 PNG. Failures are logged, not thrown.
        /// </summary>
        private void PersistEditMaskState(MaskEditorResult result)
        {
            try
            {
                // The panel's own copies are encoded, not the editor bitmaps, which
                // ApplyMaskEditorResult disposes right after this call.
                var apiMaskBytes = EncodeBitmapToPngBytes(_editMaskApiMask);
                var guideImageBytes = EncodeBitmapToPngBytes(_editMaskGuideImage);
                // The preview may encode to an empty array. That saves an empty string, and
                // loading then falls back to composing a preview.
                var previewBytes = EncodeBitmapSourceToPngBytes(result.PreviewImage);
                // Without both mask images nothing is saved, so the store keeps any earlier state.
                if (apiMaskBytes.Length == 0 || guideImageBytes.Length == 0)
                {
                    return;
                }

                DocumentMaskStore.SaveState(new DocumentMaskState
                {
                    ApiMaskBase64 = Convert.ToBase64String(apiMaskBytes),
                    GuideImageBase64 = Convert.ToBase64String(guideImageBytes),
                    PreviewImageBase64 = Convert.ToBase64String(previewBytes),
                    Instructions = ConvertMaskInstructionsToDocument(_editMaskInstructions)
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[MelneTo][EditMask][SaveState] {ex}");
            }
        }

        /// <summary>
        /// Maps stored instructions to panel instructions. Null items and prompts that are empty
        /// after trimming are skipped, and null colour fields become empty strings.
        /// </summary>
        private static List<MaskColorInstruction> ConvertMaskInstructionsFromDocument(IReadOnlyList<DocumentMaskInstruction>? items)
        {
            var result = new List<MaskColorInstruction>();
            if (items is null)
            {
                return result;
            }

            foreach (var item in items)
            {
                if (item is null)
                {
                    continue;
                }

                var prompt = (item.Prompt ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    continue;
                }

                result.Add(new MaskColorInstruction
                {
                    ColorName = item.ColorName ?? string.Empty,
                    ColorHex = item.ColorHex ?? string.Empty,
                    Prompt = prompt
                });
            }

            return result;
        }

        /// <summary>
        /// Mirror of ConvertMaskInstructionsFromDocument with the same filtering, so a save
        /// followed by a load yields the same instruction list.
        /// </summary>
        private static List<DocumentMaskInstruction> ConvertMaskInstructionsToDocument(
            IReadOnlyList<MaskColorInstruction>? items)
        {
            var result = new List<DocumentMaskInstruction>();
            if (items is null)
            {
                return result;
            }

            foreach (var item in items)
            {
                if (item is null)
                {
                    continue;
                }

                var prompt = (item.Prompt ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    continue;
                }

                result.Add(new DocumentMaskInstruction
                {
                    ColorName = item.ColorName ?? string.Empty,
                    ColorHex = item.ColorHex ?? string.Empty,
                    Prompt = prompt
                });
            }

            return result;
        }

        /// <summary>
        /// Returns an empty array for null, blank or malformed input, so callers only need a length
        /// check to detect unusable data.
        /// </summary>
        private static byte[] DecodeBase64(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<byte>();
            }

            try
            {
                return Convert.FromBase64String(value);
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Encodes a GDI+ bitmap as PNG bytes. A null bitmap yields an empty array, which
        /// PersistEditMaskState treats as "nothing to save".
        /// </summary>
        private static byte[] EncodeBitmapToPngBytes(Bitmap? bitmap)
        {
            if (bitmap is null)
            {
                return Array.Empty<byte>();
            }

            using var ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>
        /// WPF counterpart of EncodeBitmapToPngBytes, producing PNG bytes from a single frame.
        /// </summary>
        private static byte[] EncodeBitmapSourceToPngBytes(BitmapSource? image)
        {
            if (image is null)
            {
                return Array.Empty<byte>();
            }

            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Decodes PNG bytes into a GDI+ bitmap, returning null on empty or undecodable input.
        /// </summary>
        private static Bitmap? LoadBitmapFromBytes(byte[] bytes)
        {
            try
            {
                if (bytes is null || bytes.Length == 0)
                {
                    return null;
                }

                using var ms = new MemoryStream(bytes);
                // A Bitmap built from a stream needs that stream for its lifetime. Copying into a
                // new Bitmap lets both the stream and the temporary source be disposed here.
                using var source = new Bitmap(ms);
                return new Bitmap(source);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overlays the guide image at 60% opacity on the base image and renders the result at the
        /// base image's pixel size. It returns null when either input is missing or any step
        /// throws.
        /// </summary>
        private static BitmapSource? ComposeMaskPreview(BitmapSource baseImage, Bitmap? guideBitmap)
        {
            if (baseImage is null || guideBitmap is null)
            {
                return null;
            }

            try
            {
                var guideBitmapSource = BitmapToBitmapSource(guideBitmap);
                if (guideBitmapSource is null)
                {
                    return null;
                }

                // The guide is stretched to the base image's rectangle, so a guide of a different
                // size still covers the whole frame.
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawImage(baseImage, new System.Windows.Rect(0, 0, baseImage.PixelWidth, baseImage.PixelHeight));
                    // The opacity push affects only the guide draw. The Pop restores full opacity
                    // before the context closes.
                    context.PushOpacity(0.6);
                    context.DrawImage(guideBitmapSource, new System.Windows.Rect(0, 0, baseImage.PixelWidth, baseImage.PixelHeight));
                    context.Pop();
                }

                // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the
                // PixelWidth and PixelHeight rectangles above map exactly onto the target.
                var rtb = new RenderTargetBitmap(
                    baseImage.PixelWidth,
                    baseImage.PixelHeight,
                    96,
                    96,
                    PixelFormats.Pbgra32);
                rtb.Render(visual);
                rtb.Freeze();
                return rtb;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a frozen WPF image through an in-memory PNG. It returns null
        /// if encoding or decoding fails.
        /// </summary>
        private static BitmapSource? BitmapToBitmapSource(Bitmap bitmap)
        {
            try
            {
                using var ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the using-disposed stream is
                // not needed afterwards. Freezing makes the image usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a WPF image to a GDI+ bitmap through a PNG round trip. Unlike the other
        /// converters, it does not catch exceptions.
        /// </summary>
        private static Bitmap ToBitmap(BitmapSource source)
        {
            // Non-BGRA32 sources are converted first, so the PNG carries an alpha channel in a
            // format GDI+ reads directly.
            var bitmapSource = source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            using var ms = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(ms);
            ms.Position = 0;

            // The copy detaches the returned bitmap from the disposed stream. The caller owns it
            // and must dispose it.
            using var temp = new Bitmap(ms);
            return new Bitmap(temp);
        }

        /// <summary>
        /// Export names carry a two-digit running index over exported tiles only, so skipped
        /// placeholders leave no gaps; for example a Depth tile exported second becomes
        /// "02_depth_depth.png".
        /// </summary>
        private List<(string, BitmapSource)> BuildPackExportImages()
        {
            // Pack tiles come first, in _tiles order. Reference tiles are added after them only in
            // developer mode.
            var images = new List<(string, BitmapSource)>();

            foreach (var tile in _tiles)
            {
                if (tile.IsPlaceholder)
                {
                    continue;
                }

                if (tile.Image is not BitmapSource bitmap)
                {
                    continue;
                }

                // Both key and title are sanitized, so "Capture Style" becomes "capture_style" in
                // the file name.
                var safeKey = SanitizeFileNamePart(tile.TileKey);
                var safeTitle = SanitizeFileNamePart(tile.Title);
                images.Add(($"{images.Count + 1:00}_{safeKey}_{safeTitle}.png", bitmap));
            }

            if (_developerModeUnlocked)
            {
                foreach (var tile in _referenceTiles)
                {
                    if (tile.IsPlaceholder)
                    {
                        continue;
                    }

                    if (tile.Image is not BitmapSource bitmap)
                    {
                        continue;
                    }

                    // Reference files use a 1-based slot number instead of the running index, and
                    // record whether the reference is selected for sending.
                    var state = tile.IsSelected ? "selected" : "available";
                    images.Add(($"reference_{tile.SlotIndex + 1:00}_{state}.png", bitmap));
                }
            }

            return images;
        }

        /// <summary>
        /// Writes a WPF image to a new PNG file, overwriting any file already at the path.
        /// </summary>
        private static void SaveBitmapSourceAsPng(BitmapSource image, string filePath)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(filePath);
            encoder.Save(stream);
        }

        /// <summary>
        /// Builds the export folder name from the active document's name without extension,
        /// followed by "_pack_" and a local timestamp in yyyyMMdd_HHmmss form.
        /// </summary>
        private static string BuildPackExportFolderName()
        {
            var rawDocName = RhinoDoc.ActiveDoc?.Name ?? string.Empty;
            // With no active document or an unnamed one, a fixed fallback name is used so the
            // folder name is never empty.
            var docName = string.IsNullOrWhiteSpace(rawDocName)
                ? "calsavex_pack"
                : Path.GetFileNameWithoutExtension(rawDocName);
            var safeDocName = SanitizeFileNamePart(docName);
            return $"{safeDocName}_pack_{DateTime.Now:yyyyMMdd_HHmmss}";
        }

        /// <summary>
        /// Suggests where an export dialog should open: the saved document's folder if it exists,
        /// otherwise the user's Pictures folder. It returns null when neither exists.
        /// </summary>
        private static string? GetInitialPackExportDirectory()
        {
            var docPath = RhinoDoc.ActiveDoc?.Path;
            if (!string.IsNullOrWhiteSpace(docPath))
            {
                var docDir = Path.GetDirectoryName(docPath);
                if (!string.IsNullOrWhiteSpace(docDir) && Directory.Exists(docDir))
                {
                    return docDir;
                }
            }

            var pictures = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            return Directory.Exists(pictures) ? pictures : null;
        }

        /// <summary>
        /// Makes a string usable inside a file name. Blank input becomes "item"; otherwise the text
        /// is trimmed, lowercased, spaces turn into underscores, and any character invalid in file
        /// names becomes an underscore.
        /// </summary>
        private static string SanitizeFileNamePart(string value)
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "item" : value.Trim().ToLowerInvariant().Replace(' ', '_');
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                clean = clean.Replace(invalid, '_');
            }

            return clean;
        }

        /// <summary>
        /// Suggests a save name for a reference image. Unlike SanitizeFileNamePart, it keeps case
        /// and spaces and only replaces invalid characters. An untitled tile in slot index 2 gives
        /// "referencia_3.png".
        /// </summary>
        private static string BuildReferenceSuggestedFileName(PreviewTile tile)
        {
            var rawTitle = string.IsNullOrWhiteSpace(tile.Title)
                ? $"referencia_{tile.SlotIndex + 1}"
                : tile.Title.Trim();

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                rawTitle = rawTitle.Replace(invalid, '_');
            }

            return $"{rawTitle}.png";
        }

        /// <summary>
        /// Loads an image file into a frozen WPF image, returning null for a blank path, a missing
        /// file or a decode error.
        /// </summary>
        private static BitmapSource? LoadBitmapSourceFromFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the file completely during EndInit, so the file is not kept open
                // after loading.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// In-memory counterpart of LoadBitmapSourceFromFile. OnLoad is required here because the
        /// stream is disposed when the method returns.
        /// </summary>
        private static BitmapSource? LoadBitmapSourceFromBytes(byte[] bytes)
        {
            try
            {
                if (bytes is null || bytes.Length == 0)
                {
                    return null;
                }

                using var ms = new MemoryStream(bytes);
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses credentials and endpoint for a run. A personal OpenAI engine uses the stored API
        /// key and optional custom endpoint. Every other engine uses the cloud session token with
        /// the cloud images-edits endpoint. Both paths throw InvalidOperationException with a
        /// localized message when their credential is missing.
        /// </summary>
        private static ProviderExecutionSettings ResolveProviderExecution(string engine)
        {
            // The engine name is normalized first, so variant spellings that normalize to the
            // personal engine take this branch.
            if (IsOpenAiPersonalEngine(NormalizeEngineName(engine)))
            {
                var credentials = UserSettingsStore.LoadApiCredentials();
                var openAiRow = credentials.Find(row => string.Equals(row.Service, LegacyEngineOpenAi, StringComparison.OrdinalIgnoreCase));
                var apiKey = (openAiRow?.ApiKey ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    // A missing or blank key stops the run here with a localized error, before any
                    // request is built.
                    throw new InvalidOperationException(UiText.T("errors.openAiApiKeyRequired"));
                }

                return new ProviderExecutionSettings
                {
                    DisplayName = EngineOpenAiPersonal,
                    ApiKey = apiKey,
                    Endpoint = (openAiRow?.Endpoint ?? string.Empty).Trim(),
                    SupportsStyleAnalysis = true,
                    TrackOpenAiUsage = false
                };
            }

            // Only the cloud branch reads session and config, so a personal-key run works without
            // a cloud login.
            var session = CalsavexCloudSettingsService.GetSession();
            var config = CalsavexCloudSettingsService.GetConfig("melneto");
            var accessToken = session?.AccessToken?.Trim() ?? string.Empty;
            // The endpoint is the configured API base URL with "/openai/images/edits" appended. A
            // base URL ending in a slash would produce a double slash.
            var endpoint = config.ApiBaseUrl + "/openai/images/edits";

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException(UiText.T("errors.cloudLoginRequired"));
            }

            // The session token travels in the ApiKey field. Style analysis is reported as
            // unsupported on this path.
            return new ProviderExecutionSettings
            {
                DisplayName = EngineCalsavexCloud,
                ApiKey = accessToken,
                Endpoint = endpoint,
                SupportsStyleAnalysis = false,
                TrackOpenAiUsage = false
            };
        }

        /// <summary>
        /// Checks for a usable stored OpenAI key without throwing. Whitespace-only keys count as
        /// missing, matching the check in ResolveProviderExecution.
        /// </summary>
        private static bool HasConfiguredOpenAiApiKey()
        {
            var credentials = UserSettingsStore.LoadApiCredentials();
            var openAiRow = credentials.Find(row => string.Equals(row.Service, LegacyEngineOpenAi, StringComparison.OrdinalIgnoreCase));
            return !string.IsNullOrWhiteSpace(openAiRow?.ApiKey);
        }

        /// <summary>
        /// Replaces the first reference tile with the same slot index, or appends the tile when no
        /// slot matches, so each slot keeps one entry once added.
        /// </summary>
        private void RefreshReferenceTile(PreviewTile updated)
        {
            for (var i = 0; i < _referenceTiles.Count; i++)
            {
                if (_referenceTiles[i].SlotIndex == updated.SlotIndex)
                {
                    _referenceTiles[i] = updated;
                    return;
                }
            }

            _referenceTiles.Add(updated);
        }

        /// <summary>
        /// Subtitle for a reference tile that shows whether the reference is sent with the run.
        /// </summary>
        private static string BuildReferenceSubtitle(bool isSelected)
        {
            return isSelected
                ? "referencia incluida"
                : "referencia visible, no enviada";
        }

        /// <summary>
        /// Collects the selected reference images for style analysis, in _referenceTiles order. It
        /// returns an empty list outside developer mode.
        /// </summary>
        private List<OpenAiImagePackService.StyleReferenceInput> BuildSelectedStyleReferences(string selectedModel)
        {
            if (!_developerModeUnlocked)
            {
                return new List<OpenAiImagePackService.StyleReferenceInput>();
            }

            // GPT-image-2 models take one reference and other models two. Selected tiles beyond
            // the cap are ignored, with earlier slots winning.
            var maxRefs = IsGptImage2Model(selectedModel) ? 1 : 2;
            var selected = new List<OpenAiImagePackService.StyleReferenceInput>();
            foreach (var tile in _referenceTiles)
            {
                if (selected.Count >= maxRefs)
                {
                    break;
                }

                if (tile.IsPlaceholder || !tile.IsSelected)
                {
                    continue;
                }

                if (tile.Image is not BitmapSource bitmap)
                {
                    continue;
                }

                // Each reference gets a new GDI+ bitmap from ToBitmap, which the caller owns. An
                // untitled tile in slot index 0 is named "Referencia 1".
                selected.Add(new OpenAiImagePackService.StyleReferenceInput
                {
                    Title = string.IsNullOrWhiteSpace(tile.Title) ? $"Referencia {tile.SlotIndex + 1}" : tile.Title.Trim(),
                    Image = ToBitmap(bitmap)
                });
            }

            return selected;
        }

        /// <summary>
        /// Picks a storage size from the capture aspect only, not its scale. Square gives
        /// 1024x1024, landscape gives 1536x1024 (for example 1920x1080), and portrait gives
        /// 1024x1536.
        /// </summary>
        private (int width, int height) GetReferenceStorageSize()
        {
            if (_captureResolutionSettings.Width == _captureResolutionSettings.Height)
            {
                return (1024, 1024);
            }

            if (_captureResolutionSettings.Width > _captureResolutionSettings.Height)
            {
                return (1536, 1024);
            }

            return (1024, 1536);
        }
    }
}

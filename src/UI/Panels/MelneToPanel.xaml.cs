/*
 * Drives the prompt-preset and usage/credit parts of a WPF panel hosted in Rhino. It ties the
 * location option to whether the active Rhino document has its sun enabled, builds and selects the
 * preset radio buttons, sizes the extra-prompt editor and its one-line preview, and fills the
 * usage bar and balance tab. The panel state it shares is _promptPresetSettings, which it saves
 * through DocumentPromptStore, the _updatingPromptPresetUi flag, and _latestCloudCreditSummary,
 * which the credit views read. Those views go through ResolvePackRemaining, ResolvePackTotal and
 * ResolvePackConsumed, so a label, a tooltip and the balance tab show the same numbers for one
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelneTo.Core.Services.Cloud;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;

namespace MelneTo.UI.Panels
{
    public partial class MelneToPanel : UserControl
    {
        /// <summary>
        /// Keeps the location option in line with Rhino's sun setting. When the sun is off and the
        /// preset still asks for location, the flag is cleared, the normalized presets are saved
        /// and the run button tooltip is rebuilt before any control changes. After that the stored
        /// preset no longer requests location data that cannot be supplied.
        /// </summary>
        private void RefreshRhinoContextAvailability(bool updateStatus = true)
        {
            var sunEnabled = IsRhinoSunContextAvailable();
            var locationTooltip = sunEnabled
                ? UiText.T("prompt.useRhinoDataTooltip")
                : UiText.T("prompt.rhinoSunHint");
            var blockedHint = sunEnabled
                ? string.Empty
                : UiText.T("status.rhinoDataBlocked");

            if (!sunEnabled && _promptPresetSettings.IncludeLocation)
            {
                _promptPresetSettings.IncludeLocation = false;
                DocumentPromptStore.SavePresets(_promptPresetSettings.Normalize());
                UpdatePromptButton();
            }

            // The flag is true only while these control updates run, and the finally block resets
            // it even if a setter throws.
            _updatingPromptPresetUi = true;
            try
            {
                IncludeLocationCheckBox.IsEnabled = sunEnabled;
                IncludeLocationCheckBoxCompact.IsEnabled = sunEnabled;
                IncludeLocationCheckBox.ToolTip = locationTooltip;
                IncludeLocationCheckBoxCompact.ToolTip = locationTooltip;
                RhinoContextHintTextBlock.Text = blockedHint;
                RhinoContextHintTextBlock.Visibility = sunEnabled ? Visibility.Collapsed : Visibility.Visible;

                // Both the full and the compact checkbox are unchecked, so both views match the
                // cleared preset.
                if (!sunEnabled)
                {
                    IncludeLocationCheckBox.IsChecked = false;
                    IncludeLocationCheckBoxCompact.IsChecked = false;
                }
            }
            finally
            {
                _updatingPromptPresetUi = false;
            }

            // The blocked status appears only when the caller asks for it, and is skipped while
            // previews are refreshing or a prompt is running.
            if (updateStatus && !sunEnabled && !_isRefreshingPreviews && !_isRunningPrompt)
            {
                SetStageStatus(UiText.T("status.rhinoDataBlocked"));
            }
        }

        /// <summary>
        /// Returns false when there is no active document, no render settings or no sun object, and
        /// also when the lookup throws, so callers never see an exception from this check.
        /// </summary>
        private static bool IsRhinoSunContextAvailable()
        {
            try
            {
                return RhinoDoc.ActiveDoc?.RenderSettings?.Sun?.Enabled ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null settings fall back to defaults, and the normalized result goes back into the field
        /// before it is saved. The field, the document store, the controls and the run tooltip then
        /// all work from the same values.
        /// </summary>
        private void PersistPromptPresetSettings()
        {
            _promptPresetSettings = (_promptPresetSettings ?? PromptPresetSettings.CreateDefault()).Normalize();
            DocumentPromptStore.SavePresets(_promptPresetSettings);
            ApplyPromptPresetSettingsToUi();
            UpdatePromptButton();
            SetStageStatus(UiText.T("status.promptPresetsSaved"));
        }

        private void OnPromptPresetsExpanded(object sender, RoutedEventArgs e)
        {
            // Theme and localization are applied again to the whole panel each time the preset
            // section opens.
            RhinoThemeService.Apply(this);
            Loc.AutoLocalize(this);
        }

        private void OnPanelDropDownOpened(object sender, EventArgs e)
        {
            // Reapplies only the theme, without localization, when a drop-down opens.
            RhinoThemeService.Apply(this);
        }

        /// <summary>
        /// Each known category maps a few specific values to their own keys, and any other value in
        /// that category, null included, goes to a default key. For example ("season", "foo") gives
        /// the summer key. An unknown category gives an empty key.
        /// </summary>
        private string MapPromptPresetLabel(string category, string value)
        {
            var key = (category, value) switch
            {
                ("subject", "object") => "prompt.subject.object",
                ("subject", "interior") => "prompt.subject.interior",
                ("subject", "urban") => "prompt.subject.urban",
                ("subject", _) => "prompt.subject.building",
                ("environment", "studio") => "prompt.environment.studio",
                ("environment", "landscape") => "prompt.environment.landscape",
                ("environment", "street") => "prompt.environment.street",
                ("environment", _) => "prompt.environment.real",
                ("season", "autumn") => "prompt.season.autumn",
                ("season", "winter") => "prompt.season.winter",
                ("season", "spring") => "prompt.season.spring",
                ("season", _) => "prompt.season.summer",
                ("time", "sunrise") => "prompt.time.sunrise",
                ("time", "sunset") => "prompt.time.sunset",
                ("time", "night") => "prompt.time.night",
                ("time", _) => "prompt.time.day",
                ("climate", "cloudy") => "prompt.climate.cloudy",
                ("climate", "rain") => "prompt.climate.rain",
                ("climate", "snow") => "prompt.climate.snow",
                ("climate", "fog") => "prompt.climate.fog",
                ("climate", _) => "prompt.climate.clear",
                _ => string.Empty
            };
            // An empty key means the category was not recognized, so the raw value is shown
            // untranslated.
            return string.IsNullOrEmpty(key) ? value : UiText.T(key);
        }

        /// <summary>
        /// Stacks the short code from MapPromptPresetIcon above the localized label. The label uses
        /// the MutedTextBrush resource and falls back to gray when that resource cannot be found.
        /// </summary>
        private object BuildPromptPresetButtonContent(string category, string value)
        {
            var icon = MapPromptPresetIcon(category, value);
            var label = MapPromptPresetLabel(category, value);

            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = icon,
                FontSize = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            });

            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 9,
                Foreground = TryFindResource("MutedTextBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            });

            return panel;
        }

        /// <summary>
        /// Follows the same case layout as MapPromptPresetLabel, so an unmatched value gets its
        /// category's default code and an unknown category shows "-".
        /// </summary>
        private static string MapPromptPresetIcon(string category, string value)
        {
            return (category, value) switch
            {
                ("subject", "object") => "OBJ",
                ("subject", "interior") => "INT",
                ("subject", "urban") => "URB",
                ("subject", _) => "EDI",
                ("environment", "studio") => "STU",
                ("environment", "landscape") => "PAI",
                ("environment", "street") => "CAL",
                ("environment", _) => "REA",
                ("season", "autumn") => "OTO",
                ("season", "winter") => "INV",
                ("season", "spring") => "PRI",
                ("season", _) => "VER",
                ("time", "sunrise") => "AM",
                ("time", "sunset") => "AT",
                ("time", "night") => "NO",
                ("time", _) => "DIA",
                ("climate", "cloudy") => "NUB",
                ("climate", "rain") => "LLU",
                ("climate", "snow") => "NIE",
                ("climate", "fog") => "FOG",
                ("climate", _) => "DES",
                _ => "-"
            };
        }

        /// <summary>
        /// Radio tags are expected as "category:value". A tag that is not a string or does not
        /// split into exactly two parts is skipped. Inside the matching category, compared
        /// case-insensitively, only the radio whose value matches is checked and every other one is
        /// unchecked. For example ("Time", "NIGHT") checks "time:night". If no value matches, the
        /// whole category ends up unchecked, and radios in other categories are left alone.
        /// </summary>
        private void SetPromptPresetSelection(string category, string value)
        {
            foreach (var radio in FindVisualChildren<RadioButton>(PromptPresetOptionsGrid))
            {
                if (radio.Tag is not string tag)
                    continue;

                var parts = tag.Split(':');
                if (parts.Length != 2)
                    continue;

                if (!string.Equals(parts[0], category, StringComparison.OrdinalIgnoreCase))
                    continue;

                radio.IsChecked = string.Equals(parts[1], value, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first, parent before its children, and yields lazily.
        /// Matches are returned at any depth, including ones nested inside other matches. A null
        /// root yields nothing, and elements not yet in the visual tree are not found.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                yield break;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (var nested in FindVisualChildren<T>(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Falls back to "Landscape" when nothing is selected, when the selection is not a
        /// ComboBoxItem, or when its Tag is not a non-blank string.
        /// </summary>
        private string GetSelectedResolutionPreset()
        {
            if (CaptureResolutionPresetComboBox.SelectedItem is ComboBoxItem selectedItem &&
                selectedItem.Tag is string tag &&
                !string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }

            return "Landscape";
        }

        /// <summary>
        /// Parses with the current culture after trimming and raises both the parsed value and the
        /// fallback to at least 256. For example "100" and "-5" give 256, and "abc" with fallback
        /// 1024 gives 1024. Text with a thousands separator such as "1,024" fails to parse and uses
        /// the fallback.
        /// </summary>
        private static int ParseResolutionPart(string text, int fallback)
        {
            return int.TryParse((text ?? string.Empty).Trim(), out var parsed)
                ? Math.Max(256, parsed)
                : Math.Max(256, fallback);
        }

        /// <summary>
        /// Only these three exact width/height pairs pass. A size like 1920x1080, or 1024x1536
        /// given with width and height swapped to 1536x1024 in the wrong field, is checked as
        /// written.
        /// </summary>
        private static bool IsOpenAiSupportedCaptureResolution(int width, int height)
        {
            return (width == 1536 && height == 1024) ||
                   (width == 1024 && height == 1024) ||
                   (width == 1024 && height == 1536);
        }

        /// <summary>
        /// The compiled prompt wins when it is present. Otherwise the preset prompt and the extra
        /// prompt are joined with one space, and the trim applies only when an extra prompt exists.
        /// </summary>
        private void UpdatePromptButton()
        {
            var prompt = DocumentPromptStore.LoadCompiledPrompt();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                var presetPrompt = DocumentPromptStore.LoadPrompt();
                var extraPrompt = DocumentPromptStore.LoadExtraPrompt();
                prompt = string.IsNullOrWhiteSpace(extraPrompt)
                    ? presetPrompt
                    : $"{presetPrompt} {extraPrompt}".Trim();
            }

            // The tooltip has the localized run label on the first line and the prompt summary
            // below it.
            RunPromptButton.ToolTip = $"{UiText.T("status.promptRun")}\n{BuildPromptSummary(prompt)}";
        }

        /// <summary>
        /// Returns without changes if either element is null. Expanding shows the editor sized to
        /// its text and hides the preview. Collapsing resets the editor to the collapsed height
        /// before hiding it and shows the preview.
        /// </summary>
        private void SetExtraPromptExpanded(TextBox textBox, bool expanded)
        {
            if (textBox == null || ExtraPromptPreviewBorder == null)
            {
                return;
            }

            if (expanded)
            {
                textBox.Visibility = Visibility.Visible;
                AutoResizeExtraPromptEditor(textBox);
                ExtraPromptPreviewBorder.Visibility = Visibility.Collapsed;
                return;
            }

            textBox.Height = ExtraPromptCollapsedHeight;
            textBox.Visibility = Visibility.Collapsed;
            ExtraPromptPreviewBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Measures the text with the box's own font and DPI and sets the height to fit the wrapped
        /// lines, clamped between the expanded minimum and maximum constants.
        /// </summary>
        private void AutoResizeExtraPromptEditor(TextBox textBox)
        {
            // Blank text is measured as a single space, so the box still gets the height of one
            // line.
            var content = string.IsNullOrWhiteSpace(textBox.Text) ? " " : textBox.Text;
            var availableWidth = textBox.ActualWidth;
            // A width of 2 or less happens before the box has been laid out, so a nominal 280 is
            // used instead.
            if (availableWidth <= 2d)
            {
                availableWidth = 280d;
            }

            var horizontalChrome = textBox.Padding.Left + textBox.Padding.Right + textBox.BorderThickness.Left + textBox.BorderThickness.Right + 2d;
            var verticalChrome = textBox.Padding.Top + textBox.Padding.Bottom + textBox.BorderThickness.Top + textBox.BorderThickness.Bottom + 2d;
            // For example, a width of 280 with padding 4+4 and border 1+1 gives chrome of 12 and a
            // wrap width of 268. The floor of 40 keeps very narrow boxes measurable.
            var wrapWidth = Math.Max(40d, availableWidth - horizontalChrome);
            var typeface = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);
            var pixelsPerDip = VisualTreeHelper.GetDpi(textBox).PixelsPerDip;

            var formatted = new FormattedText(
                content,
                CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                textBox.FontSize,
                System.Windows.Media.Brushes.White,
                pixelsPerDip)
            {
                MaxTextWidth = wrapWidth,
                Trimming = System.Windows.TextTrimming.None
            };

            // Only the measured height is used, so the brush passed to FormattedText has no
            // visible effect. The height is rounded up to whole units.
            var desired = Math.Ceiling(formatted.Height + verticalChrome);
            textBox.Height = Math.Min(ExtraPromptExpandedMaxHeight, Math.Max(ExtraPromptExpandedMinHeight, desired));
        }

        /// <summary>
        /// Shows a muted placeholder when the extra prompt is blank. Otherwise it shows the trimmed
        /// text with line breaks turned into spaces so it fits on one line. FindResource throws if
        /// a brush key is missing, whereas TryFindResource in the button content falls back to a
        /// default.
        /// </summary>
        private void UpdateExtraPromptPreviewState()
        {
            if (ExtraPromptPreviewTextBlock == null || ExtraPromptTextBox == null)
            {
                return;
            }

            var value = (ExtraPromptTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                ExtraPromptPreviewTextBlock.Text = "prompt extra";
                ExtraPromptPreviewTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
                return;
            }

            var collapsedText = value.Replace("\r", " ").Replace("\n", " ").Trim();
            ExtraPromptPreviewTextBlock.Text = collapsedText;
            ExtraPromptPreviewTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
        }

        /// <summary>
        /// The cloud engine is handed off to the credit views. OpenAI prefers the in-memory
        /// snapshot and reads the stored one only when none is held. Gemini always reads the stored
        /// snapshot, and any other engine ends with no usage and gets the placeholder texts.
        /// </summary>
        private void UpdateApiUsageUi()
        {
            if (!IsLocalUsageTrackingEnabled())
            {
                return;
            }

            _usageDisplaySettings = (_usageDisplaySettings ?? UsageDisplaySettings.CreateDefault()).Normalize();
            var engine = GetSelectedEngine();
            if (string.Equals(engine, EngineCalsavexCloud, StringComparison.OrdinalIgnoreCase))
            {
                UpdateCloudCreditsUi();
                UpdateBalanceTabUi();
                return;
            }

            ApiUsageSnapshot usage = null;
            if (IsOpenAiEngine(engine))
            {
                usage = _latestOpenAiUsage ?? ApiUsageStore.LoadOpenAiUsage();
            }
            else if (string.Equals(engine, "Gemini", StringComparison.OrdinalIgnoreCase))
            {
                usage = ApiUsageStore.LoadGeminiUsage();
            }

            if (usage == null)
            {
                SetUsageBarSegments(0, 0);
                if (string.Equals(engine, EngineCalsavexCloud, StringComparison.OrdinalIgnoreCase))
                {
                    ApiUsagePrimaryText.Text = "Calsavex Cloud: seguimiento local no disponible";
                    ApiUsageSecondaryText.Text = "Conectar backend Calsavex Cloud para costos/saldo.";
                }
                else
                {
                    ApiUsagePrimaryText.Text = $"Uso API: sin cache de seguimiento para {engine}";
                    ApiUsageSecondaryText.Text = "Esperando datos de costo/saldo";
                }
                ApiUsageBarGrid.ToolTip = $"{engine}\nSin datos de uso disponibles.\nDivisa: {_usageDisplaySettings.CurrencyCode}";
                return;
            }

            var normalized = usage.Normalize();
            var remainingPercent = normalized.RemainingPercent;
            // The spent share is what remains of 100 after the remaining percent, clamped to
            // 0..100. For example remaining 35 gives spent 65, while remaining 120 gives spent 0
            // and still passes 120 as the remaining segment.
            var spentPercent = Math.Max(0d, Math.Min(100d, 100d - remainingPercent));
            SetUsageBarSegments(spentPercent, remainingPercent);

            var budget = FormatCurrency(normalized.BudgetUsd, 2);
            var documentSpent = FormatCurrency(normalized.SpentUsd, 2);
            var last = FormatCurrency(normalized.LastEstimatedRequestUsd, 3);
            // An organization spend of zero or less is shown as "n/a" rather than as a zero
            // amount.
            var orgSpent = normalized.OrganizationSpentUsd > 0 ? FormatCurrency(normalized.OrganizationSpentUsd, 2) : "n/a";
            var remaining = FormatCurrency(normalized.RemainingUsd, 2);

            ApiUsagePrimaryText.Text = $"Restante {remaining} / {budget} | Ultimo {last}";
            ApiUsageSecondaryText.Text = $"Documento {documentSpent} | Org {orgSpent}";
            ApiUsageBarGrid.ToolTip = BuildUsageTooltip(engine, normalized, _usageDisplaySettings);
            UpdateBalanceTabUi();
        }

        /// <summary>
        /// Has three states. Without a session the bar is empty. With a session but no summary yet,
        /// the bar shows fully remaining as a placeholder and the balance tab is not refreshed
        /// here. With a summary, the bar reflects the monthly consumption.
        /// </summary>
        private void UpdateCloudCreditsUi()
        {
            if (CalsavexCloudSettingsService.GetSession() == null)
            {
                SetUsageBarSegments(0d, 0d);
                ApiUsagePrimaryText.Text = "Calsavex Cloud: inicia sesion para ver tus creditos";
                ApiUsageSecondaryText.Text = "La barra se sincroniza con la cuenta autenticada en CalsavexCloudLogin.";
                ApiUsageBarGrid.ToolTip = "Calsavex Cloud\nSin sesion activa.\nInicia sesion para cargar creditos del usuario autenticado.";
                UpdateBalanceTabUi();
                return;
            }

            var summary = _latestCloudCreditSummary;
            if (summary == null)
            {
                SetUsageBarSegments(0, 100);
                ApiUsagePrimaryText.Text = "Creditos Calsavex: sincronizando saldo";
                ApiUsageSecondaryText.Text = "Cargando consumo del usuario autenticado desde Calsavex Cloud.";
                ApiUsageBarGrid.ToolTip = "Calsavex Cloud\nSin datos de creditos cargados todavia.";
                return;
            }

            // Negative limits and consumption are floored to zero before the percentages are
            // computed.
            var monthlyLimit = Math.Max(0, summary.MonthlyLimit);
            var monthlyConsumption = Math.Max(0, summary.MonthlyConsumption);
            var packRemaining = ResolvePackRemaining(summary);
            var packLabel = BuildPackLabel(summary);
            double consumedPercent;
            double remainingPercent;
            if (monthlyLimit > 0)
            {
                // The cast to double avoids integer division. For example 300 of 1200 gives 25%
                // consumed and 75% remaining, and 1500 of 1200 is clamped to 100% consumed and 0%
                // remaining.
                consumedPercent = Math.Max(0d, Math.Min(100d, (double)monthlyConsumption / monthlyLimit * 100d));
                remainingPercent = Math.Max(0d, 100d - consumedPercent);
            }
            else
            {
                // With no usable monthly limit there is nothing to divide by, so the bar shows
                // everything as remaining.
                consumedPercent = 0d;
                remainingPercent = 100d;
            }

            SetUsageBarSegments(consumedPercent, remainingPercent);
            ApiUsagePrimaryText.Text = $"Pack activo: {packRemaining:N0} creditos disponibles de {ResolvePackTotal(summary):N0}";
            ApiUsageSecondaryText.Text = monthlyLimit > 0
                ? $"{packLabel} | {monthlyConsumption}/{monthlyLimit} consumidos"
                : $"{packLabel} | consumo mensual {monthlyConsumption}";
            ApiUsageBarGrid.ToolTip = BuildCloudCreditsTooltip(summary);
            UpdateBalanceTabUi();
        }

        /// <summary>
        /// Fills the balance tab. The saved-render count is the number of gallery entries returned
        /// when at most 48 are requested. The credit fields are zeroed when there is no session or
        /// no summary yet, and the pack label then tells the two cases apart.
        /// </summary>
        private void UpdateBalanceTabUi()
        {
            var localRenders = DocumentGeneratedImageStore.LoadGalleryEntries(maxEntries: 48).Count;
            if (BalanceSavedRendersTextBlock != null)
            {
                BalanceSavedRendersTextBlock.Text = localRenders.ToString("N0", CultureInfo.CurrentCulture);
            }

            // Each text block is null-checked defensively.
            if (CalsavexCloudSettingsService.GetSession() == null)
            {
                if (BalanceAvailableCreditsTextBlock != null) BalanceAvailableCreditsTextBlock.Text = "0";
                if (BalanceMonthlyConsumptionTextBlock != null) BalanceMonthlyConsumptionTextBlock.Text = "0";
                if (BalanceMonthlyLimitTextBlock != null) BalanceMonthlyLimitTextBlock.Text = "0";
                if (BalancePackLabelTextBlock != null) BalancePackLabelTextBlock.Text = UiText.T("balance.noSession");
                if (BalanceLastRechargeTextBlock != null) BalanceLastRechargeTextBlock.Text = string.Empty;
                return;
            }

            var summary = _latestCloudCreditSummary;
            if (summary == null)
            {
                if (BalanceAvailableCreditsTextBlock != null) BalanceAvailableCreditsTextBlock.Text = "0";
                if (BalanceMonthlyConsumptionTextBlock != null) BalanceMonthlyConsumptionTextBlock.Text = "0";
                if (BalanceMonthlyLimitTextBlock != null) BalanceMonthlyLimitTextBlock.Text = "0";
                if (BalancePackLabelTextBlock != null) BalancePackLabelTextBlock.Text = UiText.T("balance.syncing");
                if (BalanceLastRechargeTextBlock != null) BalanceLastRechargeTextBlock.Text = string.Empty;
                return;
            }

            // Unlike the usage bar, the monthly figures appear here unclamped, so a negative value
            // from the summary is shown as it is.
            if (BalanceAvailableCreditsTextBlock != null) BalanceAvailableCreditsTextBlock.Text = ResolvePackRemaining(summary).ToString("N0", CultureInfo.CurrentCulture);
            if (BalanceMonthlyConsumptionTextBlock != null) BalanceMonthlyConsumptionTextBlock.Text = summary.MonthlyConsumption.ToString("N0", CultureInfo.CurrentCulture);
            if (BalanceMonthlyLimitTextBlock != null) BalanceMonthlyLimitTextBlock.Text = summary.MonthlyLimit.ToString("N0", CultureInfo.CurrentCulture);
            if (BalancePackLabelTextBlock != null) BalancePackLabelTextBlock.Text = BuildPackLabel(summary);
            // A default LastRechargeDate counts as no recharge. Otherwise the date is converted to
            // local time to the minute.
            if (BalanceLastRechargeTextBlock != null) BalanceLastRechargeTextBlock.Text = UiText.T("balance.lastRecharge", summary.LastRechargeDate == default ? UiText.T("balance.noTopUp") : summary.LastRechargeDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// Checks in priority order. First it reports an exhausted pack when nothing remains of a
        /// positive total. Then it uses the explicit pack label with remaining/total/used figures.
        /// Last it names the pack from an exact MonthlyLimit match, or gives a generic count. For
        /// example PackCredits 2000 and PackConsumed 500 with CurrentCredits not negative give
        /// 1500/2000 available and 500 used.
        /// </summary>
        private static string BuildPackLabel(CalsavexCloudCreditSummary summary)
        {
            if (ResolvePackRemaining(summary) <= 0 && ResolvePackTotal(summary) > 0)
            {
                return "Pack agotado";
            }

            if (!string.IsNullOrWhiteSpace(summary.PackLabel))
            {
                var packRemaining = ResolvePackRemaining(summary);
                var packTotal = ResolvePackTotal(summary);
                var packConsumed = ResolvePackConsumed(summary);

                return $"{summary.PackLabel} | {packRemaining:N0}/{packTotal:N0} disponibles | {packConsumed:N0} usados";
            }

            // Only exact limit values match a name, so a limit such as 2500 gets the generic
            // credit-count text.
            return summary.MonthlyLimit switch
            {
                1200 => "Pack activo: Creator",
                2000 => "Pack activo: Top-up 2.000",
                4000 => "Pack activo: Pro",
                6000 => "Pack activo: Creator mensual",
                10000 => "Pack activo: Top-up 10.000",
                15000 => "Pack activo: Studio",
                20000 => "Pack activo: Enterprise",
                _ => $"Pack activo: {summary.MonthlyLimit:N0} creditos"
            };
        }

        /// <summary>
        /// Dates left at their default show placeholder text instead of a timestamp, and a null
        /// PackLabel shows a fixed placeholder. A whitespace-only label is printed as it is.
        /// </summary>
        private static string BuildCloudCreditsTooltip(CalsavexCloudCreditSummary summary)
        {
            var lastRecharge = summary.LastRechargeDate == default
                ? "sin dato"
                : summary.LastRechargeDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            var fetchedAt = summary.FetchedAtUtc == default
                ? "sin sync"
                : summary.FetchedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

            return "Calsavex Cloud\n" +
                   $"Saldo del pack activo: {ResolvePackRemaining(summary)}\n" +
                   $"Pack: {summary.PackLabel ?? "sin etiqueta"}\n" +
                   $"Creditos iniciales: {ResolvePackTotal(summary)}\n" +
                   $"Creditos consumidos: {ResolvePackConsumed(summary)}\n" +
                   $"Consumo mensual: {summary.MonthlyConsumption}\n" +
                   $"Capacidad mensual del pack: {summary.MonthlyLimit}\n" +
                   $"Ultima recarga: {lastRecharge}\n" +
                   $"Ultima sincronizacion: {fetchedAt}";
        }

        private static bool IsLocalUsageTrackingEnabled() => false;

        /// <summary>
        /// A negative CurrentCredits is returned unchanged before anything else. Next comes a
        /// positive PackRemaining, then a positive PackCredits minus the consumed amount floored at
        /// 0. Otherwise it falls back to CurrentCredits. A PackRemaining of zero counts as missing
        /// and falls through to the later rules.
        /// </summary>
        private static int ResolvePackRemaining(CalsavexCloudCreditSummary summary)
        {
            if (summary.CurrentCredits < 0)
            {
                return summary.CurrentCredits;
            }

            if (summary.PackRemaining.HasValue && summary.PackRemaining.Value > 0)
            {
                return summary.PackRemaining.Value;
            }

            if (summary.PackCredits.HasValue && summary.PackCredits.Value > 0)
            {
                return Math.Max(0, summary.PackCredits.Value - ResolvePackConsumed(summary));
            }

            return summary.CurrentCredits;
        }

        /// <summary>
        /// Prefers a positive PackCredits. Otherwise a positive PackRemaining is raised to
        /// CurrentCredits when that is larger, so remaining 300 and current 450 give 450. Failing
        /// both, it uses the monthly limit floored at 0.
        /// </summary>
        private static int ResolvePackTotal(CalsavexCloudCreditSummary summary)
        {
            if (summary.PackCredits.HasValue && summary.PackCredits.Value > 0)
            {
                return summary.PackCredits.Value;
            }

            if (summary.PackRemaining.HasValue && summary.PackRemaining.Value > 0)
            {
                return Math.Max(summary.PackRemaining.Value, summary.CurrentCredits);
            }

            return Math.Max(0, summary.MonthlyLimit);
        }

        /// <summary>
        /// Prefers a positive PackConsumed. Otherwise, when credits and remaining are both
        /// positive, it derives the difference, so 1000 and 250 give 750, floored at 0 when
        /// remaining exceeds credits. In every other case it returns 0.
        /// </summary>
        private static int ResolvePackConsumed(CalsavexCloudCreditSummary summary)
        {
            if (summary.PackConsumed.HasValue && summary.PackConsumed.Value > 0)
            {
                return summary.PackConsumed.Value;
            }

            if (summary.PackCredits.HasValue &&
                summary.PackCredits.Value > 0 &&
                summary.PackRemaining.HasValue &&
                summary.PackRemaining.Value > 0)
            {
                return Math.Max(0, summary.PackCredits.Value - summary.PackRemaining.Value);
            }

            return 0;
        }
    }
}

/*
 * Lets the user pick a display currency, its symbol, a USD-to-currency rate and an auto-refresh
 * flag, and returns them as ResultSettings when the dialog closes with DialogResult true. The
 * constructor normalizes the incoming settings and fills the controls. Save checks the controls
 * and rebuilds ResultSettings, keeping the earlier rate source and sync time only when the
 * currency and rate still match them. Refresh fetches a rate online, writes it into the rate box
 * and replaces ResultSettings with the quote's source and sync time, so a following Save treats
 * that rate as synced. _isUpdatingRate keeps refresh requests from overlapping.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelneTo.Models;
using MelneTo.Services;

namespace MelneTo.UI.Windows
{
    public partial class UsageDisplaySettingsWindow : Window
    {
        /// <summary>
        /// True while an online rate request is running, and any refresh click in that time returns
        /// at once. It is cleared in finally, so it resets after success, failure or an exception.
        /// </summary>
        private bool _isUpdatingRate;

        /// <summary>
        /// Holds the starting settings until Save or a successful refresh replaces them. Callers
        /// should read it only after a true DialogResult.
        /// </summary>
        public UsageDisplaySettings ResultSettings { get; private set; }

        public UsageDisplaySettingsWindow(UsageDisplaySettings currentSettings)
        {
            InitializeComponent();
            RhinoThemeService.Apply(this);
            Loc.AutoLocalize(this);
            // A null argument falls back to defaults, so LoadFromSettings and the comparisons in
            // Save always have an object to read.
            ResultSettings = (currentSettings ?? UsageDisplaySettings.CreateDefault()).Normalize();
            LoadFromSettings(ResultSettings);
            // The theme is applied a second time once the window has loaded, and the window is
            // centered at that point.
            Loaded += (_, _) =>
            {
                RhinoThemeService.Apply(this);
                WindowPlacementService.CenterOnRhinoScreen(this);
            };
        }

        /// <summary>
        /// Tags are matched without regard to case. If no item's Tag matches the saved code, the
        /// first item is selected instead.
        /// </summary>
        private void LoadFromSettings(UsageDisplaySettings settings)
        {
            foreach (var item in CurrencyComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    string.Equals(comboBoxItem.Tag as string, settings.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    CurrencyComboBox.SelectedItem = comboBoxItem;
                    break;
                }
            }

            if (CurrencyComboBox.SelectedItem == null)
                CurrencyComboBox.SelectedIndex = 0;

            CurrencySymbolTextBox.Text = settings.CurrencySymbol;
            // The rate is written with at most four decimals in invariant culture, the same format
            // Save parses and compares against. For example, 950.12341 is shown as 950.1234.
            ExchangeRateTextBox.Text = settings.UsdToCurrencyRate.ToString("0.####", CultureInfo.InvariantCulture);
            AutoRefreshCheckBox.IsChecked = settings.AutoRefreshRateOnOpen;
            // A default sync time gives the status text without a timestamp.
            UpdateStatusText(settings.RateSource, settings.LastRateSyncUtc, false, string.Empty);
        }

        /// <summary>
        /// The symbol is filled in only when its box is empty, and a rate of 1 only for USD with an
        /// empty rate box. Values the user has already typed survive a currency change.
        /// </summary>
        private void OnCurrencySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(CurrencyComboBox.SelectedItem is ComboBoxItem item))
                return;

            // An item with no string Tag is treated as USD.
            var code = (item.Tag as string ?? "USD").ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(CurrencySymbolTextBox.Text))
                CurrencySymbolTextBox.Text = GetDefaultSymbol(code);

            if (string.Equals(code, "USD", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(ExchangeRateTextBox.Text))
            {
                ExchangeRateTextBox.Text = "1";
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Either failed check shows a warning and leaves the dialog open, and ResultSettings stays
        /// unchanged until both checks pass.
        /// </summary>
        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var selectedItem = CurrencyComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem == null)
            {
                MessageBox.Show(this, UiText.T("usage.selectCurrency"), "MelneTo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses invariant culture without thousands separators, so "0.85" is accepted
            // and "0,85" is rejected. Zero and negative rates are refused.
            if (!decimal.TryParse(ExchangeRateTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ||
                rate <= 0m)
            {
                MessageBox.Show(this, UiText.T("usage.invalidRate"), "MelneTo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var code = (selectedItem.Tag as string ?? "USD").ToUpperInvariant();
            var symbol = string.IsNullOrWhiteSpace(CurrencySymbolTextBox.Text)
                ? GetDefaultSymbol(code)
                : CurrencySymbolTextBox.Text.Trim();

            // Source and last sync are carried over from ResultSettings only while the currency
            // and the rate as shown are still theirs; a rate typed by hand or for another currency
            // is saved as manual, with no sync time.
            var isSyncedRate = string.Equals(code, ResultSettings.CurrencyCode, StringComparison.OrdinalIgnoreCase)
                && rate.ToString("0.####", CultureInfo.InvariantCulture) == ResultSettings.UsdToCurrencyRate.ToString("0.####", CultureInfo.InvariantCulture);
            // Example: a stored rate of 950.12341 is shown as 950.1234. Saving that text unchanged
            // parses to 950.1234, and both values format as 950.1234, so the source and sync time
            // are kept. Typing 950.2 saves the source as Manual.
            ResultSettings = new UsageDisplaySettings
            {
                CurrencyCode = code,
                CurrencySymbol = symbol,
                UsdToCurrencyRate = rate,
                RateSource = isSyncedRate ? ResultSettings.RateSource : "Manual",
                LastRateSyncUtc = isSyncedRate ? ResultSettings.LastRateSyncUtc : default,
                AutoRefreshRateOnOpen = AutoRefreshCheckBox.IsChecked == true
            }.Normalize();

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Exceptions from the quote request are caught inside this handler.
        /// </summary>
        private async void OnRefreshRateClick(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingRate)
                return;

            var selectedItem = CurrencyComboBox.SelectedItem as ComboBoxItem;
            if (selectedItem == null)
            {
                MessageBox.Show(this, UiText.T("usage.selectCurrency"), "MelneTo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var code = (selectedItem.Tag as string ?? "USD").ToUpperInvariant();
            // Set before the first await, so a second click while the request runs is ignored.
            _isUpdatingRate = true;
            RefreshRateButton.IsEnabled = false;
            // The "updating" text is passed as the source together with the current time, so the
            // status shows it in the synced form.
            UpdateStatusText(UiText.T("usage.updatingOnline"), DateTime.UtcNow, false, string.Empty);

            try
            {
                var quote = await ExchangeRateService.TryGetUsdRateAsync(code);
                if (!quote.IsSuccess)
                {
                    // A failed quote keeps the previous sync time and shows the error message. The
                    // rate box and ResultSettings are left as they were.
                    UpdateStatusText(UiText.T("usage.manual"), ResultSettings.LastRateSyncUtc, true, quote.Error);
                    return;
                }

                // The same four-decimal format is used here so Save's comparison matches and keeps
                // the quote's source. For example, a quote of 0.91237 is shown as 0.9124, and
                // 0.9124 formats identically on Save.
                ExchangeRateTextBox.Text = quote.Rate.ToString("0.####", CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(CurrencySymbolTextBox.Text))
                    CurrencySymbolTextBox.Text = GetDefaultSymbol(code);

                // AutoRefreshRateOnOpen is not set here, so this object leaves it at the type's
                // default. Save rebuilds from the checkbox, and the panel reads ResultSettings only
                // after Save, so the unset value is never used.
                ResultSettings = new UsageDisplaySettings
                {
                    CurrencyCode = code,
                    CurrencySymbol = string.IsNullOrWhiteSpace(CurrencySymbolTextBox.Text)
                        ? GetDefaultSymbol(code)
                        : CurrencySymbolTextBox.Text.Trim(),
                    UsdToCurrencyRate = quote.Rate,
                    RateSource = quote.Source,
                    LastRateSyncUtc = quote.SyncUtc
                }.Normalize();
                UpdateStatusText(quote.Source, quote.SyncUtc, false, string.Empty);
            }
            catch (Exception ex)
            {
                // On failure the status shows the "update failed" text with the exception message.
                // The rate box and ResultSettings are left untouched.
                UpdateStatusText(UiText.T("usage.manual"), ResultSettings.LastRateSyncUtc, true, ex.Message);
            }
            finally
            {
                _isUpdatingRate = false;
                RefreshRateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the code itself for CLP and EUR. Every other code, including unknown ones, gets
        /// "USD". Callers pass upper-cased codes.
        /// </summary>
        private static string GetDefaultSymbol(string currencyCode)
        {
            switch (currencyCode)
            {
                case "CLP":
                    return "CLP";
                case "EUR":
                    return "EUR";
                default:
                    return "USD";
            }
        }

        /// <summary>
        /// When isError is set, the error message replaces everything and the source and time are
        /// ignored. Otherwise the label is the localized manual text for the source "Manual" (in
        /// any case) and "Online" for any other source.
        /// </summary>
        private void UpdateStatusText(string source, DateTime syncUtc, bool isError, string error)
        {
            if (isError)
            {
                RateStatusTextBlock.Text = UiText.T("usage.updateFailed", error);
                RateStatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                return;
            }

            // A default DateTime means no sync time, which is what Save stores for manual rates.
            if (syncUtc == default)
            {
                var modeLabel = string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase)
                    ? UiText.T("usage.manual")
                    : "Online";
                RateStatusTextBlock.Text = UiText.T("usage.modeStatus", modeLabel, source);
                RateStatusTextBlock.Foreground = System.Windows.Media.Brushes.LightGray;
                return;
            }

            var label = string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase)
                ? UiText.T("usage.manual")
                : "Online";
            // The UTC sync time is converted to local time only for display.
            RateStatusTextBlock.Text = UiText.T("usage.modeStatusSynced", label, source, syncUtc.ToLocalTime());
            RateStatusTextBlock.Foreground = System.Windows.Media.Brushes.LightGray;
        }
    }
}

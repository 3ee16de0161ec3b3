/*
 * Edits stored API credentials: loads every row, shows all but one service in the grid, and on
 * save merges visible rows back into the full list so the hidden row is saved unchanged.
 */
using System.Windows;
using MelneTo.Models;
using MelneTo.Services;

namespace MelneTo.UI.Windows;

public partial class ApiSettingsWindow : Window
{
    private readonly List<ApiCredentialRow> _allRows;
    private readonly System.Collections.ObjectModel.ObservableCollection<ApiCredentialRow> _rows;

    public ApiSettingsWindow()
    {
        InitializeComponent();
        RhinoThemeService.Apply(this);
        Loc.AutoLocalize(this);
        _allRows = UserSettingsStore.LoadApiCredentials();
        // The filtered collection holds the same row objects as the full list, matched
        // case-insensitively by service name.
        _rows = new(_allRows.Where(row => !string.Equals(row.Service, "Calsavex Cloud", StringComparison.OrdinalIgnoreCase)));
        ApiGrid.ItemsSource = _rows;

        // Theming and centering run again after load, once the window is laid out.
        Loaded += (_, _) =>
        {
            RhinoThemeService.Apply(this);
            WindowPlacementService.CenterOnRhinoScreen(this);
        };
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        foreach (var visibleRow in _rows)
        {
            // Rows with no stored match are appended, and only the key and endpoint are copied
            // onto matches.
            var persistedRow = _allRows.FirstOrDefault(row => string.Equals(row.Service, visibleRow.Service, StringComparison.OrdinalIgnoreCase));
            if (persistedRow == null)
            {
                _allRows.Add(visibleRow);
                continue;
            }

            persistedRow.ApiKey = visibleRow.ApiKey;
            persistedRow.Endpoint = visibleRow.Endpoint;
        }

        UserSettingsStore.SaveApiCredentials(_allRows);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closes without writing anything to the store.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

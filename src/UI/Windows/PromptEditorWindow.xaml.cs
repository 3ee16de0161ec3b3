/*
 * Edits the document prompt in a dialog and shows the compiled prompt loaded from
 * DocumentPromptStore beside it. Save stores the text and closes with a true result; Compile also
 * stores the text, then shows the newly compiled result.
 */
using System.Windows;
using MelneTo.Services;

namespace MelneTo.UI.Windows;

public partial class PromptEditorWindow : Window
{
    /// <summary>
    /// Read live from the text boxes, so callers see whatever was typed even without saving.
    /// </summary>
    public string PromptText => PromptTextBox.Text ?? string.Empty;
    public string CompiledPromptText => CompiledPromptTextBox.Text ?? string.Empty;

    public PromptEditorWindow(string prompt)
    {
        InitializeComponent();
        RhinoThemeService.Apply(this);
        Loc.AutoLocalize(this);
        PromptTextBox.Text = prompt ?? string.Empty;
        PromptTextBox.CaretIndex = PromptTextBox.Text.Length;
        CompiledPromptTextBox.Text = DocumentPromptStore.LoadState().CompiledPrompt ?? string.Empty;
        Loaded += (_, _) =>
        {
            RhinoThemeService.Apply(this);
            WindowPlacementService.CenterOnRhinoScreen(this);
        };
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        DocumentPromptStore.SavePrompt(PromptTextBox.Text);
        DialogResult = true;
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The prompt is saved before CompilePrompt is called, and the compiled box is then overwritten
    /// with its return value.
    /// </summary>
    private void OnCompileClick(object sender, RoutedEventArgs e)
    {
        DocumentPromptStore.SavePrompt(PromptTextBox.Text);
        CompiledPromptTextBox.Text = DocumentPromptStore.CompilePrompt();
    }
}

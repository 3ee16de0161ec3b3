using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelneTo.Services;

/// <summary>
/// Translates the fixed captions of a window or panel into the current UI language.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Walks the logical and visual trees below the root and passes every caption through
    /// UiText.TranslateSourceText: TextBlock text, string Content, Header and ToolTip, and the
    /// window title. Text boxes and data-bound values are left alone. Each caption is remembered
    /// with the text it first had, so running it again (for example after a language change)
    /// translates from that text, not from a translation that may not map back to its key; a
    /// caption that code has replaced since is taken as the new first text.
    /// </summary>
    public static void AutoLocalize(FrameworkElement root)
    {
        if (root is null)
            return;

        var visited = new HashSet<DependencyObject>();
        Localize(root, visited);
    }

    private static void Localize(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node))
            return;

        switch (node)
        {
            case Window window:
                TranslateProperty(window, Window.TitleProperty);
                break;
            case TextBlock:
                TranslateProperty(node, TextBlock.TextProperty);
                break;
        }

        if (node is ContentControl)
            TranslateProperty(node, ContentControl.ContentProperty);
        if (node is HeaderedContentControl)
            TranslateProperty(node, HeaderedContentControl.HeaderProperty);
        if (node is HeaderedItemsControl)
            TranslateProperty(node, HeaderedItemsControl.HeaderProperty);
        if (node is FrameworkElement)
            TranslateProperty(node, FrameworkElement.ToolTipProperty);

        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dependencyChild)
                Localize(dependencyChild, visited);
        }

        if (node is Visual || node is Visual3D)
        {
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < count; i++)
                Localize(VisualTreeHelper.GetChild(node, i), visited);
        }
    }

    /// <summary>
    /// Only a string value that no expression supplies is replaced, and only when the translation
    /// differs, so untouched captions keep their local value source. Bindings and template
    /// bindings (such as the text a ContentPresenter shows for a ComboBox's selected item) are
    /// left alone: a local value would hide their later updates.
    /// </summary>
    private static void TranslateProperty(DependencyObject target, DependencyProperty property)
    {
        if (DependencyPropertyHelper.GetValueSource(target, property).IsExpression)
            return;

        if (target.GetValue(property) is not string text || string.IsNullOrWhiteSpace(text))
            return;

        var captions = SourceCaptions.GetOrCreateValue(target);
        var source = captions.TryGetValue(property, out var known) && string.Equals(known.Shown, text, StringComparison.Ordinal)
            ? known.Source
            : text;
        var translated = UiText.TranslateSourceText(source);
        captions[property] = (source, translated);
        if (!string.Equals(translated, text, StringComparison.Ordinal))
            target.SetValue(property, translated);
    }

    /// <summary>Per element and property: the caption's first text and the text last shown for it.</summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Source, string Shown)>> SourceCaptions = new();
}

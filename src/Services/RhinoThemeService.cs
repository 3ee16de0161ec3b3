/*
 * Re-skins a WPF element tree to a light palette when Rhino's panel background is light, and
 * leaves it unchanged when Rhino is dark. Apply first writes named brush resources on the root,
 * some taken from Rhino's appearance colours and others fixed. It then walks both the visual and
 * the logical tree. On each element it swaps any solid brush whose colour appears as a key in
 * LightPalette for that key's light replacement. A shared visited set lets the walk cover both
 * trees without handling a node twice. The service has no state of its own, and each Apply call
 * starts a fresh walk.
 */
using Rhino.ApplicationSettings;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelneTo.Services
{
    public static class RhinoThemeService
    {
        /// <summary>
        /// Run Apply after the element tree is built, because only brushes already present on
        /// elements are remapped.
        /// </summary>
        public static void Apply(FrameworkElement root)
        {
            // With a null root the call does nothing. In a dark Rhino theme it returns before
            // touching any resource or element.
            if (root is null)
                return;

            // Product decision: MelneTo UI stays in the light palette even
            // inside Rhino dark mode.
            if (IsDarkRhinoTheme())
                return;

            // These Rhino paint colours are System.Drawing colours, so the SetBrush overload below
            // converts them to WPF colours.
            var panelBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            var text = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            var mutedText = AppearanceSettings.GetPaintColor(PaintColor.TextDisabled);
            var border = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
            var windowBackground = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);

            // Resource brushes are written before the tree walk. Some keys take Rhino's live
            // colours, and the rest get fixed light values. Several keys share one source colour,
            // so they always stay identical.
            SetBrush(root, "PanelBackgroundBrush", panelBackground);
            SetBrush(root, "SurfaceBrush", panelBackground);
            SetBrush(root, "SurfaceAltBrush", windowBackground);
            SetBrush(root, "BorderBrush", border);
            SetBrush(root, "TextBrush", text);
            SetBrush(root, "MutedTextBrush", mutedText);
            SetBrush(root, "MutedBrush", mutedText);
            SetBrush(root, "AccentBrush", Color.FromRgb(0x13, 0x7A, 0x4A));
            SetBrush(root, "AccentDimBrush", Color.FromRgb(0x39, 0x85, 0x62));
            SetBrush(root, "PlaceholderBrush", windowBackground);
            SetBrush(root, "AiPlaceholderBrush", panelBackground);
            SetBrush(root, "ControlHoverBrush", Color.FromRgb(0xDD, 0xE5, 0xEA));
            SetBrush(root, "PrimaryForegroundBrush", Colors.White);
            SetBrush(root, "ChipSelectedForegroundBrush", Color.FromRgb(0x0F, 0x6A, 0x3F));
            SetBrush(root, "PrimaryHoverBrush", Color.FromRgb(0x0F, 0x6A, 0x3F));
            SetBrush(root, "GhostBorderBrush", Color.FromRgb(0xA9, 0xB4, 0xBF));
            SetBrush(root, "GhostHoverBrush", Color.FromRgb(0xE4, 0xE9, 0xED));
            SetBrush(root, "GhostHoverBorderBrush", Color.FromRgb(0x89, 0x98, 0xA6));
            SetBrush(root, "InputBrush", Colors.White);
            SetBrush(root, "InputHoverBorderBrush", Color.FromRgb(0x7B, 0x8A, 0x98));
            SetBrush(root, "ChipSelectedBrush", Color.FromRgb(0xE1, 0xF1, 0xE7));
            SetBrush(root, "ExpanderHoverBrush", Color.FromRgb(0xD9, 0xE3, 0xE9));
            SetBrush(root, "ExpanderHoverBorderBrush", Color.FromRgb(0x91, 0xA0, 0xAE));
            SetBrush(root, "ExpanderExpandedBrush", Color.FromRgb(0xE4, 0xF1, 0xE9));
            SetBrush(root, "ExpanderExpandedBorderBrush", Color.FromRgb(0x85, 0xA9, 0x94));
            SetBrush(root, "ScrollThumbBrush", Color.FromRgb(0x88, 0x95, 0xA1));
            SetBrush(root, "OverlaySurfaceBrush", Color.FromArgb(0xCC, 0xF1, 0xF4, 0xF6));
            SetBrush(root, "InfoBarBrush", Color.FromArgb(0xC0, 0xF4, 0xF6, 0xF7));
            SetBrush(root, "CloudStatusBackgroundBrush", Color.FromRgb(0xEE, 0xF2, 0xF5));
            SetBrush(root, "CloudStatusBorderBrush", Color.FromRgb(0xB1, 0xBC, 0xC6));

            // The tree walk catches brushes set directly on elements that do not come from these
            // resource keys.
            ApplyPalette(root, new HashSet<DependencyObject>());
        }

        public static bool IsDarkRhinoTheme()
        {
            var background = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            // Weighted luminance from the sRGB channel values without linearisation, scaled to
            // 0–1. The weights sum to 1, so a grey gives its channel value / 255: (128,128,128)
            // gives 0.502 and is light, while (127,127,127) gives 0.498 and is dark.
            var luminance = (background.R * 0.2126d + background.G * 0.7152d + background.B * 0.0722d) / 255d;
            return luminance < 0.5d;
        }

        /// <summary>
        /// Maps dark-theme hex colours to light replacements. Keys are "#RRGGBB" without alpha, the
        /// form of the key ApplyBrush builds; lookup ignores case.
        /// </summary>
        private static readonly Dictionary<string, string> LightPalette = new(StringComparer.OrdinalIgnoreCase)
        {
            ["#17191E"] = "#F4F5F6",
            ["#20242B"] = "#FFFFFF",
            ["#262B33"] = "#E9EDF1",
            ["#343B45"] = "#B7C0C9",
            ["#E7EDF5"] = "#17212B",
            ["#8F9AA8"] = "#5D6874",
            ["#66E5A3"] = "#137A4A",
            ["#2C6E56"] = "#398562",
            ["#2D3440"] = "#DDE5EA",
            ["#0E1914"] = "#FFFFFF",
            ["#7FF0B7"] = "#0F6A3F",
            ["#3C4552"] = "#A9B4BF",
            ["#252C37"] = "#E4E9ED",
            ["#4C5A6D"] = "#8998A6",
            ["#1D222A"] = "#FFFFFF",
            ["#415062"] = "#7B8A98",
            ["#21382E"] = "#E1F1E7",
            ["#263142"] = "#D9E3E9",
            ["#36495F"] = "#91A0AE",
            ["#202B3A"] = "#E4F1E9",
            ["#2F4158"] = "#85A994",
            ["#515A67"] = "#8895A1",
            ["#1A2435"] = "#F1F4F6",
            ["#1A2436"] = "#F1F4F6",
            ["#1B2433"] = "#F0F3F5",
            ["#1E2A3B"] = "#E5EBEF",
            ["#1F2A3A"] = "#EDF1F4",
            ["#243247"] = "#E6ECF1",
            ["#2E7D5A"] = "#137A4A",
            ["#63C897"] = "#137A4A",
            ["#DCE6F5"] = "#17212B",
            ["#F3F8FF"] = "#17212B",
            ["#F5FFF9"] = "#FFFFFF",
            ["#9CB0CA"] = "#5D6874",
            ["#CFE0F5"] = "#263746",
            ["#151E2B"] = "#F5F7F8",
            ["#162235"] = "#F0F4F6",
            ["#0F1622"] = "#FFFFFF",
            ["#2D3B52"] = "#B7C3CD",
            ["#324862"] = "#A7B5C1",
            ["#3A4E6A"] = "#A3B2BF",
            ["#3A4A64"] = "#A3B0BC",
            ["#3C4F69"] = "#9DADBA",
            ["#3D516D"] = "#9DACB9",
            ["#4A5F7E"] = "#92A3B0",
            ["#5D708A"] = "#8394A2",
            ["#6F86A6"] = "#718294",
        };

        private static void SetBrush(FrameworkElement root, string key, Color color)
        {
            // An unfrozen brush is recoloured in place, so every element already holding that
            // brush instance updates. A frozen or missing brush is replaced, and only consumers
            // that look the key up again see the new one.
            if (root.Resources[key] is SolidColorBrush brush && !brush.IsFrozen)
            {
                brush.Color = color;
                return;
            }

            root.Resources[key] = new SolidColorBrush(color);
        }

        private static void SetBrush(FrameworkElement root, string key, System.Drawing.Color color)
        {
            // Alpha is carried over along with RGB.
            SetBrush(root, key, Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        private static void ApplyPalette(DependencyObject element, ISet<DependencyObject> visited)
        {
            // The visual and logical trees overlap, so the same node can be reached twice. The set
            // skips nodes already handled and stops any repeated traversal.
            if (!visited.Add(element))
                return;

            // Properties that do not apply to the element read back as their default value, which
            // ApplyBrush then ignores unless it is a solid brush with a mapped colour.
            ApplyBrush(element, Control.BackgroundProperty);
            ApplyBrush(element, Control.ForegroundProperty);
            ApplyBrush(element, Control.BorderBrushProperty);
            ApplyBrush(element, Panel.BackgroundProperty);
            ApplyBrush(element, Border.BackgroundProperty);
            ApplyBrush(element, Border.BorderBrushProperty);
            ApplyBrush(element, TextBlock.ForegroundProperty);
            ApplyBrush(element, Shape.FillProperty);
            ApplyBrush(element, Shape.StrokeProperty);

            // Only visuals have visual children; a logical-only child such as a Run has none.
            var childCount = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(element) : 0;
            for (var i = 0; i < childCount; i++)
            {
                ApplyPalette(VisualTreeHelper.GetChild(element, i), visited);
            }

            // Visual children are handled first. If enumerating logical children throws
            // InvalidOperationException, that node's logical children are skipped and the walk
            // continues.
            try
            {
                foreach (var child in LogicalTreeHelper.GetChildren(element))
                {
                    if (child is DependencyObject dependencyObject)
                        ApplyPalette(dependencyObject, visited);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void ApplyBrush(DependencyObject element, DependencyProperty property)
        {
            if (element.GetValue(property) is not SolidColorBrush sourceBrush)
                return;

            // The key ignores alpha. A translucent brush whose RGB matches a key therefore gets
            // the opaque replacement, because the target string has no alpha part.
            var source = $"#{sourceBrush.Color.R:X2}{sourceBrush.Color.G:X2}{sourceBrush.Color.B:X2}";
            if (!LightPalette.TryGetValue(source, out var target))
                return;

            // Gradient and other non-solid brushes were already skipped above, and a target that
            // does not parse as a colour leaves the brush unchanged.
            if (ColorConverter.ConvertFromString(target) is not Color color)
                return;

            // A new brush is set as a local value, so a shared or frozen source brush is never
            // modified. The local value overrides any value the element got from a style.
            element.SetValue(property, new SolidColorBrush(color));
        }
    }
}

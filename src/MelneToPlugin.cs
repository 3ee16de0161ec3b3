/*
 * Sets up the Rhino plug-in: on load it touches two analysis-mode singletons, writes an
 * organization value under the current user's registry key for this plug-in's GUID, and registers
 * a docked panel with an icon. The icon comes from the first embedded resource found among four
 * candidates, two icon files and two PNGs tried in turn. A PNG is scaled to 16x16 and turned into
 * an icon through a native handle. Registry and icon failures are swallowed, so loading still
 * reports success, with a null icon at worst.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rhino.PlugIns;
using Rhino.UI;
using MelneTo.Services;
using MelneTo.UI.Panels;

namespace MelneTo;

[Guid("b6bf133f-0fe0-48d0-b0a2-095b1f0ef3cb")]
public sealed class MelneToPlugin : PlugIn
{
    private const string AuthorName = "Jordan Sample";

    public static readonly Guid PluginId = new("b6bf133f-0fe0-48d0-b0a2-095b1f0ef3cb");
    /// <summary>
    /// Assigned in the constructor, so it stays null until Rhino creates the plug-in.
    /// </summary>
    public static MelneToPlugin? Instance { get; private set; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public MelneToPlugin()
    {
        Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // Both Instance reads are discarded; they run only for their side effect of initializing
        // those types before the panel exists.
        _ = WorldNormalAnalysisMode.Instance;
        _ = SemanticLayerAnalysisMode.Instance;
        EnsureRegistryMetadata();

        var panelIcon = LoadPanelIcon();
        Panels.RegisterPanel(this, typeof(MelneToPanel), "MelneTo", panelIcon);

        return LoadReturnCode.Success;
    }

    private static void EnsureRegistryMetadata()
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so repeated loads overwrite the
            // same value instead of failing.
            using var pluginKey = Registry.CurrentUser.CreateSubKey($"Software\\McNeel\\Rhinoceros\\8.0\\Plug-Ins\\{PluginId:D}");
            pluginKey?.SetValue("Organization", AuthorName, RegistryValueKind.String);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the two product-mark resources before the two plain ones, and prefers .ico over .png
    /// within each pair; returns null if none exist or decoding throws.
    /// </summary>
    private static System.Drawing.Icon? LoadPanelIcon()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var productIconStream = assembly.GetManifestResourceStream("MelneTo.MelneToProductMark.ico");
            if (productIconStream != null)
            {
                return new System.Drawing.Icon(productIconStream);
            }

            using var productPngStream = assembly.GetManifestResourceStream("MelneTo.MelneToProductMark.png");
            if (productPngStream != null)
            {
                return CreateIconFromPng(productPngStream);
            }

            using var iconStream = assembly.GetManifestResourceStream("MelneTo.MelneTo.ico");
            if (iconStream != null)
            {
                return new System.Drawing.Icon(iconStream);
            }

            using var pngStream = assembly.GetManifestResourceStream("MelneTo.MelneTo.png");
            if (pngStream == null)
            {
                return null;
            }

            return CreateIconFromPng(pngStream);
        }
        catch
        {
            return null;
        }
    }

    private static System.Drawing.Icon CreateIconFromPng(Stream pngStream)
    {
        using var sourceBitmap = new System.Drawing.Bitmap(pngStream);
        using var iconBitmap = CreateIconBitmap(sourceBitmap, 16, 16);

        // GetHicon makes an unmanaged handle that Icon.FromHandle does not take over, so the clone
        // gives an independent icon and the finally block can destroy the handle.
        var iconHandle = iconBitmap.GetHicon();
        try
        {
            using var icon = System.Drawing.Icon.FromHandle(iconHandle);
            return (System.Drawing.Icon)icon.Clone();
        }
        finally
        {
            DestroyIcon(iconHandle);
        }
    }

    private static System.Drawing.Bitmap CreateIconBitmap(System.Drawing.Bitmap source, int targetWidth, int targetHeight)
    {
        // The caller owns and disposes the returned bitmap.
        var destination = new System.Drawing.Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(destination);
        graphics.Clear(System.Drawing.Color.Transparent);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

        // Keeps the aspect ratio and centers the result: a 32x24 source gives scale min(0.5,
        // 0.667) = 0.5, draw size 16x12, offsets 0 and 2; Math.Max keeps very thin sources at
        // least one pixel wide.
        var scale = Math.Min(targetWidth / (float)source.Width, targetHeight / (float)source.Height);
        var drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
        var drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
        var offsetX = (targetWidth - drawWidth) / 2;
        var offsetY = (targetHeight - drawHeight) / 2;

        graphics.DrawImage(source, new System.Drawing.Rectangle(offsetX, offsetY, drawWidth, drawHeight));
        return destination;
    }
}

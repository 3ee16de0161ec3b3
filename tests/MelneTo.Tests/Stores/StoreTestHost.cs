using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.PlugIns;

namespace MelneTo.Tests.Stores;

/// <summary>
/// Plays Rhino's part for the store tests: loads the plug-in, makes documents, and keeps every file
/// the stores write inside one temp folder per test run.
/// </summary>
internal static class StoreTestHost
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"melneto-tests-{Environment.ProcessId}");

    /// <summary>
    /// The stores write under the user's app-data and Pictures folders, which off Windows come from
    /// XDG_CONFIG_HOME and XDG_PICTURES_DIR; pointing both into <see cref="Root"/> before any test
    /// runs keeps the real folders untouched. Folders left by earlier runs that ended are removed.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectUserFolders()
    {
        foreach (var stale in Directory.EnumerateDirectories(Path.GetTempPath(), "melneto-tests-*"))
        {
            if (int.TryParse(Path.GetFileName(stale)["melneto-tests-".Length..], out var pid) && !IsRunning(pid))
                TryDelete(stale);
        }

        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Root, "pictures"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => TryDelete(Root);
    }

    /// <summary>Removes what the store tests wrote: their folders and the stores' app-data and Pictures output.</summary>
    public static void CleanUp()
    {
        foreach (var folder in new[] { "work", Path.Combine("config", "MelneTo"), Path.Combine("config", "Calsavex_AI"), "pictures" })
            TryDelete(Path.Combine(Root, folder));
    }

    public static PersistentSettings Settings
    {
        get
        {
            PlugIn.LoadPlugIn(MelneToPlugin.PluginId);
            return MelneToPlugin.Instance!.Settings;
        }
    }

    /// <summary>A new active document with the plug-in loaded; a path makes it a saved drawing.</summary>
    public static RhinoDoc NewDocument(string? path = null)
    {
        PlugIn.LoadPlugIn(MelneToPlugin.PluginId);
        var doc = RhinoDoc.Create("MelneTo test");
        doc.Path = path ?? string.Empty;
        return doc;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A PNG split into vertical bands of the given colours, left to right, of the given widths.</summary>
    public static string WritePng(string path, int height, params (Color Color, int Width)[] bands)
    {
        using var bitmap = new Bitmap(bands.Sum(b => b.Width), height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            var x = 0;
            foreach (var (color, width) in bands)
            {
                using var brush = new SolidBrush(color);
                g.FillRectangle(brush, x, 0, width, height);
                x += width;
            }
        }

        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc
{
    private static int _nextSerial;

    private RhinoDoc(string? name)
    {
        Name = name ?? string.Empty;
        RuntimeSerialNumber = (uint)Interlocked.Increment(ref _nextSerial);
        Objects = new ObjectTable(this);
        Layers.Add("Default");
        Views.ActiveView = new RhinoView(this, 800, 600);
    }

    /// <summary>Host side: the document commands and services work on.</summary>
    public static RhinoDoc? ActiveDoc { get; set; }

    /// <summary>Host side: makes a document with a "Default" layer and one 800x600 active view, and makes it the active one.</summary>
    public static RhinoDoc Create(string? name = null)
    {
        var doc = new RhinoDoc(name);
        ActiveDoc = doc;
        return doc;
    }

    public StringTable Strings { get; } = new();
    public ViewTable Views { get; } = new();
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public Render.RenderSettings RenderSettings { get; } = new();
    public EarthAnchorPoint EarthAnchorPoint { get; } = new();
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; }
    public uint RuntimeSerialNumber { get; }
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public bool Modified { get; set; }
}

public static class RhinoApp
{
    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    /// <summary>
    /// Runs the registered command the script names. Leading "_", "!", "-" and spaces are dropped as
    /// the command line does ("!" cancels a running command, "_" and "-" pick the English name and
    /// the scripted form). True when the command ran (whatever its Result); false when no loaded
    /// plug-in registered such a command, it threw, or the command running now lacks the
    /// ScriptRunner style (the last two reported on the command line).
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        var name = (script ?? string.Empty).TrimStart('_', '!', '-', ' ', '\t');
        var end = name.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        if (end >= 0)
            name = name[..end];

        // As in Rhino, a command without the ScriptRunner style cannot run a script.
        if (Command.Running is { IsScriptRunner: false } running)
        {
            WriteLine($"Unable to run a script from {running.EnglishName}: it lacks the ScriptRunner style.");
            return false;
        }

        var command = Command.Find(name);
        if (command is null)
            return false;

        if (echo)
            WriteLine("Command: " + command.EnglishName);
        try
        {
            command.Run(RhinoDoc.ActiveDoc!, RunMode.Interactive);
            return true;
        }
        catch (Exception ex)
        {
            // Rhino reports a failing command on the command line instead of crashing.
            WriteLine($"Command {command.EnglishName} failed: {ex.GetType().Name}: {ex.Message.Trim()}");
            return false;
        }
    }

    public static void Wait()
    {
    }

    public static IntPtr MainWindowHandle() => IntPtr.Zero;

    /// <summary>The stand-in has no separate UI thread: the delegate runs at once on the caller's thread.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        try
        {
            method.DynamicInvoke(args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }
}

/// <summary>Plug-in settings, kept in memory for the life of the plug-in object.</summary>
public sealed class PersistentSettings
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

    public void SetString(string key, string value) => _values[key] = value;

    public int GetInteger(string key, int defaultValue) => _values.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : defaultValue;

    public void SetInteger(string key, int value) => _values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

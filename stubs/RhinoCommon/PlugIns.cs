// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum LoadReturnCode
{
    Success
}

public abstract class PlugIn
{
    private static readonly Dictionary<Guid, PlugIn> Loaded = new();
    private PersistentSettings? _settings;

    protected PlugIn()
    {
    }

    public PersistentSettings Settings => _settings ??= new PersistentSettings();

    /// <summary>Settings stay in memory; there is nothing to write.</summary>
    public void SaveSettings()
    {
    }

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    /// <summary>
    /// Finds the PlugIn subclass whose [Guid] is the id among the loaded assemblies, constructs it,
    /// runs OnLoad and registers its assembly's commands. False when no such plug-in is loaded or
    /// its construction or OnLoad throws (reported on the command line); a plug-in already loaded
    /// returns true without running again.
    /// </summary>
    public static bool LoadPlugIn(Guid pluginId)
    {
        lock (Loaded)
        {
            if (Loaded.ContainsKey(pluginId))
                return true;

            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => !t.IsAbstract && t.IsSubclassOf(typeof(PlugIn))
                    && Guid.TryParse(t.GetCustomAttribute<GuidAttribute>()?.Value, out var id) && id == pluginId);
            if (type is null)
                return false;

            var errorMessage = string.Empty;
            PlugIn plugIn;
            try
            {
                plugIn = (PlugIn)Activator.CreateInstance(type)!;
                plugIn.OnLoad(ref errorMessage);
            }
            catch (Exception ex)
            {
                // Rhino reports a failing plug-in on the command line instead of crashing.
                var cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
                RhinoApp.WriteLine($"Unable to load {type.Name} plug-in: {cause.GetType().Name}: {cause.Message.Trim()}");
                return false;
            }

            Loaded[pluginId] = plugIn;
            foreach (var commandType in LoadableTypes(type.Assembly).Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Command))))
                Command.Register((Command)Activator.CreateInstance(commandType)!);

            return true;
        }
    }

    /// <summary>Types of an assembly that load here; types whose base lives in a missing assembly (WPF off Windows) are skipped.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null)!;
        }
    }
}

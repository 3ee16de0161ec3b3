// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using Rhino.PlugIns;

namespace Rhino.UI;

/// <summary>
/// Keeps the registered panel types by their class GUID and which of them are open. Panels are
/// never instantiated here (the project's panel is WPF).
/// </summary>
public static class Panels
{
    private static readonly Dictionary<Guid, Type> Registered = new();
    private static readonly HashSet<Guid> Open = new();

    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon? icon)
    {
        lock (Registered)
            Registered[panelType.GUID] = panelType;
    }

    /// <summary>Opens a registered panel; an unknown id is ignored.</summary>
    public static void OpenPanel(Guid panelId)
    {
        lock (Registered)
        {
            if (Registered.ContainsKey(panelId))
                Open.Add(panelId);
        }
    }

    public static void ClosePanel(Guid panelId)
    {
        lock (Registered)
            Open.Remove(panelId);
    }

    /// <summary>Host side: whether the panel is open.</summary>
    public static bool IsPanelVisible(Guid panelId)
    {
        lock (Registered)
            return Open.Contains(panelId);
    }

    /// <summary>Host side: the registered panel types by class GUID.</summary>
    public static IReadOnlyDictionary<Guid, Type> RegisteredPanelTypes
    {
        get
        {
            lock (Registered)
                return new Dictionary<Guid, Type>(Registered);
        }
    }
}

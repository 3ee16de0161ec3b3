using MelneTo.Services;
using Rhino.Display;
using Rhino.PlugIns;
using Xunit;

namespace MelneTo.Tests;

/// <summary>
/// Tests that touch Rhino's or the plug-in's static state - <c>RhinoDoc.ActiveDoc</c>, the
/// plug-in's settings, the UI language preference, the OpenAI usage cache file - join this
/// collection with <c>[Collection(RhinoCollection.Name)]</c>, so none of them runs in parallel with
/// another. The plug-in is loaded before the first of them runs.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RhinoCollection : ICollectionFixture<PlugInLoadedFirst>
{
    public const string Name = "Rhino";
}

/// <summary>
/// Loads the plug-in once, before any test of the collection has touched the analysis modes, and
/// keeps what loading alone had registered.
/// </summary>
public sealed class PlugInLoadedFirst
{
    public PlugInLoadedFirst()
    {
        Loaded = PlugIn.LoadPlugIn(MelneToPlugin.PluginId);
        ModesRegisteredByLoading = new[] { typeof(WorldNormalAnalysisMode), typeof(SemanticLayerAnalysisMode) }
            .Select(VisualAnalysisMode.Find)
            .ToList();
    }

    public bool Loaded { get; }
    public IReadOnlyList<VisualAnalysisMode?> ModesRegisteredByLoading { get; }
}

using Xunit;

namespace MelneTo.Tests;

/// <summary>
/// Tests that touch Rhino's or the plug-in's static state - <c>RhinoDoc.ActiveDoc</c>, the
/// plug-in's settings, the UI language preference, the OpenAI usage cache file - join this
/// collection with <c>[Collection(RhinoCollection.Name)]</c>, so none of them runs in parallel with
/// another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RhinoCollection
{
    public const string Name = "Rhino";
}

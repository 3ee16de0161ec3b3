using MelneTo.Services;
using MelneTo.UI.Panels;
using Rhino;
using Rhino.UI;
using Xunit;

namespace MelneTo.Tests.Start;

/// <summary>
/// Rhino's side of starting the plug-in, as examples/MelneTo.Host plays it: load by id, then run the
/// commands by name. Signed out (always, off Windows) MelneTo ends at the cloud connector, which
/// is not installed.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class StartTests : IDisposable
{
    private const string ConnectorFailureLine = "[Calsavex Cloud] No se pudo abrir el conector. Reinstala/actualiza 'CalsavexCloudLogin' desde PackageManager.";

    private readonly PlugInLoadedFirst _start;

    public StartTests(PlugInLoadedFirst start)
    {
        _start = start;
        RhinoDoc.Create("start");
    }

    public void Dispose() => RhinoDoc.ActiveDoc = null;

    /// <summary>What the plug-in writes to Rhino's command line (the console) while the action runs.</summary>
    private static string CommandLineOutput(Action action)
    {
        var original = Console.Out;
        using var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }

        return output.ToString();
    }

    [Fact]
    public void LoadingThePlugIn_RegistersBothAnalysisModesAndThePanel()
    {
        Assert.True(_start.Loaded);
        Assert.IsType<WorldNormalAnalysisMode>(_start.ModesRegisteredByLoading[0]);
        Assert.IsType<SemanticLayerAnalysisMode>(_start.ModesRegisteredByLoading[1]);
        Assert.Equal(typeof(MelneToPanel), Panels.RegisteredPanelTypes[MelneToPanel.PanelId]);
    }

    [Fact]
    public void MelneTo_SignedOut_GoesToTheConnectorAndOpensNoPanel()
    {
        var ran = false;
        var output = CommandLineOutput(() => ran = RhinoApp.RunScript("_MelneTo", false));

        Assert.True(ran);
        Assert.Contains(ConnectorFailureLine, output);
        Assert.False(Panels.IsPanelVisible(MelneToPanel.PanelId));
    }
}

using MelneTo.Commands;
using MelneTo.Services;
using MelneTo.UI.Panels;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace MelneTo.Tests.Start;

/// <summary>
/// Rhino's side of starting the plug-in, as examples/MelneTo.Host plays it: load by id, then run the
/// commands by name. Signed out (always, off Windows) both commands end at the cloud connector,
/// which is not installed.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class StartTests : IDisposable
{
    private const string ConnectorFailureLine = "[Calsavex Cloud] No se pudo abrir el conector. Reinstala/actualiza 'CalsavexCloudLogin' desde PackageManager.";

    public StartTests()
    {
        RhinoDoc.Create("start");
        Assert.True(PlugIn.LoadPlugIn(MelneToPlugin.PluginId));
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
        Assert.IsType<WorldNormalAnalysisMode>(VisualAnalysisMode.Find(typeof(WorldNormalAnalysisMode)));
        Assert.IsType<SemanticLayerAnalysisMode>(VisualAnalysisMode.Find(typeof(SemanticLayerAnalysisMode)));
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

    [Fact]
    public void MelneToCloudAccount_WithoutTheCompanionPlugIn_WritesItsFailureAndFails()
    {
        var ran = false;
        var output = CommandLineOutput(() => ran = RhinoApp.RunScript("_MelneToCloudAccount", false));
        var result = Result.Success;
        CommandLineOutput(() => result = CloudAccountCommand.OpenConnectorWindow());

        Assert.True(ran);
        Assert.Contains(ConnectorFailureLine, output);
        Assert.Equal(Result.Failure, result);
    }
}

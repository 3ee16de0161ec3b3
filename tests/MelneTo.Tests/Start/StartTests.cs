using MelneTo.Services;
using MelneTo.UI.Panels;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace MelneTo.Tests.Start;

/// <summary>
/// Rhino's side of starting the plug-in, as examples/MelneTo.Host plays it: load by id, then run the
/// commands by name. Signed out (always, off Windows) both commands end at the cloud connector of
/// the companion login plug-in, which <see cref="CompanionLoginPlugIn"/> plays here.
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class StartTests : IDisposable
{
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

    [Theory]
    [InlineData("_MelneTo")]
    [InlineData("_MelneToCloudAccount")]
    public void SignedOut_TheCommandOpensTheConnectorAndNoPanel(string script)
    {
        var opened = CompanionLoginPlugIn.ConnectorCommand.Opened;
        var ran = false;
        var output = CommandLineOutput(() => ran = RhinoApp.RunScript(script, false));

        Assert.True(ran);
        Assert.Equal(opened + 1, CompanionLoginPlugIn.ConnectorCommand.Opened);
        Assert.Equal(string.Empty, output);
        Assert.False(Panels.IsPanelVisible(MelneToPanel.PanelId));
    }
}

/// <summary>
/// Plays the companion login plug-in, which is not here: the commands load it by this id, and its
/// connector command only counts that it was opened.
/// </summary>
[Guid("91fd1632-2cc7-48b2-9f51-7f26031ae66e")]
public sealed class CompanionLoginPlugIn : PlugIn
{
    public sealed class ConnectorCommand : Command
    {
        public static int Opened { get; private set; }

        public override string EnglishName => "CalsavexCloudConnector";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Opened++;
            return Result.Success;
        }
    }
}

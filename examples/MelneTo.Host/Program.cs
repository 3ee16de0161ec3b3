// MelneTo.Host: a console stand-in for Rhino, which is not available here. It creates a document
// with an active view, loads the MelneTo plug-in by its id through the RhinoCommon stand-in, runs
// each command name given on the command line, and prints what the plug-in writes (RhinoApp.WriteLine
// goes to the console).
// Start: dotnet run --project examples/MelneTo.Host -- MelneTo MelneToCloudAccount
using MelneTo;
using Rhino;
using Rhino.PlugIns;

RhinoDoc.Create("MelneTo.Host");

// LoadPlugIn searches the loaded assemblies, so the plug-in's assembly is loaded first.
_ = typeof(MelneToPlugin).Assembly;
if (!PlugIn.LoadPlugIn(MelneToPlugin.PluginId))
{
    // The stand-in has already written why, as Rhino does.
    return 1;
}

var exitCode = 0;
foreach (var commandName in args)
{
    if (!RhinoApp.RunScript(commandName, true))
    {
        RhinoApp.WriteLine($"Unknown command: {commandName}");
        exitCode = 1;
    }
}

return exitCode;

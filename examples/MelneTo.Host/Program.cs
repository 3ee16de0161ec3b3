// Plays Rhino's part for the MelneTo plug-in, which cannot run without its CAD host: creates a
// document with an active view, loads the plug-in through the RhinoCommon stand-in, runs each
// command name given on the command line, and prints what the plug-in writes (RhinoApp.WriteLine
// goes to the console). Usage: dotnet run --project examples/MelneTo.Host -- MelneTo MelneToCloudAccount
using MelneTo;
using Rhino;
using Rhino.PlugIns;

Rhino.RhinoDoc.Create("MelneTo.Host");

// LoadPlugIn looks among the loaded assemblies, so the plug-in's assembly is loaded first.
_ = typeof(MelneToPlugin).Assembly;
if (!PlugIn.LoadPlugIn(MelneToPlugin.PluginId))
{
    Console.Error.WriteLine($"The MelneTo plug-in ({MelneToPlugin.PluginId}) did not load.");
    return 1;
}

var exitCode = 0;
foreach (var commandName in args)
{
    Console.WriteLine($"> {commandName}");
    if (!RhinoApp.RunScript(commandName, false))
    {
        Console.WriteLine($"Unknown command: {commandName}");
        exitCode = 1;
    }
}

return exitCode;

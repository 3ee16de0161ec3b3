// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
namespace Rhino.Commands;

public enum Result
{
    Success,
    Failure
}

public enum RunMode
{
    Interactive
}

public abstract class Command
{
    private static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);

    protected Command()
    {
    }

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    internal static void Register(Command command)
    {
        lock (Registered)
            Registered[command.EnglishName] = command;
    }

    internal static Command? Find(string englishName)
    {
        lock (Registered)
            return Registered.TryGetValue(englishName, out var command) ? command : null;
    }
}

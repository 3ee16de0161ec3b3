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

[Flags]
public enum Style
{
    ScriptRunner = 2
}

/// <summary>Only a command with <see cref="Style.ScriptRunner"/> may run scripts while it runs.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute : Attribute
{
    public CommandStyleAttribute(Style styles) => Styles = styles;

    public Style Styles { get; }
}

public abstract class Command
{
    private static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);

    protected Command()
    {
    }

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>The command running now, if any; RhinoApp.RunScript asks it for the ScriptRunner style.</summary>
    internal static Command? Running { get; private set; }

    internal bool IsScriptRunner => Attribute.GetCustomAttribute(GetType(), typeof(CommandStyleAttribute)) is CommandStyleAttribute style
        && style.Styles.HasFlag(Style.ScriptRunner);

    internal Result Run(RhinoDoc doc, RunMode mode)
    {
        var outer = Running;
        Running = this;
        try
        {
            return RunCommand(doc, mode);
        }
        finally
        {
            Running = outer;
        }
    }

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

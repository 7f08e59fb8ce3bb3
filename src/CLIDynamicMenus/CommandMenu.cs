/*
 * Leaf menu holding an asynchronous command to run; it never takes children, and
 * ExecuteCommandAction invokes its Command.
 */
namespace Panther.Server.CLIDynamicMenus;

public class CommandMenu : CLIMenu
{
    public Func<Task> Command { get; }

    public CommandMenu(string name, Func<Task> command, CLIMenu parent, bool existing = true) : base(name, parent, existing)
    {
        SupportsChildren = false;
        Command = command;
    }
}

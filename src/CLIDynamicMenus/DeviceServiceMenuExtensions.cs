/*
 * Builds menu trees by attaching typed children to a parent under a name. Properties and commands
 * are always added new, so a repeated name throws from Dictionary.Add. The list and list-item
 * helpers return an existing child of that name or create it, and throw NotSupportedException if
 * the name is taken by another menu type.
 */
namespace Panther.Server.CLIDynamicMenus;

public static class DeviceServiceMenuExtensions
{
    public static PropertyMenu AddProperty(this CLIMenu parent, string name, string defaultValue, bool resetable = true, bool readOnly = false)
    {
        // Properties created here are always marked non-existing, whatever the caller passes
        // elsewhere.
        var newMenu = new PropertyMenu(name, defaultValue, parent, existing: false, resetable: resetable, isReadOnly: readOnly);
        parent.Children.Add(name, newMenu);
        return newMenu;
    }

    public static ListMenu GetOrAddList(this CLIMenu parent, string name, bool existing = true)
    {
        if (!parent.Children.TryGetValue(name, out CLIMenu? currentMenu))
        {
            currentMenu = new ListMenu(name, parent, existing);
            parent.Children.Add(name, currentMenu);
        }

        // A null entry stored under the name also ends here, since the as-cast yields null.
        return currentMenu as ListMenu ?? throw new NotSupportedException(name + " menu already added as different type " + currentMenu?.GetType().Name);
    }

    public static ListItemMenu GetOrAddListItem(this CLIMenu parent, string name, bool existing = true)
    {
        if (!parent.Children.TryGetValue(name, out CLIMenu? currentMenu))
        {
            currentMenu = new ListItemMenu(name, parent, existing);
            parent.Children.Add(name, currentMenu);
        }

        return currentMenu as ListItemMenu ?? throw new NotSupportedException(name + " menu already added as different type " + currentMenu?.GetType().Name);
    }

    public static CommandMenu AddCommand(this CLIMenu parent, string name, Func<Task> command, bool existing = true)
    {
        var newMenu = new CommandMenu(name, command, parent, existing);
        parent.Children.Add(name, newMenu);
        return newMenu;
    }
}

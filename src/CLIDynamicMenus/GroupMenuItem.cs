/*
 * Menu node that only groups other menus, so it accepts children.
 */
namespace Panther.Server.CLIDynamicMenus;

public class GroupMenuItem : CLIMenu
{
    public GroupMenuItem(string name, CLIMenu parent, bool existing = true) : base(name, parent, existing)
    {
        SupportsChildren = true;
    }
}

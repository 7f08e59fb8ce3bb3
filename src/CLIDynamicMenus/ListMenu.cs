/*
 * Menu that holds list items as children; GetOrAddList creates it.
 */
namespace Panther.Server.CLIDynamicMenus;

public class ListMenu : CLIMenu
{
    public ListMenu(string name, CLIMenu parent, bool existing = true) : base(name, parent, existing) 
    {
        SupportsChildren = true;
    }
}

/*
 * List entry that can hide itself while one of its own children holds a chosen value.
 */
namespace Panther.Server.CLIDynamicMenus;

public class ListItemMenu : CLIMenu
{
    public string ShowIfNotValue { get; set; } = "";

    public CLIMenu? ShowIfNotProperty { get; set; }

    #region Constructor

    public ListItemMenu(string name, CLIMenu parent, bool existing = true) : base(name, parent, existing)
    {
    }
    #endregion Constructor

    #region Methods

    public void ShowIfNot(string property, string value)
    {
        // The property must already be a child, otherwise the indexer throws KeyNotFoundException;
        // add it before calling.
        ShowIfNotProperty = Children[property];
        ShowIfNotValue = value;
    }

    #endregion Methods

    public override bool ShouldShow
    {
        get
        {
            if (ShowIfNotProperty == null)
            {
                return true;
            }

            // Example: after ShowIfNot("Mode", "Off"), the item is hidden while its Mode child
            // reads "Off".
            return ShowIfNotProperty.Value != ShowIfNotValue;
        }
    }
}

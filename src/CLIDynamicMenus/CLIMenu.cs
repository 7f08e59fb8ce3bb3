/*
 * Base node of a menu tree: each menu has a name, a display value, a parent link and a
 * case-insensitive dictionary of children, and reset requests are passed recursively down through
 * those children.
 */
namespace Panther.Server.CLIDynamicMenus;

public abstract class CLIMenu
{
    #region Public

    #region Properties

    public string Name { get; set; }

    public string Value { get; set; } = "<...>";

    public CLIMenu Parent { get; set; }

    public bool SupportsChildren { get; init; }

    public bool Existing { get; }

    /// <summary>
    /// Lookups ignore case under the invariant culture, so "Speed" and "speed" name the same child.
    /// </summary>
    public Dictionary<string, CLIMenu?> Children { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);

    public virtual bool ShouldShow => true;

    #endregion Properties

    #region Constructors

    public CLIMenu(string name, CLIMenu parent, bool existing = true)
    {
        Name = name;
        Parent = parent;
        Existing = existing;
    }
    #endregion Constructors

    #region Methods

    public bool TryGetOrFail(string objectName, out CLIMenu? childMenu)
    {
        if (!Children.TryGetValue(objectName, out childMenu))
        {
            childMenu = null;
            return false;
        }

        return true;
    }

    public virtual void ResetToDefault()
    {
        foreach (var menu in Children.Values)
        {
            // Null entries are skipped; the base menu has no value of its own to reset.
            menu?.ResetToDefault();
        }
    }

    #endregion Methods

    #endregion Public
}

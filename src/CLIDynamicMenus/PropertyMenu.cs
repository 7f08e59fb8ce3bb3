/*
 * Leaf menu holding an editable string value with a default it starts from and can be reset to.
 */
namespace Panther.Server.CLIDynamicMenus;

public class PropertyMenu : CLIMenu, IResetable
{
    public string DefaultValue { get; set; }

    public bool IsResetable { get; set; }

    public bool IsReadOnly { get; set; }

    public PropertyMenu(string name, string defaultValue, CLIMenu parent, bool existing = true, bool resetable = true, bool isReadOnly = false) : base(name, parent, existing)
    {
        Value = defaultValue;
        DefaultValue = defaultValue;
        SupportsChildren = false;
        IsResetable = resetable;
        IsReadOnly = isReadOnly;
    }

    public override void ResetToDefault()
    {
        // Non-resetable properties keep their current value when a parent reset cascades down.
        if (IsResetable)
        {
            Value = DefaultValue;
        }
    }
}

namespace Panther.Server.CLIDynamicMenus;

/// <summary>
/// Implemented by menus whose value can be restored to a default.
/// </summary>
public interface IResetable
{
    public bool IsResetable { get; set; }

    public void ResetToDefault();
}

/*
 * Contract for objects that restore defaults and expose a flag saying whether they may be reset.
 */
namespace Panther.Server.CLIDynamicMenus;

public interface IResetable
{
    public bool IsResetable { get; set; }

    public void ResetToDefault();
}

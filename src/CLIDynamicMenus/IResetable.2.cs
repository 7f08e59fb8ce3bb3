namespace Panther.Server.CLIDynamicMenus
{
    public interface IResetable
    {
        /// <summary>
        /// Writable, so whether a setting may be reset can be changed by callers.
        /// </summary>
        bool IsResetable { get; set; }
        void ResetToDefault();
    }
}

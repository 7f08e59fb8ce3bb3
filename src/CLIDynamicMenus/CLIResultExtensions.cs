/*
 * Removes a single leading "!Done " or "!Failed " prefix, so "!Done x" becomes "x"; null and other
 * strings come back unchanged.
 */
namespace Panther.Server.CLIDynamicMenus;

public static class CLIResultExtensions
{
    public static string CleanPrefix(this string target)
    {
        return target?.StartsWith("!Done ", StringComparison.Ordinal) == true
            ? target[6..]
            : target?.StartsWith("!Failed ", StringComparison.Ordinal) == true ? target[8..] : target;
    }
}

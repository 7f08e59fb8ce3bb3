namespace Panther.Server.CLIDynamicMenus;

public static class CLIResultExtensions
{
    /// <summary>
    /// Strips one leading "!Done " or "!Failed " prefix. For example, "!Failed x" becomes "x". Any
    /// other string, including null, is returned unchanged.
    /// </summary>
    public static string CleanPrefix(this string target)
    {
        return target is { Length: >= 6 } &&
            target[0] == '!' &&
            target[1] == 'D' &&
            target[2] == 'o' &&
            target[3] == 'n' &&
            target[4] == 'e' &&
            target[5] == ' '
                ? target[6..]
                : target is { Length: >= 8 } &&
            target[0] == '!' &&
            target[1] == 'F' &&
            target[2] == 'a' &&
            target[3] == 'i' &&
            target[4] == 'l' &&
            target[5] == 'e' &&
            target[6] == 'd' &&
            target[7] == ' ' ? target[8..] : target;
    }
}

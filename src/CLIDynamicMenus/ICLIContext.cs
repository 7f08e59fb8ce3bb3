/*
 * Pairs a menu-tree path with its menu; Down and Up give neighbouring contexts.
 */
using System.Threading.Channels;

namespace Panther.Server.CLIDynamicMenus;

public interface ICLIContext
{
    string Path { get; }

    CLIMenu Menu { get; }

    ICLIContext Down(string path, CLIMenu menu);

    ICLIContext Up();
}

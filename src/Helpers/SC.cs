/*
 * Short alias for invariant-culture, case-ignoring string comparison.
 */
using System;

namespace Panther.Server.Helpers;

public static class SC
{
    public static StringComparison ICIC = StringComparison.InvariantCultureIgnoreCase;
}

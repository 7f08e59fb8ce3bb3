/*
 * Dispose does nothing, so this can stand wherever an IDisposable is required but no cleanup is
 * needed.
 */
using System;

namespace Panther.Server.Helpers;

public class EmptyIDisposable : IDisposable
{
    public void Dispose()
    {
        
    }
}

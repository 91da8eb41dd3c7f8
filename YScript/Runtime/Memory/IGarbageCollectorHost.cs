/*
 * Lets the collector pass an object to the host's finalizer call, which returns a bool.
 */
using System;

namespace YScript.Runtime.Memory
{
    public interface IGarbageCollectorHost
    {
        bool CallFinalizer(ICollectableObject obj);
    }
}

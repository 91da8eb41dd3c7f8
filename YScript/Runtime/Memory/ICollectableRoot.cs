/*
 * Supplies a sequence of ICollectableObject instances for the collector to start from.
 */
using System;
using System.Collections.Generic;

namespace YScript.Runtime.Memory
{
    public interface ICollectableRoot
    {
        IEnumerable<ICollectableObject> GetCollectableObjects();
    }
}

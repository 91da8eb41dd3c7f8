/*
 * Wraps a collectable object in a reference whose target is set only by the constructor.
 */
using System;

namespace YScript.Runtime.Memory
{
    public class CollectableObjectRef
    {
        public CollectableObjectRef(ICollectableObject obj) { Collectable = obj; }

        public ICollectableObject Collectable { get; private set; }
    }
}

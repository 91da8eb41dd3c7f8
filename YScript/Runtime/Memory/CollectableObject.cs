/*
 * Base class for heap values that the garbage collector tracks. It keeps the collector's list
 * link, owner and mark behind explicit interface members. It forwards the mark walk and freeing to
 * two abstract methods that each subclass supplies.
 */
using System;

namespace YScript.Runtime.Memory
{
    public abstract class CollectableObject : ICollectableObject
    {
        ICollectableObject ICollectableObject.Next { get; set; }
        GarbageCollector ICollectableObject.GC { get; set; }

        GcObjectMark ICollectableObject.Mark { get; set; }

        void ICollectableObject.TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive) => TraverseForMark(mark, isAlive);

        protected abstract void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive);

        void ICollectableObject.Free() => Free();

        protected abstract void Free();
    }
}

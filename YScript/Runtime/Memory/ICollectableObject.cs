/*
 * Contract for objects managed by the GarbageCollector: each is linked through Next and tagged
 * with a Mark. TraverseForMark receives a mark callback and an isAlive predicate, and Free
 * releases the object.
 */
using System;

namespace YScript.Runtime.Memory
{
    public interface ICollectableObject
    {
        ICollectableObject Next { get; set; }
        GarbageCollector GC { get; set; }
        GcObjectMark Mark { get; set; }
        void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive);
        void Free();
    }
}

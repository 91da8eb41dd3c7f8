/*
 * The Mark values an ICollectableObject can hold during collection.
 */
using System;

namespace YScript.Runtime.Memory
{
    public enum GcObjectMark
    {
        Unmarked,
        Referenced,
        ToFinalize,
        Finalized,
        Dead,
        WaitDeletion,
        ToDelete,
    }
}

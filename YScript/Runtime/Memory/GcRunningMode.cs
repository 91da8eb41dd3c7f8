/*
 * The two collector modes: FullCollect or Incremental.
 */
using System;

namespace YScript.Runtime.Memory
{
    public enum GcRunningMode
    {
        FullCollect,
        Incremental
    }
}

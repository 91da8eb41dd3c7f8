/*
 * Collector phases and halted states, from full collection and the step phases to Paused and
 * Stopped.
 */
using System;

namespace YScript.Runtime.Memory
{
    public enum GcStatus
    {
        FullCollect,
        MarkStep,
        SweepStep,
        FinalizeStep,
        CleanStep,
        Paused,
        Stopped,
    }
}

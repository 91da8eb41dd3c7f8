/*
 * Commands accepted by IScript.ControlGC, covering start and stop, collection steps, counters,
 * mode and pause settings, and state queries.
 */
namespace YScript
{
    public enum GcCommand
    {
        Start,
        Stop,
        Collect,
        FullCollect,
        NextStep,
        Count,
        CycleCount,
        StepCount,
        Mode,
        SetMode,
        Pause,
        SetPause,
        IsRunning,
        IsPaused,
    }
}

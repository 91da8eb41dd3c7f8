/*
 * Flag set of the events a hook can watch; bits combine, e.g. Call | Line = 5.
 */
using System;

namespace YScript
{
    [Flags]
    public enum HookEvents
    {
        None = 0,
        Call = 1,
        Return = 2,
        Line = 4,
        Count = 8
    }
}

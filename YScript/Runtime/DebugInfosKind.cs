/*
 * Flags that choose which debug details to gather; AllInfos is 2|4|8|16 = 30 and leaves out
 * PushFunction and Lines.
 */
using System;

namespace YScript.Runtime
{
    [Flags]
    public enum DebugInfosKind
    {
        None = 0,
        PushFunction = 1,
        CurrentLine = 2,
        Name = 4,
        Source = 8,
        Params = 16,
        Lines = 32,
        AllInfos = CurrentLine | Name | Source | Params
    }
}

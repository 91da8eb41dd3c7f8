/*
 * Combinable file access flags, one bit each, e.g. Read | Write = 3.
 */
using System;

namespace YScript
{
    [Flags]
    public enum FileAccessMode
    {
        Read = 1,
        Write = 2,
        Append = 4,
        Truncate = 8,
    }
}

/*
 * Text and binary mode flags; BinaryOrText sets both bits, giving the value 3.
 */
using System;

namespace YScript
{
    [Flags]
    public enum FileMode
    {
        Text = 1,
        Binary = 2,
        BinaryOrText = Text | Binary
    }
}

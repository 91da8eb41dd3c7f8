/*
 * Flag set describing which operand fields an instruction layout uses; each basic field has its
 * own bit, and named layouts are unions, e.g. ABCk = 1|2|4|8 = 15.
 */
using System;

namespace YScript.Code
{
    [Flags]
    public enum InstructionFormat
    {
        None = 0,
        A = 1,
        B = 2,
        C = 4,
        K = 8,
        Bx = 16,
        sBx = 32,
        /// <summary>
        /// Ax is 512 even though it is declared before sC, so the bit values, not the order of
        /// declaration, define each layout.
        /// </summary>
        Ax = 512,
        sC = 64,
        sJ = 128,
        sB = 256,

        ABC = A | B | C,
        ABCk = ABC | K,
        ABsC = A | B | sC,
        ABsCk = A | B | sC | K,
        AB = A | B,
        Ak = A | K,
        ABk = AB | K,
        AsBk = A | sB | K,

        ABx = A | Bx,
        AsBx = A | sBx
    }
}

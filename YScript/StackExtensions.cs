using System;
using YScript.Runtime.Stack;

namespace YScript
{
    /// <summary>
    /// Helpers for reading stack sizes and turning relative indexes into absolute ones on a stack
    /// frame.
    /// </summary>
    public static class StackExtensions
    {
        /// <summary>
        /// Gets the number of objects on the stack.
        /// </summary>
        /// <param name="stack"></param>
        /// <returns></returns>
        public static int GetTop(this IStackFrame stack)
        {
            return stack.StackSize;
        }

        /// <summary>
        /// Converts a negative one-based index into a positive zero-based index.
        /// </summary>
        /// <param name="stack"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        public static int AbsoluteIndex(this IStackFrame stack, int idx)
        {
            // A non-negative index is taken as already absolute and is not checked against the
            // stack size.
            if (idx >= 0)
                return idx;
            // Negative indexes count back from the top; with size 5, -1 gives 4, and -9 is clamped
            // to 0.
            return Math.Max(0, stack.StackSize + idx);
        }

        /// <summary>
        /// Replies if the index is a valid index i the stack.
        /// </summary>
        /// <param name="stack"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        public static bool IsValidIndex(this IStackFrame stack, int idx)
        {
            // Valid indexes run from 0 to StackSize - 1, so an empty stack has none.
            return idx >= 0 && idx < stack.StackSize;
        }
    }
}

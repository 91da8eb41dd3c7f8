/*
 * Window onto the stack from BaseStack covering StackSize slots; it can be indexed by slot, open a
 * nested frame at an index, and set or raise its top.
 */
using System.Collections.Generic;

namespace YScript.Runtime.Stack
{
    public interface IStackFrame
    {
        int BaseStack { get; }
        int StackSize { get; }
        StackSlot this[int idx] { get; }
        IStackFrame OpenFrame(int index);
        void SetTop(int index);
        int IncTop(int count = 1);
    }
}

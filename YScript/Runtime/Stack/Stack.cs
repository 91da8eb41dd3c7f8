/*
 * Keeps a value stack as a list of slots, where the live part is the first StackSize entries.
 * Capacity stays at least MinStackSize and grows on demand. CheckStack reserves room by doubling
 * up to MaxStackSize and raises a stack overflow past it. SetTop moves the top, filling new slots
 * with nil or clearing dropped ones and then maybe shrinking. Frames from OpenFrame share the same
 * slots and differ only in the base their indices count from, and the live slots are reported to
 * the collector as roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Runtime.Memory;

namespace YScript.Runtime.Stack
{
    public class Stack : IStackFrame, ICollectableRoot
    {
        /// <summary>
        /// A view of the shared stack whose indices start at BaseStack; it owns no slots.
        /// </summary>
        protected class StackFrame : IStackFrame
        {
            public StackFrame(Stack stack, int stackBase)
            {
                Stack = stack;
                BaseStack = stackBase;
            }

            public int BaseStack { get; private set; }

            public int StackSize => Stack.StackSize - BaseStack;

            public Stack Stack { get; }

            /// <summary>
            /// A negative index counts back from the top, clamped to the frame base. With base 3
            /// and StackSize 10, index -2 gives slot 8 and index -20 gives slot 3. A non-negative
            /// index is base-relative, so 4 gives slot 7.
            /// </summary>
            public StackSlot this[int idx] => Stack.Slots[idx < 0 ? Math.Max(BaseStack, Stack.StackSize + idx) : BaseStack + idx];

            public void SetTop(int index)
            {
                Stack.SetTop(index, BaseStack);
            }

            /// <summary>
            /// Returns the new top relative to this frame's base.
            /// </summary>
            public int IncTop(int count = 1) => Stack.IncTop(count) - BaseStack;

            public IStackFrame OpenFrame(int index)
            {
                if (index <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index need to be greater than 0.");
                }
                // The index is relative to this frame, so the new base must lie within 1 above the
                // current base and the current top.
                int openBase = BaseStack + index;
                if (openBase > Stack.StackSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index is out of stack.");
                }
                return new StackFrame(Stack, openBase);
            }
        }


        public int BaseStack => 0;
        public int MinStackSize { get; private set; }
        public int MaxStackSize { get; private set; }

        /// <summary>
        /// Extra room granted once an overflow is raised, 200 slots past the limit.
        /// </summary>
        public int ErrorStackSize => MaxStackSize + 200;
        public int ExtraStackSize { get; private set; }
        public int StackSize { get; private set; }

        public int Capacity => Slots.Count;
        protected List<StackSlot> Slots { get; }


        /// <summary>
        /// Negative indices count back from the top, clamped at 0. Non-negative indices are
        /// absolute and are not checked against StackSize.
        /// </summary>
        public StackSlot this[int idx] => Slots[idx < 0 ? Math.Max(0, StackSize + idx) : idx];

        public Stack(int minStackSize, int maxStackSize)
        {
            if (minStackSize < 4)
            {
                throw new ArgumentOutOfRangeException(nameof(minStackSize), Locales.SR.Err_MinimalStackSizeError);
            }
            // Requires a maximum of more than twice the minimum. For example, a minimum of 30
            // needs a maximum of at least 61.
            if (maxStackSize <= minStackSize * 2)
            {
                throw new ArgumentOutOfRangeException(nameof(maxStackSize), Locales.SR.Err_MaximalStackSizeError);
            }
            MinStackSize = minStackSize;
            MaxStackSize = maxStackSize;
            // Slack added on every growth and on shrinking. For example, a minimum of 30 gives 10.
            ExtraStackSize = MinStackSize / 3;
            Slots = new List<StackSlot>();
            ResizeStack(MinStackSize);
            StackSize = 0;
        }


        /// <summary>
        /// Only slots below the top are reported as roots, so anything left above it is invisible
        /// to the collector.
        /// </summary>
        IEnumerable<ICollectableObject> ICollectableRoot.GetCollectableObjects() => Slots.Take(StackSize).Select(s => s.AsCollectableObject()).Where(o => o != null);

        protected bool ResizeStack(int newSize)
        {
            // Capacity never drops below MinStackSize, whatever is asked.
            newSize = Math.Max(MinStackSize, newSize);
            if (newSize > Slots.Count)
            {
                while (newSize > Slots.Count)
                {
                    Slots.Add(new StackSlot());
                }
            }
            else if (newSize < Slots.Count)
            {
                while (newSize < Slots.Count)
                {
                    int idx = Slots.Count - 1;
                    // Clears each slot before it is dropped, from the end downward.
                    Slots[idx].SetNone();   //  GC Barrier
                    Slots.RemoveAt(idx);
                }
                Slots.Capacity = newSize;
            }
            return true;
        }
        protected bool GrowStack(int count, bool raiseError)
        {
            // Already past the limit, as inside the error margin after an overflow, so no further
            // growth is allowed.
            if (StackSize > MaxStackSize)
            {
                if (raiseError)
                {
                    throw new RuntimeError(Locales.SR.Err_StackOverflow);
                }
                return false;
            }
            // Tries to double the size
            int newSize = StackSize * 2;
            int minSize = Slots.Count + count + ExtraStackSize;
            // but not past the largest stack size
            if (newSize > MaxStackSize)
            {
                newSize = MaxStackSize;
            }
            // Example: Min 30, Max 100, Extra 10, StackSize 30, 30 slots, count 5. Doubling gives
            // 60 and the minimum is 45, so the stack resizes to 60.
            if (newSize < minSize)
            {
                newSize = minSize;
            }
            // When the stack so sized holds the space needed, it is resized and that is all
            if (newSize <= MaxStackSize)
            {
                return ResizeStack(newSize);
            }
            // Here the space needed goes past the largest stack size, so a stack overflow is raised
            ResizeStack(ErrorStackSize);
            if (raiseError)
            {
                throw new RuntimeError(Locales.SR.Err_StackOverflow);
            }
            return false;
        }


        public bool ShrinkStack(bool force = false)
        {
            // Target is the top plus an eighth plus twice the slack. With StackSize 16, Extra 10
            // and 80 slots, that gives 38. Since 38 ≤ 40, the stack resizes to 38, or to
            // MinStackSize if that is larger.
            int newSize = StackSize + StackSize / 8 + 2 * ExtraStackSize;
            if (!force && newSize > Slots.Count / 2)
                return false;
            return ResizeStack(newSize);
        }

        public bool CheckStack(int count, bool raiseError = false)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Invalid count.");
            }
            // Strictly less, so one spare slot always remains beyond top + count; equality still
            // triggers growth.
            if (StackSize + count < Slots.Count)
            {
                return true;
            }
            // Passes only the shortfall in slots, not the whole count.
            return GrowStack(StackSize + count - Slots.Count, raiseError);
        }

        protected void SetTop(int index, int fromBase)
        {
            // Example: fromBase 3 and StackSize 10. Index -2 gives 8, -20 clamps to 3, and 4 gives
            // 7.
            int newTop = index < 0 ? Math.Max(fromBase, StackSize + index) : fromBase + index;
            if (newTop >= StackSize)
            {
                // Throws a stack overflow when the room cannot be found.
                CheckStack(newTop - StackSize, true);
                while (StackSize < newTop)
                {
                    // Unused slots become nil when exposed. A value already stored above the old
                    // top is kept.
                    if (Slots[StackSize].IsNone())
                    {
                        Slots[StackSize].SetNil();
                    }
                    StackSize++;
                }
                StackSize = newTop;
            }
            else
            {
                // Dropped slots are set to nil because the collector no longer scans them once
                // they fall above the top.
                for (int i = newTop; i < StackSize; i++)
                {
                    Slots[i].SetNil();  //  GC Barrier
                }
                StackSize = newTop;
                // Not forced, so it shrinks only when the target is at most half the capacity.
                ShrinkStack();
            }
        }

        public void SetTop(int index) => SetTop(index, 0);

        /// <summary>
        /// Adds to the top with no capacity check, so CheckStack must reserve the room beforehand.
        /// </summary>
        public int IncTop(int count = 1)
        {
            StackSize += count;
            return StackSize;
        }

        public IStackFrame OpenFrame(int index)
        {
            if (index <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index need to be greater than 0.");
            }
            if (index > StackSize)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index is out of stack.");
            }
            return new StackFrame(this, index);
        }
    }
}

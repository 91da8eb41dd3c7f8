/*
 * Holds a value either by referring to a live stack slot (open) or through a slot of its own
 * (closed). While open, writes to the shared slot are seen through Value. Close copies the slot's
 * content into a private slot once and does nothing when already closed. Reset can rebind to a
 * slot, and binding to a plain value always produces a closed slot.
 */
using System;
using System.Collections.Generic;

namespace YScript.Runtime.Stack
{
    public class UpValue
    {
        public UpValue(StackSlot value, bool closed)
        {
            Reset(value, closed);
        }
        public UpValue(IScriptValue value)
        {
            Reset(value);
        }

        public StackSlot Value { get; private set; }
        public bool Closed { get; private set; }

        public void Reset(StackSlot value, bool closed)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (closed)
            {
                Value = new StackSlot();
                Value.SetFrom(value);
                Closed = true;
            }
            else
            {
                Value = value;
                Closed = false;
            }
        }
        public void Reset(IScriptValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            Value = new StackSlot();
            Value.SetFrom(value);
            Closed = true;
        }

        public void Close()
        {
            if (Closed)
                return;
            var copy = new StackSlot();
            copy.SetFrom(Value);
            Value = copy;
            Closed = true;
        }
    }
}

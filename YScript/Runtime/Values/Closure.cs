/*
 * Base for closures. It holds an optional Self slot and a list of upvalues, marks the collectable
 * objects they hold during tracing, and empties the upvalue list when freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Code;
using YScript.Runtime.Memory;
using YScript.Runtime.Stack;

namespace YScript.Runtime.Values
{
    public abstract class Closure : CollectableObject
    {
        protected Closure()
        {
            UpValues = new List<UpValue>();
            Self = null;
        }

        protected override void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive)
        {
            // Only collectable raw values are marked; plain values need no tracing.
            if (Self != null &&
                Self.RawValue is ICollectableObject selfObj)
                mark(selfObj);

            foreach (var u in UpValues.Select(u => u.Value.RawValue).OfType<ICollectableObject>())
                mark(u);
        }

        protected override void Free()
        {
            UpValues.Clear();
        }

        public StackSlot Self { get; set; }

        public List<UpValue> UpValues { get; private set; }
    }
}

/*
 * A collectable value that wraps any host object with an optional metatable and a list of
 * user-value slots. The mark walk marks the metatable and each collectable object held in those
 * slots, but it never marks Data itself. Freeing does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Runtime.Memory;
using YScript.Runtime.Stack;

namespace YScript.Runtime.Values
{
    public class UserData : CollectableObject, IMetaValue
    {
        protected override void Free()
        {
        }

        protected override void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive)
        {
            if (Metatable != null)
                mark(Metatable);
            foreach (var s in UserValues.Select(u => u.RawValue).OfType<ICollectableObject>())
            {
                mark(s);
            }
        }

        public object Data { get; set; }

        public Table Metatable { get; set; }

        public IList<StackSlot> UserValues { get; } = new List<StackSlot>();

        /// <summary>
        /// Discards the existing user values and creates count fresh nil slots; a count of zero or
        /// less leaves the list empty.
        /// </summary>
        public void AllocateUserValues(int count)
        {
            UserValues.Clear();
            for (int i = 0; i < count; i++)
            {
                var sv = new StackSlot();
                sv.SetNil();
                UserValues.Add(sv);
            }
        }
    }
}

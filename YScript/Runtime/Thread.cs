/*
 * A script thread that also takes part in garbage collection. It lists itself in its context's
 * Threads between memory initialization and finalization. It hands out a ThreadProxy through a
 * weak reference, so the thread never keeps its own proxy alive. The collector's Free hook
 * disposes it.
 */
using System;
using System.Collections.Generic;
using YScript.Runtime.Memory;
using YScript.Runtime.Stack;
using YScript.Runtime.Values;

namespace YScript.Runtime
{
    public class Thread : ScriptState, ICollectableObject
    {
        /// <summary>
        /// Held weakly, so the proxy can be collected once no caller holds it. It stays null until
        /// the first GetOrCreateProxy call.
        /// </summary>
        private WeakReference<ThreadProxy> _proxyRef;

        public Thread(ScriptContext context)
            : base(context)
        {
        }

        internal IScript GetOrCreateProxy()
        {
            // The existing proxy is reused only while someone still references it. After it is
            // collected a new one is built, so the same thread can hand out different proxy
            // instances over time.
            if (_proxyRef != null && _proxyRef.TryGetTarget(out var proxy))
                return proxy;

            var newProxy = new ThreadProxy(this);
            _proxyRef = new WeakReference<ThreadProxy>(newProxy);
            return newProxy;
        }

        /// <summary>
        /// True only while a proxy made by GetOrCreateProxy is still reachable.
        /// </summary>
        internal bool HasLiveProxy => _proxyRef != null && _proxyRef.TryGetTarget(out _);

        ICollectableObject ICollectableObject.Next { get; set; }

        GarbageCollector ICollectableObject.GC { get; set; }

        GcObjectMark ICollectableObject.Mark { get; set; }

        void ICollectableObject.TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive)
        {
            TraverseForMark(mark, isAlive);
        }

        void ICollectableObject.Free()
        {
            Free();
        }

        /// <summary>
        /// Only the explicit interface call reaches this empty body.
        /// </summary>
        protected void TraverseForMark(Action<ICollectableObject> mark, Func<ICollectableObject, bool> isAlive)
        {
        }

        protected void Free()
        {
            // Freeing by the collector ends the thread through the same Dispose path as an
            // explicit dispose.
            Dispose();
        }

        protected override void InitializeMemory()
        {
            base.InitializeMemory();

            // The Contains check keeps the thread listed once, even if initialization runs more
            // than once.
            if (!Context.Threads.Contains(this))
                Context.Threads.Add(this);
        }

        protected override void FinalizeMemory()
        {
            // Unregisters before the base finalizes memory, the reverse of the order in
            // InitializeMemory.
            Context.Threads.Remove(this);

            base.FinalizeMemory();
        }
    }
}

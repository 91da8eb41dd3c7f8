using System;
using System.Collections.Generic;
using System.Linq;

namespace YScript.Runtime.Memory
{
    /// <summary>
    /// Implements a script garbage collector.
    /// </summary>
    /// <remarks>
    /// This implementation uses a tricolor incremental/stop-the-world algorithm. That means that it will
    /// do a mark and sweep routine but pausing the execution between divided incremental steps as needed.
    /// If the script has a heavy load of memory management, it might be needed to use full collector cycles.
    /// </remarks>
    public class GarbageCollector : IDisposable
    {
        /// <summary>
        /// Gets the number of objects for the last cycle run.
        /// </summary>
        protected int LastCount;

        /// <summary>
        /// Exception used to stop incremental step execution.
        /// </summary>
        protected class GcStepAbortException : Exception
        { }

        /// <summary>
        /// Encapsulates a reference to a collectable object.
        /// </summary>
        protected class CollectableObjectRefSlot
        {
            /// <summary>
            /// Gets or sets the next slot.
            /// </summary>
            public CollectableObjectRefSlot Next { get; set; }

            /// <summary>
            /// Gets or sets the target for this slot.
            /// </summary>
            public System.WeakReference<CollectableObjectRef> CollectableRef { get; set; }
        }

        private readonly IGarbageCollectorHost _host;

        private readonly List<ICollectableRoot> _roots = new List<ICollectableRoot>();
        private bool _locked;
        private bool _stopped;
        private bool _disposedValue;

        private ICollectableObject _head;
        private ICollectableObject _free;
        /// <summary>
        /// Only weak references to handed-out refs are kept, so a ref dropped by its holder stops
        /// keeping its object alive and its slot is pruned in the next mark phase.
        /// </summary>
        private CollectableObjectRefSlot _objRefHead;
        /// <summary>
        /// Set from the force argument of each collection; while true every phase gets an unlimited
        /// step budget.
        /// </summary>
        private bool forceStep;

        /// <summary>
        /// Sweep cursor kept across incremental steps so an interrupted sweep resumes where it
        /// stopped; null means the next sweep starts again from the head.
        /// </summary>
        private ICollectableObject SweepObj;
        private ICollectableObject SweepPrev;
        /// <summary>
        /// Objects whose finalizer has run; one it resurrected is not finalized again.
        /// </summary>
        private readonly HashSet<ICollectableObject> _finalized = new HashSet<ICollectableObject>();

        /// <summary>
        /// Gets the number of objects.
        /// </summary>
        public int Count
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of references to objects.
        /// </summary>
        public int ReferenceCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of collected objects in the current GC cycle.
        /// </summary>
        public int CollectedCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of dead objects in the current GC cycle.
        /// </summary>
        public int DeadCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of freeable objects in the current GC cycle.
        /// </summary>
        public int FreeableCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the percentage value that indicates when to initiate another GC cycle
        /// (determined in a range from 10% to 1000%).
        /// </summary>
        /// <remarks>
        /// If the value is 200, another GC cycle would not start unless count has doubled or halved. This setting
        /// determines the modulation between two maximums, the GC trigger limit will be updated every GC cycle
        /// accordingly.
        /// </remarks>
        public int GcPause
        {
            get
            {
                return _gcPause;
            }
            set
            {
                // Clamped to 10..1000, so a value of 5 becomes 10 and 5000 becomes 1000.
                _gcPause = Math.Min(Math.Max(10, value), 1000);
            }
        }

        /// <summary>
        /// Gets or sets the percentage value that indicates how much work should a step collect.
        /// (determined in a range from 5% to 100%).
        /// </summary>
        /// <remarks>
        /// Higher values results in longer steps, smaller values results in shorter steps. This setting is
        /// proportional to the GC time per step, but, in the case of full GC cycle mode, this has
        /// no effect and would run a full collection frame anyway. In the incremental mode, this setting affects
        /// how many steps would a full GC cycle have.
        /// </remarks>
        public int GcStepSize
        {
            get
            {
                return _gcStepSize;
            }
            set
            {
                // Clamped to 5..100; the result is a percentage of Count used by GetStepSize.
                _gcStepSize = Math.Min(Math.Max(5, value), 100);
            }
        }

        /// <summary>
        /// Gets the GC mode.
        /// </summary>
        public GcRunningMode GcMode
        {
            get;
            set;
        } = GcRunningMode.Incremental;

        /// <summary>
        /// Gets the GC cycle phase.
        /// </summary>
        public GcStatus Status
        {
            get;
            private set;
        } = GcStatus.Paused;

        /// <summary>
        /// Gets the GC cycle count.
        /// </summary>
        public int CycleCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the step count for the current GC cycle.
        /// </summary>
        public int StepCount
        {
            get;
            private set;
        }
        private int _gcPause = 200;
        private int _gcStepSize = 25;

        /// <summary>
        /// Gets the number of registered root connectors.
        /// </summary>
        public int RootCount
        {
            get
            {
                return _roots.Count;
            }
        }

        /// <summary>
        /// Initializes this instance with a given host.
        /// </summary>
        /// <param name="host">The host environment for this GC.</param>
        public GarbageCollector(IGarbageCollectorHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><c>True</c> if both managed and unmanaged resources are to be disposed, <c>false</c> if only the unmanaged ones should be.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _roots.Clear();
                    // Slots are cut loose before the final collections so no registered reference
                    // keeps an object marked while the heap is drained.
                    while (_objRefHead != null)
                    {
                        _objRefHead.CollectableRef = null;
                        _objRefHead = _objRefHead.Next;
                    }
                    ReferenceCount = 0;

                    // Each pass runs with references ignored, forced and in full mode; resetting
                    // to Paused lets a fresh cycle start. Objects walk Unmarked, ToFinalize,
                    // WaitDeletion and are only unlinked on the third sweep, so several passes are
                    // needed before Count reaches zero.
                    while (Count > 0)
                    {
                        Status = GcStatus.Paused;
                        Collect(false, true, true);
                    }
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds a root connector.
        /// </summary>
        /// <param name="root">The root connector instance, or null to do nothing.</param>
        public void AddRoot(ICollectableRoot root)
        {
            if (root == null)
            {
                return;
            }
            if (!_roots.Contains(root))
            {
                _roots.Add(root);
            }
        }

        /// <summary>
        /// Removes a root connector.
        /// </summary>
        /// <param name="root">The root connector instance, or null to do nothing.</param>
        public void RemoveRoot(ICollectableRoot root)
        {
            if (root != null)
            {
                _roots.Remove(root);
            }
        }

        /// <summary>
        /// Adds a collectable object.
        /// </summary>
        /// <param name="obj">The object, or null to do nothing.</param>
        public void AddObject(ICollectableObject obj)
        {
            // Adding an object twice would link it into the chain twice and corrupt Count, so
            // anything already owned by a collector, this one or another, is ignored.
            if (obj == null || obj.GC != null)
            {
                // avoid null collectables or already-added
                return;
            }
            // An object made after the mark is kept from this cycle's sweep. One put before a
            // sweep cursor that has kept nothing yet becomes the cursor's previous object, so an
            // object unlinked there is unlinked from it.
            if (Status == GcStatus.SweepStep)
            {
                obj.Mark = GcObjectMark.Referenced;
                if (SweepPrev == null && SweepObj == _head)
                {
                    SweepPrev = obj;
                }
            }
            // add to GC object chain list
            obj.Next = _head;
            obj.GC = this;
            _head = obj;
            Count++;
        }

        /// <summary>
        /// Creates a reference to a collectable object.
        /// </summary>
        /// <param name="collectable">The collectable object.</param>
        /// <returns>Returns a reference to the collectable object.</returns>
        public CollectableObjectRef RegisterReference(ICollectableObject collectable)
        {
            if (collectable == null)
            {
                throw new ArgumentNullException(nameof(collectable));
            }
            if (collectable.GC == null)
            {
                throw new ArgumentException("Object disposed.");
            }
            // References are always registered with the collector that owns the object, so its
            // mark phase sees them.
            if (collectable.GC != this)
            {
                return collectable.GC.RegisterReference(collectable);
            }

            CollectableObjectRef t = new CollectableObjectRef(collectable);
            CollectableObjectRefSlot s = new CollectableObjectRefSlot()
            {
                CollectableRef = new WeakReference<CollectableObjectRef>(t),
                Next = _objRefHead
            };
            _objRefHead = s;
            ReferenceCount++;
            return t;
        }

        /// <summary>
        /// Gets the step size for the current GC cycle.
        /// </summary>
        /// <returns>Returns a size that indicates how much work should be done in this GC step.</returns>
        protected int GetStepSize()
        {
            if ((Status == GcStatus.FullCollect) || forceStep)
            {
                return int.MaxValue;    // should do everything
            }

            // Work budget is a percentage of the live count with a floor of 16; for example 1000
            // objects at 25% give 250 units, while 40 objects give 16.
            return Math.Max(16, Count * GcStepSize / 100);
        }

        private int markStepSize;

        /// <summary>
        /// Gets a value indicating whether the object is alive.
        /// </summary>
        /// <param name="obj">The object to test.</param>
        /// <returns><c>True</c> if the object is alive, or <c>false</c> otherwise.</returns>
        protected static bool IsObjectAlive(ICollectableObject obj)
        {
            // Relies on the enum order: every mark value below Dead counts as alive.
            return obj.Mark < GcObjectMark.Dead;
        }

        /// <summary>
        /// Mark a collectable object as alive.
        /// </summary>
        /// <param name="obj">The object to mark.</param>
        protected void MarkObject(ICollectableObject obj)
        {
            // Already-referenced objects are skipped, which also stops recursion on cycles.
            if (obj == null || obj.GC != this || obj.Mark == GcObjectMark.Referenced)
            {
                return;
            }

            GcObjectMark prevMark = obj.Mark;
            try
            {
                // Post-decrement: with a budget of N, N+1 objects are marked before the step
                // aborts.
                if (markStepSize-- < 0)
                {
                    // number of step steps exceeded
                    throw new GcStepAbortException();
                }

                // mark is ref
                obj.Mark = GcObjectMark.Referenced;
                // Recursion goes through MarkObject, so the budget is charged for every reachable
                // child too.
                obj.TraverseForMark(MarkObject, IsObjectAlive);
            }
            catch (GcStepAbortException)
            {
                // Restoring the previous mark lets the next step revisit this object; children
                // already marked stay Referenced and are skipped then.
                obj.Mark = prevMark;
                throw;
            }
            CollectedCount++;
        }

        /// <summary>
        /// Runs the mark phase.
        /// </summary>
        /// <param name="markRefs">True to follow registered references, false otherwise.</param>
        /// <returns>Returns true if the step was interrupted, false otherwise.</returns>
        protected bool Mark(bool markRefs)
        {
            // The mark runs whole: with no write barrier, an object stored into an already marked
            // table between two steps would never be marked.
            markStepSize = int.MaxValue;

            try
            {
                // get all root objects
                foreach (ICollectableObject root in
                    from r in _roots
                    from o in r.GetCollectableObjects() ?? Enumerable.Empty<ICollectableObject>()
                    select o)
                {
                    MarkObject(root);
                }

                if (markRefs)
                {
                    // follow up references
                    CollectableObjectRefSlot prev = null;
                    for (CollectableObjectRefSlot refSlot = _objRefHead; refSlot != null;)
                    {
                        CollectableObjectRef refObj;
                        // A dead weak target means nobody holds the reference any more, so the
                        // slot is unlinked and ReferenceCount drops.
                        if (refSlot.CollectableRef.TryGetTarget(out refObj))
                        {
                            MarkObject(refObj.Collectable);
                            prev = refSlot;
                            refSlot = refSlot.Next;
                            continue;
                        }

                        // delete ref-node
                        CollectableObjectRefSlot tmp = refSlot;

                        // unlink from prev
                        if (prev != null)
                        {
                            prev.Next = refSlot.Next;
                        }

                        if (_objRefHead == refSlot)
                        {
                            _objRefHead = refSlot.Next;
                        }

                        ReferenceCount--;

                        refSlot = refSlot.Next;

                        tmp.Next = null;
                        tmp.CollectableRef = null;
                    }
                }

                // Only the incremental mode moves the status on; in FullCollect the status stays so
                // that every later phase runs in the same call.
                if (Status == GcStatus.MarkStep)
                {
                    Status = GcStatus.SweepStep;
                }

                return false;   // not interrupted, incremental step finished
            }
            catch (GcStepAbortException)
            {
                return true;    // aborted
            }
        }

        /// <summary>
        /// Runs the sweep phase.
        /// </summary>
        /// <returns>Returns true if the step was interrupted, false otherwise.</returns>
        protected bool Sweep()
        {
            int step = GetStepSize();

            if (SweepObj == null)
            {
                SweepObj = _head;
                SweepPrev = null;
            }

            while (SweepObj != null)
            {
                if (step-- <= 0)
                {
                    // we are done for this step
                    return true;
                }

                // this is now quite tricky:
                // in case the object has finalizer, we call it just after the sweep finished.
                // Finalizers can resurrect objects, so an object marked as Unmarked can be resurrected after
                // its finalizer is called, that means, we should not delete it in the linked list immediately.
                GcObjectMark mark = SweepObj.Mark;

                switch (mark)
                {
                    case GcObjectMark.Unmarked:
                        if (_finalized.Contains(SweepObj))
                            goto case GcObjectMark.Finalized;
                        SweepObj.Mark = GcObjectMark.ToFinalize;
                        SweepPrev = SweepObj;
                        SweepObj = SweepObj.Next;
                        DeadCount++;
                        break;
                    case GcObjectMark.ToFinalize:
                    case GcObjectMark.Finalized:
                        // Objects that reach here were not re-marked since the last sweep; they
                        // are queued for unlinking on the next sweep.
                        _finalized.Remove(SweepObj);
                        SweepObj.Mark = GcObjectMark.WaitDeletion;
                        SweepPrev = SweepObj;
                        SweepObj = SweepObj.Next;
                        FreeableCount++;
                        break;
                    case GcObjectMark.WaitDeletion:
                        {
                            ICollectableObject tmp = SweepObj;
                            SweepObj = SweepObj.Next;

                            // got to remove it now, as head or linked to prev
                            if (_head == tmp)
                            {
                                _head = tmp.Next;
                            }

                            if (SweepPrev != null)
                            {
                                SweepPrev.Next = tmp.Next;
                            }

                            tmp.Next = _free;
                            tmp.Mark = GcObjectMark.ToDelete;
                            _free = tmp;

                            Count--;
                        }
                        break;
                    default:
                        // revert
                        SweepObj.Mark = GcObjectMark.Unmarked;
                        SweepPrev = SweepObj;
                        SweepObj = SweepObj.Next;
                        break;
                }
            }

            if (Status == GcStatus.SweepStep)
            {
                Status = GcStatus.FinalizeStep;
            }

            // Clearing the cursor means the next sweep restarts from the head.
            SweepObj = null;
            return false;   // not interrupted, incremental step finished
        }

        /// <summary>
        /// Runs the finalize phase.
        /// </summary>
        /// <returns>Returns true if the step was interrupted, false otherwise.</returns>
        protected bool CallFinalizers()
        {
            int step = GetStepSize();

            for (ICollectableObject x = _head; x != null; x = x.Next)
            {
                if (x.Mark == GcObjectMark.ToFinalize)
                {
                    if (step-- <= 0)
                    {
                        return true;
                    }

                    // The finalizer runs before the mark changes, so a finalizer that throws
                    // leaves the object ToFinalize to be retried later.
                    if (_host.CallFinalizer(x))
                        _finalized.Add(x);
                    x.Mark = GcObjectMark.Finalized;
                }
            }

            if (Status == GcStatus.FinalizeStep)
            {
                Status = GcStatus.CleanStep;
            }
            return false;   // not interrupted, incremental step finished
        }

        /// <summary>
        /// Runs the clean phase.
        /// </summary>
        /// <returns>Returns true if the step was interrupted, false otherwise.</returns>
        protected bool Clean()
        {
            int step = GetStepSize();

            for (ICollectableObject gco = _free; gco != null;)
            {
                if (step-- <= 0)
                {
                    _free = gco;
                    return true;
                }

                // Free is called before GC is cleared, so the object can still reach its collector
                // while it is being freed.
                gco.Free();
                gco.GC = null;

                ICollectableObject tmp = gco;
                gco = gco.Next;
                tmp.Next = null;
            }

            // Only reached after the whole list is walked; an interrupted clean keeps the rest of
            // the free list and resumes there.
            _free = null;

            return false;
        }

        /// <summary>
        /// Collect one or more objects, depending on the current GC cycle work.
        /// </summary>
        /// <param name="force">True to force GC step execution, false otherwise.</param>
        /// <param name="full">True to force full GC cycle execution, false otherwise.</param>
        public void Collect(bool force = false, bool full = false)
        {
            Collect(true, force, full);
        }

        /// <summary>
        /// Collect one or more objects, depending on the current GC cycle work.
        /// </summary>
        /// <param name="useRefs">True to follow registered references, false otherwise.</param>
        /// <param name="force">True to force GC step execution, false otherwise.</param>
        /// <param name="fullMode">True to force full GC cycle execution, false otherwise.</param>
        protected void Collect(bool useRefs, bool force, bool fullMode)
        {
            // Guards against re-entry, for example a finalizer that triggers a collection during a
            // collection.
            if (_locked)
            {
                return;
            }
            _locked = true;
            try
            {
                if (!force)
                {
                    if ((Status == GcStatus.Stopped) ||
                        (Status == GcStatus.FullCollect))
                    {
                        return;
                    }

                    // Trigger ratio, compared in either direction: with LastCount 100 and GcPause
                    // 200 a cycle starts only once the count reaches 200 or falls to 50. A cycle
                    // already started goes on with every step.
                    int currentCount = Count + RootCount;
                    if (Status == GcStatus.Paused && ((currentCount == 0 && LastCount == 0) ||
                        (LastCount > 0 && LastCount <= currentCount && (currentCount * 100 / LastCount) < GcPause) ||
                        (currentCount > 0 && currentCount <= LastCount && (LastCount * 100 / currentCount) < GcPause)))
                    {
                        // unable objects increased lower than trigger ratio
                        return;
                    }
                }

                // The baseline is the number of objects the last mark reached, not the count that
                // still holds garbage waiting for its third sweep. It excludes RootCount, while the
                // trigger compares against Count plus RootCount.
                LastCount = CollectedCount;

                forceStep = force;

                if (fullMode || Status == GcStatus.Paused)
                {
                    // Full mode runs all four phases in this one call; otherwise only the current
                    // phase runs, advancing through MarkStep, SweepStep, FinalizeStep and
                    // CleanStep across calls.
                    Status = ((fullMode || GcMode == GcRunningMode.FullCollect) ? GcStatus.FullCollect : GcStatus.MarkStep);
                    CycleCount++;

                    if (Status == GcStatus.MarkStep)
                    {
                        StepCount++;
                    }

                    CollectedCount = 0;
                    FreeableCount = 0;
                    DeadCount = 0;

                    // A new cycle drops what an unfinished one left: its marks are stale, its
                    // condemned objects are judged again and its sweep restarts from the head.
                    for (ICollectableObject x = _head; x != null; x = x.Next)
                    {
                        if (x.Mark == GcObjectMark.Referenced || x.Mark == GcObjectMark.ToFinalize)
                        {
                            x.Mark = GcObjectMark.Unmarked;
                        }
                    }
                    SweepObj = null;
                }
                else
                {
                    StepCount++;
                }

                // Mark phase
                if ((Status == GcStatus.FullCollect) || (Status == GcStatus.MarkStep))
                {
                    if (Mark(useRefs))
                    {
                        return;
                    }
                    // A forced incremental call finishes exactly one phase and stops, even with an
                    // unlimited budget.
                    if ((Status != GcStatus.FullCollect) && force)
                    {
                        return;         // we're done for this step
                    }
                }

                // Sweep phase
                if ((Status == GcStatus.FullCollect) || (Status == GcStatus.SweepStep))
                {
                    if (Sweep())
                    {
                        return;
                    }
                    if ((Status != GcStatus.FullCollect) && force)
                    {
                        return;         // we're done for this step
                    }
                }

                // finalize phase
                if ((Status == GcStatus.FullCollect) || (Status == GcStatus.FinalizeStep))
                {
                    if (CallFinalizers())
                    {
                        return;
                    }
                    if ((Status != GcStatus.FullCollect) && force)
                    {
                        return;         // we're done for this step
                    }
                }

                // clean phase
                if ((Status == GcStatus.FullCollect) || (Status == GcStatus.CleanStep))
                {
                    if (Clean())
                    {
                        return;
                    }
                }

                // A Stop call made during the cycle is honoured here, instead of leaving the
                // status Paused.
                Status = _stopped ? GcStatus.Stopped : GcStatus.Paused;
            }
            finally
            {
                _locked = false;
            }
        }

        /// <summary>
        /// Start GC process.
        /// </summary>
        public void Start()
        {
            if (Status == GcStatus.Stopped)
            {
                Status = GcStatus.Paused;
                _stopped = false;
            }
        }

        /// <summary>
        /// Stop GC process.
        /// </summary>
        public void Stop()
        {
            Status = GcStatus.Stopped;
            _stopped = true;
        }
    }
}

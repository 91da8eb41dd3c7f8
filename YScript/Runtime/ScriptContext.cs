using System.Collections.Generic;
using YScript.Hosting;
using YScript.Runtime.Memory;
using YScript.Runtime.Stack;
using YScript.Runtime.Values;

namespace YScript.Runtime
{
    /// <summary>
    /// Script machine state context and global values.
    /// </summary>
    public class ScriptContext : ICollectableRoot
    {
        /// <summary>
        /// Host of this context.
        /// </summary>
        public IScriptHost Host { get; set; }
        /// <summary>
        /// Global options of context.
        /// </summary>
        public ScriptOptions Options { get; set; }
        /// <summary>
        /// Main thread of the machine.
        /// </summary>
        public IScript MainScript { get; set; }
        /// <summary>
        /// Garbage collector of this context.
        /// </summary>
        public GarbageCollector GC { get; set; }
        /// <summary>
        /// Function for warning.
        /// </summary>
        public WarnFunction WarningFunction { get; set; }
        /// <summary>
        /// User data for <see cref="WarningFunction"/>.
        /// </summary>
        public object WarningUserData { get; set; }
        /// <summary>
        /// Panic function: a function to be called when an unprotected error occurs.
        /// </summary>
        public PanicFunction PanicFunction { get; set; }
        /// <summary>
        /// User data for <see cref="PanicFunction"/>.
        /// </summary>
        public object PanicUserData { get; set; }

        /// <inheritdoc/>
        public IEnumerable<ICollectableObject> GetCollectableObjects()
        {
            // The registry, the metatables of value types and threads still reachable from the
            // host act as roots for the garbage collector.
            if (Registry.RawValue is ICollectableObject cObj) yield return cObj;
            foreach (Table mt in ValueTypeMetatables.Values) yield return mt;
            foreach (Thread thrd in Threads)
            {
                if (thrd.HasLiveProxy) yield return thrd;
            }
        }

        /// <summary>
        /// All threads of machine.
        /// </summary>
        public List<Thread> Threads { get; } = new List<Thread>();
        /// <summary>
        /// Metatables of value types.
        /// </summary>
        public Dictionary<ScriptValueType, Table> ValueTypeMetatables { get; } = new Dictionary<ScriptValueType, Table>();

        /// <summary>
        /// The registry of script.
        /// </summary>
        public StackSlot Registry { get; } = new StackSlot();
    }
}

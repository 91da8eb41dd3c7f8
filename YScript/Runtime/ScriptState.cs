/*
 * Runs a stack-based script virtual machine and exposes it through the IScript host API. Each
 * ScriptState owns a value stack and a linked chain of CallLevel records. The main script also
 * creates the ScriptContext, with its garbage collector, registry and globals, and coroutine
 * threads share that context. A call flows through DoCall, PrepareCall, ExecuteCall (RunCode for
 * compiled functions, the delegate for external ones) and FinalizeCall, which copies results down
 * to the function's slot. Errors travel as .NET exceptions whose value SetErrorOnStack places on
 * the stack; a yield unwinds as YieldException, and Resume re-enters the suspended levels. Loading
 * compiles text or undumps binary chunks into a closure whose first upvalue receives the globals
 * table.
 */
namespace YScript.Runtime
{
    using Hosting;
    using Code;
    using Code.Ast;
    using IO;
    using Locales;
    using Memory;
    using Runtime.Stack;
    using Runtime.Values;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Base implementation of <see cref="IScript"/> interface
    /// </summary>
    public abstract class ScriptState : IScript, IDisposable
    {
        #region Fields

        /// <summary>
        /// Version is lazy
        /// </summary>
        private readonly Lazy<Version> _version;

        /// <summary>
        /// Dispose support flag
        /// </summary>
        private bool _disposedValue;

        /// <summary>
        /// Whether the hook is allowed to run
        /// </summary>
        protected bool AllowHook { get; set; } = true;

        /// <summary>
        /// Whether the debugger hook is allowed to run
        /// </summary>
        protected bool AllowDebuggerHook { get; set; } = true;

        /// <summary>
        /// Current error handler
        /// </summary>
        protected int? ErrorHandler;

        /// <summary>
        /// Protected call depth (0 means no protected call is active, so an escaping error raises panic)
        /// </summary>
        protected int ProtectedCallDepth;

        /// <summary>
        /// Maximum size of a chunk identifier
        /// </summary>
        private const int IdSize = 60;

        /// <summary>
        /// ChunkId builds short source names from these pieces. The ellipsis marks a cut, and the
        /// prefix and suffix wrap source text that was loaded inline.
        /// </summary>
        private const string ChunkRets = "...";
        private const string ChunkPre = "[string \"";
        private const string ChunkPos = "\"]";

        /// <summary>
        /// Pseudo indexes lie far below any real relative index. GetSlot maps the registry index to
        /// Context.Registry and the self index to the current call's Self. Any index below
        /// PseudoIndexUpValue maps to an upvalue of the current call, and UpValIndex builds those
        /// upvalue indexes.
        /// </summary>
        protected const int PseudoIndexRegistry = -1073741824;
        protected const int PseudoIndexSelf = -1073741834;
        protected const int PseudoIndexUpValue = -1073742824;

        /// <summary>
        /// Key marking an exception already notified to the panic function
        /// </summary>
        private static readonly object PanicNotifiedKey = new object();

        /// <summary>
        /// Names of the value types
        /// </summary>
        protected static readonly Dictionary<ScriptValueType, string> TypeNames = new Dictionary<ScriptValueType, string>
        {
            [ScriptValueType.None] = "no value",
            [ScriptValueType.Nil] = "nil",
            [ScriptValueType.Boolean] = "boolean",
            [ScriptValueType.True] = "true",
            [ScriptValueType.False] = "false",
            [ScriptValueType.Number] = "number",
            [ScriptValueType.Integer] = "integer",
            [ScriptValueType.Float] = "number",
            [ScriptValueType.String] = "string",
            [ScriptValueType.Table] = "table",
            [ScriptValueType.ScriptFunction] = "function",
            [ScriptValueType.ScriptClosure] = "closure",
            [ScriptValueType.ScriptMethod] = "method",
            [ScriptValueType.ExternalFunction] = "external",
            [ScriptValueType.ExternalClosure] = "external closure",
            [ScriptValueType.ExternalMethod] = "external method",
            [ScriptValueType.UserData] = "userdata",
            [ScriptValueType.LightUserData] = "light userdata",
            [ScriptValueType.Thread] = "thread",
        };

        #endregion

        #region Properties

        /// <summary>
        /// Secondary threads take context.Options, which CreateNewContext set to the main script's
        /// object. Every thread of one context therefore reads and writes the same options, Culture
        /// included.
        /// </summary>
        public ScriptOptions Options { get; }

        /// <summary>
        /// Ok after initialisation and after a completed resume, Yield while a coroutine is
        /// suspended, an error status after a failed resume, and Destroyed after Dispose. Calls and
        /// resumes check it before running.
        /// </summary>
        public ScriptStatus Status { get; protected set; }

        /// <summary>
        /// The Lazy wrapper created in each constructor defers the virtual GetVersion until the
        /// first read, instead of calling it during construction.
        /// </summary>
        public Version Version => _version.Value;

        public CultureInfo Culture
        {
            // Reads and writes go to Options.Culture. StringToNumber and InternalStringToNumber
            // try that culture before the invariant one, and ConvertToString uses it to format
            // numbers; a null value is rejected.
            get => Options.Culture;
            set => Options.Culture = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// Both loaders compare the first character or byte of their input with the first character
        /// of this string, to tell a binary chunk from source text.
        /// </summary>
        public string Signature => "\u001BYes";

        /// <summary>
        /// For a main script created with a null host, CreateNewContext has already put a
        /// DefaultHost in the context.
        /// </summary>
        public Hosting.IScriptHost Host => Context.Host;

        #endregion

        #region Constructors

        /// <summary>
        /// Construct the main script
        /// </summary>
        /// <param name="host">Script host</param>
        /// <param name="options">Script's options</param>
        protected ScriptState(Hosting.IScriptHost host, ScriptOptions options)
        {
            _version = new Lazy<Version>(GetVersion);
            // A null options object is replaced by defaults. A missing culture is filled with the
            // current culture on the object itself, so a caller's ScriptOptions instance is
            // changed too.
            Options = options ?? new ScriptOptions();
            Options.Culture ??= CultureInfo.CurrentCulture;
            // A null context makes InitializeState create a new ScriptContext with this script as
            // MainScript, and that in turn creates the collector and the registry.
            InitializeState(host, null);
        }

        protected virtual Version GetVersion()
        {
            // The version reported is that of the assembly containing ScriptEngine, not that of a
            // derived class's assembly.
            return typeof(ScriptEngine).Assembly.GetName().Version;
        }

        /// <summary>
        /// Construct secondary scripts (coroutines)
        /// </summary>
        /// <param name="context">Execution context</param>
        protected ScriptState(ScriptContext context)
        {
            _version = new Lazy<Version>(GetVersion);
            // The thread adopts the existing context, so it shares the collector, registry,
            // globals and options with its main script.
            Options = context.Options;
            // Passing the context skips context creation. The Initialize methods then see that
            // Context.MainScript is another script and skip the setup reserved for the main
            // script.
            InitializeState(null, context);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. Only an explicit Dispose
            // (disposing true) tears the state down; the finalizer path only sets the flag.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // After FinalizeState the context and collector references of this state are
                    // null, and Status marks it destroyed.
                    FinalizeState();
                    Status = ScriptStatus.Destroyed;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // System.GC is written out in full because the GC property of this class names the
            // script's own collector.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Create the execution context of a main script
        /// </summary>
        protected ScriptContext CreateNewContext(Hosting.IScriptHost host, ScriptState main)
        {
            // One context is built per main script. Host falls back to DefaultHost, and Options is
            // the main script's object, which threads later reuse.
            return new ScriptContext
            {
                Options = main.Options,
                MainScript = main,
                Host = host ?? new DefaultHost()
            };
        }

        /// <summary>
        /// Initialize virtual machine's state
        /// </summary>
        /// <param name="host">Script host</param>
        /// <param name="context">Execution context</param>
        protected virtual void InitializeState(Hosting.IScriptHost host, ScriptContext context)
        {
            // Order matters here. The context must exist before InitializeMemory reads
            // Context.MainScript, and the collector must exist before InitializeStack roots the
            // stack. The stack must exist before InitializeCalls gives the base level MainStack,
            // and InitializeEnv runs last because it allocates tables through the collector.
            Context = context ?? CreateNewContext(host, this);
            InitializeMemory();
            InitializeStack();
            InitializeMeta();
            InitializeCalls();
            InitializeEnv();
            // Status becomes Ok only after every part exists.
            Status = ScriptStatus.Ok;
        }

        /// <summary>
        /// Free state's resources
        /// </summary>
        protected virtual void FinalizeState()
        {
            // Teardown runs in reverse order. The environment goes first while the registry is
            // still reachable, then calls, metatables and stack, and memory last, since
            // FinalizeMemory disposes the threads and the collector.
            FinalizeEnv();
            FinalizeCalls();
            FinalizeMeta();
            FinalizeStack();
            FinalizeMemory();
            // Clearing Context detaches this state. For a thread, the context and collector stay
            // alive with the main script.
            Context = null;
        }

        /// <summary>
        /// Reset state (after protected call with pending errors)
        /// </summary>
        /// <param name="status">Script status</param>
        /// <returns>Returns script status</returns>
        protected virtual ScriptStatus ResetState(ScriptStatus status)
        {
            // The saved handler is cleared, so __close calls made while closing do not run the
            // abandoned call's message handler.
            ErrorHandler = null;
            // Status is Ok during closing, since DoCallK refuses to start calls on a thread whose
            // status is not Ok.
            Status = ScriptStatus.Ok;
            // For an error status the error value is the top value, and its MainStack index is
            // passed so each __close receives it; -1 means no error value.
            int level = status.IsError() ? MainStack.AbsoluteIndex(-1) : -1;
            // An error in a __close becomes the status and error, and the values left close with it.
            for (Exception closeError; (closeError = RawRunProtectedCall<int>(FinalizeCalls, level)) != null; level = MainStack.AbsoluteIndex(-1))
            {
                SetErrorOnStack(closeError);
                status = closeError.ToScriptStatus();
            }
            // A fresh base level replaces the chain that FinalizeCalls emptied, and CallCount and
            // NoYieldCallCount are reset with it.
            InitializeCalls();
            // A suspended coroutine that is closed counts as a normal close.
            if (status == ScriptStatus.Yield)
                status = ScriptStatus.Ok;
            Status = ScriptStatus.Ok;
            if (status != ScriptStatus.Ok)
            {
                // With an error, the error value moves to slot 0 and is the only value left;
                // otherwise the stack is emptied.
                MainStack[0].SetFrom(MainStack[-1]);
                MainStack.SetTop(1);
            }
            else
                MainStack.SetTop(0);
            MainStack.ShrinkStack(true);
            return status;
        }

        #endregion

        #region Threads

        /// <inheritdoc />
        /// <remarks>
        /// The new thread is pushed on the stack; the returned object is its proxy.
        /// </remarks>
        public IScript NewThread()
        {
            // Gives the collector a step before the allocation, as CreateCollectableObject does
            // for other objects.
            GC.Collect(false, false);
            // The thread is built on this state's Context, so it shares the collector, registry
            // and globals with the main script.
            var thread = new Thread(Context);
            GC.AddObject(thread);
            // GetTopSlot(1) returns the slot just above the top and raises the top by one, which
            // pushes the thread value.
            GetTopSlot(1).SetThread(thread);
            // Callers receive a proxy object while the stack holds the Thread itself; ToThread and
            // XMove convert between the two.
            return thread.GetOrCreateProxy();
        }

        /// <inheritdoc />
        /// <remarks>
        /// This method pushes this thread on its own stack, and returns whether it is the main thread.
        /// </remarks>
        public bool PushThread()
        {
            // CheckStack makes room for the one value pushed next.
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetThread(this);
            // Only the script that created the context is the main thread; threads made by
            // NewThread report false.
            return Context.MainScript == this;
        }

        /// <inheritdoc />
        /// <remarks>
        /// Closes all pending call levels, running their to-be-closed values, and resets the thread.
        /// </remarks>
        public ScriptStatus CloseThread()
        {
            return ResetState(Status);
        }

        /// <summary>
        /// Move values from the top of this thread's stack to another thread
        /// </summary>
        public IScript XMove(IScript to, int count)
        {
            if (to == null)
                throw new ArgumentNullException(nameof(to));
            IScript target = to;
            // A proxy is unwrapped to its Thread after ThreadProxy.EnsureAlive checks the target.
            if (to is ThreadProxy proxy)
            {
                ThreadProxy.EnsureAlive(proxy.Target);
                target = proxy.Target;
            }
            // Moving values to the same thread leaves them in place.
            if (target == this)
                return this;
            if (!(target is ScriptState destination))
                throw MakeRuntimeError(SR.Err_TypeThreadUnsupported, to.GetType().FullName);
            // Values may only move between threads of one context, which share one collector; a
            // thread of another main script is rejected.
            if (destination.GC != GC)
                throw MakeRuntimeError(SR.Err_CantMoveValueBetweenIndependantThreads);
            // The source must hold count values, and the destination gets room for them before any
            // copy.
            RequireValues(count);
            destination.CheckStack(count);
            IStackFrame source = CurrentStack;
            IStackFrame dest = destination.CurrentStack;
            // The last count values are copied in order. For example, with five values and count
            // 2, source slots 3 and 4 go to the destination's two new top slots, and then the
            // source top drops by two.
            int from = source.StackSize - count;
            int at = dest.StackSize;
            for (int i = 0; i < count; i++)
                dest[at + i].SetFrom(source[from + i]);
            dest.IncTop(count);
            source.IncTop(-count);
            return this;
        }

        #endregion

        #region Calls

        /// <summary>
        /// The bottom of the chain, made by InitializeCalls. StackFunc -1 marks that it has no
        /// function slot, and its frame is the whole MainStack.
        /// </summary>
        protected CallLevel BaseCall { get; private set; }

        /// <summary>
        /// The innermost running level. CurrentStack is its frame, so relative indexes in the API
        /// resolve against it.
        /// </summary>
        protected CallLevel CurrentCall { get; private set; }

        /// <summary>
        /// Nesting depth, checked against Options.MaxCalls in DoCall. While a coroutine is
        /// suspended, the count keeps the levels still on its chain.
        /// </summary>
        protected int CallCount { get; private set; }

        /// <summary>
        /// IsYieldable is true only while this is zero. Every call made with a noYieldCount of 1
        /// adds to it for its duration, and the main thread starts at 1, so it can never yield.
        /// </summary>
        protected int NoYieldCallCount { get; private set; }

        protected virtual void InitializeCalls()
        {
            BaseCall = new CallLevel(null) { StackFunc = -1, Stack = MainStack };
            CurrentCall = BaseCall;
            // A coroutine thread starts yieldable; the main thread starts with one blocking count.
            if (Context.MainScript == this)
                NoYieldCallCount = 1;
            else
                NoYieldCallCount = 0;
            CallCount = 0;
        }

        protected virtual void FinalizeCalls(int error = -1)
        {
            // The deepest levels are closed first. Each level's to-be-closed values run before the
            // level is removed, and the base level is closed last. The error is a MainStack index.
            while (CurrentCall.Previous != null)
            {
                // Each level's frame starts at its own BaseStack, so the MainStack index is made
                // frame-relative before CloseAllTBC reads the error value from that frame.
                CloseAllTBC(CurrentCall, error < 0 ? error : error - CurrentStack.BaseStack);
                CloseCallLevel();
            }
            // The base level is never removed. Its debug infos are closed, and its to-be-closed
            // values run with the error index unchanged, since its frame is MainStack.
            CurrentCall.DebugInfos?.Close();
            CloseAllTBC(CurrentCall, error);
            // Whatever entries remain on the base level are then detached.
            CloseUpValues(CurrentCall);
        }

        /// <summary>
        /// The new level's frame starts at firstArg, so frame index 0 is the first argument and the
        /// function itself sits just below the frame.
        /// </summary>
        protected CallLevel OpenCallLevel(int func, int firstArg)
        {
            CallLevel previous = CurrentCall;
            CurrentCall = new CallLevel(previous)
            {
                StackFunc = func,
                FirstArg = firstArg,
                Stack = MainStack.OpenFrame(firstArg)
            };
            return CurrentCall;
        }

        /// <summary>
        /// Closes the level's debug infos, so a CallDebugInfos kept by a caller throws instead of
        /// reading a finished level. The level's captured slots are detached without calling
        /// __close, and then the previous level becomes current.
        /// </summary>
        protected CallLevel CloseCallLevel()
        {
            CurrentCall.DebugInfos?.Close();
            CloseUpValues(CurrentCall);
            CurrentCall = CurrentCall.Previous;
            return CurrentCall;
        }

        /// <summary>
        /// Detaches every entry's upvalue and empties the list; unlike CloseAllTBC it never calls
        /// __close.
        /// </summary>
        protected void CloseUpValues(CallLevel call)
        {
            foreach (ToBeClosed tbc in call.ToBeCloseds)
                tbc.Value?.Close();
            call.ToBeCloseds.Clear();
        }

        /// <summary>
        /// The entry of a captured variable that was not declared to-be-closed; closing it only
        /// detaches its upvalue.
        /// </summary>
        protected class CapturedVariable : ToBeClosed { }

        /// <summary>
        /// An entry matches only when its id is the same and its upvalue wraps the very same slot
        /// object, compared by reference.
        /// </summary>
        protected ToBeClosed FindToBeClosed(CallLevel call, int index, StackSlot value)
        {
            return call.ToBeCloseds.FirstOrDefault(c => c.Id == index && ReferenceEquals(c.Value.Value, value));
        }

        protected ToBeClosed SetToBeClosed(CallLevel call, int index, UpValue uv)
        {
            // An existing entry for the same slot is returned instead of adding a second one. A
            // slot captured by a closure and later declared to-be-closed therefore keeps one
            // entry.
            ToBeClosed tbc = FindToBeClosed(call, index, uv.Value);
            if (tbc == null)
            {
                tbc = new ToBeClosed { Id = index, Value = uv };
                call.ToBeCloseds.Add(tbc);
            }
            return tbc;
        }

        protected void ValidateAndSetToBeClosed(CallLevel call, int index, StackSlot slot)
        {
            // False and nil values are registered without a metamethod check, and closing them
            // later does nothing. Any other value needs a __close metamethod.
            if (!slot.IsFalse())
            {
                var closeMeta = new StackSlot();
                if (!DoGetMetaEvent(slot, "__close", closeMeta))
                {
                    string varInfo = GetVarInfo(slot);
                    // When no variable name is found, the message names the index instead, e.g. "
                    // (3)".
                    throw MakeRuntimeError(SR.Err_Runtime_ValueNotClosable,
                        string.IsNullOrEmpty(varInfo) ? string.Format(" ({0})", index) : varInfo);
                }
            }
            // The slot is wrapped in a new UpValue, but SetToBeClosed keeps an earlier entry for
            // the same slot instead.
            SetToBeClosed(call, index, new UpValue(slot, false));
        }

        public IScript ToClose(int index)
        {
            // ValidIndex maps index 1 to frame slot 0 and negative indexes from the top; index 0
            // maps to -1.
            int absIndex = ValidIndex(index);
            if (!CurrentStack.IsValidIndex(absIndex))
                throw MakeRuntimeError(SR.Err_Runtime_InvalidIndex, index);
            ValidateAndSetToBeClosed(CurrentCall, absIndex, CurrentStack[absIndex]);
            return this;
        }

        public bool CloseSlot(int index)
        {
            int absIndex = ValidIndex(index);
            if (!CurrentStack.IsValidIndex(absIndex))
                throw MakeRuntimeError(SR.Err_Runtime_InvalidIndex, index);
            // Closes only the entries registered at exactly this slot, and returns false when
            // there were none.
            return CloseSlot(CurrentCall, absIndex);
        }

        protected void CloseTBC(CallLevel call, ToBeClosed tbc, int error = -1)
        {
            // The upvalue is closed and the entry removed before __close runs. When a __close
            // throws and closing is retried, this entry is not closed a second time.
            tbc.Value?.Close();
            call.ToBeCloseds.Remove(tbc);
            IStackFrame stack = call.Stack;
            // The value is read through the entry's upvalue, since the ids of a vararg function
            // count from its register frame and not from the call's stack.
            StackSlot slot = tbc.Value.Value;
            // error is a frame index in the call's stack, and -1 passes no error value.
            StackSlot errorSlot = error >= 0 ? stack[error] : null;
            // A captured variable that was not declared to-be-closed, and a false or nil value,
            // need no closing. Otherwise __close is called with the value and the error value, or
            // nil when there is no error.
            if (tbc is not CapturedVariable && !slot.IsFalse())
            {
                var closeMeta = new StackSlot();
                if (DoGetMetaEvent(slot, "__close", closeMeta))
                {
                    // Hooks are off during __close and are restored in finally, even when the
                    // handler throws.
                    bool allowHook = AllowHook;
                    AllowHook = false;
                    try
                    {
                        // The metamethod gets two arguments, the value and the error value, and
                        // its results are dropped.
                        PushValues(closeMeta, slot, errorSlot).Call(2, 0);
                    }
                    finally
                    {
                        AllowHook = allowHook;
                    }
                }
            }
        }

        protected bool CloseSlot(CallLevel call, int index, int error = -1)
        {
            // Reverse closes the entries registered later first. The array copy lets CloseTBC
            // remove entries from the list during the loop.
            ToBeClosed[] tbcs = call.ToBeCloseds.Where(c => c.Id == index).Reverse().ToArray();
            if (tbcs.Length == 0)
                return false;
            foreach (ToBeClosed tbc in tbcs)
                CloseTBC(call, tbc, error);
            return true;
        }

        protected bool CloseAllTBCFrom(CallLevel call, int index, int error = -1)
        {
            // Every entry at index or above is closed, newest first; the Close opcode uses this
            // when a block ends.
            ToBeClosed[] tbcs = call.ToBeCloseds.Where(c => c.Id >= index).Reverse().ToArray();
            if (tbcs.Length == 0)
                return false;
            foreach (ToBeClosed tbc in tbcs)
                CloseTBC(call, tbc, error);
            return true;
        }

        protected void CloseAllTBC(CallLevel call, int error = -1)
        {
            // Enumerable.Reverse buffers the list before yielding, so CloseTBC can remove entries
            // during the loop; entries close newest first.
            foreach (ToBeClosed tbc in Enumerable.Reverse(call.ToBeCloseds))
                CloseTBC(call, tbc, error);
        }

        protected void PrepareScriptFunctionCall(CallLevel call, ScriptFunction function, int func, int firstArg, int args, int? result)
        {
            // Resets the level for a fresh run. PC 0 starts at the first instruction, and ArgCount
            // keeps the real count for vararg handling in RunCode.
            call.ScriptFunction = function;
            call.ResultCount = result;
            call.Status = CallStatus.CallScript;
            call.ArgCount = args;
            call.PC = 0;
            // At least ParamsCount slots are kept so missing parameters have registers, and extra
            // arguments stay for varargs. For example, firstArg 10, args 1, ParamsCount 3 and
            // Registers 5 give a top of 18.
            int slots = Math.Max(args, function.ParamsCount);
            int top = firstArg + slots + function.Registers;
            MainStack.SetTop(top);
        }

        protected void PrepareScriptClosureCall(CallLevel call, ScriptClosure closure, int func, int firstArg, int args, int? result)
        {
            PrepareScriptFunctionCall(call, closure.Function, func, firstArg, args, result);
            // A Self already set on the level wins over the closure's own Self.
            call.Self = call.Self ?? closure.Self;
            // The level reads the closure's own list, so GetUpVal and SetUpVal act on the
            // closure's UpValue objects.
            call.UpValues = closure.UpValues;
        }

        protected void PrepareExternalFunctionCall(CallLevel call, ExternalFunction function, int func, int firstArg, int args, int? result)
        {
            call.External = function;
            call.ResultCount = result;
            call.Status = CallStatus.CallExternal;
            // An external function's frame ends right after its arguments, so the frame holds
            // exactly those values.
            int top = firstArg + args;
            MainStack.SetTop(top);
        }

        protected void PrepareExternalClosureCall(CallLevel call, ExternalClosure closure, int func, int firstArg, int args, int? result)
        {
            PrepareExternalFunctionCall(call, closure.Function, func, firstArg, args, result);
            call.Self = call.Self ?? closure.Self;
            call.UpValues = closure.UpValues;
        }

        protected CallLevel PrepareCall(int func, int firstArg, int args, int? result)
        {
            StackSlot function = MainStack[func];
            if (!function.IsFunction())
            {
                var callMeta = new StackSlot();
                if (!DoGetMetaEvent(function, "__call", callMeta) || !callMeta.IsFunction())
                    throw MakeCallError(function);
                MainStack.CheckStack(1, false);
                // The shift runs from the top down, so no value is overwritten before it moves.
                // The last step copies from firstArg - 1 into firstArg, and the next line then
                // sets that slot explicitly.
                for (int i = MainStack.StackSize; i >= firstArg; i--)
                    MainStack[i].SetFrom(MainStack[i - 1]);
                MainStack[firstArg].SetFrom(function);
                MainStack.IncTop(1);
                args++;
                function.SetFrom(callMeta);
            }
            // A negative count takes every value from firstArg to the top, after any __call shift.
            if (args < 0)
                args = MainStack.StackSize - firstArg;
            // The level is opened only after the callee is resolved, so a __call error is reported
            // from the caller's level.
            CallLevel call = OpenCallLevel(func, firstArg);
            // Script functions, closures and methods become CallScript levels, and the external
            // kinds become CallExternal levels. After the __call check, the slot always holds a
            // function.
            switch (function.ValueType)
            {
                case ScriptValueType.ExternalFunction:
                    PrepareExternalFunctionCall(call, (ExternalFunction)function.RawValue, func, firstArg, args, result);
                    break;
                case ScriptValueType.ExternalClosure:
                case ScriptValueType.ExternalMethod:
                    PrepareExternalClosureCall(call, (ExternalClosure)function.RawValue, func, firstArg, args, result);
                    break;
                case ScriptValueType.ScriptFunction:
                    PrepareScriptFunctionCall(call, (ScriptFunction)function.RawValue, func, firstArg, args, result);
                    break;
                case ScriptValueType.ScriptClosure:
                case ScriptValueType.ScriptMethod:
                    PrepareScriptClosureCall(call, (ScriptClosure)function.RawValue, func, firstArg, args, result);
                    break;
            }
            return call;
        }

        protected int ExecuteCall()
        {
            CallLevel call = CurrentCall;
            // Returns the number of results left at the top of the frame. A script level runs the
            // interpreter; an external one calls its delegate with this state.
            if (call.Status.HasFlag(CallStatus.CallScript))
                return RunCode();
            return call.External(this);
        }

        protected int FinalizeCall(int returns)
        {
            CallLevel call = CurrentCall;
            IStackFrame stack = call.Stack;
            // To-be-closed values run before the results move, while the returned values are still
            // at the top.
            if (call.ToBeCloseds.Count > 0)
                CloseAllTBC(call);
            // A negative count returns the whole frame.
            if (returns < 0)
                returns = stack.StackSize;
            // The return hook sees the level before its results are moved.
            if (HookEvents.HasFlag(HookEvents.Return) || DebuggerHookEvents.HasFlag(HookEvents.Return))
                DoHook(HookEvents.Return, -1);
            // Results are taken from the top and copied to the function's slot, where the caller
            // finds them. For example, with StackFunc 4, three results at 10 to 12 and ResultCount
            // 1, slot 4 gets slot 10, the top becomes 5 and 1 is returned.
            int source = MainStack.StackSize - returns;
            int dest = call.StackFunc;
            // A null ResultCount keeps every result. Otherwise extra results are dropped and
            // missing ones are padded with nil.
            int wanted = call.ResultCount ?? returns;
            int count = 0;
            while (returns > 0 && wanted > 0)
            {
                MainStack[dest++].SetFrom(MainStack[source++]);
                returns--;
                wanted--;
                count++;
            }
            while (wanted > 0)
            {
                MainStack[dest++].SetNil();
                wanted--;
                count++;
            }
            MainStack.SetTop(dest);
            // The level is popped after the results are placed, so CurrentCall is the caller on
            // return.
            CloseCallLevel();
            return count;
        }

        protected int DoCall(int args, int? result, int noYieldCount, object kctx, KFunction kfnc, StackSlot self)
        {
            // The function sits just below its args arguments; a negative count places the
            // function at the frame's base.
            int func = args < 0 ? CurrentStack.BaseStack : MainStack.StackSize - args - 1;
            return DoCall(func, func + 1, args, result, noYieldCount, kctx, kfnc, self);
        }

        protected int DoCall(int func, int firstArg, int args, int? result, int noYieldCount, object kctx, KFunction kfnc, StackSlot self)
        {
            // The depth counter rises before anything can fail, and the finally block lowers it on
            // every exit.
            CallCount++;
            if (CallCount > Options.MaxCalls)
                throw MakeRuntimeError(SR.Err_CallStackTooLong);
            // A caller that cannot take a yield through this call raises NoYieldCallCount for the
            // call's whole duration.
            NoYieldCallCount += noYieldCount;
            CallLevel call = PrepareCall(func, firstArg, args, result);
            // An explicit self, as method calls pass, replaces the Self chosen by PrepareCall.
            if (self != null && self.ValueType != ScriptValueType.None)
                call.Self = self;
            // A continuation is only recorded when the thread can yield. For a non-yieldable
            // caller the call runs as if no continuation had been given. It belongs to the caller's
            // level, which it completes when a resume comes back to that level after a yield.
            if (kfnc != null && IsYieldable())
            {
                call.Previous.Continuation = kfnc;
                call.Previous.ContinuationContext = kctx;
                call.Previous.Status |= CallStatus.CallK;
            }
            try
            {
                if (HookEvents.HasFlag(HookEvents.Call) || DebuggerHookEvents.HasFlag(HookEvents.Call))
                    DoHook(HookEvents.Call, -1);
                int returns = ExecuteCall();
                return FinalizeCall(returns);
            }
            catch (YieldException)
            {
                // The finally block will lower both counters, so raising them here keeps this
                // level counted while the coroutine is suspended. DoResume counts the levels off
                // as they finish.
                CallCount++;
                NoYieldCallCount += noYieldCount;
                // An inner DoCall has already moved the results and flagged the level, so outer
                // frames only pass the exception on.
                if (CurrentCall.Status.HasFlag(CallStatus.Yielded))
                    throw;
                int results = call.YieldResults;
                CallLevel scriptCall = CurrentCall;
                // Walks back to the nearest script call, external call waiting on a continuation,
                // or the base level. This is the level Resume re-enters.
                while (scriptCall.Level > 0 && !scriptCall.Status.HasFlag(CallStatus.CallScript) && !scriptCall.Status.HasFlag(CallStatus.CallK))
                    scriptCall = scriptCall.Previous;
                // shift is the gap between the function slot and the first argument: one for a
                // plain call and two for a method call.
                int shift = CurrentCall.FirstArg - CurrentCall.StackFunc;
                // The yielded values at the top of the resume level's frame move down by shift,
                // and the top drops by shift. For example, with shift 1, two results at 8 and 9
                // end at 7 and 8, and the top goes from 10 to 9.
                for (int i = -results; i < 0; i++)
                    scriptCall.Stack[i - shift].SetFrom(scriptCall.Stack[i]);
                scriptCall.Stack.IncTop(-shift);
                // The count is stored on the level that Resume re-enters, and Resume reads it from
                // there for its result count.
                scriptCall.YieldResults = results;
                scriptCall.Status |= CallStatus.Yielded;
                // Levels above the resume level are popped without running __close; each pop
                // lowers CallCount for that level.
                while (CurrentCall != scriptCall)
                {
                    CallCount--;
                    CloseCallLevel();
                }
                throw;
            }
            catch (Exception ex)
            {
                SetErrorOnStack(ex);
                // A .NET exception goes through the message handler as a script error does. The
                // error value's index is passed so each __close handler receives the error as its
                // second argument. An error in a __close replaces it, and the values left are
                // closed with the new error.
                Exception error = ex is ScriptError || !ErrorHandler.HasValue ? ex : MakeRuntimeError(), closeError;
                while ((closeError = RawRunProtectedCall(c => CloseAllTBC(c, c.Stack.AbsoluteIndex(-1)), call)) != null)
                    SetErrorOnStack(error = closeError);
                // The failed level is popped and the stack is cut back to the function's slot. The
                // error travels in the exception, and whoever catches it puts a value back with
                // SetErrorOnStack.
                CloseCallLevel();
                MainStack.SetTop(func);
                // Panic fires once per error, and only when no protected call is active to catch
                // it.
                NotifyPanicIfEscaping(error);
                // A converted or replaced error is thrown as the new exception; otherwise the
                // original is rethrown with its stack trace.
                if (error != ex)
                    throw error;
                throw;
            }
            finally
            {
                // Runs on every exit, including a yield, whose catch block raised both counters
                // first.
                CallCount--;
                NoYieldCallCount -= noYieldCount;
            }
        }

        /// <summary>
        /// Catches every exception, YieldException included, and returns it instead of throwing;
        /// null means success.
        /// </summary>
        protected Exception RawRunProtectedCall<T>(Action<T> call, T args)
        {
            try
            {
                call(args);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        protected Exception DoProtectedCall(int args, out int returns, int? result, int? errorHandler, int noYieldCount, object kctx, KFunction kfnc, StackSlot self)
        {
            // The caller's handler is saved in the caller's level, where a resume after a yield
            // can restore it.
            CallLevel call = CurrentCall;
            CurrentCall.SaveErrorHandler = ErrorHandler;
            // errorHandler is an absolute MainStack index, or null to run without a message
            // handler.
            ErrorHandler = errorHandler;
            int ret = 0;
            // A ProtectedCallDepth above zero keeps NotifyPanicIfEscaping quiet. The finally
            // lowers it on every path.
            ProtectedCallDepth++;
            Exception error;
            try
            {
                error = RawRunProtectedCall<object>(_ =>
                {
                    ret = DoCall(args, result, noYieldCount, kctx, kfnc, self);
                }, null);
            }
            finally
            {
                ProtectedCallDepth--;
            }
            // A yield is no error: it goes on to suspend the coroutine. The handler stays set for
            // the rest of the call, which a resume ends through the continuation.
            if (error is YieldException)
            {
                call.Status |= CallStatus.YieldPCall;
                throw error;
            }
            // The caller's handler comes back once the protected call has ended with a result or
            // an error.
            ErrorHandler = call.SaveErrorHandler;
            if (error == null)
                returns = ret;
            else
            {
                // The error value is pushed for the caller. ErrorDotnet reports two results and
                // any other error one.
                SetErrorOnStack(error);
                MainStack.ShrinkStack(true);
                returns = error.ToScriptStatus() == ScriptStatus.ErrorDotnet ? 2 : 1;
            }
            return error;
        }

        protected void NotifyPanicIfEscaping(Exception error)
        {
            // Nested protected calls suppress the panic. The key stored in the exception's Data
            // keeps one error from reaching the panic function twice as it is rethrown through
            // outer levels.
            if (ProtectedCallDepth > 0 || error.Data.Contains(PanicNotifiedKey))
                return;
            error.Data[PanicNotifiedKey] = true;
            Panic(error);
        }

        protected int DoCallK(int args, int? result, object ctx, KFunction kfnc, StackSlot self)
        {
            // Continuations are refused inside hooks and from script levels, and no call may start
            // on a suspended or failed thread.
            if (kfnc != null && CurrentCall.Status.HasFlag(CallStatus.Hooked))
                throw MakeRuntimeError(SR.Err_CantUseContinuationInHooks);
            if (kfnc != null && CurrentCall.Status.HasFlag(CallStatus.CallScript))
                throw MakeRuntimeError(SR.Err_CantUseContinuationInScript);
            if (Status != ScriptStatus.Ok)
                throw MakeRuntimeError(SR.Err_CantDoCallsOnNonNormalThread);
            // The function and its args arguments must already be on the stack.
            RequireValues(args + 1);
            // With a continuation on a yieldable thread, the callee may yield. Otherwise the call
            // adds one blocking count, so no yield can cross it.
            if (kfnc != null && IsYieldable())
                return DoCall(args, result, 0, ctx, kfnc, self);
            return DoCall(args, result, 1, null, null, self);
        }

        public int CallK(int args, int? result, object ctx, KFunction kfnc)
        {
            // No explicit self is passed; PrepareCall and the closure supply it.
            return DoCallK(args, result, ctx, kfnc, null);
        }

        public Exception PCallK(int args, out int returns, int? result, int? errorHandler, object ctx, KFunction kfnc)
        {
            if (kfnc != null && CurrentCall.Status.HasFlag(CallStatus.Hooked))
                throw MakeRuntimeError(SR.Err_CantUseContinuationInHooks);
            if (kfnc != null && CurrentCall.Status.HasFlag(CallStatus.CallScript))
                throw MakeRuntimeError(SR.Err_CantUseContinuationInScript);
            if (Status != ScriptStatus.Ok)
                throw MakeRuntimeError(SR.Err_CantDoCallsOnNonNormalThread);
            RequireValues(args + 1);
            // The handler is given as a 1-based frame index. It becomes an absolute MainStack
            // index because MakeMessageError reads MainStack directly.
            if (errorHandler.HasValue)
            {
                IStackFrame stack = CurrentStack;
                int index = stack.AbsoluteIndex(errorHandler.Value - 1);
                if (!stack.IsValidIndex(index))
                    throw MakeRuntimeError(SR.Err_Runtime_InvalidErrorHandlerIndex, errorHandler.Value);
                errorHandler = stack.BaseStack + index;
            }
            // The same rule as in DoCallK applies: only a yieldable thread with a continuation
            // lets the protected callee yield.
            if (kfnc != null && IsYieldable())
                return DoProtectedCall(args, out returns, result, errorHandler, 0, ctx, kfnc, null);
            return DoProtectedCall(args, out returns, result, errorHandler, 1, null, null, null);
        }

        #endregion

        #region Coroutine control

        protected ScriptStatus MakeResumeError(string message, int args)
        {
            // The arguments are dropped and replaced by the message, which Resume reports as its
            // one result.
            CurrentStack.IncTop(-args);
            PushString(message);
            return ScriptStatus.ErrorRuntime;
        }

        protected void DoResume(int args)
        {
            // The arguments sit at the top; on a first start the function is the value just below
            // them.
            int firstArg = MainStack.StackSize - args;
            if (Status == ScriptStatus.Ok)
            {
                // Starting a fresh coroutine runs its function as an ordinary call above the base
                // level.
                PrepareCall(firstArg - 1, firstArg, args, null);
                int returns = ExecuteCall();
                FinalizeCall(returns);
                return;
            }
            // A suspended thread becomes runnable. YieldPCall marks a level that yielded inside a
            // protected call, and that call's handler is restored.
            Status = ScriptStatus.Ok;
            if (CurrentCall.Status.HasFlag(CallStatus.YieldPCall))
                ErrorHandler = CurrentCall.SaveErrorHandler;
            // The level on top is the external call that yielded. Its continuation, if any,
            // produces the results; otherwise the values passed to resume are its results.
            if (CurrentCall.Status.HasFlag(CallStatus.CallExternal))
            {
                if (CurrentCall.Continuation != null)
                {
                    args = CurrentCall.Continuation(this, ScriptStatus.Yield, CurrentCall.ContinuationContext);
                    // The continuation's results must be on the stack before FinalizeCall moves
                    // them.
                    RequireValues(args);
                }
                // Levels above the body were counted by DoCall, and are counted off as they finish.
                if (CurrentCall.Level > 1)
                    CallCount--;
                FinalizeCall(args);
            }
            // Each suspended level below is re-entered in turn, a script level by RunCode and an
            // external one by its continuation. Finishing one returns control to the level below
            // it, down to the base level.
            while (CurrentCall.Level > 0)
            {
                // Cleared so that a later yield from this level moves its results again instead of
                // being passed straight through.
                CurrentCall.Status &= ~CallStatus.Yielded;
                if (CurrentCall.Status.HasFlag(CallStatus.YieldPCall))
                    ErrorHandler = CurrentCall.SaveErrorHandler;
                int returns;
                try
                {
                    // An external level continues through its continuation with status Yield; a
                    // script level continues its interpreter at the saved PC.
                    returns = CurrentCall.Status.HasFlag(CallStatus.CallExternal)
                        ? CurrentCall.Continuation(this, ScriptStatus.Yield, CurrentCall.ContinuationContext)
                        : RunCode();
                }
                catch (Exception ex) when (!(ex is YieldException))
                {
                    // An error ends at the nearest protected call that a yield went through: the
                    // levels above it are closed, and its continuation receives the error.
                    CallLevel pcall = CurrentCall.Previous;
                    // A level flagged YieldPCall is a protected call that a yield crossed. Without
                    // one, the error leaves DoResume and Resume records it.
                    while (pcall.Level > 0 && !pcall.Status.HasFlag(CallStatus.YieldPCall))
                        pcall = pcall.Previous;
                    if (pcall.Level == 0)
                        throw;
                    SetErrorOnStack(ex);
                    while (CurrentCall != pcall)
                    {
                        // Each level above the protected call runs its to-be-closed values with
                        // the error value at its top, and is then popped.
                        CloseAllTBC(CurrentCall, CurrentCall.Stack.AbsoluteIndex(-1));
                        CloseCallLevel();
                        CallCount--;
                    }
                    // The protected call's continuation receives the error's status and must
                    // produce that call's results.
                    ErrorHandler = pcall.SaveErrorHandler;
                    returns = pcall.Continuation(this, ex.ToScriptStatus(), pcall.ContinuationContext);
                }
                // After a script level or a continuation finishes, FinalizeCall hands its results
                // to the level below.
                if (CurrentCall.Level > 1)
                    CallCount--;
                FinalizeCall(returns);
            }
        }

        public ScriptStatus Resume(int args, out int results)
        {
            // Every early error leaves one result, the message.
            results = 1;
            if (Status == ScriptStatus.Ok)
            {
                // With status Ok, a level other than the base means the thread is running, not
                // suspended.
                if (CurrentCall.Level != 0)
                    return MakeResumeError(SR.Err_CantResumeNonSuspendedCoroutine, args);
                // At the base, with only the arguments on the stack, there is no function to
                // start, so the coroutine is reported dead.
                if (CurrentStack.StackSize == args)
                    return MakeResumeError(SR.Err_CantResumeDeadCoroutine, args);
            }
            else if (Status != ScriptStatus.Yield)
                return MakeResumeError(SR.Err_CantResumeDeadCoroutine, args);
            // A fresh start also needs the function below the arguments.
            RequireValues(Status == ScriptStatus.Ok ? args + 1 : args);
            // Any exception from DoResume, a yield included, comes back here as a value.
            Exception error = RawRunProtectedCall<int>(DoResume, args);
            ScriptStatus status = error.ToScriptStatus();
            // An error status sticks, so later resumes report a dead coroutine.
            if (status.IsError())
            {
                Status = status;
                SetErrorOnStack(error);
            }
            // A yield reports the count stored on the level that will be re-entered; a finished
            // run reports everything left on the stack.
            results = status == ScriptStatus.Yield ? CurrentCall.YieldResults : CurrentStack.StackSize;
            return status;
        }

        public int YieldK(int results, object ctx, KFunction kfnc)
        {
            // The yielded values must already be on the stack.
            RequireValues(results);
            if (!IsYieldable())
            {
                // A coroutine that is not yieldable is blocked by an external call without a
                // continuation; the main thread is never yieldable.
                if (this != Context.MainScript)
                    throw MakeRuntimeError(SR.Err_AttemptYieldAcrossExternalCall);
                throw MakeRuntimeError(SR.Err_AttemptYieldFromOutsideCoroutine);
            }
            // Status and the count are set before unwinding, since Resume reads them after
            // catching the exception.
            Status = ScriptStatus.Yield;
            CurrentCall.YieldResults = results;
            // A hook may yield only with no values and no continuation. It then returns 0 without
            // unwinding, with Status left at Yield.
            if (CurrentCall.Status.HasFlag(CallStatus.Hooked))
            {
                if (results > 0)
                    throw MakeRuntimeError(SR.Err_HookCantYieldValues);
                if (kfnc != null)
                    throw MakeRuntimeError(SR.Err_HookCantContinueAfterYield);
            }
            else
            {
                if (kfnc != null)
                {
                    // The continuation is stored on the yielding level, where DoResume calls it to
                    // finish that level.
                    CurrentCall.Continuation = kfnc;
                    CurrentCall.ContinuationContext = ctx;
                }
                // The exception unwinds through DoCall, which moves the results and marks the
                // level to resume.
                throw new YieldException();
            }
            return 0;
        }

        public bool IsYieldable()
        {
            // Zero means no active call or thread start is blocking yields.
            return NoYieldCallCount == 0;
        }

        #endregion

        #region Loading

        public ScriptLexer CreateScriptLexer(ITextReader source, string name = null)
        {
            // ScriptCodeUtils lets the lexer report syntax errors through MakeSyntaxError, which
            // pushes the message on this stack.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            return new ScriptLexer(source, new ScriptCodeUtils(this), name);
        }

        /// <summary>
        /// Text goes through the lexer, the parser and the compiler in turn; the compiler also
        /// receives the lexer's ScriptCode.
        /// </summary>
        protected ScriptFunction Compile(ITextReader reader, string name)
        {
            ScriptLexer lexer = CreateScriptLexer(reader, name);
            var parser = new ScriptParser();
            ScriptNode node = parser.Parse(name, lexer);
            var compiler = new ScriptCompiler();
            return compiler.Compile(node, lexer.ScriptCode);
        }

        protected ScriptFunction Loader(System.IO.Stream source, string name, FileMode mode)
        {
            // A mode lacking the needed flag raises a syntax error naming both modes. With no
            // position, the message carries line -1.
            void CheckMode(FileMode current)
            {
                if (!mode.HasFlag(current))
                    throw MakeSyntaxError(string.Format(SR.Err_AttemptLoadCodeBadMode, current, mode), null, name, null);
            }

            // The first byte is read and not put back. An empty stream gives -1, which matches no
            // signature and takes the text path.
            int first = source.ReadByte();
            if (first == Signature[0])
            {
                CheckMode(FileMode.Binary);
                var dumper = new CodeDumper();
                // leaveOpen true keeps the caller's stream open after the reader is disposed.
                using (var reader = new YScriptBinaryReader(source, Encoding.UTF8, true))
                {
                    return dumper.UnDump(this, reader, name, true);
                }
            }
            CheckMode(FileMode.Text);
            // The byte already consumed is handed to YScriptTextReader as its first character, so
            // the text is read in full. Both readers leave the stream open.
            using (var streamReader = new System.IO.StreamReader(source, Encoding.UTF8, true, 1024, true))
            using (var reader = new YScriptTextReader(streamReader, (char)first, false))
            {
                return Compile(reader, name);
            }
        }

        protected ScriptFunction Loader(IFileReader source, string name, FileMode mode)
        {
            void CheckMode(FileMode current)
            {
                if (!mode.HasFlag(current))
                    throw MakeSyntaxError(string.Format(SR.Err_AttemptLoadCodeBadMode, current, mode), null, name, null);
            }

            // Peek looks at the next character without consuming it, so both paths read from the
            // start.
            if (source.Peek() == Signature[0])
            {
                CheckMode(FileMode.Binary);
                var dumper = new CodeDumper();
                return dumper.UnDump(this, source, name, false);
            }
            CheckMode(FileMode.Text);
            return Compile(source, name);
        }

        protected ScriptStatus ProtectedLoader(Func<ScriptFunction> loader)
        {
            // Loading cannot yield and runs with hooks off; both settings are restored afterward.
            NoYieldCallCount++;
            bool allowHook = AllowHook;
            AllowHook = false;
            ScriptFunction mainFunc = null;
            // Every exception from the loader is caught, so the restores below always run.
            Exception error = RawRunProtectedCall<bool>(_ =>
            {
                mainFunc = loader();
            }, true);
            // Either way exactly one value is pushed: the error value or the new closure.
            if (error != null)
                SetErrorOnStack(error);
            else
            {
                var closure = CreateCollectableObject<ScriptClosure>();
                closure.Function = mainFunc;
                // The closure gets one nil upvalue per definition, and RunLoader then fills the
                // first one.
                foreach (UpValueDef upValueDef in mainFunc.UpValues)
                    closure.UpValues.Add(new UpValue(ScriptValue.Nil));
                GetTopSlot(1).SetClosure(closure);
            }
            AllowHook = allowHook;
            NoYieldCallCount--;
            // ToScriptStatus maps the caught exception, or null on success, to the returned
            // status.
            return error.ToScriptStatus();
        }

        protected ScriptStatus RunLoader(Func<ScriptFunction> loader, string name)
        {
            ScriptStatus status = ProtectedLoader(loader);
            if (status == ScriptStatus.Ok)
            {
                // The closure is the value just pushed. Its first upvalue becomes the globals
                // table, the chunk's environment; a chunk with no upvalues gets none.
                var closure = (ScriptClosure)GetSlot(-1).RawValue;
                if (closure.UpValues.Count > 0)
                    closure.UpValues[0].Reset(GetGlobalsTable());
            }
            return status;
        }

        public ScriptStatus Load(ITextReader source, string name)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // A missing name becomes "?", which ChunkId later shows as [string "?"].
            if (string.IsNullOrEmpty(name))
                name = "?";
            return RunLoader(() => Compile(source, name), name);
        }

        public ScriptStatus Load(System.IO.Stream source, string name, FileMode mode = FileMode.BinaryOrText)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(name))
                name = "?";
            // The loader runs inside ProtectedLoader, so stream and mode errors become statuses
            // instead of exceptions.
            return RunLoader(() => Loader(source, name, mode), name);
        }

        public ScriptStatus Load(IFileReader source, string name, FileMode mode = FileMode.BinaryOrText)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(name))
                name = "?";
            return RunLoader(() => Loader(source, name, mode), name);
        }

        public void Dump(System.IO.Stream output, bool strip)
        {
            if (output == null)
                throw new ArgumentNullException(nameof(output));
            // The function to dump is the top value, and it stays on the stack.
            RequireValues(1);
            StackSlot slot = GetSlot(-1);
            if (slot.ValueType.IsScriptFunction())
            {
                var dumper = new CodeDumper();
                // leaveOpen true leaves the output stream open, and strip is passed on to
                // CodeDumper.
                using (var writer = new YScriptBinaryWriter(output, Encoding.UTF8, true))
                {
                    dumper.Dump(this, slot.AsScriptFunction(), writer, strip);
                }
            }
            else
                throw MakeTypeError(slot, "dump", ". " + SR.Err_CanDumpScriptFunctionOnly, null);
        }

        #endregion

        #region Hooks

        /// <summary>
        /// The host's hook channel: the callback, the events it wants and the count settings. The
        /// debugger channel below is independent and has its own flag, so each can fire while the
        /// other's hook runs.
        /// </summary>
        protected ScriptHook Hook { get; set; }

        protected HookEvents HookEvents { get; set; }

        /// <summary>
        /// BaseHookCount is the reload value given to SetHook. HookCount is the countdown, lowered
        /// once per traced instruction.
        /// </summary>
        protected int BaseHookCount { get; set; }

        protected int HookCount { get; set; }

        protected ScriptHook DebuggerHook { get; set; }

        protected HookEvents DebuggerHookEvents { get; set; }

        protected int DebuggerBaseHookCount { get; set; }

        protected int DebuggerHookCount { get; set; }

        /// <summary>
        /// The debugger channel is served first, then the host's channel, for the same event.
        /// </summary>
        protected void DoHook(HookEvents evnt, int line)
        {
            DoHookChannel(evnt, line, true);
            DoHookChannel(evnt, line, false);
        }

        protected void DoHookChannel(HookEvents evnt, int line, bool isDebugger)
        {
            ScriptHook hook = isDebugger ? DebuggerHook : Hook;
            HookEvents events = isDebugger ? DebuggerHookEvents : HookEvents;
            bool allowed = isDebugger ? AllowDebuggerHook : AllowHook;
            // A channel does nothing without a callback, while its own flag is off, or when the
            // event was not selected.
            if (hook == null || !allowed || !events.HasFlag(evnt))
                return;
            // The infos describe the current level, and HookDebugInfos also carries the event and
            // line.
            var infos = new HookDebugInfos(this, MainStack, CurrentCall, evnt, line);
            int top = CurrentStack.StackSize;
            // Only the running channel is switched off. A hook is not re-entered by its own code,
            // but the other channel can still fire.
            if (isDebugger)
                AllowDebuggerHook = false;
            else
                AllowHook = false;
            // Hooked marks the level, so YieldK, continuation checks, FunctionNameFromCall and
            // CallDebugInfos treat it as inside a hook.
            CurrentCall.Status |= CallStatus.Hooked;
            try
            {
                hook(this, infos);
            }
            finally
            {
                // The top is restored, so values a hook leaves on the stack are discarded.
                CurrentStack.SetTop(top);
                if (isDebugger)
                    AllowDebuggerHook = true;
                else
                    AllowHook = true;
                CurrentCall.Status &= ~CallStatus.Hooked;
            }
        }

        protected bool ChangedLine(ScriptFunction function, int oldPC, int newPC)
        {
            // Lines maps only some PCs to lines, and a function without entries never reports a
            // change.
            if (function.Lines.Count == 0)
                return false;
            if (!function.Lines.TryGetValue(oldPC, out int oldLine))
                oldLine = -1;
            if (!function.Lines.TryGetValue(newPC, out int newLine))
                newLine = -1;
            if (oldLine >= 0 && newLine >= 0)
                return oldLine != newLine;
            if (newLine >= 0)
                return true;
            while (oldPC < --newPC)
            {
                if (function.Lines.TryGetValue(newPC, out newLine))
                    return oldLine != newLine;
            }
            return false;
        }

        protected bool TraceExec(CallLevel call)
        {
            // Only line and count events need tracing on each instruction.
            bool hooked = (HookEvents & (HookEvents.Line | HookEvents.Count)) != HookEvents.None;
            bool debuggerHooked = (DebuggerHookEvents & (HookEvents.Line | HookEvents.Count)) != HookEvents.None;
            // A false result makes RunCode stop tracing until after its next call instruction.
            if (!hooked && !debuggerHooked)
                return false;
            if (hooked && AllowHook)
                TraceExecChannel(call, false);
            if (debuggerHooked && AllowDebuggerHook)
                TraceExecChannel(call, true);
            return true;
        }

        protected void TraceExecChannel(CallLevel call, bool isDebugger)
        {
            HookEvents events = isDebugger ? DebuggerHookEvents : HookEvents;
            // With count events, each traced instruction lowers the channel's countdown. Reaching
            // zero reloads it and fires Count. Without line events and without a count hit,
            // nothing else happens.
            bool counted = events.HasFlag(HookEvents.Count) && DecrementHookCount(isDebugger) == 0;
            if (counted)
                ResetHookCount(isDebugger);
            else if (!events.HasFlag(HookEvents.Line))
                return;
            if (counted)
                DoHookChannel(HookEvents.Count, -1, isDebugger);
            if (events.HasFlag(HookEvents.Line))
            {
                int pc = call.PC;
                int oldPC = call.OldPC;
                // A line event fires when PC moves backward or stays put, as in a loop, or when
                // ChangedLine sees a new line. On a fresh start OldPC is 1, so PC 0 reports the
                // first line.
                if (pc <= oldPC || ChangedLine(call.ScriptFunction, oldPC, pc))
                {
                    int line = call.ScriptFunction.FindLineOfAddress(pc);
                    DoHookChannel(HookEvents.Line, line, isDebugger);
                }
                // OldPC remembers the last traced PC for the next comparison.
                call.OldPC = pc;
            }
        }

        protected int DecrementHookCount(bool isDebugger)
        {
            if (!isDebugger)
                return --HookCount;
            return --DebuggerHookCount;
        }

        protected void ResetHookCount(bool isDebugger)
        {
            if (isDebugger)
            {
                DebuggerHookCount = DebuggerBaseHookCount;
                return;
            }
            HookCount = BaseHookCount;
        }

        public IScript SetHook(ScriptHook hook, HookEvents events, int count)
        {
            // A null hook or an empty event set clears the channel. In both cases the countdown is
            // reloaded from the new base count.
            if (hook == null || events == HookEvents.None)
            {
                Hook = null;
                HookEvents = HookEvents.None;
                BaseHookCount = 0;
            }
            else
            {
                Hook = hook;
                HookEvents = events;
                BaseHookCount = count;
            }
            ResetHookCount(false);
            return this;
        }

        public (ScriptHook, HookEvents, int) GetHook()
        {
            // The base count is returned, not the countdown left.
            return (Hook, HookEvents, BaseHookCount);
        }

        public IScript SetDebuggerHook(ScriptHook hook, HookEvents events, int count)
        {
            if (hook == null || events == HookEvents.None)
            {
                DebuggerHook = null;
                DebuggerHookEvents = HookEvents.None;
                DebuggerBaseHookCount = 0;
            }
            else
            {
                DebuggerHook = hook;
                DebuggerHookEvents = events;
                DebuggerBaseHookCount = count;
            }
            ResetHookCount(true);
            return this;
        }

        public (ScriptHook, HookEvents, int) GetDebuggerHook()
        {
            return (DebuggerHook, DebuggerHookEvents, DebuggerBaseHookCount);
        }

        #endregion

        #region Debug

        protected string ChunkId(string source)
        {
            int size = IdSize;
            // An empty or null source gives an empty string.
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            // A source starting with '=' is shown literally without the '=', cut to IdSize - 1
            // characters.
            if (source.StartsWith("="))
            {
                if (source.Length <= size)
                    return source.Substring(1);
                return source.Substring(1, size - 1);
            }
            // A source starting with '@' is shown without the '@'. When it is too long, only its
            // last IdSize - 3 characters remain after "...", 60 characters in all.
            if (source.StartsWith("@"))
            {
                if (source.Length <= size)
                    return source.Substring(1);
                size -= ChunkRets.Length;
                string end = source.Substring(source.Length - size, size);
                return ChunkRets + end;
            }
            var builder = new StringBuilder();
            int length = source.Length;
            int newLine = source.IndexOfAny(new[] { '\n', '\r' });
            builder.Append(ChunkPre);
            // Any other source is inline text shown in [string "..."] form. The 9-character
            // prefix, the 3-character ellipsis, the 2-character suffix and one more leave 45
            // characters of text. "return 1" gives [string "return 1"]; longer text, or text with
            // a line break, keeps only its first line cut to 45, followed by "...".
            size -= ChunkPre.Length + ChunkRets.Length + ChunkPos.Length + 1;
            if (length < size && newLine < 0)
                builder.Append(source);
            else
            {
                if (newLine >= 0)
                    length = newLine;
                if (length > size)
                    length = size;
                builder.Append(source.Substring(0, length));
                builder.Append(ChunkRets);
            }
            builder.Append(ChunkPos);
            return builder.ToString();
        }

        protected string GetObjectTypeName(IScriptValue value)
        {
            // A string __name in the metatable overrides the built-in type name in messages.
            if (value is IRawScriptValue raw && raw.RawValue is IMetaValue meta && meta.Metatable != null)
            {
                ScriptValue name = meta.Metatable.Get("__name");
                if (name.IsString())
                    return name.AsString();
            }
            return TypeName(value.ValueType.MainType());
        }

        protected string UpvalName(ScriptFunction function, int uv)
        {
            // An index past the function's upvalues, or an unnamed upvalue, gives "?".
            UpValueDef def = uv < function.UpValues.Count ? function.UpValues[uv] : null;
            return def?.Name ?? "?";
        }

        protected (string, string) GetUpvalName(CallLevel call, IScriptValue value)
        {
            ScriptFunction function = call.ScriptFunction;
            if (function != null)
            {
                for (int i = 0, count = function.UpValues.Count; i < count; i++)
                {
                    // The value is matched by Equals against each upvalue of the call, and the
                    // first match names it.
                    if (call.UpValues[i].Value.Equals(value))
                        return (UpvalName(function, i), "upvalue");
                }
            }
            return (null, null);
        }

        protected (string, string) ConstName(ScriptFunction function, int index)
        {
            // Only a string constant gives a name; any other constant gives "?" with no kind.
            ScriptValue constant = function.Constants[index];
            if (constant.IsString())
                return (constant.AsString(), "constant");
            return ("?", null);
        }

        protected string RegName(ScriptFunction function, int pc, int c)
        {
            // Only a name that comes from a constant, whose kind starts with 'c', is kept; locals
            // and the rest become "?".
            var (name, kind) = BasicGetObjectName(function, ref pc, c);
            if (kind == null || kind[0] != 'c')
                name = "?";
            return name;
        }

        protected string IsEnv(ScriptFunction function, int pc, Instruction i, bool isUpVal)
        {
            string name;
            // B holds the table operand: an upvalue index when isUpVal is set, a register
            // otherwise.
            int table = i.B;
            if (isUpVal)
                name = UpvalName(function, table);
            else
            {
                var (objectName, kind) = BasicGetObjectName(function, ref pc, table);
                // For a register, only a local or upvalue name counts as the table's name.
                name = kind == "local" || kind == "upvalue" ? objectName : null;
            }
            // An access through a table named _ENV is reported as a global, and any other access
            // as a field.
            return name == "_ENV" ? "global" : "field";
        }

        protected int InStack(CallLevel call, IScriptValue value)
        {
            // Finds the register by object identity within the call's frame. A value that is not
            // one of its slots, such as a constant or a scratch slot, gives -1.
            if (value is StackSlot slot)
            {
                IStackFrame stack = call.Stack;
                for (int i = 0, count = stack.StackSize; i < count; i++)
                {
                    if (ReferenceEquals(stack[i], slot))
                        return i;
                }
            }
            return -1;
        }

        protected int FilterPC(int pc, int jmptarget)
        {
            // A setting instruction before the latest jump target may be bypassed by that jump, so
            // it cannot name the register.
            if (pc < jmptarget)
                return -1;
            return pc;
        }

        protected int FindSetReg(ScriptFunction function, int lastpc, int reg)
        {
            // Scans every instruction before lastpc; the last one writing reg wins, filtered
            // against the furthest forward jump target seen. With lastpc 8 and a jump at 2 to 6, a
            // write only at 4 gives -1, while a write at 7 gives 7.
            int setReg = -1;
            int jmpTarget = 0;
            for (int pc = 0; pc < lastpc; pc++)
            {
                var instr = (Instruction)function.Code[pc];
                int a = instr.A;
                bool change;
                switch (instr.OpCode)
                {
                    case OpCode.LoadNil:
                        // LoadNil sets registers A through A+B-1. IForCall overwrites A+2 and
                        // everything above it, and Call overwrites A and everything above it.
                        change = a <= reg && reg < a + instr.B;
                        break;
                    case OpCode.IForCall:
                        change = reg >= a + 2;
                        break;
                    case OpCode.Call:
                        change = reg >= a;
                        break;
                    case OpCode.Jmp:
                        {
                            // A jump's target is the next PC plus its signed offset, and only
                            // targets up to lastpc count.
                            int dest = pc + 1 + instr.SJ;
                            if (dest <= lastpc && dest > jmpTarget)
                                jmpTarget = dest;
                            change = false;
                            break;
                        }
                    default:
                        // Other instructions write register A when their definition says they set
                        // it.
                        change = InstructionDefinition.GetDefinition(instr).SetA && reg == a;
                        break;
                }
                if (change)
                    setReg = FilterPC(pc, jmpTarget);
            }
            return setReg;
        }

        protected (string, string) BasicGetObjectName(ScriptFunction function, ref int refPC, int reg)
        {
            int pc = refPC;
            // A local variable active at this PC names the register directly.
            LocalVar local = function.FindLocalVar(reg, pc);
            if (local != null)
                return (local.Name, "local");
            // refPC is updated to the setting instruction, so GetObjectName inspects the same
            // instruction.
            refPC = pc = FindSetReg(function, pc, reg);
            if (pc != -1)
            {
                var instr = (Instruction)function.Code[pc];
                switch (instr.OpCode)
                {
                    case OpCode.Move:
                        int source = instr.B;
                        // A move from a lower register names the value by its source, traced from
                        // the moving instruction's position.
                        if (source < instr.A)
                            return BasicGetObjectName(function, ref refPC, source);
                        break;
                    case OpCode.GetUpVal:
                        return (UpvalName(function, instr.B), "upvalue");
                    case OpCode.LoadK:
                        return ConstName(function, instr.Bx);
                    case OpCode.LoadKX:
                        // LoadKX keeps its constant index in the following instruction's Ax.
                        return ConstName(function, ((Instruction)function.Code[pc + 1]).Ax);
                }
            }
            return (string.Empty, null);
        }

        protected (string, string) GetObjectName(ScriptFunction function, int lastpc, int reg)
        {
            var name = BasicGetObjectName(function, ref lastpc, reg);
            // A name found by BasicGetObjectName wins. Otherwise the instruction that produced the
            // value may be a table access.
            if (name.Item2 != null)
                return name;
            if (lastpc != -1)
            {
                var instr = (Instruction)function.Code[lastpc];
                switch (instr.OpCode)
                {
                    case OpCode.GetTabUp:
                        // For table reads the key names the value, and IsEnv decides between
                        // global and field. A lookup through Self gets the kind "method".
                        return (ConstName(function, instr.C).Item1, IsEnv(function, lastpc, instr, true));
                    case OpCode.GetTable:
                        return (RegName(function, lastpc, instr.C), IsEnv(function, lastpc, instr, false));
                    case OpCode.GetField:
                        return (ConstName(function, instr.C).Item1, IsEnv(function, lastpc, instr, false));
                    case OpCode.GetK:
                        return (ConstName(function, instr.C).Item1, IsEnv(function, lastpc, instr, false));
                    case OpCode.GetI:
                        return ("integer index", "field");
                    case OpCode.Self:
                        return (instr.K ? ConstName(function, instr.C).Item1 : RegName(function, lastpc, instr.C), "method");
                }
            }
            return (string.Empty, null);
        }

        protected (string, string) FunctionNameFromCode(ScriptFunction function, int pc)
        {
            // The instruction that triggered the call explains it. A call names the called object,
            // and the other instructions name the metamethod they can invoke.
            var instr = (Instruction)function.Code[pc];
            switch (instr.OpCode)
            {
                case OpCode.Call:
                    return GetObjectName(function, pc, instr.A);
                case OpCode.IForCall:
                    return ("for iterator", "for iterator");
                case OpCode.GetTabUp:
                case OpCode.GetTable:
                case OpCode.GetI:
                case OpCode.GetField:
                case OpCode.GetK:
                case OpCode.Self:
                    return ("__index", "metamethod");
                case OpCode.SetTabUp:
                case OpCode.SetTable:
                case OpCode.SetI:
                case OpCode.SetK:
                case OpCode.SetField:
                    return ("__newindex", "metamethod");
                case OpCode.Neg:
                    return ("__unm", "metamethod");
                case OpCode.BNot:
                    return ("__bnot", "metamethod");
                case OpCode.Len:
                    return ("__len", "metamethod");
                case OpCode.Concat:
                    return ("__concat", "metamethod");
                case OpCode.Eq:
                case OpCode.EqK:
                case OpCode.EqI:
                    return ("__eq", "metamethod");
                case OpCode.Lt:
                case OpCode.LtI:
                case OpCode.GtI:
                    return ("__lt", "metamethod");
                case OpCode.Le:
                case OpCode.LeI:
                case OpCode.GeI:
                    return ("__le", "metamethod");
                case OpCode.Close:
                case OpCode.Return:
                    return ("__close", "metamethod");
                default:
                    return (string.Empty, null);
            }
        }

        protected (string, string) FunctionNameFromCall(CallLevel call)
        {
            // A hook is not called by an instruction, so it is named "?" with the kind "hook".
            if (call.Status.HasFlag(CallStatus.Hooked))
                return ("?", "hook");
            // PC has moved past the calling instruction, so PC - 1 made the call. External levels
            // have no instruction to inspect.
            if (call.ScriptFunction != null)
                return FunctionNameFromCode(call.ScriptFunction, call.PC - 1);
            return (string.Empty, null);
        }

        protected (string, string) GetFunctionName(CallLevel call)
        {
            // A call is named by its caller's instruction, so the previous level is inspected; the
            // base level has no caller.
            if (call?.Previous != null)
                return FunctionNameFromCall(call.Previous);
            return (string.Empty, null);
        }

        protected string FormatVarInfo(string kind, string name)
        {
            // A missing kind gives an empty string; otherwise the form is " (kind 'name')", e.g. "
            // (local 'x')".
            if (string.IsNullOrEmpty(kind))
                return string.Empty;
            return string.Format(" ({0} '{1}')", kind, name);
        }

        protected string GetVarInfo(IScriptValue value)
        {
            CallLevel call = CurrentCall;
            string name = null;
            string kind = null;
            // Names are looked up only for script levels, and an upvalue match is tried before a
            // register.
            if (call.Status.HasFlag(CallStatus.CallScript))
            {
                (name, kind) = GetUpvalName(call, value);
                if (kind == null)
                {
                    int reg = InStack(call, value);
                    // PC is already past the failing instruction, which must not count as
                    // setting the register.
                    if (reg >= 0)
                        (name, kind) = GetObjectName(call.ScriptFunction, call.PC - 1, reg);
                }
            }
            return FormatVarInfo(kind, name);
        }

        public IDebugInfos GetDebugCall(int level, DebugInfosKind infos = DebugInfosKind.None)
        {
            // A negative level gives null. Level 0 is the current call, and each further step
            // follows Previous.
            if (level < 0)
                return null;
            CallLevel call = CurrentCall;
            while (level > 0 && call != null)
            {
                level--;
                call = call.Previous;
            }
            // The base level, and levels past the end of the chain, give null.
            if (level == 0 && call != null && call != BaseCall)
            {
                // A level keeps its CallDebugInfos once one is made, since the constructor
                // attaches itself to the level.
                CallDebugInfos debugInfos = call.DebugInfos ?? new CallDebugInfos(this, MainStack, call);
                if (infos != DebugInfosKind.None)
                    debugInfos.LoadInfos(infos);
                return debugInfos;
            }
            return null;
        }

        public IDebugInfos GetDebugFunc(DebugInfosKind infos = DebugInfosKind.None)
        {
            // The function is taken from the top and popped.
            RequireValues(1);
            StackSlot function = GetSlot(-1);
            if (!function.IsFunction())
                throw MakeRuntimeError(SR.Err_FunctionExpected);
            CurrentStack.IncTop(-1);
            var debugInfos = new FuncDebugInfos(this, MainStack, function);
            if (infos != DebugInfosKind.None)
                debugInfos.LoadInfos(infos);
            return debugInfos;
        }

        protected (UpValue, IList<UpValue>, int) FindUpValueRefs(int funcIndex, int upVal)
        {
            // upVal is 1-based, so 0 and below give nothing. So does a function index that is
            // invalid or does not hold a closure.
            if (--upVal < 0)
                return (null, null, 0);
            StackSlot slot = GetSlot(funcIndex);
            if (slot == null)
                return (null, null, 0);
            // The list and position are returned too, so UpValueJoin can replace the entry.
            if (slot.IsFunction() && slot.RawValue is Closure closure && upVal < closure.UpValues.Count)
                return (closure.UpValues[upVal], closure.UpValues, upVal);
            return (null, null, 0);
        }

        protected UpValue FindUpValue(int funcIndex, int upVal)
        {
            return FindUpValueRefs(funcIndex, upVal).Item1;
        }

        public bool GetUpValue(int funcIndex, int upVal, bool pushName = false)
        {
            UpValue upValue = FindUpValue(funcIndex, upVal);
            if (upValue != null)
            {
                GetTopSlot(1).SetFrom(upValue.Value);
                // With pushName a nil follows the value, standing in for a name.
                if (pushName)
                    GetTopSlot(1).SetNil();
                return true;
            }
            return false;
        }

        public bool SetUpValue(int funcIndex, int upVal)
        {
            // The new value is the top value, and it is popped only when the upvalue exists.
            RequireValues(1);
            UpValue upValue = FindUpValue(funcIndex, upVal);
            if (upValue != null)
            {
                StackSlot value = GetSlot(-1);
                upValue.Value.SetFrom(value);
                CurrentStack.IncTop(-1);
                return true;
            }
            return false;
        }

        public int GetUpValueId(int funcIndex, int upVal)
        {
            UpValue upValue = FindUpValue(funcIndex, upVal);
            if (upValue == null)
                return 0;
            // The identity hash of the UpValue object, so closures sharing one UpValue report the
            // same id; 0 means there is no such upvalue.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(upValue);
        }

        public bool UpValueJoin(int funcIndex1, int n1, int funcIndex2, int n2)
        {
            var (upValue1, upValues1, index1) = FindUpValueRefs(funcIndex1, n1);
            UpValue upValue2 = FindUpValue(funcIndex2, n2);
            // Closure 1's entry is replaced by closure 2's UpValue object, so both refer to one
            // variable afterward. The result is false when either upvalue is missing or they are
            // already joined.
            if (upValue1 != null && upValue2 != null && upValue1 != upValue2)
            {
                upValues1[index1] = upValue2;
                return true;
            }
            return false;
        }

        #endregion

        #region Environment

        /// <summary>
        /// Shared by the main script and every thread made from it.
        /// </summary>
        protected ScriptContext Context { get; private set; }

        protected virtual void InitializeEnv()
        {
            // Only the main script roots the context and builds the registry, which holds the main
            // thread and a fresh globals table under fixed keys.
            if (Context.MainScript == this)
            {
                GC.AddRoot(Context);
                var registry = CreateCollectableObject<Table>();
                Context.Registry.SetTable(registry);
                registry.Set(RegistryIndexes.MainThread, CreateValue(ScriptValueType.Thread, this));
                registry.Set(RegistryIndexes.Globals, CreateTable());
            }
        }

        protected virtual void FinalizeEnv()
        {
            // The main script drops the registry table.
            if (Context.MainScript == this)
                Context.Registry.SetNil();
        }

        protected IScriptValue GetGlobalsTable()
        {
            // The globals are the table stored in the registry under RegistryIndexes.Globals.
            return Context.Registry.AsTable().Get(RegistryIndexes.Globals);
        }

        public IScript GetGlobal(string name)
        {
            // Null or empty names are rejected. A name made only of spaces passes and becomes the
            // empty string once trimmed.
            if (string.IsNullOrEmpty(name))
                throw MakeRuntimeError(SR.Err_Runtime_InvalidGlobalName);
            MainStack.CheckStack(1, false);
            StackSlot result = GetTopSlot(1);
            // The lookup goes through DoGetTable, so the globals table's __index applies; the
            // result is pushed.
            DoGetTable(GetGlobalsTable(), CreateValue(name.Trim()), result);
            return this;
        }

        public IScript SetGlobal(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw MakeRuntimeError(SR.Err_Runtime_InvalidGlobalName);
            RequireValues(1);
            StackSlot value = GetSlot(-1);
            // The value on top is stored with __newindex applied, and then popped.
            DoSetTable(GetGlobalsTable(), CreateValue(name.Trim()), value);
            MainStack.IncTop(-1);
            return this;
        }

        public void SetWarning(WarnFunction function, object userData)
        {
            // Stored in the context, so all threads share one warning function.
            Context.WarningFunction = function;
            Context.WarningUserData = userData;
        }

        public void Warning(string message, bool toContinue)
        {
            // Without a function set, warnings are dropped.
            Context.WarningFunction?.Invoke(Context.WarningUserData, message, toContinue);
        }

        public void SetPanic(PanicFunction function, object userData)
        {
            Context.PanicFunction = function;
            Context.PanicUserData = userData;
        }

        protected void Panic(Exception error)
        {
            // Without a panic function nothing happens, and the caller goes on to rethrow.
            Context.PanicFunction?.Invoke(Context.PanicUserData, error);
        }

        #endregion

        #region Errors

        protected T MakeMessageError<T>(Func<ScriptValue, T> errBuilder) where T : ScriptError
        {
            // With an error handler installed, the handler and the message are placed at the top
            // and the handler is called with one result. That result becomes the error value.
            // The handler is taken off while it runs, so an error inside it is not handled again.
            if (ErrorHandler.HasValue)
            {
                // ErrorHandler is an absolute MainStack index, set up by PCallK.
                StackSlot handler = MainStack[ErrorHandler.Value];
                int? errorHandler = ErrorHandler;
                ErrorHandler = null;
                MainStack.CheckStack(1, false);
                IStackFrame stack = CurrentStack;
                // The message on top is copied up one slot and the handler put in its place, so
                // the handler gets the message as its only argument. For example, with the message
                // at 4, the handler ends at 4 and the message at 5, and the call's one result
                // lands back at 4.
                stack[stack.StackSize].SetFrom(stack[stack.StackSize - 1]);
                stack[stack.StackSize - 1].SetFrom(handler);
                stack.IncTop(1);
                // The handler runs with a blocking count, so it cannot yield.
                DoCall(1, 1, 1, null, null, null);
                ErrorHandler = errorHandler;
            }
            // The value now on top, either the handler's result or the original message, becomes
            // the exception's error value; it stays on the stack.
            return errBuilder(Get(-1));
        }

        protected RuntimeError MakeRuntimeError()
        {
            // Wraps whatever value is on top, after the message handler, if any, has replaced it.
            return MakeMessageError(e => new RuntimeError(e));
        }

        protected string AddSourceInfo(string message, string source, int line)
        {
            string chunk = string.IsNullOrEmpty(source) ? "?" : ChunkId(source);
            // Gives "chunk:line: message", with "?" standing for a missing source.
            return string.Format("{0}:{1}: {2}", chunk, line, message);
        }

        protected string AddSourceInfo(string message, string source, Position position)
        {
            string chunk = string.IsNullOrEmpty(source) ? "?" : ChunkId(source);
            // The same form, with the column after the line.
            return string.Format("{0}:{1},{2}: {3}", chunk, position.Line, position.Column, message);
        }

        protected RuntimeError MakeRuntimeError(string message, params object[] args)
        {
            string text = string.Format(message, args);
            // In a script level the failing instruction, PC - 1, supplies the line; other levels
            // get no prefix.
            if (CurrentCall.Status.HasFlag(CallStatus.CallScript))
            {
                int line = CurrentCall.ScriptFunction.FindLineOfAddress(CurrentCall.PC - 1);
                text = AddSourceInfo(text, CurrentCall.ScriptFunction.Source, line);
            }
            // The text is pushed so MakeMessageError can hand it to the handler.
            PushString(text);
            return MakeRuntimeError();
        }

        protected RuntimeError MakeTypeError(IScriptValue value, string op, string extra, string message = null)
        {
            string typeName = GetObjectTypeName(value);
            // Trailing dots are removed from extra before formatting, and message defaults to the
            // standard type-error template.
            return MakeRuntimeError(message ?? SR.Err_TypeErrorMessage, op, typeName, extra?.TrimEnd('.'));
        }

        protected RuntimeError MakeTypeError(IScriptValue value, string op)
        {
            return MakeTypeError(value, op, GetVarInfo(value), null);
        }

        protected RuntimeError MakeConcatError(IScriptValue opeA, IScriptValue opeB)
        {
            // The operand that is neither a string nor a number is the one blamed: when the first
            // is a string or number, the second is named.
            if (opeA.IsString() || opeA.IsNumber())
                opeA = opeB;
            return MakeTypeError(opeA, SR.Err_ConcatErrorInfo);
        }

        protected RuntimeError MakeCallError(IScriptValue value)
        {
            CallLevel call = CurrentCall;
            var (name, kind) = FunctionNameFromCall(call);
            // A name from the calling instruction is preferred, with GetVarInfo as the fallback.
            string varInfo = kind != null ? FormatVarInfo(kind, name) : GetVarInfo(value);
            return MakeTypeError(value, "call", varInfo, SR.Err_Runtime_ValueIsNotCallable);
        }

        protected void SetErrorOnStack(Exception error)
        {
            // A runtime error's value is pushed unless it is already on top, so an error built by
            // MakeMessageError is not duplicated. A missing value falls back to the message
            // string.
            if (error is RuntimeError runtimeError)
            {
                ScriptValue value = runtimeError.Error.IsNone() ? CreateValue(runtimeError.ErrorMessage) : runtimeError.Error;
                if (value != Get(-1))
                    Push(value);
                return;
            }
            // A syntax error made by MakeSyntaxError already has its message on top.
            if (error is SyntaxError syntaxError && !syntaxError.Error.IsNone() && syntaxError.Error == Get(-1))
                return;
            // Other script errors push their message.
            if (error is ScriptError scriptError)
            {
                PushString(scriptError.ErrorMessage);
                return;
            }
            // Any other exception pushes two values: the exception as full userdata, then the
            // message of its innermost exception.
            PushUserData(error, 0).PushString(error.GetBaseException().Message);
        }

        protected SyntaxError MakeSyntaxError(string message, string near, string source, Position? position)
        {
            // Without a position, line -1 is used.
            if (position.HasValue)
                message = AddSourceInfo(message, source, position.Value);
            else
                message = AddSourceInfo(message, source, -1);
            if (!string.IsNullOrEmpty(near))
                message = string.Format(SR.Err_Syntax_MessageWithNear, message.Trim('.'), near);
            PushString(message);
            // Loading is protected on its own, so no message handler of a running call applies.
            return new SyntaxError(Get(-1), position);
        }

        public int Error()
        {
            RequireValues(1);
            // The value on top passes through the message handler, if any, and is thrown.
            throw MakeMessageError(e => new RuntimeError(e));
        }

        #endregion

        #region Memory

        /// <summary>
        /// The script's own collector, shared by the whole context; for this reason calls to the
        /// .NET collector are written System.GC.
        /// </summary>
        protected GarbageCollector GC { get; private set; }

        protected virtual void InitializeMemory()
        {
            // Only the main script creates the collector, with a host that sends finalizers to the
            // main script; threads take the context's collector.
            if (Context.MainScript == this)
                Context.GC = new GarbageCollector(new GCHost { MainScript = this });
            GC = Context.GC;
        }

        protected virtual void FinalizeMemory()
        {
            if (Context.MainScript == this)
            {
                // Threads are disposed one at a time from the front. The loop ends only when each
                // disposal removes its thread from Context.Threads.
                while (Context.Threads.Count > 0)
                    Context.Threads[0].Dispose();
                GC.Dispose();
            }
            GC = null;
        }

        protected virtual T CreateCollectableObject<T>() where T : class, ICollectableObject
        {
            // A collector step runs before each allocation, and the new object is then registered
            // so the collector tracks it.
            GC.Collect(false, false);
            // Types created here need a parameterless constructor.
            T obj = Activator.CreateInstance<T>();
            GC.AddObject(obj);
            return obj;
        }

        protected virtual bool CallFinalizer(ICollectableObject obj)
        {
            var value = new StackSlot();
            value.SetFrom(obj);
            var finalizer = new StackSlot();
            // An object with no __gc is not finalized here, and false is returned.
            if (!DoGetMetaEvent(value, "__gc", finalizer))
                return false;
            bool allowHook = AllowHook;
            AllowHook = false;
            // The finalizer and the object are pushed as a call with one argument, and the object
            // is also passed as self.
            GetTopSlot(1).SetFrom(finalizer);
            GetTopSlot(1).SetFrom(value);
            // Errors from a finalizer are caught and dropped, and true is returned anyway.
            RawRunProtectedCall<bool>(_ =>
            {
                DoCallK(1, 0, null, null, value);
            }, true);
            AllowHook = allowHook;
            return true;
        }

        public int ControlGC(GcCommand command, int arg = -1)
        {
            // Commands that report a value return it; the others return -1.
            switch (command)
            {
                case GcCommand.Start:
                    GC.Start();
                    break;
                case GcCommand.Stop:
                    GC.Stop();
                    break;
                case GcCommand.Collect:
                    // A dropped value keeps its reference until .NET collects it, and an unreachable
                    // object is unlinked on the third sweep after it was condemned: so .NET collects
                    // first, and three full cycles then free all garbage and clear its weak entries.
                    System.GC.Collect();
                    for (int i = 0; i < 3; i++)
                        GC.Collect(true, true);
                    break;
                case GcCommand.FullCollect:
                    GC.Collect(true, true);
                    break;
                case GcCommand.NextStep:
                    // Stepping while in full-collect mode does nothing and returns 0.
                    if (GC.GcMode == GcRunningMode.FullCollect)
                        return 0;
                    GC.Collect(true, false);
                    break;
                case GcCommand.Pause:
                    return GC.GcPause;
                case GcCommand.SetPause:
                    GC.GcPause = arg;
                    return GC.GcPause;
                case GcCommand.Count:
                    return GC.Count;
                case GcCommand.CycleCount:
                    return GC.CycleCount;
                case GcCommand.StepCount:
                    return GC.StepCount;
                case GcCommand.Mode:
                    return (int)GC.GcMode;
                case GcCommand.SetMode:
                    // An undefined mode value is ignored, and 0 is returned.
                    if (!Enum.IsDefined(typeof(GcRunningMode), arg))
                        return 0;
                    GC.GcMode = (GcRunningMode)arg;
                    break;
                case GcCommand.IsRunning:
                    // 1 means running and 0 otherwise; IsPaused answers the same way.
                    return GC.Status != GcStatus.Stopped ? 1 : 0;
                case GcCommand.IsPaused:
                    return GC.Status == GcStatus.Paused ? 1 : 0;
            }
            return -1;
        }

        #endregion

        #region Metatables

        /// <summary>
        /// An empty hook for derived classes, called by InitializeState between the stack and the
        /// call setup.
        /// </summary>
        protected virtual void InitializeMeta()
        {
        }

        protected virtual void FinalizeMeta()
        {
        }

        protected Table DoGetMetatable(StackSlot slot)
        {
            Table metatable;
            // Values that carry their own metatable use it. Others share one metatable per type,
            // kept in the context.
            if (slot.RawValue is IMetaValue metaValue)
                metatable = metaValue.Metatable;
            else
                Context.ValueTypeMetatables.TryGetValue(MetatableType(slot), out metatable);
            return metatable;
        }

        /// <summary>
        /// The key of a value's shared metatable: its main type, so that integers and floats, true and
        /// false share one, and one for every function, script or .NET.
        /// </summary>
        private static ScriptValueType MetatableType(StackSlot slot)
            => slot.ValueType.IsFunction() ? ScriptValueType.ScriptFunction : slot.ValueType.MainType();

        protected void DoSetMetatable(StackSlot slot, Table mt)
        {
            if (slot.RawValue is IMetaValue metaValue)
            {
                // Setting a metatable on a value without its own replaces the shared one for every
                // value of that type; null clears it.
                metaValue.Metatable = mt;
                return;
            }
            Context.ValueTypeMetatables[MetatableType(slot)] = mt;
        }

        public bool GetMetatable(int index)
        {
            StackSlot slot = GetSlot(index, true);
            Table metatable = DoGetMetatable(slot);
            if (metatable != null)
            {
                // A metatable is pushed only when it exists; nothing is pushed when false is
                // returned.
                MainStack.CheckStack(1, false);
                GetTopSlot(1).SetTable(metatable);
                return true;
            }
            return false;
        }

        public IScript SetMetatable(int index)
        {
            RequireValues(1);
            StackSlot value = GetSlot(-1);
            Table metatable;
            // Nil or none removes the metatable, and anything other than a table is an error. The
            // value is popped afterward.
            if (value.IsNoneOrNil())
                metatable = null;
            else if (value.IsTable())
                metatable = (Table)value.RawValue;
            else
                throw MakeRuntimeError(SR.Err_Runtime_NilOrTableExpected);
            StackSlot slot = GetSlot(index, true);
            DoSetMetatable(slot, metatable);
            CurrentStack.IncTop(-1);
            return this;
        }

        protected bool DoGetMetaEvent(StackSlot value, string name, StackSlot result)
        {
            Table metatable = DoGetMetatable(value);
            if (metatable != null)
            {
                // A nil entry counts as absent. result always ends holding either the value found
                // or nil.
                result.SetFrom(metatable.Get(name));
                return !result.IsNoneOrNil();
            }
            result.SetNil();
            return false;
        }

        protected void DoCallMetaEvent(IScriptValue meta, StackSlot self, IScriptValue arg1, IScriptValue arg2, StackSlot arg3, bool hasRes)
        {
            MainStack.CheckStack(4, false);
            // The handler and two operands are pushed as a call. With hasRes it takes two
            // arguments and returns one result, which is copied into arg3 and popped. Otherwise
            // arg3 is a third argument and nothing is returned.
            PushValues(meta, arg1, arg2);
            if (!hasRes && arg3 != null)
                PushValues(arg3);
            int returns = hasRes ? DoCallK(2, 1, null, null, self) : DoCallK(3, 0, null, null, self);
            IStackFrame stack = CurrentStack;
            if (hasRes)
                arg3.SetFrom(stack[stack.StackSize - 1]);
            stack.IncTop(-returns);
        }

        protected bool DoBinaryMetaEvent(string name, StackSlot op1, StackSlot op2, StackSlot result)
        {
            var meta = new StackSlot();
            StackSlot self = op1;
            // The first operand's metamethod wins, and the second's is tried only when the first
            // has none. self becomes the operand that supplied it.
            if (!DoGetMetaEvent(op1, name, meta) || meta.IsNoneOrNil())
            {
                self = op2;
                if (!DoGetMetaEvent(op2, name, meta))
                    meta.SetNil();
            }
            // Returning false lets the caller raise its own error.
            if (meta.IsNoneOrNil())
                return false;
            DoCallMetaEvent(meta, self, op1, op2, result, true);
            return true;
        }

        #endregion

        #region Stack

        /// <summary>
        /// One stack holds the frames of every level of this thread.
        /// </summary>
        protected Stack.Stack MainStack { get; private set; }

        /// <summary>
        /// All relative API indexes resolve against this frame.
        /// </summary>
        protected IStackFrame CurrentStack => CurrentCall.Stack;

        protected virtual void InitializeStack()
        {
            // The stack is sized from the options and registered as a collector root.
            MainStack = new Stack.Stack(Options.MinStackSize, Options.MaxStackSize);
            GC.AddRoot(MainStack);
        }

        protected virtual void FinalizeStack()
        {
            // SetTop(0) drops every value before the stack stops being a root.
            MainStack.SetTop(0);
            GC.RemoveRoot(MainStack);
        }

        public int RegistryIndex => PseudoIndexRegistry;

        public int SelfIndex => PseudoIndexSelf;

        protected bool IsPseudoIndex(int index)
        {
            // The registry and self indexes are single values; every index below
            // PseudoIndexUpValue addresses an upvalue.
            return index == PseudoIndexRegistry || index == PseudoIndexSelf || index < PseudoIndexUpValue;
        }

        protected int ValidIndex(int index)
        {
            // Index 0 names no slot and maps to -1. Positive indexes are 1-based, so 1 is frame
            // slot 0, and negative indexes count from the top.
            if (index == 0)
                return -1;
            return CurrentStack.AbsoluteIndex(index > 0 ? index - 1 : index);
        }

        protected StackSlot GetTopSlot(int inc = 0)
        {
            IStackFrame stack = CurrentStack;
            // The slot just above the top. With inc 0 it serves as a scratch slot; with inc 1 it
            // becomes the new top value.
            StackSlot slot = stack[stack.StackSize];
            if (inc != 0)
                stack.IncTop(inc);
            return slot;
        }

        protected StackSlot GetSlot(int index, bool checkValid = false)
        {
            IStackFrame stack = CurrentStack;
            // Pseudo indexes are resolved first, since they would be out of range as stack
            // indexes.
            if (IsPseudoIndex(index))
            {
                if (index == PseudoIndexRegistry)
                    return Context.Registry;
                if (index == PseudoIndexSelf)
                    return CurrentCall.Self;
                if (index < PseudoIndexUpValue)
                {
                    // Index PseudoIndexUpValue - 1 gives upvalue 0, which is the index
                    // UpValIndex(1) returns.
                    int upValue = PseudoIndexUpValue - index - 1;
                    if (CurrentCall.UpValues != null && CurrentCall.UpValues.Count > upValue)
                        return CurrentCall.UpValues[upValue].Value;
                }
                if (checkValid)
                    throw MakeRuntimeError(SR.Err_Runtime_InvalidIndex, index);
                return null;
            }
            // Index 0 reads the current call's Self.
            if (index == 0)
                return CurrentCall.Self;
            int absIndex = ValidIndex(index);
            if (!stack.IsValidIndex(absIndex))
            {
                // With checkValid an invalid index is a runtime error; otherwise null is returned
                // and callers test for it.
                if (checkValid)
                    throw MakeRuntimeError(SR.Err_Runtime_InvalidIndex, index);
                return null;
            }
            return CurrentStack[absIndex];
        }

        protected StackSlot GetSlotAsTable(int index)
        {
            StackSlot slot = GetSlot(index, true);
            if (!slot.IsTable())
                throw MakeRuntimeError(SR.Err_TableExpected);
            return slot;
        }

        protected void RequireValues(int count)
        {
            // The count is compared with the values in the current frame only.
            if (count > CurrentStack.GetTop())
                throw MakeRuntimeError(SR.Err_Runtime_NoEnoughValueInStack);
        }

        public IScript Top(int idx)
        {
            // The value is passed unchanged to the frame's SetTop.
            CurrentStack.SetTop(idx);
            return this;
        }

        public int Top()
        {
            return CurrentStack.GetTop();
        }

        public int AbsIndex(int index)
        {
            IStackFrame stack = CurrentStack;
            // A negative index becomes its 1-based form: with five values, -1 gives 5 and -5 gives
            // 1. The result is never below 0, and positive and pseudo indexes are returned
            // unchanged.
            if (index < 0 && !IsPseudoIndex(index))
                return Math.Max(0, stack.StackSize + index + 1);
            return index;
        }

        public bool CheckStack(int count)
        {
            return MainStack.CheckStack(count, false);
        }

        public IScript PushNil()
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetNil();
            return this;
        }

        public IScript PushBool(bool value)
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetBool(value);
            return this;
        }

        public IScript PushInt(long value)
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetInt(value);
            return this;
        }

        public IScript PushFloat(double value)
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetFloat(value);
            return this;
        }

        public IScript PushString(string value)
        {
            MainStack.CheckStack(1, false);
            StackSlot slot = GetTopSlot(1);
            // A null string is pushed as nil.
            if (value == null)
                slot.SetNil();
            else
                slot.SetString(value);
            return this;
        }

        public IScript Push(ScriptValue value)
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetFrom(value);
            return this;
        }

        public IScript Push(IEnumerable<ScriptValue> values)
        {
            // A null sequence pushes nothing.
            return PushValues((values ?? Enumerable.Empty<ScriptValue>()).OfType<IScriptValue>().ToArray());
        }

        protected IScript PushValues(params IScriptValue[] values)
        {
            int count = values.Length;
            // Room is reserved and the top raised before the copies, which fill the new slots in
            // order from the old top.
            MainStack.CheckStack(count, false);
            IStackFrame stack = CurrentStack;
            int top = stack.GetTop();
            stack.IncTop(count);
            foreach (IScriptValue value in values)
                stack[top++].SetFrom(value);
            return this;
        }

        public IScript PushStack(int index)
        {
            // An invalid index is an error, raised before anything is pushed.
            StackSlot slot = GetSlot(index, true);
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetFrom(slot);
            return this;
        }

        public IScript Pop(int count = 1)
        {
            // A count of zero or less leaves the stack unchanged.
            if (count > 0)
                CurrentStack.SetTop(-count);
            return this;
        }

        public ScriptValue PopValue()
        {
            // An empty frame gives nil, and nothing is popped.
            StackSlot slot = GetSlot(-1);
            if (slot != null)
            {
                CurrentStack.IncTop(-1);
                return slot.AsValue();
            }
            return ScriptValue.Nil;
        }

        public ScriptValue Get(int index)
        {
            return GetSlot(index).AsValue();
        }

        public bool IsNumber(int index)
        {
            StackSlot slot = GetSlot(index);
            // Strings that parse as numbers count as numbers.
            return ConvertToNumber(slot).HasValue;
        }

        public bool IsInteger(int index)
        {
            return GetSlot(index).IsInt();
        }

        public bool IsString(int index)
        {
            StackSlot slot = GetSlot(index);
            // Numbers count as strings too, since ConvertToString can turn them into one.
            return slot != null && (slot.ValueType == ScriptValueType.String || slot.ValueType == ScriptValueType.Integer || slot.ValueType == ScriptValueType.Float);
        }

        public bool IsExternalFunction(int index)
        {
            StackSlot slot = GetSlot(index);
            return slot != null && (slot.ValueType == ScriptValueType.ExternalFunction || slot.ValueType == ScriptValueType.ExternalClosure || slot.ValueType == ScriptValueType.ExternalMethod);
        }

        public bool IsUserData(int index)
        {
            return GetSlot(index).IsUserData();
        }

        public ScriptValueType Type(int index)
        {
            // An invalid index gives None.
            return GetSlot(index)?.ValueType ?? ScriptValueType.None;
        }

        public bool Copy(int fromIdx, int toIdx)
        {
            StackSlot from = GetSlot(fromIdx);
            // Both indexes must be valid. Pseudo indexes resolve too, so the target may be an
            // upvalue.
            if (from == null)
                return false;
            StackSlot to = GetSlot(toIdx);
            if (to == null)
                return false;
            to.SetFrom(from);
            return true;
        }

        private void Reverse(int from, int to)
        {
            IStackFrame stack = CurrentStack;
            var temp = new StackSlot();
            // Swaps slots from both ends inward; from and to are inclusive frame indexes.
            for (; from < to; from++, to--)
            {
                StackSlot first = stack[from];
                StackSlot last = stack[to];
                temp.SetFrom(first);
                first.SetFrom(last);
                last.SetFrom(temp);
            }
        }

        public bool Rotate(int index, int count)
        {
            IStackFrame stack = CurrentStack;
            int start = ValidIndex(index);
            if (!stack.IsValidIndex(start))
                return false;
            int end = stack.StackSize - 1;
            // Three reversals rotate the range from start to the top by count places toward the
            // top. With a b c d, start 0 and count 1, middle is 2: reversing 0..2 gives c b a d,
            // 3..3 changes nothing, and reversing all gives d a b c. A negative count rotates
            // toward the bottom.
            int middle = count >= 0 ? end - count : start - count - 1;
            Reverse(start, middle);
            Reverse(middle + 1, end);
            Reverse(start, end);
            return true;
        }

        #endregion

        #region Conversions

        protected long? FloatToInt(double value, FloatToIntRoundingMode mode)
        {
            // Floor mode keeps the floor, Ceil adds one to it, and Equal rejects fractions, so 2.5
            // gives 2, 3 and null.
            double floor = Math.Floor(value);
            if (floor != value)
            {
                if (mode == FloatToIntRoundingMode.Equal)
                    return null;
                if (mode == FloatToIntRoundingMode.Ceil)
                    floor++;
            }
            // The bounds are the long range written as doubles: -2^63 is accepted and 2^63 is not,
            // so any larger float gives null.
            if (floor >= long.MinValue && floor < -(double)long.MinValue)
                return (long)floor;
            return null;
        }

        protected double? InternalStringToNumber(string str)
        {
            // The options culture is tried first and the invariant culture second.
            if (double.TryParse(str, NumberStyles.Any, Options.Culture, out double value))
                return value;
            if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }

        protected bool StringToNumber(string str, StackSlot result)
        {
            // Blank strings fail; all others are trimmed first.
            if (string.IsNullOrWhiteSpace(str))
                return false;
            str = str.Trim();
            // Hex text with an optional sign parses the digits after the prefix as a hexadecimal
            // integer, so "-0x10" gives -16.
            if (str.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase)
                || str.StartsWith("-0x", StringComparison.InvariantCultureIgnoreCase)
                || str.StartsWith("+0x", StringComparison.InvariantCultureIgnoreCase))
            {
                bool negative = str[0] == '-';
                if (long.TryParse(str[0] == '0' ? str.Substring(2) : str.Substring(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
                {
                    result.SetInt(negative ? -hex : hex);
                    return true;
                }
                return false;
            }
            // Next, whole numbers become integers, culture first and invariant second, and
            // anything else that parses becomes a float.
            if (long.TryParse(str, NumberStyles.Integer, Options.Culture, out long integer))
            {
                result.SetInt(integer);
                return true;
            }
            if (long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
            {
                result.SetInt(integer);
                return true;
            }
            if (double.TryParse(str, NumberStyles.Any, Options.Culture, out double number))
            {
                result.SetFloat(number);
                return true;
            }
            if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
            {
                result.SetFloat(number);
                return true;
            }
            return false;
        }

        protected double? ConvertToNumber(IScriptValue value)
        {
            if (value == null)
                return null;
            // Only numbers and strings convert. A string is parsed as a double, without the
            // hexadecimal form that StringToNumber accepts.
            switch (value.ValueType)
            {
                case ScriptValueType.Integer:
                case ScriptValueType.Float:
                    return value.AsNumber();
                case ScriptValueType.String:
                    return InternalStringToNumber(value.AsString());
                default:
                    return null;
            }
        }

        protected long? ConvertToInteger(IScriptValue value, FloatToIntRoundingMode mode)
        {
            if (value == null)
                return null;
            // Integers pass through. Floats and numeric strings are rounded by mode, and
            // out-of-range values give null.
            switch (value.ValueType)
            {
                case ScriptValueType.Integer:
                    return value.AsInt();
                case ScriptValueType.Float:
                    return FloatToInt(value.AsFloat().Value, mode);
                case ScriptValueType.String:
                    {
                        double? number = InternalStringToNumber(value.AsString());
                        if (number.HasValue)
                            return FloatToInt(number.Value, mode);
                        break;
                    }
            }
            return null;
        }

        protected string ConvertToString(IScriptValue value)
        {
            if (value == null)
                return null;
            // Numbers are formatted with the options culture; other types give null.
            switch (value.ValueType)
            {
                case ScriptValueType.Integer:
                    return value.AsInt().Value.ToString(Options.Culture);
                case ScriptValueType.Float:
                    return value.AsFloat().Value.ToString(Options.Culture);
                case ScriptValueType.String:
                    return value.AsString();
                default:
                    return null;
            }
        }

        protected bool ConvertToString(IScriptValue value, StackSlot result)
        {
            string str = ConvertToString(value);
            if (str != null)
            {
                result.SetString(str);
                return true;
            }
            return false;
        }

        public double? ToNumber(int index)
        {
            StackSlot slot = GetSlot(index);
            return ConvertToNumber(slot);
        }

        public long? ToInteger(int index)
        {
            StackSlot slot = GetSlot(index);
            return ConvertToInteger(slot, Options.FloatToIntMode);
        }

        public bool ToBoolean(int index)
        {
            // Only the values IsFalse reports, false and nil, are false.
            return !GetSlot(index).IsFalse();
        }

        public string ToString(int index)
        {
            return ConvertToString(GetSlot(index));
        }

        public ExternalFunction ToExternalFunction(int index)
        {
            return GetSlot(index).AsExternalFunction();
        }

        public object ToUserData(int index)
        {
            return GetSlot(index).AsUserData();
        }

        public T ToUserData<T>(int index)
        {
            return GetSlot(index).AsUserData<T>();
        }

        public IScript ToThread(int index)
        {
            IScript script = GetSlot(index).AsThread();
            // A Thread on the stack is handed out as its proxy, as NewThread does.
            if (script is Thread thread)
                return thread.GetOrCreateProxy();
            return script;
        }

        public string NumberToString(int index)
        {
            StackSlot slot = GetSlot(index);
            // Strings are not converted here; only numbers give text.
            if (slot.IsNumber())
                return ConvertToString(slot);
            return null;
        }

        public double? StringToNumber(string str)
        {
            // The parsed number is written into the slot above the top and pushed only on success.
            StackSlot slot = GetTopSlot(0);
            if (StringToNumber(str, slot))
            {
                CurrentStack.IncTop(1);
                return slot.AsNumber();
            }
            return null;
        }

        #endregion

        #region Tables

        protected bool DoGetTableFast(IScriptValue value, IScriptValue index, StackSlot result, out Table table)
        {
            // A raw read of a table. A nil or missing entry counts as a miss, so the metatable
            // gets consulted; non-tables always miss.
            if (value.IsTable())
            {
                table = value.AsTable();
                ScriptValue item = table.Get(index);
                if (!item.IsNoneOrNil())
                {
                    result.SetFrom(item);
                    return true;
                }
                return false;
            }
            table = null;
            return false;
        }

        protected bool DoGetTable(IScriptValue table, IScriptValue index, StackSlot result)
        {
            if (DoGetTableFast(table, index, result, out Table rawTable))
                return true;
            var self = new StackSlot();
            var current = new StackSlot();
            var handler = new StackSlot();
            current.SetFrom(table);
            self.SetFrom(table);
            // The chain is followed at most Options.IndexChainMaxSize times, each round moving to
            // the value the previous __index gave.
            for (int i = 0; i < Options.IndexChainMaxSize; i++)
            {
                // A non-table needs an __index metamethod. The first round names the original
                // value in the error, later rounds the current one.
                if (rawTable == null)
                {
                    if (!DoGetMetaEvent(current, "__index", handler) || handler.IsNoneOrNil())
                        throw MakeTypeError(i == 0 ? table : current, "index");
                }
                else
                {
                    // A table whose metatable has no __index yields nil.
                    ScriptValue? indexMeta = rawTable.Metatable?.RawGet("__index");
                    if (!indexMeta.HasValue)
                    {
                        result.SetNil();
                        return false;
                    }
                    handler.SetFrom(indexMeta.Value);
                }
                // A function handler is called with the original table as self and, as its first
                // argument, the table whose metatable holds it.
                if (handler.IsFunction())
                {
                    DoCallMetaEvent(handler, self, current, index, result, true);
                    return true;
                }
                // A table handler is read raw; on a miss, its own metatable is examined in the
                // next round.
                if (DoGetTableFast(handler, index, result, out rawTable))
                    return true;
                // Any other handler, such as userdata, is indexed in the next round through its
                // own metatable.
                current.SetFrom(handler);
            }
            throw MakeRuntimeError(SR.Err_Runtime_IndexChainTooLong);
        }

        private bool DoSetTableFast(IScriptValue slot, IScriptValue index, IScriptValue value, out Table table)
        {
            // Only a key that already holds a non-nil value is updated directly; a new key must
            // check __newindex first.
            if (slot.IsTable())
            {
                table = slot.AsTable();
                if (table.Get(index).IsNoneOrNil())
                    return false;
                table.Set(index, value);
                return true;
            }
            table = null;
            return false;
        }

        protected bool DoSetTable(IScriptValue table, IScriptValue index, IScriptValue value)
        {
            if (DoSetTableFast(table, index, value, out Table rawTable))
                return true;
            var self = new StackSlot();
            var current = new StackSlot();
            var handler = new StackSlot();
            current.SetFrom(table);
            self.SetFrom(table);
            for (int i = 0; i < Options.IndexChainMaxSize; i++)
            {
                if (rawTable != null)
                {
                    // A table without __newindex stores the value raw, new keys included.
                    ScriptValue? newIndexMeta = rawTable.Metatable?.RawGet("__newindex");
                    if (!newIndexMeta.HasValue)
                    {
                        rawTable.Set(index, value);
                        return true;
                    }
                    handler.SetFrom(newIndexMeta.Value);
                }
                else if (!DoGetMetaEvent(current, "__newindex", handler) || handler.IsNoneOrNil())
                    throw MakeTypeError(i == 0 ? table : current, "index");
                // A function handler is called with the table holding it, the key and the value,
                // with the original target as self.
                if (handler.IsFunction())
                {
                    var valueSlot = new StackSlot();
                    valueSlot.SetFrom(value);
                    DoCallMetaEvent(handler, self, current, index, valueSlot, false);
                    return true;
                }
                // A table handler gets the value directly when it already has the key; otherwise
                // its own __newindex is checked next.
                if (DoSetTableFast(handler, index, value, out rawTable))
                    return true;
                current.SetFrom(handler);
            }
            throw MakeRuntimeError(SR.Err_Runtime_NewIndexChainTooLong);
        }

        public IScript PushNewTable()
        {
            MainStack.CheckStack(1, false);
            GetTopSlot(1).SetTable(CreateCollectableObject<Table>());
            return this;
        }

        public ScriptValueType RawGetTable(int index)
        {
            RequireValues(1);
            StackSlot table = GetSlotAsTable(index);
            // The key at the top is replaced by the value, without metamethods.
            StackSlot key = CurrentStack[-1];
            key.SetFrom(((Table)table.RawValue).Get(key));
            return key.ValueType;
        }

        public ScriptValueType RawGetField(int index, string field)
        {
            MainStack.CheckStack(1, false);
            StackSlot table = GetSlotAsTable(index);
            StackSlot result = GetTopSlot(1);
            result.SetFrom(((Table)table.RawValue).Get(field));
            return result.ValueType;
        }

        public ScriptValueType RawGetI(int index, long i)
        {
            MainStack.CheckStack(1, false);
            StackSlot table = GetSlotAsTable(index);
            StackSlot result = GetTopSlot(1);
            result.SetFrom(((Table)table.RawValue).Get(i));
            return result.ValueType;
        }

        public ScriptValueType GetTable(int index)
        {
            RequireValues(1);
            StackSlot table = GetSlot(index, true);
            IStackFrame stack = CurrentStack;
            // The key slot at the top is overwritten by the result, so the stack size stays the
            // same.
            StackSlot key = stack[stack.StackSize - 1];
            DoGetTable(table, key, key);
            return key.ValueType;
        }

        public ScriptValueType GetField(int index, string field)
        {
            MainStack.CheckStack(1, false);
            StackSlot table = GetSlot(index, true);
            StackSlot result = GetTopSlot(1);
            // The new top slot first holds the key and is then overwritten with the result.
            result.SetString(field);
            DoGetTable(table, result, result);
            return result.ValueType;
        }

        public ScriptValueType GetI(int index, long i)
        {
            MainStack.CheckStack(1, false);
            StackSlot table = GetSlot(index, true);
            StackSlot result = GetTopSlot(1);
            result.SetInt(i);
            DoGetTable(table, result, result);
            return result.ValueType;
        }

        public IScript RawSetTable(int index)
        {
            RequireValues(2);
            IStackFrame stack = CurrentStack;
            StackSlot table = GetSlotAsTable(index);
            StackSlot value = stack[-1];
            // The key sits below the value, and both are popped.
            StackSlot key = stack[-2];
            ((Table)table.RawValue).Set(key, value);
            stack.IncTop(-2);
            return this;
        }

        public IScript RawSetField(int index, string field)
        {
            RequireValues(1);
            IStackFrame stack = CurrentStack;
            StackSlot table = GetSlotAsTable(index);
            StackSlot value = stack[-1];
            ((Table)table.RawValue).Set(field, value);
            stack.IncTop(-1);
            return this;
        }

        public IScript RawSetI(int index, long i)
        {
            RequireValues(1);
            IStackFrame stack = CurrentStack;
            StackSlot table = GetSlotAsTable(index);
            StackSlot value = stack[-1];
            ((Table)table.RawValue).Set(i, value);
            stack.IncTop(-1);
            return this;
        }

        public IScript SetTable(int index)
        {
            RequireValues(2);
            StackSlot table = GetSlot(index, true);
            IStackFrame stack = CurrentStack;
            StackSlot value = stack[stack.StackSize - 1];
            StackSlot key = stack[stack.StackSize - 2];
            DoSetTable(table, key, value);
            stack.IncTop(-2);
            return this;
        }

        public IScript SetField(int index, string field)
        {
            RequireValues(1);
            StackSlot table = GetSlot(index, true);
            IStackFrame stack = CurrentStack;
            StackSlot value = stack[stack.StackSize - 1];
            // The key lives in a temporary slot, so only the value is on the stack.
            var key = new StackSlot();
            key.SetString(field);
            DoSetTable(table, key, value.AsValue());
            stack.IncTop(-1);
            return this;
        }

        public IScript SetI(int index, long i)
        {
            RequireValues(1);
            StackSlot table = GetSlot(index, true);
            IStackFrame stack = CurrentStack;
            StackSlot value = stack[stack.StackSize - 1];
            var key = new StackSlot();
            key.SetInt(i);
            DoSetTable(table, key, value.AsValue());
            stack.IncTop(-1);
            return this;
        }

        public IScript LoadTable(int index, int count)
        {
            // A count of zero or less does nothing.
            if (count <= 0)
                return this;
            RequireValues(count);
            IStackFrame stack = CurrentStack;
            StackSlot slot = GetSlot(index, true);
            int first = stack.AbsoluteIndex(-count);
            Table table = null;
            if (slot.IsTable())
                table = (Table)slot.RawValue;
            if (table == null)
                throw MakeRuntimeError(SR.Err_AttemptIndex, TypeName(slot.ValueType.MainType()));
            int remaining = count;
            // Values are appended in stack order, lowest first, and then all of them are popped.
            while (remaining-- > 0)
                table.Append(stack[first++].AsValue());
            stack.IncTop(-count);
            return this;
        }

        public bool Next(int index)
        {
            RequireValues(1);
            IStackFrame stack = CurrentStack;
            StackSlot table = GetSlotAsTable(index);
            StackSlot keySlot = stack[-1];
            // The key at the top is replaced by the next key, and its value is pushed above it. At
            // the end of the table the key is popped and false returned.
            var (key, value) = ((Table)table.RawValue).Next(keySlot.AsValue());
            if (key.IsNil())
            {
                stack.IncTop(-1);
                return false;
            }
            keySlot.SetFrom(key);
            GetTopSlot(1).SetFrom(value);
            return true;
        }

        #endregion

        #region Values

        public IScript PushClosure(ExternalFunction function, bool isMethod, int upValues)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));
            // A closure is needed only with upvalues or a self; otherwise the delegate is pushed
            // as a plain external function.
            if (upValues > 0 || isMethod)
            {
                int count = upValues + (isMethod ? 1 : 0);
                RequireValues(count);
                var closure = CreateCollectableObject<ExternalClosure>();
                closure.Function = function;
                IStackFrame stack = CurrentStack;
                if (isMethod)
                {
                    closure.Self = new StackSlot();
                    // The self value lies just below the upvalues. For example, with s u1 u2 on
                    // top and two upvalues, s is the self and u1 and u2 become upvalues 0 and 1.
                    closure.Self.SetFrom(stack[stack.StackSize - upValues - 1]);
                }
                for (int i = stack.StackSize - upValues; i < stack.StackSize; i++)
                    closure.UpValues.Add(new UpValue(stack[i], true));
                // All consumed values are popped, and the closure takes their place.
                stack.IncTop(-count);
                GetTopSlot(1).SetClosure(closure);
            }
            else
            {
                MainStack.CheckStack(1, false);
                GetTopSlot(1).SetFunction(function);
            }
            return this;
        }

        public int UpValIndex(int i)
        {
            // With GetSlot's mapping, UpValIndex(1) addresses upvalue 0 and UpValIndex(2) upvalue
            // 1.
            return PseudoIndexUpValue - i;
        }

        public IScript PushUserData(object udata, int nUserValues = 0)
        {
            if (udata == null)
                throw new ArgumentNullException(nameof(udata));
            MainStack.CheckStack(1, false);
            StackSlot slot = GetTopSlot(1);
            var userData = CreateCollectableObject<UserData>();
            userData.Data = udata;
            // The userdata gets nUserValues extra value slots, which GetUserValue and SetUserValue
            // address.
            userData.AllocateUserValues(nUserValues);
            slot.SetUserData(userData);
            return this;
        }

        public IScript PushLightUserData(object udata)
        {
            if (udata == null)
                throw new ArgumentNullException(nameof(udata));
            MainStack.CheckStack(1, false);
            // Light userdata holds the object directly, with no collectable wrapper and no user
            // values.
            GetTopSlot(1).SetLightUserData(udata);
            return this;
        }

        public bool GetUserValue(int index, int n)
        {
            StackSlot slot = GetSlot(index, true);
            MainStack.CheckStack(1, false);
            // n is 1-based. Any other n, or a value that is not full userdata, pushes nil and
            // returns false.
            if (slot.RawValue is UserData userData && n >= 1 && n <= userData.UserValues.Count)
            {
                GetTopSlot(1).SetFrom(userData.UserValues[n - 1]);
                return true;
            }
            GetTopSlot(1).SetNil();
            return false;
        }

        public bool SetUserValue(int index, int n)
        {
            RequireValues(1);
            StackSlot value = GetSlot(-1);
            StackSlot slot = GetSlot(index, true);
            bool valid = slot.RawValue is UserData userData && n >= 1 && n <= userData.UserValues.Count;
            if (valid)
                ((UserData)slot.RawValue).UserValues[n - 1].SetFrom(value);
            // The value is popped even when nothing was stored.
            CurrentStack.IncTop(-1);
            return valid;
        }

        protected ScriptValue CreateValue(ScriptValueType valType, object value)
        {
            return new ScriptValue(valType, value);
        }

        public ScriptValue CreateValue(bool value)
        {
            // Booleans are encoded by their type alone, with no payload.
            return CreateValue(value ? ScriptValueType.True : ScriptValueType.False, null);
        }

        public ScriptValue CreateValue(long value)
        {
            return CreateValue(ScriptValueType.Integer, value);
        }

        public ScriptValue CreateValue(double value)
        {
            return CreateValue(ScriptValueType.Float, value);
        }

        public ScriptValue CreateValue(string value)
        {
            // A null string becomes nil.
            if (value != null)
                return CreateValue(ScriptValueType.String, value);
            return ScriptValue.Nil;
        }

        public ScriptValue CreateTable()
        {
            return CreateValue(ScriptValueType.Table, CreateCollectableObject<Table>());
        }

        public ScriptValue CreateMethod(ExternalFunction func, ScriptValue self, params ScriptValue[] upValues)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            // No self and no upvalues give a plain external function. A self makes an external
            // method, and upvalues alone make an external closure.
            if (upValues.Length != 0 || !self.IsNone())
            {
                var closure = CreateCollectableObject<ExternalClosure>();
                if (!self.IsNone())
                {
                    closure.Self = new StackSlot();
                    closure.Self.SetFrom(self);
                }
                closure.Function = func;
                closure.UpValues.AddRange(upValues.Select(u => new UpValue(u)));
                return CreateValue(self.IsNone() ? ScriptValueType.ExternalClosure : ScriptValueType.ExternalMethod, closure);
            }
            return CreateValue(ScriptValueType.ExternalFunction, func);
        }

        public ScriptValue CreateUserData(object udata, int nUserValues = 0)
        {
            if (udata == null)
                throw new ArgumentNullException(nameof(udata));
            var userData = CreateCollectableObject<UserData>();
            userData.Data = udata;
            userData.AllocateUserValues(nUserValues);
            return CreateValue(ScriptValueType.UserData, userData);
        }

        public ScriptValue CreateLightUserData(object udata)
        {
            if (udata == null)
                throw new ArgumentNullException(nameof(udata));
            return CreateValue(ScriptValueType.LightUserData, udata);
        }

        public string TypeName(ScriptValueType type)
        {
            // A type missing from TypeNames makes the dictionary throw KeyNotFoundException.
            return TypeNames[type];
        }

        #endregion

        #region Operations

        protected int? CompareNumbers(double num1, double num2)
        {
            // NaN compares as null. Callers test the result with < 0 or <= 0, which are false for
            // null, so every ordering involving NaN is false.
            if (double.IsNaN(num1) || double.IsNaN(num2))
                return null;
            if (num1 < num2)
                return -1;
            if (num1 > num2)
                return 1;
            return 0;
        }

        protected int? CompareNumbers(StackSlot val1, StackSlot val2)
        {
            // Two integers compare as integers. An integer and a float that are equal as doubles
            // compare exactly: the float is then integral, and only 2^63 lies beyond the integers.
            if (val1.ValueType == ScriptValueType.Integer && val2.ValueType == ScriptValueType.Integer)
                return ((long)val1.RawValue).CompareTo((long)val2.RawValue);
            // A mixed integer and float that differ as doubles are ordered by that difference.
            int? result = CompareNumbers(val1.AsNumber().Value, val2.AsNumber().Value);
            if (result != 0 || val1.ValueType == val2.ValueType)
                return result;
            // For example, the integer 2^53 + 1 and the float 2^53 are equal as doubles, and the
            // exact integer comparison then returns 1.
            long? int1 = ConvertToInteger(val1, FloatToIntRoundingMode.Equal), int2 = ConvertToInteger(val2, FloatToIntRoundingMode.Equal);
            return int1.HasValue && int2.HasValue ? int1.Value.CompareTo(int2.Value) : int1.HasValue ? -1 : 1;
        }

        protected bool DoCompareEq(StackSlot val1, StackSlot val2, bool useMeta)
        {
            // The same slot equals itself unless it holds NaN.
            if (ReferenceEquals(val1, val2) && !val1.IsNaN())
                return true;
            if (val1.ValueType != val2.ValueType)
            {
                // Values of different types are equal only as numbers with the same exact integer
                // value, so 1 equals 1.0 but never 1.5.
                if (!val1.IsNumber() || !val2.IsNumber())
                    return false;
                long? int1 = ConvertToInteger(val1, FloatToIntRoundingMode.Equal);
                long? int2 = ConvertToInteger(val2, FloatToIntRoundingMode.Equal);
                return int1.HasValue && int2.HasValue && int1.Value == int2.Value;
            }
            switch (val1.ValueType)
            {
                // For these types the type itself is the value, so equal types mean equal values.
                case ScriptValueType.None:
                case ScriptValueType.Nil:
                case ScriptValueType.False:
                case ScriptValueType.True:
                    return true;
                case ScriptValueType.Integer:
                    return (long)val1.RawValue == (long)val2.RawValue;
                case ScriptValueType.Float:
                    return (double)val1.RawValue == (double)val2.RawValue;
                case ScriptValueType.String:
                    return (string)val1.RawValue == (string)val2.RawValue;
                case ScriptValueType.Table:
                    // Tables and full userdata are first compared by identity; after that, __eq
                    // may decide when useMeta is set.
                    if (object.Equals(val1.RawValue, val2.RawValue))
                        return true;
                    break;
                case ScriptValueType.UserData:
                    if (object.Equals(val1.AsUserData(), val2.AsUserData()))
                        return true;
                    break;
                default:
                    return object.Equals(val1.RawValue, val2.RawValue);
            }
            if (useMeta)
            {
                // The slot above the top receives the metamethod result.
                StackSlot result = MainStack[MainStack.StackSize];
                if (DoBinaryMetaEvent("__eq", val1, val2, result))
                    return !result.IsFalse();
            }
            return false;
        }

        protected bool DoCompareLt(StackSlot val1, StackSlot val2)
        {
            if (val1.IsNumber() && val2.IsNumber())
                return CompareNumbers(val1, val2) < 0;
            if (val1.ValueType == ScriptValueType.String && val2.ValueType == ScriptValueType.String)
                return string.Compare(val1.AsString(), val2.AsString()) < 0;
            StackSlot result = MainStack[MainStack.StackSize];
            if (DoBinaryMetaEvent("__lt", val1, val2, result))
                return !result.IsFalse();
            // Any other pair needs a metamethod.
            throw MakeRuntimeError(SR.Err_Runtime_CantCompare, TypeName(val1.ValueType.MainType()), TypeName(val2.ValueType.MainType()));
        }

        protected bool DoCompareLe(StackSlot val1, StackSlot val2)
        {
            if (val1.IsNumber() && val2.IsNumber())
                return CompareNumbers(val1, val2) <= 0;
            if (val1.ValueType == ScriptValueType.String && val2.ValueType == ScriptValueType.String)
                return string.Compare(val1.AsString(), val2.AsString()) <= 0;
            StackSlot result = MainStack[MainStack.StackSize];
            if (DoBinaryMetaEvent("__le", val1, val2, result))
                return !result.IsFalse();
            throw MakeRuntimeError(SR.Err_Runtime_CantCompare, TypeName(val1.ValueType.MainType()), TypeName(val2.ValueType.MainType()));
        }

        public bool RawEqual(int index1, int index2)
        {
            StackSlot val1 = GetSlot(index1);
            StackSlot val2 = GetSlot(index2);
            // Invalid indexes give false, and no metamethods are used.
            return val1 != null && val2 != null && DoCompareEq(val1, val2, false);
        }

        public bool Compare(int index1, int index2, OpeRel op)
        {
            StackSlot val1 = GetSlot(index1);
            StackSlot val2 = GetSlot(index2);
            bool result = false;
            // An invalid index gives false for every operator.
            if (val1 != null && val2 != null)
            {
                switch (op)
                {
                    case OpeRel.Eq:
                        result = DoCompareEq(val1, val2, true);
                        break;
                    case OpeRel.Lt:
                        result = DoCompareLt(val1, val2);
                        break;
                    case OpeRel.Le:
                        result = DoCompareLe(val1, val2);
                        break;
                }
            }
            return result;
        }

        protected bool DoArithBool(OpeArith op, bool opeA, bool opeB)
        {
            bool result = false;
            switch (op)
            {
                case OpeArith.BinAnd:
                    result = opeA & opeB;
                    break;
                case OpeArith.BinOr:
                    result = opeA | opeB;
                    break;
                case OpeArith.BinXor:
                    result = opeA ^ opeB;
                    break;
                case OpeArith.BinNot:
                    result = !opeA;
                    break;
            }
            return result;
        }

        protected long DoArithInt(OpeArith op, long opeA, long opeB)
        {
            long result = 0;
            switch (op)
            {
                case OpeArith.Add:
                    result = opeA + opeB;
                    break;
                case OpeArith.Sub:
                    result = opeA - opeB;
                    break;
                case OpeArith.Mul:
                    result = opeA * opeB;
                    break;
                case OpeArith.IDiv:
                    // C# division truncates, so floor division subtracts one when there is a
                    // remainder and the signs differ: -7 // 2 gives -3, then -4. A divisor of -1
                    // is handled by negation, since long.MinValue / -1 throws OverflowException.
                    result = opeB == -1 ? -opeA : opeA / opeB;
                    if (opeB != -1 && opeA % opeB != 0 && (opeA ^ opeB) < 0)
                        result--;
                    break;
                case OpeArith.Mod:
                    // The remainder takes the sign of the divisor: -7 % 3 gives -1 in C#, then 2.
                    // A divisor of -1 always gives 0.
                    result = opeB == -1 ? 0 : opeA % opeB;
                    if (result != 0 && (result ^ opeB) < 0)
                        result += opeB;
                    break;
                case OpeArith.BinAnd:
                    result = opeA & opeB;
                    break;
                case OpeArith.BinOr:
                    result = opeA | opeB;
                    break;
                case OpeArith.BinXor:
                    result = opeA ^ opeB;
                    break;
                case OpeArith.Shr:
                    // A right shift is a left shift by the negated count.
                    opeB = -opeB;
                    goto case OpeArith.Shl;
                case OpeArith.Shl:
                    // Shifts are logical; a negative count shifts the other way.
                    result = opeB >= 64 || opeB <= -64 ? 0 : opeB < 0 ? opeA >>> (int)-opeB : opeA << (int)opeB;
                    break;
                case OpeArith.BinNot:
                    result = ~opeA;
                    break;
                case OpeArith.Neg:
                    result = -opeA;
                    break;
            }
            return result;
        }

        protected double DoArithFloat(OpeArith op, double opeA, double opeB)
        {
            double result = 0d;
            switch (op)
            {
                case OpeArith.Add:
                    result = opeA + opeB;
                    break;
                case OpeArith.Sub:
                    result = opeA - opeB;
                    break;
                case OpeArith.Mul:
                    result = opeA * opeB;
                    break;
                case OpeArith.Div:
                    result = opeA / opeB;
                    break;
                case OpeArith.IDiv:
                    // Floor division of floats, so -7.0 // 2 gives -4.
                    result = Math.Floor(opeA / opeB);
                    break;
                case OpeArith.Mod:
                    result = opeA % opeB;
                    // As with integers, a remainder whose sign differs from the divisor's is moved
                    // into range, so -7.0 % 3 gives 2.
                    if (result != 0 && (result < 0) != (opeB < 0))
                        result += opeB;
                    break;
                case OpeArith.Pow:
                    result = Math.Pow(opeA, opeB);
                    break;
                case OpeArith.Neg:
                    result = -opeA;
                    break;
            }
            return result;
        }

        protected void DoArith(OpeArith op, StackSlot opeA, StackSlot opeB, StackSlot result)
        {
            // Results are chosen by operand types. Bitwise operators work on two booleans or two
            // integers, and shifts only on integers. Division and power always give floats. Other
            // operators stay integer when both operands are integers and use converted floats
            // otherwise.
            switch (op)
            {
                case OpeArith.BinAnd:
                case OpeArith.BinOr:
                case OpeArith.BinXor:
                case OpeArith.BinNot:
                    if (opeA.ValueType.IsBoolean() && opeB.ValueType.IsBoolean())
                    {
                        result.SetBool(DoArithBool(op, (bool)opeA.RawValue, (bool)opeB.RawValue));
                        return;
                    }
                    if (opeA.ValueType == ScriptValueType.Integer && opeB.ValueType == ScriptValueType.Integer)
                    {
                        result.SetInt(DoArithInt(op, (long)opeA.RawValue, (long)opeB.RawValue));
                        return;
                    }
                    break;
                case OpeArith.Shl:
                case OpeArith.Shr:
                    if (opeA.ValueType == ScriptValueType.Integer && opeB.ValueType == ScriptValueType.Integer)
                    {
                        result.SetInt(DoArithInt(op, (long)opeA.RawValue, (long)opeB.RawValue));
                        return;
                    }
                    break;
                case OpeArith.Div:
                case OpeArith.Pow:
                    {
                        // Numeric strings convert here, so "2" / 4 gives 0.5.
                        double? numA = ConvertToNumber(opeA);
                        double? numB = ConvertToNumber(opeB);
                        if (numA.HasValue && numB.HasValue)
                        {
                            result.SetFloat(DoArithFloat(op, numA.Value, numB.Value));
                            return;
                        }
                        break;
                    }
                default:
                    {
                        if (opeA.ValueType == ScriptValueType.Integer && opeB.ValueType == ScriptValueType.Integer)
                        {
                            result.SetInt(DoArithInt(op, (long)opeA.RawValue, (long)opeB.RawValue));
                            return;
                        }
                        // Mixed or string operands take the float path, so 1 + 2.0 gives 3.0.
                        double? numA = ConvertToNumber(opeA);
                        double? numB = ConvertToNumber(opeB);
                        if (numA.HasValue && numB.HasValue)
                        {
                            result.SetFloat(DoArithFloat(op, numA.Value, numB.Value));
                            return;
                        }
                        break;
                    }
            }
            // What the types could not resolve falls to the operator's metamethod. Binary and
            // unary operators get different error messages.
            if (!DoBinaryMetaEvent(MetaEvents.GetMetaEvent(op), opeA, opeB, result))
            {
                if (op.IsBinary())
                    throw MakeRuntimeError(SR.Err_Runtime_CantPerformArithOpe, op, TypeName(opeA.ValueType.MainType()), TypeName(opeB.ValueType.MainType()));
                throw MakeRuntimeError(SR.Err_Runtime_CantPerformArithUnaryOpe, op, TypeName(opeA.ValueType.MainType()));
            }
        }

        protected void DoLen(StackSlot ope, StackSlot result)
        {
            StackSlot lenMeta;
            // A table's __len is read raw from its metatable; without one, the array length is
            // returned.
            if (ope.ValueType == ScriptValueType.Table)
            {
                Table table = ope.AsTable();
                ScriptValue? meta = table.Metatable?.RawGet("__len");
                if (meta.HasValue)
                {
                    lenMeta = new StackSlot();
                    lenMeta.SetFrom(meta.Value);
                }
                else
                {
                    result.SetInt(table.ArrayLength);
                    return;
                }
            }
            else
            {
                if (ope.ValueType == ScriptValueType.String)
                {
                    // A string's length is its count of UTF-16 characters.
                    result.SetInt(ope.AsString().Length);
                    return;
                }
                lenMeta = new StackSlot();
                // Other types need __len.
                if (!DoGetMetaEvent(ope, "__len", lenMeta))
                    throw MakeTypeError(ope, SR.Err_OpLenErrorInfo);
            }
            // The metamethod receives the operand twice, and its one result goes to result.
            DoCallMetaEvent(lenMeta, ope, ope, ope, result, true);
        }

        protected void TryConcatMetaEvent(StackSlot opeA, StackSlot opeB, StackSlot result)
        {
            if (!DoBinaryMetaEvent("__concat", opeA, opeB, result))
                throw MakeConcatError(opeA, opeB);
        }

        protected bool IsStringEmpty(StackSlot ope)
        {
            return ope.ValueType == ScriptValueType.String && string.IsNullOrEmpty((string)ope.RawValue);
        }

        protected void DoConcat(int count)
        {
            // A single value is left as it is, even a number.
            if (count == 1)
                return;
            IStackFrame stack = CurrentStack;
            // Each round works on the top two values. A round that joins k values removes k - 1 of
            // them and lowers count by k - 1, until one value remains.
            do
            {
                int top = stack.StackSize;
                StackSlot left = stack[top - 2];
                StackSlot right = stack[top - 1];
                int consumed = 2;
                // If either value is neither a string nor a number, __concat of the pair writes
                // into the left slot.
                if (!left.IsString() && !left.IsNumber() || !right.IsString() && !right.IsNumber())
                    TryConcatMetaEvent(left, right, left);
                else if (IsStringEmpty(right))
                    left.SetString(ConvertToString(left));
                else if (IsStringEmpty(left))
                    left.SetFrom(right);
                else
                {
                    // Otherwise as many convertible values as possible, up to count, are joined
                    // into one string, and each slot is converted in place. For example, "a", 1
                    // and "b" with count 3 give "a1b" in the lowest slot, and the top drops by
                    // two.
                    var builder = new StringBuilder();
                    consumed = 0;
                    StackSlot slot = stack[top - consumed - 1];
                    while (consumed < count && ConvertToString(slot, slot))
                    {
                        builder.Insert(0, slot.AsString());
                        consumed++;
                        slot = stack[top - consumed - 1];
                    }
                    stack[top - consumed].SetString(builder.ToString());
                }
                stack.IncTop(1 - consumed);
                count -= consumed - 1;
            } while (count > 1);
        }

        public int RawLen(int index)
        {
            StackSlot slot = GetSlot(index);
            // An invalid index and any type other than string or table give 0; no metamethods are
            // used.
            if (slot == null)
                return 0;
            if (slot.ValueType == ScriptValueType.String)
                return slot.AsString().Length;
            if (slot.ValueType == ScriptValueType.Table)
                return slot.AsTable().ArrayLength;
            return 0;
        }

        public IScript Len(int index)
        {
            MainStack.CheckStack(1, false);
            IStackFrame stack = CurrentStack;
            // The result is written to the slot above the top and then pushed.
            StackSlot slot = GetSlot(index, true);
            DoLen(slot, stack[stack.StackSize]);
            stack.IncTop(1);
            return this;
        }

        public IScript Concat(int count)
        {
            RequireValues(count);
            // A count of 0 pushes an empty string; a count of 1 leaves the value unconverted.
            if (count > 0)
                DoConcat(count);
            else
                PushString(string.Empty);
            return this;
        }

        public IScript Arith(OpeArith op)
        {
            IStackFrame stack = CurrentStack;
            // A unary operator duplicates its operand, so DoArith always sees two. The result
            // overwrites the lower operand, and one value is popped: Neg on 5 gives 5 5, then -5
            // 5, then -5.
            if (op.IsUnary())
            {
                RequireValues(1);
                stack.IncTop(1);
                stack[stack.StackSize - 1].SetFrom(stack[stack.StackSize - 2]);
            }
            else
                RequireValues(2);
            StackSlot opeA = GetSlot(-2, true);
            StackSlot opeB = GetSlot(-1, true);
            DoArith(op, opeA, opeB, opeA);
            stack.IncTop(-1);
            return this;
        }

        protected RuntimeError MakeForError(StackSlot o, string what)
        {
            return MakeRuntimeError(SR.Err_Runtime_ForErrorMessageFormat, what, GetObjectTypeName(o));
        }

        protected bool ForLimit(long init, StackSlot limit, out long vLimit, long step)
        {
            vLimit = 0;
            // The limit is rounded toward the loop's side: down for a rising loop and up for a
            // falling one, so a limit of 3.7 with step 1 becomes 3.
            long? intLimit = ConvertToInteger(limit, step < 0 ? FloatToIntRoundingMode.Ceil : FloatToIntRoundingMode.Floor);
            if (!intLimit.HasValue)
            {
                double? floatLimit = ConvertToNumber(limit);
                if (!floatLimit.HasValue)
                    throw MakeForError(limit, SR.Err_ForLimit);
                // A limit outside the long range is clipped. A huge positive limit becomes
                // long.MaxValue for a rising loop, and a falling loop can never reach it, so it is
                // skipped. The negative side mirrors this.
                if (0d < floatLimit.Value)
                {
                    if (step < 0)
                        return true;
                    vLimit = long.MaxValue;
                }
                else
                {
                    if (step > 0)
                        return true;
                    vLimit = long.MinValue;
                }
            }
            else
                vLimit = intLimit.Value;
            // True means the loop runs zero times: start 1, limit 3 and step 1 give false, so the
            // loop runs.
            if (step <= 0)
                return init < vLimit;
            return init > vLimit;
        }

        protected bool ForPrep(IStackFrame stk, int ra)
        {
            StackSlot init = stk[ra];
            StackSlot limit = stk[ra + 1];
            StackSlot step = stk[ra + 2];
            StackSlot control = stk[ra + 3];
            // Registers ra to ra + 3 hold the start, limit, step and control variable. A start and
            // a step that are both integers make an integer loop; otherwise all three become
            // floats.
            if (init.IsInt() && step.IsInt())
            {
                long initValue = init.AsInt().Value;
                long stepValue = step.AsInt().Value;
                // A zero step is an error in both forms.
                if (stepValue == 0)
                    throw MakeRuntimeError(SR.Err_Runtime_ForStepIsZero);
                control.SetInt(initValue);
                if (ForLimit(initValue, limit, out long limitValue, stepValue))
                    return true;
                // The limit register gets the integer limit that ForLoop compares against.
                limit.SetInt(limitValue);
            }
            else
            {
                double? number = ConvertToNumber(init);
                if (!number.HasValue)
                    throw MakeForError(init, SR.Err_ForInit);
                double initValue = number.GetValueOrDefault();
                number = ConvertToNumber(limit);
                if (!number.HasValue)
                    throw MakeForError(limit, SR.Err_ForLimit);
                double limitValue = number.GetValueOrDefault();
                number = ConvertToNumber(step);
                if (!number.HasValue)
                    throw MakeForError(step, SR.Err_ForStep);
                double stepValue = number.GetValueOrDefault();
                if (stepValue == 0d)
                    throw MakeRuntimeError(SR.Err_Runtime_ForStepIsZero);
                // True skips the loop when the start already lies past the limit in the step's
                // direction.
                if (0d < stepValue ? limitValue < initValue : initValue < limitValue)
                    return true;
                init.SetFloat(initValue);
                limit.SetFloat(limitValue);
                step.SetFloat(stepValue);
            }
            // The control variable starts at the start value.
            control.SetFrom(init);
            return false;
        }

        #endregion

        #region Execution

        /// <summary>
        /// Interprets the current level's compiled function from its saved PC until a return
        /// instruction, and returns the result count left at the top of the frame. DoResume enters
        /// it again after a yield, and it then continues at the saved PC.
        /// </summary>
        protected int RunCode()
        {
            // Maps an opcode to its operator; Add, AddI and AddK fall to the default.
            OpeArith OpCodeToArith(OpCode opCode)
            {
                switch (opCode)
                {
                    case OpCode.Neg:
                        return OpeArith.Neg;
                    case OpCode.BNot:
                        return OpeArith.BinNot;
                    case OpCode.SubK:
                    case OpCode.Sub:
                        return OpeArith.Sub;
                    case OpCode.MulK:
                    case OpCode.Mul:
                        return OpeArith.Mul;
                    case OpCode.DivK:
                    case OpCode.Div:
                        return OpeArith.Div;
                    case OpCode.IDivK:
                    case OpCode.IDiv:
                        return OpeArith.IDiv;
                    case OpCode.ModK:
                    case OpCode.Mod:
                        return OpeArith.Mod;
                    case OpCode.PowK:
                    case OpCode.Pow:
                        return OpeArith.Pow;
                    case OpCode.BAndK:
                    case OpCode.BAnd:
                        return OpeArith.BinAnd;
                    case OpCode.BOrK:
                    case OpCode.BOr:
                        return OpeArith.BinOr;
                    case OpCode.BXorK:
                    case OpCode.BXor:
                        return OpeArith.BinXor;
                    case OpCode.ShlI:
                    case OpCode.Shl:
                        return OpeArith.Shl;
                    case OpCode.ShrI:
                    case OpCode.Shr:
                        return OpeArith.Shr;
                    default:
                        return OpeArith.Add;
                }
            }

            Instruction instr = default;
            CallLevel cl = CurrentCall;
            ScriptFunction func = cl.ScriptFunction;
            IStackFrame frame = cl.Stack;
            var tempSlot = new StackSlot();
            bool trace = true;
            // A fresh start puts OldPC past PC 0, so the first traced instruction reports its
            // line.
            if (cl.PC == 0)
                cl.OldPC = 1;
            int paramsCount = func.ParamsCount;
            // Arguments beyond the fixed parameters are varargs; a function without varargs has
            // none.
            int varArgs = func.IsVarArgs ? Math.Max(cl.ArgCount - paramsCount, 0) : 0;
            // On the first entry only, the arguments are rotated so the varargs come first and the
            // parameters follow. Two parameters with arguments a b x y become x y a b. With no
            // fixed parameters the shift is 0 and nothing moves.
            if (varArgs > 0 && cl.PC == 0)
            {
                int shift = varArgs;
                int total = paramsCount + varArgs;
                shift = (shift % total + total) % total;
                if (shift > 0)
                {
                    Reverse(0, total - 1);
                    Reverse(0, shift - 1);
                    Reverse(shift, total - 1);
                }
            }
            // The register frame opens after the varargs, so register 0 is the first parameter
            // while frame slot 0 is the first vararg.
            IStackFrame stk = varArgs > 0 ? frame.OpenFrame(varArgs) : frame;

            // These helpers read the current instruction. RA is register A, RK is a register or a
            // constant depending on the K flag, K is a constant, and UP is an upvalue or null.
            StackSlot RA() => stk[instr.A];

            StackSlot R(int reg) => stk[reg];

            IScriptValue RK(int reg)
            {
                if (!instr.K)
                    return stk[reg];
                return func.Constants[reg];
            }

            IScriptValue K(int index) => func.Constants[index];

            UpValue UP(int index)
            {
                if (cl.UpValues?.Count > index)
                    return cl.UpValues[index];
                return null;
            }

            // With the K flag set, the immediate or constant in tempSlot is the left operand;
            // otherwise it is the right one. The result goes to register A.
            void ArithWithFlip(OpeArith op)
            {
                if (instr.K)
                {
                    DoArith(op, tempSlot, R(instr.B), R(instr.A));
                    return;
                }
                DoArith(op, R(instr.B), tempSlot, R(instr.A));
            }

            void ArithForK(OpeArith op, int index)
            {
                tempSlot.SetFrom(K(index));
                ArithWithFlip(op);
            }

            void DoCompareReg(Func<StackSlot, StackSlot, bool> compare)
            {
                bool cond = compare(RA(), R(instr.B));
                DoCondJump(cond);
            }

            // inv puts the immediate on the left, so GtI tests imm < R[A] and GeI tests imm <=
            // R[A].
            void DoCompareI(Func<StackSlot, StackSlot, bool> compare, int iVal, bool inv)
            {
                tempSlot.SetInt(iVal);
                bool cond = inv ? compare(tempSlot, RA()) : compare(RA(), tempSlot);
                DoCondJump(cond);
            }

            void DoJump(Instruction jump, int offset)
            {
                // SJ is a signed offset from PC, which already points past the current
                // instruction.
                cl.PC += jump.SJ + offset;
            }

            void DoNextJump()
            {
                // A test is followed by a jump instruction. Taking it adds the jump's offset plus
                // one, which steps over the jump itself.
                var next = (Instruction)func.Code[cl.PC];
                DoJump(next, 1);
            }

            void DoCondJump(bool cond)
            {
                // When the condition differs from K the jump is skipped; otherwise it is taken.
                if (cond != instr.K)
                {
                    cl.PC++;
                    return;
                }
                DoNextJump();
            }

            void PushClosure(ScriptFunction function, StackSlot ra)
            {
                var closure = CreateCollectableObject<ScriptClosure>();
                closure.Function = function;
                foreach (UpValueDef def in function.UpValues)
                {
                    UpValue upValue;
                    // A variable of this frame is shared through its entry. An existing entry is
                    // reused so that closures see one variable. A new one is recorded as a
                    // CapturedVariable, so the level's end detaches it without calling __close.
                    if (def.InStack)
                    {
                        StackSlot slot = stk[def.Index];
                        ToBeClosed tbc = FindToBeClosed(cl, def.Index, slot);
                        if (tbc == null)
                        {
                            upValue = new UpValue(slot, false);
                            cl.ToBeCloseds.Add(new CapturedVariable { Id = def.Index, Value = upValue });
                        }
                        else
                            upValue = tbc.Value;
                    }
                    else if (cl.UpValues?.Count > def.Index)
                        upValue = cl.UpValues[def.Index];
                    else
                        upValue = new UpValue(ScriptValue.Nil);
                    closure.UpValues.Add(upValue);
                }
                ra.SetClosure(closure);
            }

            // Top is the frame's top, the one PrepareScriptFunctionCall set. Concat and IForCall
            // restore this value after temporarily raising the stack top, and fixed-result calls
            // never lower the stack below it. A level resumed after a yield comes back with the
            // top where its pending call's results end; a call with fixed results raises it again.
            int top = Math.Max(cl.ArgCount, paramsCount) - varArgs + func.Registers;
            // The pending call's results that the resume did not pass are nil.
            if (cl.PC > 0 && (Instruction)func.Code[cl.PC - 1] is { OpCode: OpCode.Call or OpCode.CallM, C: > 0 } call)
                for (int i = stk.GetTop(); i < call.A + call.C - 1; i++)
                    stk[i].SetNil();
            if (cl.PC > 0 && ((Instruction)func.Code[cl.PC - 1]).C > 0)
                stk.SetTop(Math.Max(top, stk.GetTop()));
            while (true)
            {
                if (trace)
                    trace = TraceExec(cl);
                // PC moves past the instruction before it runs, so error and debug code find the
                // running instruction at PC - 1.
                instr = func.Code[cl.PC++];
                switch (instr.OpCode)
                {
                    case OpCode.Return:
                        {
                            // To-be-closed values run before the results are counted. B - 1
                            // results start at A, and a B of 0 returns everything from A to the
                            // top.
                            CloseAllTBC(cl);
                            int count = instr.B - 1;
                            if (count < 0)
                                return stk.StackSize - instr.A;
                            // The top is set to the end of the results, which is where
                            // FinalizeCall takes them from.
                            stk.SetTop(instr.A + count);
                            return count;
                        }
                    case OpCode.Return0:
                        CloseAllTBC(cl);
                        return 0;
                    case OpCode.Return1:
                        CloseAllTBC(cl);
                        stk.SetTop(instr.A + 1);
                        return 1;
                    case OpCode.Move:
                        RA().SetFrom(R(instr.B));
                        break;
                    case OpCode.LoadNil:
                        {
                            // B registers starting at A are set to nil.
                            int reg = instr.A;
                            int count = instr.B;
                            while (count-- > 0)
                                stk[reg++].SetNil();
                            break;
                        }
                    case OpCode.LoadI:
                        // SBx is a signed immediate.
                        RA().SetInt(instr.SBx);
                        break;
                    case OpCode.LoadK:
                        RA().SetFrom(K(instr.Bx));
                        break;
                    case OpCode.LoadKX:
                        {
                            int reg = instr.A;
                            // The constant index is in the next instruction's Ax, which is
                            // consumed here.
                            instr = func.Code[cl.PC++];
                            R(reg).SetFrom(K(instr.Ax));
                            break;
                        }
                    case OpCode.LoadB:
                        RA().SetBool(instr.B != 0);
                        break;
                    case OpCode.LFalseSkip:
                        RA().SetBool(false);
                        // Stores false and skips the next instruction.
                        cl.PC++;
                        break;
                    case OpCode.LoadSelf:
                        RA().SetFrom(cl.Self);
                        break;
                    case OpCode.GetUpVal:
                        {
                            StackSlot ra = RA();
                            UpValue upValue = UP(instr.B);
                            // A missing upvalue reads as nil, and a write to one is ignored.
                            if (upValue != null)
                                ra.SetFrom(upValue.Value);
                            else
                                ra.SetNil();
                            break;
                        }
                    case OpCode.SetUpVal:
                        {
                            UpValue upValue = UP(instr.A);
                            StackSlot value = R(instr.B);
                            if (upValue != null)
                                upValue.Value.SetFrom(value);
                            break;
                        }
                    case OpCode.GetTabUp:
                        {
                            StackSlot ra = RA();
                            UpValue upValue = UP(instr.B);
                            // The upvalue's table is indexed by constant C, with metamethods.
                            IScriptValue key = K(instr.C);
                            if (upValue != null)
                                DoGetTable(upValue.Value, key, ra);
                            else
                                ra.SetNil();
                            break;
                        }
                    case OpCode.GetTable:
                        {
                            StackSlot ra = RA();
                            StackSlot table = R(instr.B);
                            StackSlot key = R(instr.C);
                            DoGetTable(table, key, ra);
                            break;
                        }
                    case OpCode.GetField:
                        {
                            StackSlot ra = RA();
                            StackSlot table = R(instr.B);
                            IScriptValue key = K(instr.C);
                            DoGetTable(table, key, ra);
                            break;
                        }
                    case OpCode.GetI:
                        {
                            StackSlot ra = RA();
                            StackSlot table = R(instr.B);
                            tempSlot.SetInt(instr.C);
                            DoGetTable(table, tempSlot, ra);
                            break;
                        }
                    case OpCode.GetK:
                        {
                            StackSlot ra = RA();
                            StackSlot table = R(instr.B);
                            IScriptValue key = K(instr.C);
                            DoGetTable(table, key, ra);
                            break;
                        }
                    case OpCode.SetTabUp:
                        {
                            UpValue upValue = UP(instr.A);
                            // The key comes from constant B, and the value from register or
                            // constant C according to the K flag.
                            IScriptValue key = K(instr.B);
                            IScriptValue value = RK(instr.C);
                            DoSetTable(upValue.Value, key, value);
                            break;
                        }
                    case OpCode.SetTable:
                        {
                            StackSlot table = RA();
                            StackSlot key = R(instr.B);
                            IScriptValue value = RK(instr.C);
                            DoSetTable(table, key, value);
                            break;
                        }
                    case OpCode.SetField:
                        {
                            StackSlot table = RA();
                            IScriptValue key = K(instr.B);
                            IScriptValue value = RK(instr.C);
                            DoSetTable(table, key, value);
                            break;
                        }
                    case OpCode.SetI:
                        {
                            StackSlot table = RA();
                            tempSlot.SetInt(instr.B);
                            IScriptValue value = RK(instr.C);
                            DoSetTable(table, tempSlot, value);
                            break;
                        }
                    case OpCode.SetK:
                        {
                            StackSlot table = RA();
                            IScriptValue key = K(instr.B);
                            IScriptValue value = RK(instr.C);
                            DoSetTable(table, key, value);
                            break;
                        }
                    case OpCode.SetList:
                        {
                            Table table = RA().AsTable();
                            int reg = instr.A;
                            int count = instr.B;
                            int offset = instr.C;
                            // With K set, the next instruction's Ax extends the offset in units of
                            // MaxC + 1.
                            if (instr.K)
                                offset += ((Instruction)func.Code[cl.PC++]).Ax * (Instruction.MaxC + 1);
                            // A B of 0 stores every value up to the top.
                            if (count == 0)
                                count = stk.GetTop() - reg - 1;
                            // Register A + i goes to index offset + i, so A 0, B 3 and C 0 store
                            // R1, R2 and R3 at 1, 2 and 3.
                            for (int i = 1; i <= count; i++)
                                table.Set(offset + i, R(reg + i));
                            break;
                        }
                    case OpCode.NewTable:
                        RA().SetTable(CreateCollectableObject<Table>());
                        break;
                    case OpCode.Self:
                        {
                            StackSlot ra = RA();
                            StackSlot table = R(instr.B);
                            // The key is taken first, as a key register may be A+1.
                            tempSlot.SetFrom(RK(instr.C));
                            // Register A + 1 gets the object and register A its method, looked up
                            // with metamethods.
                            R(instr.A + 1).SetFrom(table);
                            DoGetTable(table, tempSlot, ra);
                            break;
                        }
                    case OpCode.Add:
                    case OpCode.Sub:
                    case OpCode.Mul:
                    case OpCode.Div:
                    case OpCode.Mod:
                    case OpCode.Pow:
                    case OpCode.IDiv:
                    case OpCode.BAnd:
                    case OpCode.BOr:
                    case OpCode.BXor:
                    case OpCode.Shl:
                    case OpCode.Shr:
                        // Register B op register C goes into register A.
                        DoArith(OpCodeToArith(instr.OpCode), R(instr.B), R(instr.C), RA());
                        break;
                    case OpCode.AddI:
                        // SC is a signed immediate.
                        tempSlot.SetInt(instr.SC);
                        ArithWithFlip(OpeArith.Add);
                        break;
                    case OpCode.ShlI:
                        tempSlot.SetInt(instr.SC);
                        ArithWithFlip(OpeArith.Shl);
                        break;
                    case OpCode.ShrI:
                        tempSlot.SetInt(instr.SC);
                        ArithWithFlip(OpeArith.Shr);
                        break;
                    case OpCode.AddK:
                    case OpCode.SubK:
                    case OpCode.MulK:
                    case OpCode.DivK:
                    case OpCode.ModK:
                    case OpCode.PowK:
                    case OpCode.IDivK:
                    case OpCode.BAndK:
                    case OpCode.BOrK:
                    case OpCode.BXorK:
                        ArithForK(OpCodeToArith(instr.OpCode), instr.C);
                        break;
                    case OpCode.Neg:
                    case OpCode.BNot:
                        // The operand is passed twice because DoArith takes two operands.
                        DoArith(OpCodeToArith(instr.OpCode), R(instr.B), R(instr.B), RA());
                        break;
                    case OpCode.Not:
                        {
                            StackSlot ra = RA();
                            StackSlot value = R(instr.B);
                            // Not stores true for false and nil.
                            ra.SetBool(value.IsFalse());
                            break;
                        }
                    case OpCode.Len:
                        {
                            StackSlot ra = RA();
                            StackSlot value = R(instr.B);
                            DoLen(value, ra);
                            break;
                        }
                    case OpCode.Concat:
                        {
                            int count = instr.B;
                            // The top is raised to just past the B operands starting at A.
                            // DoConcat joins them into register A, and the frame top is restored.
                            stk.SetTop(instr.A + count);
                            DoConcat(count);
                            stk.SetTop(top);
                            break;
                        }
                    case OpCode.Eq:
                        {
                            // Comparisons branch through DoCondJump, using the K flag.
                            bool cond = DoCompareEq(RA(), R(instr.B), true);
                            DoCondJump(cond);
                            break;
                        }
                    case OpCode.Lt:
                        DoCompareReg(DoCompareLt);
                        break;
                    case OpCode.Le:
                        DoCompareReg(DoCompareLe);
                        break;
                    case OpCode.EqK:
                        {
                            tempSlot.SetFrom(K(instr.B));
                            bool cond = DoCompareEq(RA(), tempSlot, true);
                            DoCondJump(cond);
                            break;
                        }
                    case OpCode.EqI:
                        {
                            tempSlot.SetInt(instr.SB);
                            bool cond = DoCompareEq(RA(), tempSlot, true);
                            DoCondJump(cond);
                            break;
                        }
                    case OpCode.LtI:
                        // SB is a signed immediate.
                        DoCompareI(DoCompareLt, instr.SB, false);
                        break;
                    case OpCode.LeI:
                        DoCompareI(DoCompareLe, instr.SB, false);
                        break;
                    case OpCode.GtI:
                        DoCompareI(DoCompareLt, instr.SB, true);
                        break;
                    case OpCode.GeI:
                        DoCompareI(DoCompareLe, instr.SB, true);
                        break;
                    case OpCode.Test:
                        {
                            // Test branches on the truthiness of register A, compared with K.
                            bool cond = !RA().IsFalse();
                            DoCondJump(cond);
                            break;
                        }
                    case OpCode.TestSet:
                        {
                            StackSlot ra = RA();
                            StackSlot value = R(instr.B);
                            // When the value's falsity equals K, the jump is skipped. Otherwise
                            // the value is copied to register A and the jump is taken.
                            if (value.IsFalse() == instr.K)
                            {
                                cl.PC++;
                                break;
                            }
                            ra.SetFrom(value);
                            DoNextJump();
                            break;
                        }
                    case OpCode.Jmp:
                        DoJump(instr, 0);
                        break;
                    case OpCode.Call:
                        {
                            int reg = instr.A;
                            // B - 1 arguments follow the function at A. A B of 0 takes every value
                            // up to the top, as left by a previous multi-result instruction.
                            int args = instr.B - 1;
                            if (args >= 0)
                                stk.SetTop(reg + args + 1);
                            else
                                args = stk.StackSize - reg - 1;
                            // C - 1 results are kept; a C of 0 keeps them all and passes null to
                            // DoCall.
                            int results = instr.C - 1;
                            int funcIndex = stk.BaseStack + reg;
                            int firstArg = funcIndex + 1;
                            StackSlot self = null;
                            // With K set, the value after the function is also passed as self.
                            if (instr.K)
                                self = R(reg + 1);
                            // A call from script code adds no blocking count of its own.
                            int returned = DoCall(funcIndex, firstArg, args, results >= 0 ? results : (int?)null, 0, null, null, self);
                            if (returned < results)
                            {
                                for (int i = returned; i < results; i++)
                                    stk[reg + returned + i].SetNil();
                            }
                            // A multi-result call leaves the top just after its results for the
                            // next instruction; a fixed one keeps the top at least at the frame's
                            // top.
                            if (results < 0)
                                stk.SetTop(reg + returned);
                            else
                                stk.SetTop(Math.Max(top, reg + returned));
                            // Tracing resumes after each call.
                            trace = true;
                            break;
                        }
                    case OpCode.CallM:
                        {
                            int reg = instr.A;
                            int args = instr.B - 1;
                            if (args >= 0)
                                stk.SetTop(reg + args + 1);
                            else
                                args = stk.StackSize - reg - 1;
                            int results = instr.C - 1;
                            int funcIndex = stk.BaseStack + reg;
                            // A method call does not pass the object in A + 1 as an argument: the
                            // first argument is at A + 2, and the object goes to the callee as
                            // self.
                            int firstArg = funcIndex + 2;
                            args--;
                            StackSlot self = R(reg + 1);
                            int returned = DoCall(funcIndex, firstArg, args, results >= 0 ? results : (int?)null, 0, null, null, self);
                            if (returned < results)
                            {
                                for (int i = returned; i < results; i++)
                                    stk[reg + returned + i].SetNil();
                            }
                            if (results < 0)
                                stk.SetTop(reg + returned);
                            else
                                stk.SetTop(Math.Max(top, reg + returned));
                            trace = true;
                            break;
                        }
                    case OpCode.Closure:
                        {
                            StackSlot ra = RA();
                            // Bx indexes the function's nested functions.
                            ScriptFunction function = func.Functions[instr.Bx];
                            PushClosure(function, ra);
                            break;
                        }
                    case OpCode.VarArg:
                        {
                            int reg = instr.A;
                            int wanted = instr.C - 1;
                            // C - 1 values are wanted; a C of 0 wants every vararg and raises the
                            // top past them.
                            if (wanted < 0)
                            {
                                wanted = varArgs;
                                MainStack.CheckStack(wanted, false);
                                stk.SetTop(reg + wanted);
                            }
                            int source = 0;
                            int available = Math.Min(wanted, varArgs);
                            // Varargs are read from frame slots 0 upward, where the rotation put
                            // them, and missing ones become nil.
                            for (int i = 0; i < available; i++)
                                stk[reg++].SetFrom(frame[source++]);
                            for (int i = available; i < wanted; i++)
                                stk[reg++].SetNil();
                            break;
                        }
                    case OpCode.ForPrep:
                        // Bx jumps forward past the loop when ForPrep finds that it runs zero
                        // times.
                        if (ForPrep(stk, instr.A))
                            cl.PC += instr.Bx;
                        break;
                    case OpCode.ForLoop:
                        {
                            StackSlot counter = RA();
                            StackSlot limit = R(instr.A + 1);
                            StackSlot step = R(instr.A + 2);
                            bool loop;
                            // ForPrep stores an integer limit only for integer loops.
                            if (limit.IsInt())
                            {
                                // The loop goes on while the distance left to the limit, taken
                                // unsigned, still holds one step, so the counter never wraps.
                                loop = (long)step.RawValue < 0
                                    ? (ulong)((long)counter.RawValue - (long)limit.RawValue) >= 0UL - (ulong)(long)step.RawValue
                                    : (ulong)((long)limit.RawValue - (long)counter.RawValue) >= (ulong)(long)step.RawValue;
                                // For example, counter 8, limit 10 and step 3 leave a distance of
                                // 2, less than one step, so the loop ends.
                                counter.SetInt((long)counter.RawValue + (long)step.RawValue);
                            }
                            else
                            {
                                // A float loop steps first and then compares with the limit.
                                counter.SetFloat((double)counter.RawValue + (double)step.RawValue);
                                loop = (double)step.RawValue < 0d
                                    ? (double)counter.RawValue >= (double)limit.RawValue
                                    : (double)counter.RawValue <= (double)limit.RawValue;
                            }
                            if (loop)
                            {
                                // Each new round copies the counter into the control variable and
                                // jumps back by Bx.
                                R(instr.A + 3).SetFrom(counter);
                                cl.PC -= instr.Bx;
                            }
                            break;
                        }
                    case OpCode.IForPrep:
                        {
                            // Register A + 3 holds the closing value of a generic for. It is
                            // registered as to-be-closed, once, before the jump forward to the
                            // loop call.
                            StackSlot closing = stk[instr.A + 3];
                            if (FindToBeClosed(cl, instr.A + 3, closing) == null)
                                SetToBeClosed(cl, instr.A + 3, new UpValue(closing, false));
                            cl.PC += instr.Bx;
                            break;
                        }
                    case OpCode.IForCall:
                        {
                            int reg = instr.A;
                            // The iterator, state and control in A to A + 2 are copied to A + 4 to
                            // A + 6 and called with two arguments; the C results land from A + 4
                            // on.
                            for (int i = 0; i < 3; i++)
                                R(reg + 4 + i).SetFrom(R(reg + i));
                            stk.SetTop(reg + 4 + 3);
                            // The iterator runs with a blocking count, so it cannot yield.
                            DoCall(2, instr.C, 1, null, null, null);
                            // The top returns to the frame top.
                            stk.SetTop(top);
                            break;
                        }
                    case OpCode.IForLoop:
                        {
                            int reg = instr.A;
                            // A nil first result ends the loop; otherwise that result becomes the
                            // control value and the loop jumps back.
                            if (!stk[reg + 4].IsNil())
                            {
                                stk[reg + 2].SetFrom(stk[reg + 4]);
                                cl.PC -= instr.Bx;
                            }
                            break;
                        }
                    case OpCode.Close:
                        // Runs the to-be-closed values from register A upward.
                        CloseAllTBCFrom(cl, instr.A);
                        break;
                    case OpCode.TBC:
                        // Marks register A to-be-closed, checking that it has __close.
                        ValidateAndSetToBeClosed(cl, instr.A, R(instr.A));
                        break;
                }
            }
        }

        #endregion

        #region Coroutines

        /// <summary>
        /// Coroutine call stack level.
        /// </summary>
        /// <remarks>All informations about a given function call on the call stack.</remarks>
        protected class CallLevel
        {
            #region Constructors

            /// <summary>
            /// Initialize a new instance of <see cref="CallLevel"/>
            /// </summary>
            /// <param name="prev">Previous call level</param>
            public CallLevel(CallLevel prev)
            {
                ToBeCloseds = new();
                Previous = prev;
                // Level counts from 0 at the base level and grows by one per nested call.
                Level = (Previous?.Level ?? -1) + 1;
            }

            #endregion

            #region Call level info

            /// <summary>
            /// Level of the call in current stack (0 is the base call level)
            /// </summary>
            public int Level { get; set; }

            /// <summary>
            /// Previous call in the execution call stack
            /// </summary>
            public CallLevel Previous { get; set; }

            /// <summary>
            /// Call level status
            /// </summary>
            public CallStatus Status { get; set; }

            #endregion

            #region Stack info

            /// <summary>
            /// Stack slots (for both arguments, and keeping upvalues consistent)
            /// </summary>
            /// <remarks><p>Current stack, scoped to current function's base stack.</p></remarks>
            public IStackFrame Stack { get; set; }

            /// <summary>
            /// Index of the function on the stack (absolute index)
            /// </summary>
            public int StackFunc { get; set; }

            /// <summary>
            /// First argument index (absolute index)
            /// </summary>
            public int FirstArg { get; set; }

            /// <summary>
            /// Arguments count, including varargs
            /// </summary>
            public int ArgCount { get; set; }

            /// <summary>
            /// How many results are expected (null if unknown, all results are kept)
            /// </summary>
            public int? ResultCount { get; set; }

            /// <summary>
            /// Saved <see cref="ScriptState.ErrorHandler"/> value (used only by protected calls)
            /// </summary>
            public int? SaveErrorHandler { get; set; }

            #endregion

            #region Function

            /// <summary>
            /// External function being called (<c>null</c> if a script function or no call at all)
            /// </summary>
            public ExternalFunction External { get; set; }

            /// <summary>
            /// Script function being called (<c>null</c> if not a script function or no call at all)
            /// </summary>
            public ScriptFunction ScriptFunction { get; set; }

            /// <summary>
            /// Self method value, can be either default or explicity set
            /// </summary>
            public StackSlot Self { get; set; }

            #endregion

            #region Closure/Upvalues

            /// <summary>
            /// Call closure's upper values.
            /// </summary>
            public List<UpValue> UpValues { get; set; }

            #endregion

            #region Debug info

            /// <summary>
            /// Call debug informations
            /// </summary>
            public CallDebugInfos DebugInfos { get; set; }

            #endregion

            #region Continuation

            /// <summary>
            /// Continuation function, called to complete the call after a yield or an error
            /// </summary>
            public KFunction Continuation { get; set; }

            /// <summary>
            /// Additional context you can pass to your continuation, within <see cref="Continuation"/> function
            /// </summary>
            public object ContinuationContext { get; set; }

            /// <summary>
            /// Last yield results (advancement for resumable calls)
            /// </summary>
            public int YieldResults { get; set; }

            #endregion

            #region Advancement

            /// <summary>
            /// Last calculated PC value
            /// </summary>
            public int PC { get; set; }

            /// <summary>
            /// Previous PC value (for line hooks)
            /// </summary>
            public int OldPC { get; set; }

            /// <summary>
            /// Values to be closed when the call exits
            /// </summary>
            public List<ToBeClosed> ToBeCloseds { get; }

            #endregion
        }
        #endregion

        #region Other Members

        /// <summary>
        /// Exception used to unwind the calls when a coroutine yields
        /// </summary>
        public class YieldException : Exception
        {
            /// <summary>
            /// Carries no data; the result count is stored on the CallLevel.
            /// </summary>
            public YieldException()
            {
            }
        }

        /// <summary>
        /// Get a reference to a given script segment code
        /// </summary>
        /// <remarks>Used to build syntax errors from the lexer.</remarks>
        protected class ScriptCodeUtils : IScriptCode
        {
            #region Properties

            /// <inheritdoc />
            public ScriptState Script { get; }

            /// <inheritdoc />
            IScript IScriptCode.Script => Script;

            #endregion

            #region Constructor

            /// <summary>
            /// Create a new instance of <see cref="ScriptCodeUtils"/>
            /// </summary>
            /// <param name="script">Target script</param>
            public ScriptCodeUtils(ScriptState script)
            {
                Script = script;
            }

            #endregion

            #region Methods

            /// <inheritdoc />
            public SyntaxError MakeSyntaxError(string message, string near, string source, Position? position)
            {
                // The message is pushed on this script's stack.
                return Script.MakeSyntaxError(message, near, source, position);
            }

            #endregion
        }

        /// <summary>
        /// Debug informations about a function
        /// </summary>
        protected class FuncDebugInfos : IDebugInfos
        {
            public FuncDebugInfos(ScriptState script, Stack.Stack stack, IScriptValue function)
            {
                Script = script;
                Stack = stack;
                // Function is a slot of its own, so later stack changes leave the described
                // function alone.
                Function = new StackSlot();
                if (function != null)
                    Function.SetFrom(function);
            }

            public ScriptState Script { get; }

            public StackSlot Function { get; }

            public Stack.Stack Stack { get; }

            public HookEvents HookEvent { get; protected set; }

            /// <summary>
            /// A function described on its own is not on the call stack.
            /// </summary>
            public virtual int Level => -1;

            public virtual FunctionType FunctionType
            {
                get
                {
                    // A value that is not a function, such as nil for the base level, reports
                    // Main.
                    switch (Function.ValueType)
                    {
                        case ScriptValueType.ExternalFunction:
                        case ScriptValueType.ExternalClosure:
                        case ScriptValueType.ExternalMethod:
                            return FunctionType.External;
                        case ScriptValueType.ScriptFunction:
                        case ScriptValueType.ScriptClosure:
                        case ScriptValueType.ScriptMethod:
                            return FunctionType.Script;
                        default:
                            return FunctionType.Main;
                    }
                }
            }

            public string Source { get; protected set; }

            public string ShortSource { get; protected set; }

            public string What { get; protected set; }

            public int StartLine { get; protected set; }

            public int EndLine { get; protected set; }

            public int CurrentLine { get; protected set; }

            public int UpValues { get; protected set; }

            public bool IsVarArg { get; protected set; }

            public int Params { get; protected set; }

            public string Name { get; protected set; }

            public string NameWhat { get; protected set; }

            protected virtual void LoadInfosSource()
            {
                if (FunctionType == FunctionType.Script)
                {
                    ScriptFunction function = Function.AsScriptFunction();
                    // A missing source reads "=?", and a StartLine of 0 marks the main chunk.
                    Source = function.Source ?? "=?";
                    StartLine = function.StartLine;
                    EndLine = function.EndLine;
                    What = StartLine == 0 ? "main" : "YScript";
                }
                else
                {
                    // External functions have no source or lines.
                    Source = "=[DotNet]";
                    StartLine = -1;
                    EndLine = -1;
                    What = "DotNet";
                }
                // ShortSource goes through ChunkId, so "=[DotNet]" shows as [DotNet].
                ShortSource = Script.ChunkId(Source);
            }

            protected virtual void LoadInfosCurrentLine()
            {
                // A function on its own has no current line.
                CurrentLine = -1;
            }

            protected virtual void LoadInfosParams()
            {
                var closure = Function.RawValue as Closure;
                // Only closures report upvalues.
                UpValues = closure?.UpValues.Count ?? 0;
                if (Function.ValueType.IsExternalFunction())
                {
                    // External functions are described as taking any number of arguments.
                    IsVarArg = true;
                    Params = 0;
                    return;
                }
                ScriptFunction function = Function.AsScriptFunction();
                IsVarArg = function.IsVarArgs;
                Params = function.ParamsCount;
            }

            protected virtual void LoadInfosName()
            {
                // A script function's own name wins. The main-chunk check reads What, which only
                // the Source flag loads; InternalLoadInfos loads the source before the name.
                Name = FunctionType == FunctionType.Script ? Function.AsScriptFunction()?.Name : null;
                if (Name != null)
                {
                    NameWhat = "function";
                    return;
                }
                if (What == "main")
                {
                    Name = "main";
                    NameWhat = null;
                    return;
                }
                Name = string.Empty;
                NameWhat = null;
            }

            protected virtual void InternalLoadInfos(DebugInfosKind infos)
            {
                if (infos.HasFlag(DebugInfosKind.Source))
                    LoadInfosSource();
                if (infos.HasFlag(DebugInfosKind.CurrentLine))
                    LoadInfosCurrentLine();
                if (infos.HasFlag(DebugInfosKind.Params))
                    LoadInfosParams();
                if (infos.HasFlag(DebugInfosKind.Name))
                    LoadInfosName();
            }

            protected virtual void CollectValidLines(IScript script)
            {
                ScriptFunction function = Function.AsScriptFunction();
                if (function == null)
                {
                    script.PushNil();
                    return;
                }
                // A new table maps each line that has code to true.
                Table lines = script.PushNewTable().Get(-1).AsTable();
                foreach (int line in function.Lines.Values.OrderBy(v => v))
                    lines.Set(line, ScriptValue.True);
            }

            public void LoadInfos(DebugInfosKind infos, IScript target = null)
            {
                InternalLoadInfos(infos);
                if (infos.HasFlag(DebugInfosKind.PushFunction))
                    (target ?? Script).Push(Function.AsValue());
                if (infos.HasFlag(DebugInfosKind.Lines))
                    CollectValidLines(target ?? Script);
            }

            protected virtual UpValue FindUpValue(int idx)
            {
                // idx is 1-based.
                if (--idx < 0)
                    return null;
                if (Function.RawValue is Closure closure && idx < closure.UpValues.Count)
                    return closure.UpValues[idx];
                return null;
            }

            public virtual (ScriptValue, string) GetUpValue(int idx)
            {
                UpValue upValue = FindUpValue(idx);
                if (upValue != null)
                {
                    ScriptFunction function = Function.AsScriptFunction();
                    string name = null;
                    if (function != null)
                        name = function.UpValues.Count >= idx ? function.UpValues[idx - 1].Name : null;
                    return (upValue.Value.AsValue(), name);
                }
                return (ScriptValue.None, null);
            }

            public virtual (ScriptValue, string) GetLocal(int idx)
            {
                ScriptFunction function = Function.AsScriptFunction();
                string name = null;
                // Only names active at PC 0, the parameters, are found, and no value is returned,
                // since the function is not running.
                if (function != null)
                    name = function.FindLocalVar(idx, 0)?.Name;
                return (ScriptValue.None, name);
            }

            public virtual bool SetLocal(int idx, ScriptValue value)
            {
                // A function on its own has no frame to write into.
                return false;
            }

            public virtual bool SetUpValue(int idx, ScriptValue value)
            {
                UpValue upValue = FindUpValue(idx);
                if (upValue != null)
                {
                    upValue.Value.SetFrom(value);
                    return true;
                }
                return false;
            }

            public virtual ScriptValue GetSelf()
            {
                // Only external closures and methods carry a self.
                if (Function.ValueType == ScriptValueType.ExternalClosure || Function.ValueType == ScriptValueType.ExternalMethod)
                {
                    var closure = (ExternalClosure)Function.RawValue;
                    if (closure.Self != null)
                        return closure.Self.AsValue();
                    return ScriptValue.None;
                }
                return ScriptValue.None;
            }
        }

        /// <summary>
        /// Debug informations about a call level
        /// </summary>
        protected class CallDebugInfos : FuncDebugInfos
        {
            private CallLevel _callLevel;

            public CallDebugInfos(ScriptState script, Stack.Stack stack, CallLevel callLevel) : base(script, stack, null)
            {
                // The infos attach themselves to the level, so GetDebugCall reuses them and
                // CloseCallLevel closes them.
                CallLevel = callLevel;
                CallLevel.DebugInfos = this;
                // The function is read from the level's function slot; the base level, with
                // StackFunc -1, is described as nil.
                if (CallLevel.StackFunc >= 0 && Stack[CallLevel.StackFunc].IsFunction())
                {
                    Function.SetFrom(Stack[CallLevel.StackFunc]);
                    return;
                }
                Function.SetNil();
            }

            public CallLevel CallLevel
            {
                // Reading the level after Close throws a runtime error.
                get => _callLevel ?? throw new RuntimeError(SR.Err_CallLevelClosed);
                private set => _callLevel = value;
            }

            public override int Level => CallLevel.Level;

            protected override void LoadInfosCurrentLine()
            {
                base.LoadInfosCurrentLine();
                // A running instruction is at PC - 1; a hook runs before the fetch, at PC itself.
                if (_callLevel != null && FunctionType == FunctionType.Script)
                    CurrentLine = Function.AsScriptFunction().FindLineOfAddress(CallLevel.Status.HasFlag(CallStatus.Hooked) ? CallLevel.PC : CallLevel.PC - 1);
            }

            protected override void LoadInfosName()
            {
                (Name, NameWhat) = Script.GetFunctionName(CallLevel);
                if (NameWhat == null)
                    base.LoadInfosName();
            }

            protected static (ScriptValue, string) FindVarArg(ScriptFunction func, CallLevel cl, IStackFrame stk, int idx)
            {
                // Vararg n is addressed as -n, so -1 reads frame slot 0, the first vararg after
                // RunCode's rotation. With two varargs, -3 gives None.
                int paramsCount = func.ParamsCount;
                int varArgs = func.IsVarArgs ? cl.ArgCount - paramsCount : 0;
                if (idx >= -varArgs)
                    return (stk[-(idx + 1)].AsValue(), "(vararg)");
                return (ScriptValue.None, null);
            }

            public override (ScriptValue, string) GetLocal(int idx)
            {
                IStackFrame stack = CallLevel.Stack;
                int varArgs = 0;
                string name = null;
                if (CallLevel.Status.HasFlag(CallStatus.CallScript))
                {
                    ScriptFunction function = CallLevel.ScriptFunction;
                    // Registers sit after the varargs in the level's frame, so local idx is frame
                    // slot varArgs + idx.
                    varArgs = function.IsVarArgs ? CallLevel.ArgCount - function.ParamsCount : varArgs;
                    // Negative indexes read varargs.
                    if (idx < 0)
                        return FindVarArg(function, CallLevel, stack, idx);
                    name = function.FindLocalVar(idx, CallLevel.PC)?.Name;
                }
                // An index is valid only within the registers, past the varargs.
                bool valid = idx >= 0 && idx < stack.StackSize - varArgs;
                if (name == null)
                {
                    if (!valid)
                        return (ScriptValue.None, null);
                    // A value without a local name is reported as a temporary.
                    name = CallLevel.Status.HasFlag(CallStatus.CallScript) ? "(temporary)" : "(DotNet temporary)";
                }
                return (valid ? stack[varArgs + idx].AsValue() : ScriptValue.None, name);
            }

            public override bool SetLocal(int idx, ScriptValue value)
            {
                // Varargs cannot be written here, and negative indexes give false.
                if (idx < 0)
                    return false;
                IStackFrame stack = CallLevel.Stack;
                int varArgs = 0;
                if (CallLevel.Status.HasFlag(CallStatus.CallScript))
                {
                    ScriptFunction function = CallLevel.ScriptFunction;
                    varArgs = function.IsVarArgs ? CallLevel.ArgCount - function.ParamsCount : varArgs;
                }
                if (idx >= stack.StackSize - varArgs)
                    return false;
                // Uses the same addressing as GetLocal.
                stack[varArgs + idx].SetFrom(value);
                return true;
            }

            public virtual void Close()
            {
                // Detaches the level, so later reads of CallLevel throw.
                CallLevel = null;
            }
        }

        /// <summary>
        /// Debug informations given to hooks
        /// </summary>
        protected class HookDebugInfos : CallDebugInfos
        {
            public HookDebugInfos(ScriptState script, Stack.Stack stack, CallLevel callLevel, HookEvents hookEvent, int currentLine) : base(script, stack, callLevel)
            {
                // The event and line come from the hook's caller, which passes -1 as the line for
                // events other than line events.
                HookEvent = hookEvent;
                CurrentLine = currentLine;
            }
        }

        /// <summary>
        /// Garbage collector host calling finalizers on the main script
        /// </summary>
        protected class GCHost : IGarbageCollectorHost
        {
            public ScriptState MainScript { get; set; }

            public bool CallFinalizer(ICollectableObject obj)
            {
                // Finalizers run on the main script's stack and call chain, whichever thread made
                // the object.
                return MainScript.CallFinalizer(obj);
            }
        }

        /// <summary>
        /// Status flags of a call level
        /// </summary>
        [Flags]
        protected enum CallStatus
        {
            /// <summary>
            /// A level runs either an external delegate or a compiled function; DoResume and the
            /// yield handling in DoCall test these flags.
            /// </summary>
            CallExternal = 1,
            CallScript = 2,
            /// <summary>
            /// CallK marks a level waiting on a continuation that DoCall stored for a callee that
            /// may yield.
            /// </summary>
            CallK = 4,
            /// <summary>
            /// YieldPCall marks a level whose protected call a yield crossed; its caller's handler
            /// is saved in SaveErrorHandler.
            /// </summary>
            YieldPCall = 8,
            /// <summary>
            /// The flag values are spaced apart and combined as bits. Yielded marks a script level
            /// that holds results moved there by a yield.
            /// </summary>
            Yielded = 256,
            /// <summary>
            /// Hooked marks a level on which a hook is running.
            /// </summary>
            Hooked = 4096,
        }

        #endregion
    }
}

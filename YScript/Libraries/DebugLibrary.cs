/*
 * Exposes debugging functions to scripts: metatables, the registry, user values, upvalues, locals,
 * hooks, getinfo and traceback. Most functions accept an optional leading thread, and GetThreadArg
 * picks that thread and shifts the other argument positions by one. Hook functions are kept in a
 * registry subtable keyed by thread, while the engine is given HookTrampoline. When the hook
 * fires, HookTrampoline looks up the function for the running thread and calls it with the event
 * name. Inspecting a function value for another thread first copies that value onto that thread,
 * since GetDebugFunc works on the value its thread has on top.
 */
using System;
using System.Text;
using YScript.Locales;
using YScript.Modules;
using YScript.Runtime;

namespace YScript.Libraries
{
    [Module("debug", IsGlobal = true)]
    public class DebugLibrary : BaseScriptModule
    {
        /// <summary>
        /// Names the registry subtable that maps threads to hook functions, shared by
        /// StoreHookFunction, RemoveStoredHook, HookTrampoline and Gethook.
        /// </summary>
        private const string HookRegistryKey = "YSCRIPT_DEBUG_HOOKS";
        private const string FunctionTypeName = "function";

        // ---------------------------------------------------------------
        // Internal helpers
        // ---------------------------------------------------------------

        private static (IScript thread, int argBase) GetThreadArg(IScript script)
        {
            // A thread in position 1 makes the remaining arguments start at 2; otherwise the
            // caller itself is the thread and arguments start at 1.
            if (script.IsThread(1))
                return (script.ToThread(1)!, 2);
            return (script, 1);
        }

        private static void PushHookKey(IScript script, int argBase)
        {
            // An argBase of 2 means a thread was passed at position 1, and that value is the key.
            // Otherwise the caller's thread is pushed, matching the key HookTrampoline builds on
            // the hooked thread.
            if (argBase == 2)
                script.PushStack(1);
            else
                script.PushThread();
        }
        private static void StoreHookFunction(IScript script, int argBase, int funcArgIndex)
        {
            // GetSubTable leaves the subtable on the stack, creating it if absent. SetTable(-3)
            // consumes key and value, and the final Pop removes the subtable, so the stack ends as
            // it began.
            ScriptAuxiliary.GetSubTable(script, script.RegistryIndex, HookRegistryKey);
            PushHookKey(script, argBase);
            script.PushStack(funcArgIndex);
            script.SetTable(-3);
            script.Pop(1);
        }
        private static void RemoveStoredHook(IScript script, int argBase)
        {
            ScriptAuxiliary.GetSubTable(script, script.RegistryIndex, HookRegistryKey);
            PushHookKey(script, argBase);
            // Storing nil under the key removes the entry.
            script.PushNil();
            script.SetTable(-3);
            script.Pop(1);
        }
        /// <summary>
        /// Letters may appear anywhere and in any order, and others are ignored: "lc" gives Call
        /// and Line. The count event is never set here; Sethook adds it.
        /// </summary>
        private static HookEvents ParseMask(string mask)
        {
            var events = HookEvents.None;
            if (mask.IndexOf('c') >= 0) events |= HookEvents.Call;
            if (mask.IndexOf('r') >= 0) events |= HookEvents.Return;
            if (mask.IndexOf('l') >= 0) events |= HookEvents.Line;
            return events;
        }
        /// <summary>
        /// Letters are written in the fixed order c, r, l and Count is never written, so a mask set
        /// as "lc" reads back as "cl".
        /// </summary>
        private static string FormatMask(HookEvents events)
        {
            var sb = new StringBuilder();
            if (events.HasFlag(HookEvents.Call)) sb.Append('c');
            if (events.HasFlag(HookEvents.Return)) sb.Append('r');
            if (events.HasFlag(HookEvents.Line)) sb.Append('l');
            return sb.ToString();
        }
        /// <summary>
        /// Any event other than the four named ones is passed to the hook as "?".
        /// </summary>
        private static string EventName(HookEvents evt) =>
            evt switch
            {
                HookEvents.Call => "call",
                HookEvents.Return => "return",
                HookEvents.Line => "line",
                HookEvents.Count => "count",
                _ => "?"
            };

        // ---------------------------------------------------------------
        // Hook trampoline
        // ---------------------------------------------------------------

        private static void HookTrampoline(IScript script, IDebugInfos debug)
        {
            ScriptAuxiliary.GetSubTable(script, script.RegistryIndex, HookRegistryKey);
            // The key is the thread the hook fires on, which is the key Sethook stored under when
            // it configured that thread.
            script.PushThread();
            script.GetTable(-2);

            // With no function stored, both the subtable and the nil are popped and the event is
            // ignored.
            if (script.IsNoneOrNil(-1))
            {
                script.Pop(2);
                return;
            }

            // Dropping the subtable leaves the function directly under the arguments about to be
            // pushed, as Call needs.
            script.Remove(-2);

            script.PushString(EventName(debug.HookEvent));
            int nargs = 1;
            // Only line events pass the current line as a second argument; other events pass just
            // the name. Calling with 0 results leaves the stack as it was before the lookup.
            if (debug.HookEvent == HookEvents.Line)
            {
                script.PushInt(debug.CurrentLine);
                nargs = 2;
            }

            script.Call(nargs, 0);
        }

        // ---------------------------------------------------------------
        // Parsing what-strings from debug.getinfo
        // ---------------------------------------------------------------

        private static DebugInfosKind ParseWhat(string what)
        {
            // Only n, S, l and u map to flags; GetInfo handles 'f' and 'L' itself, and other
            // letters are ignored.
            var kind = DebugInfosKind.None;
            foreach (var c in what)
            {
                switch (c)
                {
                    case 'n': kind |= DebugInfosKind.Name; break;
                    case 'S': kind |= DebugInfosKind.Source; break;
                    case 'l': kind |= DebugInfosKind.CurrentLine; break;
                    case 'u': kind |= DebugInfosKind.Params; break;
                }
            }
            return kind;
        }

        // ---------------------------------------------------------------
        // Local-index helpers
        // ---------------------------------------------------------------

        private static int ToEngineLocalIndex(long n)
        {
            // Index 0 names no local, so it maps past every local; negative ones are varargs.
            if (n <= 0) return n == 0 ? int.MaxValue : (int)n;
            // Positive indices are 1-based for scripts and 0-based for the engine: 1 becomes 0, 3
            // becomes 2.
            return (int)(n - 1);
        }

        // ---------------------------------------------------------------
        // Upvalue helpers
        // ---------------------------------------------------------------

        private static void CheckIsFunction(IScript script, int arg)
        {
            // External and script functions are both accepted.
            script.CheckType(
                arg, FunctionTypeName,
                ScriptValueType.ExternalFunction,
                ScriptValueType.ScriptFunction);
        }

        // ===============================================================
        // Functions
        // ===============================================================

        [Function("getmetatable")]
        public int GetMetatable(IScript script)
        {
            script.CheckAny(1);
            // GetMetatable pushes only when a metatable exists, so nil is pushed otherwise to
            // return one value in every case.
            if (!script.GetMetatable(1))
                script.PushNil();
            return 1;
        }

        [Function("setmetatable")]
        public int SetMetatable(IScript script)
        {
            script.CheckAny(1);
            script.CheckType(2, "nil or table",
                ScriptValueType.Nil, ScriptValueType.Table);
            // The table or nil is copied to the top for SetMetatable(1) to apply; the object
            // itself is returned.
            script.PushStack(2);
            script.SetMetatable(1);
            script.PushStack(1);
            return 1;
        }

        [Function("getregistry")]
        public int GetRegistry(IScript script)
        {
            script.PushStack(script.RegistryIndex);
            return 1;
        }

        [Function("getuservalue")]
        public int GetUserValue(IScript script)
        {
            script.CheckType(1, ScriptValueType.UserData);
            // The user value slot defaults to 1.
            long n = script.OptionalInteger(2, 1);
            script.GetUserValue(1, (int)n);
            return 1;
        }

        [Function("setuservalue")]
        public int SetUserValue(IScript script)
        {
            script.CheckType(1, ScriptValueType.UserData);
            script.CheckAny(2);
            long n = script.OptionalInteger(3, 1);
            script.PushStack(2);
            // A false result means the object has no slot n, reported as an error on argument 1.
            if (!script.SetUserValue(1, (int)n))
                return script.ArgError(1, string.Format(SR.Err_UserValueOutOfRange, n));
            script.PushStack(1);
            return 1;
        }

        // ----- Upvalues -----

        [Function("getupvalue")]
        public int GetUpValue(IScript script)
        {
            CheckIsFunction(script, 1);
            long n = script.CheckInteger(2);
            // The function is copied to the top because GetDebugFunc describes the value there; a
            // null name means the index is out of range, and a single nil is returned.
            script.PushStack(1);
            var (value, name) = script.GetDebugFunc(DebugInfosKind.None).GetUpValue((int)n);
            if (name == null)
            {
                script.PushNil();
                return 1;
            }
            script.PushString(name);
            script.Push(value);
            return 2;
        }

        [Function("setupvalue")]
        public int SetUpValue(IScript script)
        {
            CheckIsFunction(script, 1);
            long n = script.CheckInteger(2);
            script.CheckAny(3);

            script.PushStack(1);
            // The name is looked up first, so an invalid index returns nil without assigning.
            // Otherwise the new value is copied to the top and SetUpValue(1, n) assigns it.
            var (_, name) = script.GetDebugFunc(DebugInfosKind.None).GetUpValue((int)n);
            if (name == null)
            {
                script.PushNil();
                return 1;
            }
            script.PushStack(3);
            script.SetUpValue(1, (int)n);                          // closure at index 1
            script.PushString(name);                               // name on top
            return 1;
        }

        [Function("upvalueid")]
        public int UpValueId(IScript script)
        {
            CheckIsFunction(script, 1);
            long n = script.CheckInteger(2);
            // An id of 0 means the index is invalid. The id is returned as light userdata so
            // scripts can compare ids for equality.
            int id = script.GetUpValueId(1, (int)n);
            script.ArgCheck(id != 0, 2, SR.Err_InvalidUpvalueIndex);
            script.PushLightUserData(id);
            return 1;
        }

        [Function("upvaluejoin")]
        public int UpValueJoin(IScript script)
        {
            CheckIsFunction(script, 1);
            long n = script.CheckInteger(2);
            CheckIsFunction(script, 3);
            long m = script.CheckInteger(4);
            // A failed join is reported against argument 2, whichever index was invalid.
            if (!script.UpValueJoin(1, (int)n, 3, (int)m))
                script.ArgError(2, SR.Err_InvalidUpvalueIndex);
            return 0;
        }

        // ----- Locals -----

        [Function("getlocal")]
        public int GetLocal(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);

            // When the argument is not a number it must be a function, and only parameter names
            // can be reported, with no values.
            bool isFunction = !script.IsNumber(argBase);
            IDebugInfos debug;
            if (isFunction)
            {
                CheckIsFunction(script, argBase);
                script.PushStack(argBase);
                // The function is copied onto the inspected thread when it differs from the
                // caller, so its GetDebugFunc finds it on top.
                if (thread != script)
                    script.XMove(thread, 1);
                debug = thread.GetDebugFunc(DebugInfosKind.None);
            }
            else
            {
                long level = script.CheckInteger(argBase);
                // A null result means no call exists at that level.
                debug = thread.GetDebugCall((int)level, DebugInfosKind.None);
                if (debug == null)
                    return script.ArgError(argBase, SR.Err_LevelOutOfRange);
            }

            long n = script.CheckInteger(argBase + 1);
            var (value, name) = debug.GetLocal(ToEngineLocalIndex(n));
            if (name == null)
            {
                script.PushNil();
                return 1;
            }

            script.PushString(name);
            // For a function only the parameter name is returned.
            if (isFunction) return 1;                             // getlocal(f): only name
            script.Push(value);
            return 2;                                             // name, value
        }

        [Function("setlocal")]
        public int SetLocal(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);
            long level = script.CheckInteger(argBase);
            var debug = thread.GetDebugCall((int)level, DebugInfosKind.None);
            if (debug == null)
                return script.ArgError(argBase, SR.Err_LevelOutOfRange);

            long n = script.CheckInteger(argBase + 1);
            script.CheckAny(argBase + 2);

            int engineIdx = ToEngineLocalIndex(n);
            var (_, name) = debug.GetLocal(engineIdx);
            // A value is assigned only when the local exists, and a refused assignment also
            // returns nil.
            if (name != null && debug.SetLocal(engineIdx, script.Get(argBase + 2)))
                script.PushString(name);
            else
                script.PushNil();
            return 1;
        }

        // ----- Hooks -----

        [Function("sethook")]
        public int Sethook(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);

            // A missing or nil function removes both the engine hook and the stored function.
            if (script.IsNoneOrNil(argBase))
            {
                thread.SetHook(null, HookEvents.None, 0);
                RemoveStoredHook(script, argBase);
                return 0;
            }

            CheckIsFunction(script, argBase);
            string mask = script.CheckString(argBase + 1);
            long count = script.OptionalInteger(argBase + 2, 0);
            var events = ParseMask(mask);
            // A positive count adds count events; 0 or a negative count leaves only the mask
            // events.
            if (count > 0) events |= HookEvents.Count;

            // The function is stored before the hook is installed, so the trampoline finds it from
            // the first event.
            StoreHookFunction(script, argBase, argBase);
            thread.SetHook(new ScriptHook(HookTrampoline), events, (int)count);
            return 0;
        }

        [Function("gethook")]
        public int Gethook(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);
            var (hook, events, count) = thread.GetHook();

            // Delegates for the same static method compare equal, so only hooks installed through
            // Sethook report their stored function. Other hooks give nil, but their mask and count
            // are still returned.
            if (hook == null || hook != new ScriptHook(HookTrampoline))
            {
                script.PushNil();
            }
            else
            {
                ScriptAuxiliary.GetSubTable(script, script.RegistryIndex, HookRegistryKey);
                PushHookKey(script, argBase);
                script.GetTable(-2);
                script.Remove(-2);
            }

            script.PushString(FormatMask(events));
            script.PushInt(count);
            return 3;
        }

        // ----- getinfo -----

        [Function("getinfo")]
        public int GetInfo(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);

            // By default every flag but 'f' and 'L' is requested.
            string what = script.OptionalString(argBase + 1, "nSlu");
            bool wantFunc = what.IndexOf('f') >= 0;
            bool wantLines = what.IndexOf('L') >= 0;

            var kind = ParseWhat(what);

            IDebugInfos? debug;
            // A number selects a call level, and a level with no call yields a single nil rather
            // than an error.
            if (script.IsNumber(argBase))
            {
                long level = script.CheckInteger(argBase);
                debug = thread.GetDebugCall((int)level, kind);
                if (debug == null)
                {
                    script.PushNil();
                    return 1;
                }
            }
            else
            {
                CheckIsFunction(script, argBase);
                script.PushStack(argBase);
                if (thread != script)
                    script.XMove(thread, 1);

                debug = thread.GetDebugFunc(kind);
            }

            script.PushNewTable();
            // Fields are set through the table's absolute index, since each value is pushed above
            // it.
            int tabidx = script.Top();

            if (kind.HasFlag(DebugInfosKind.Source))
            {
                script.PushString(debug.Source); script.SetField(tabidx, "source");
                script.PushString(debug.ShortSource); script.SetField(tabidx, "short_src");
                script.PushInt(debug.StartLine); script.SetField(tabidx, "linedefined");
                script.PushInt(debug.EndLine); script.SetField(tabidx, "lastlinedefined");
                script.PushString(debug.What); script.SetField(tabidx, "what");
            }

            if (kind.HasFlag(DebugInfosKind.CurrentLine))
            {
                script.PushInt(debug.CurrentLine); script.SetField(tabidx, "currentline");
            }

            if (kind.HasFlag(DebugInfosKind.Name))
            {
                // A missing name or name kind is stored as an empty string.
                script.PushString(debug.Name ?? string.Empty); script.SetField(tabidx, "name");
                script.PushString(debug.NameWhat ?? string.Empty); script.SetField(tabidx, "namewhat");
            }

            if (kind.HasFlag(DebugInfosKind.Params))
            {
                script.PushInt(debug.UpValues); script.SetField(tabidx, "nups");
                script.PushInt(debug.Params); script.SetField(tabidx, "nparams");
                script.PushBool(debug.IsVarArg); script.SetField(tabidx, "isvararg");
            }

            if (wantFunc)
            {
                // LoadInfos pushes onto the inspected thread, so the value is moved back when that
                // thread differs; SetField then pops it into the table.
                debug.LoadInfos(DebugInfosKind.PushFunction, thread);
                if (thread != script) thread.XMove(script, 1);
                script.SetField(tabidx, "func");
            }

            if (wantLines)
            {
                debug.LoadInfos(DebugInfosKind.Lines, thread);
                if (thread != script) thread.XMove(script, 1);
                script.SetField(tabidx, "activelines");
            }

            return 1;
        }

        [Function("traceback")]
        public int Traceback(IScript script)
        {
            var (thread, argBase) = GetThreadArg(script);

            bool hasMsg = !script.IsNoneOrNil(argBase);
            string? msg = hasMsg ? script.ToString(argBase) : null;
            // A message that exists but cannot be turned into a string is returned unchanged, with
            // no traceback.
            if (hasMsg && msg == null)
            {
                script.PushStack(argBase);
                return 1;
            }

            // The level defaults to 1 for the caller's own thread, which skips traceback's own
            // frame, and to 0 for another thread.
            long level = script.OptionalInteger(argBase + 1, script == thread ? 1 : 0);
            ScriptAuxiliary.TraceBack(script, thread, msg, (int)level);
            return 1;
        }
    }
}

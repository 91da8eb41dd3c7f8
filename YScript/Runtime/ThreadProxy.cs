/*
 * Forwards the IScript surface to one Thread; Thread.GetOrCreateProxy creates it and caches it
 * weakly. Every guarded member runs the same Destroyed check before delegating, so a stale
 * reference fails with RuntimeError instead of acting on a torn-down thread. Members that are
 * actions on the target return this proxy rather than anything from the target, which keeps
 * chained calls on the proxy and under the check. Members that return values hand back the
 * target's result unchanged, including IScript objects, which are not rewrapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using YScript.Hosting;
using YScript.IO;
using YScript.Locales;
using YScript.Runtime.Values;

namespace YScript.Runtime
{
    /// <summary>
    /// Lightweight wrapper around <see cref="Thread"/>; every IScript
    /// member is forwarded to <see cref="_target"/>. Each call except
    /// <see cref="Status"/> and <see cref="Dispose"/> first checks that
    /// the target has not been destroyed and throws a
    /// <see cref="RuntimeError"/> otherwise.
    /// </summary>
    internal sealed class ThreadProxy : IScript, IDisposable
    {
        /// <summary>
        /// A strong reference, so while this proxy is reachable the Thread object stays reachable
        /// too, even though the thread refers back to the proxy only weakly.
        /// </summary>
        private readonly Thread _target;

        /// <summary>
        /// A null target is rejected here, so no later member needs its own null check on _target.
        /// </summary>
        internal ThreadProxy(Thread target)
            => _target = target ?? throw new ArgumentNullException(nameof(target));

        /// <summary>
        /// Gives internal code the wrapped thread with no liveness check, so it also returns a
        /// destroyed thread.
        /// </summary>
        internal Thread Target => _target;
        private void EnsureAlive() => EnsureAlive(_target);

        /// <summary>
        /// Static so code that holds a Thread directly, without a proxy, can apply the same check.
        /// </summary>
        internal static void EnsureAlive(Thread target)
        {
            // Only Destroyed is rejected; any other status passes and the call goes ahead.
            if (target.Status == ScriptStatus.Destroyed)
                throw new RuntimeError(SR.Err_ThreadDisposed);
        }

        #region IScript implementation

        /// <summary>
        /// Even plain property reads are guarded, so reading RegistryIndex on a destroyed thread
        /// throws instead of returning a stale number.
        /// </summary>
        public int RegistryIndex { get { EnsureAlive(); return _target.RegistryIndex; } }
        public int SelfIndex { get { EnsureAlive(); return _target.SelfIndex; } }
        /// <summary>
        /// Left unguarded so callers can test for Destroyed without catching RuntimeError.
        /// </summary>
        public ScriptStatus Status => _target.Status;
        public Version Version { get { EnsureAlive(); return _target.Version; } }
        public CultureInfo Culture
        {
            get { EnsureAlive(); return _target.Culture; }
            // The setter is guarded too, so assigning a culture to a destroyed thread throws
            // rather than changing it.
            set { EnsureAlive(); _target.Culture = value; }
        }
        public string Signature { get { EnsureAlive(); return _target.Signature; } }
        public IScriptHost Host { get { EnsureAlive(); return _target.Host; } }

        /// <summary>
        /// The new thread comes back exactly as the target returns it, not wrapped in this proxy.
        /// </summary>
        public IScript NewThread() { EnsureAlive(); return _target.NewThread(); }
        public bool PushThread() { EnsureAlive(); return _target.PushThread(); }
        public ScriptStatus CloseThread() { EnsureAlive(); return _target.CloseThread(); }
        /// <summary>
        /// Returns this proxy rather than anything from the target, so chained calls keep the
        /// liveness check.
        /// </summary>
        public IScript XMove(IScript to, int count)
        { EnsureAlive(); _target.XMove(to, count); return this; }

        /// <summary>
        /// Values are built by the target; the proxy only adds the check in front.
        /// </summary>
        public ScriptValue CreateValue(bool value) { EnsureAlive(); return _target.CreateValue(value); }
        public ScriptValue CreateValue(long value) { EnsureAlive(); return _target.CreateValue(value); }
        public ScriptValue CreateValue(double value) { EnsureAlive(); return _target.CreateValue(value); }
        public ScriptValue CreateValue(string value) { EnsureAlive(); return _target.CreateValue(value); }
        public ScriptValue CreateTable() { EnsureAlive(); return _target.CreateTable(); }
        /// <summary>
        /// The upValues array goes through unchanged; with params, callers may pass none and get an
        /// empty array.
        /// </summary>
        public ScriptValue CreateMethod(ExternalFunction func, ScriptValue self, params ScriptValue[] upValues)
        { EnsureAlive(); return _target.CreateMethod(func, self, upValues); }
        public ScriptValue CreateUserData(object udata, int nUserValues = 0)
        { EnsureAlive(); return _target.CreateUserData(udata, nUserValues); }
        public ScriptValue CreateLightUserData(object udata)
        { EnsureAlive(); return _target.CreateLightUserData(udata); }
        public string TypeName(ScriptValueType type) { EnsureAlive(); return _target.TypeName(type); }

        public IScript PushNil()
        { EnsureAlive(); _target.PushNil(); return this; }
        /// <summary>
        /// For example, PushInt(1).PushString("a") runs the check before each push. If the thread
        /// is destroyed between them, the first value stays pushed and the second call throws.
        /// </summary>
        public IScript PushBool(bool value)
        { EnsureAlive(); _target.PushBool(value); return this; }
        public IScript PushInt(long value)
        { EnsureAlive(); _target.PushInt(value); return this; }
        public IScript PushFloat(double value)
        { EnsureAlive(); _target.PushFloat(value); return this; }
        public IScript PushString(string value)
        { EnsureAlive(); _target.PushString(value); return this; }
        public IScript Push(ScriptValue value)
        { EnsureAlive(); _target.Push(value); return this; }
        public IScript Push(IEnumerable<ScriptValue> values)
        { EnsureAlive(); _target.Push(values); return this; }
        public IScript PushStack(int index)
        { EnsureAlive(); _target.PushStack(index); return this; }
        /// <summary>
        /// When called through IScript, the interface's default count applies instead of this one,
        /// since C# binds optional arguments to the static type at the call site.
        /// </summary>
        public IScript Pop(int count = 1)
        { EnsureAlive(); _target.Pop(count); return this; }
        /// <summary>
        /// Unlike Pop, this returns the removed value, so it cannot be chained.
        /// </summary>
        public ScriptValue PopValue() { EnsureAlive(); return _target.PopValue(); }
        public ScriptValue Get(int index) { EnsureAlive(); return _target.Get(index); }

        public bool IsNumber(int index) { EnsureAlive(); return _target.IsNumber(index); }
        public bool IsInteger(int index) { EnsureAlive(); return _target.IsInteger(index); }
        public bool IsString(int index) { EnsureAlive(); return _target.IsString(index); }
        public bool IsExternalFunction(int index) { EnsureAlive(); return _target.IsExternalFunction(index); }
        public bool IsUserData(int index) { EnsureAlive(); return _target.IsUserData(index); }
        /// <summary>
        /// Type queries pass the target's answer through unchanged.
        /// </summary>
        public ScriptValueType Type(int index) { EnsureAlive(); return _target.Type(index); }

        /// <summary>
        /// A null result from the target, meaning no conversion, is passed through as null.
        /// </summary>
        public double? ToNumber(int index) { EnsureAlive(); return _target.ToNumber(index); }
        public long? ToInteger(int index) { EnsureAlive(); return _target.ToInteger(index); }
        public bool ToBoolean(int index) { EnsureAlive(); return _target.ToBoolean(index); }
        public string ToString(int index) { EnsureAlive(); return _target.ToString(index); }
        public ExternalFunction ToExternalFunction(int index) { EnsureAlive(); return _target.ToExternalFunction(index); }
        public object ToUserData(int index) { EnsureAlive(); return _target.ToUserData(index); }
        /// <summary>
        /// The returned IScript is the target's object, not wrapped by this proxy.
        /// </summary>
        public IScript ToThread(int index) { EnsureAlive(); return _target.ToThread(index); }
        public T ToUserData<T>(int index) { EnsureAlive(); return _target.ToUserData<T>(index); }
        public string NumberToString(int index) { EnsureAlive(); return _target.NumberToString(index); }
        public double? StringToNumber(string str) { EnsureAlive(); return _target.StringToNumber(str); }

        /// <summary>
        /// Top(int) sets the stack top and chains; the parameterless Top reads it.
        /// </summary>
        public IScript Top(int idx)
        { EnsureAlive(); _target.Top(idx); return this; }
        public int Top() { EnsureAlive(); return _target.Top(); }
        public int AbsIndex(int index) { EnsureAlive(); return _target.AbsIndex(index); }
        public bool CheckStack(int count) { EnsureAlive(); return _target.CheckStack(count); }
        /// <summary>
        /// The bool results of Copy and Rotate come straight from the target.
        /// </summary>
        public bool Copy(int fromIdx, int toIdx)
        { EnsureAlive(); return _target.Copy(fromIdx, toIdx); }
        public bool Rotate(int index, int count)
        { EnsureAlive(); return _target.Rotate(index, count); }
        public IScript ToClose(int index)
        { EnsureAlive(); _target.ToClose(index); return this; }
        public bool CloseSlot(int index) { EnsureAlive(); return _target.CloseSlot(index); }

        public IScript PushNewTable() { EnsureAlive(); _target.PushNewTable(); return this; }
        /// <summary>
        /// Table reads return the ScriptValueType reported by the target; the Raw variants are
        /// forwarded to the target's Raw methods.
        /// </summary>
        public ScriptValueType RawGetTable(int index) { EnsureAlive(); return _target.RawGetTable(index); }
        public ScriptValueType RawGetField(int index, string field)
        { EnsureAlive(); return _target.RawGetField(index, field); }
        public ScriptValueType RawGetI(int index, long i)
        { EnsureAlive(); return _target.RawGetI(index, i); }
        public ScriptValueType GetTable(int index)
        { EnsureAlive(); return _target.GetTable(index); }
        public ScriptValueType GetField(int index, string field)
        { EnsureAlive(); return _target.GetField(index, field); }
        public ScriptValueType GetI(int index, long i)
        { EnsureAlive(); return _target.GetI(index, i); }
        /// <summary>
        /// Table writes all return this proxy for chaining.
        /// </summary>
        public IScript RawSetTable(int index)
        { EnsureAlive(); _target.RawSetTable(index); return this; }
        public IScript RawSetField(int index, string field)
        { EnsureAlive(); _target.RawSetField(index, field); return this; }
        public IScript RawSetI(int index, long i)
        { EnsureAlive(); _target.RawSetI(index, i); return this; }
        public IScript SetTable(int index)
        { EnsureAlive(); _target.SetTable(index); return this; }
        public IScript SetField(int index, string field)
        { EnsureAlive(); _target.SetField(index, field); return this; }
        public IScript SetI(int index, long i)
        { EnsureAlive(); _target.SetI(index, i); return this; }
        public IScript LoadTable(int index, int count)
        { EnsureAlive(); _target.LoadTable(index, count); return this; }
        /// <summary>
        /// When called in a loop, each step rechecks liveness, so destroying the thread
        /// mid-iteration ends the loop with RuntimeError.
        /// </summary>
        public bool Next(int index) { EnsureAlive(); return _target.Next(index); }

        public IScript PushUserData(object udata, int nUserValues = 0)
        { EnsureAlive(); _target.PushUserData(udata, nUserValues); return this; }
        /// <summary>
        /// The bool results of the user-value accessors are passed through.
        /// </summary>
        public bool GetUserValue(int index, int n)
        { EnsureAlive(); return _target.GetUserValue(index, n); }
        public bool SetUserValue(int index, int n)
        { EnsureAlive(); return _target.SetUserValue(index, n); }
        public IScript PushLightUserData(object udata)
        { EnsureAlive(); _target.PushLightUserData(udata); return this; }

        public IScript PushClosure(ExternalFunction function, bool isMethod, int upValues)
        { EnsureAlive(); _target.PushClosure(function, isMethod, upValues); return this; }
        public int UpValIndex(int i) { EnsureAlive(); return _target.UpValIndex(i); }

        /// <summary>
        /// The int from Error is returned as the target produced it; the proxy gives it no meaning.
        /// </summary>
        public int Error() { EnsureAlive(); return _target.Error(); }
        public int CallK(int args, int? result, object ctx, KFunction kfnc)
        { EnsureAlive(); return _target.CallK(args, result, ctx, kfnc); }
        public Exception PCallK(int args, out int returns, int? result, int? errorHandler,
            object ctx, KFunction kfnc)
        {
            EnsureAlive();
            // If EnsureAlive throws, the exception leaves before returns is assigned, so C# never
            // lets callers read it; otherwise the target assigns it.
            return _target.PCallK(args, out returns, result, errorHandler, ctx, kfnc);
        }
        /// <summary>
        /// The results count is assigned by the target; the status is returned unchanged.
        /// </summary>
        public ScriptStatus Resume(int args, out int results)
        { EnsureAlive(); return _target.Resume(args, out results); }
        public int YieldK(int results, object ctx, KFunction kfnc)
        { EnsureAlive(); return _target.YieldK(results, ctx, kfnc); }
        public bool IsYieldable() { EnsureAlive(); return _target.IsYieldable(); }

        public bool GetMetatable(int index)
        { EnsureAlive(); return _target.GetMetatable(index); }
        public IScript SetMetatable(int index)
        { EnsureAlive(); _target.SetMetatable(index); return this; }
        /// <summary>
        /// Comparison results are the target's, with no extra handling.
        /// </summary>
        public bool RawEqual(int index1, int index2)
        { EnsureAlive(); return _target.RawEqual(index1, index2); }
        public bool Compare(int index1, int index2, OpeRel op)
        { EnsureAlive(); return _target.Compare(index1, index2, op); }
        public int RawLen(int index) { EnsureAlive(); return _target.RawLen(index); }
        public IScript Len(int index)
        { EnsureAlive(); _target.Len(index); return this; }
        /// <summary>
        /// Concat and Arith act on the target's stack and return this proxy.
        /// </summary>
        public IScript Concat(int count)
        { EnsureAlive(); _target.Concat(count); return this; }
        public IScript Arith(OpeArith op)
        { EnsureAlive(); _target.Arith(op); return this; }

        /// <summary>
        /// Global access chains like the other stack operations.
        /// </summary>
        public IScript GetGlobal(string name)
        { EnsureAlive(); _target.GetGlobal(name); return this; }
        public IScript SetGlobal(string name)
        { EnsureAlive(); _target.SetGlobal(name); return this; }

        public IDebugInfos GetDebugCall(int level, DebugInfosKind infos = DebugInfosKind.None)
        { EnsureAlive(); return _target.GetDebugCall(level, infos); }
        public IDebugInfos GetDebugFunc(DebugInfosKind infos = DebugInfosKind.None)
        { EnsureAlive(); return _target.GetDebugFunc(infos); }
        public IScript SetHook(ScriptHook hook, HookEvents events, int count)
        { EnsureAlive(); _target.SetHook(hook, events, count); return this; }
        /// <summary>
        /// The tuple is returned as the target builds it.
        /// </summary>
        public (ScriptHook, HookEvents, int) GetHook()
        { EnsureAlive(); return _target.GetHook(); }

        /// <summary>
        /// A hook pair separate from SetHook and GetHook, forwarded the same way.
        /// </summary>
        public IScript SetDebuggerHook(ScriptHook hook, HookEvents events, int count)
        { EnsureAlive(); _target.SetDebuggerHook(hook, events, count); return this; }
        public (ScriptHook, HookEvents, int) GetDebuggerHook()
        { EnsureAlive(); return _target.GetDebuggerHook(); }

        /// <summary>
        /// The upvalue members pass their bool and int results through.
        /// </summary>
        public bool GetUpValue(int funcIndex, int upVal, bool pushName = false)
        { EnsureAlive(); return _target.GetUpValue(funcIndex, upVal, pushName); }
        public bool SetUpValue(int funcIndex, int upVal)
        { EnsureAlive(); return _target.SetUpValue(funcIndex, upVal); }
        public int GetUpValueId(int funcIndex, int upVal)
        { EnsureAlive(); return _target.GetUpValueId(funcIndex, upVal); }
        public bool UpValueJoin(int funcIndex1, int n1, int funcIndex2, int n2)
        { EnsureAlive(); return _target.UpValueJoin(funcIndex1, n1, funcIndex2, n2); }

        public ScriptStatus Load(ITextReader source, string name)
        { EnsureAlive(); return _target.Load(source, name); }
        /// <summary>
        /// The stream and file-reader overloads default to BinaryOrText; the ITextReader overload
        /// has no mode.
        /// </summary>
        public ScriptStatus Load(Stream source, string name, FileMode mode = FileMode.BinaryOrText)
        { EnsureAlive(); return _target.Load(source, name, mode); }
        public ScriptStatus Load(IFileReader source, string name, FileMode mode = FileMode.BinaryOrText)
        { EnsureAlive(); return _target.Load(source, name, mode); }
        public void Dump(Stream output, bool strip)
        { EnsureAlive(); _target.Dump(output, strip); }

        /// <summary>
        /// When arg is omitted, -1 is forwarded.
        /// </summary>
        public int ControlGC(GcCommand command, int arg = -1)
        { EnsureAlive(); return _target.ControlGC(command, arg); }

        public void SetWarning(WarnFunction function, object userData)
        { EnsureAlive(); _target.SetWarning(function, userData); }
        public void Warning(string message, bool toContinue)
        { EnsureAlive(); _target.Warning(message, toContinue); }
        public void SetPanic(PanicFunction function, object userData)
        { EnsureAlive(); _target.SetPanic(function, userData); }

        /// <summary>
        /// Unguarded, so disposing after the thread is destroyed still reaches the target.
        /// Disposing any proxy disposes the thread itself, which affects every proxy for that
        /// thread.
        /// </summary>
        public void Dispose() => _target.Dispose();

        #endregion implementation
    }
}

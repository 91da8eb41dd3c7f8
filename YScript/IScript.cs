/*
 * Stack-based interface a host uses to drive one script state or thread. Values are pushed, read
 * and moved on a stack addressed by integer indexes, and most operations take their operands from
 * that stack or are queried by index. Many methods return the IScript itself, so calls can be
 * chained, as in script.PushInt(1).PushInt(2).Arith(OpeArith.Add). CallK, PCallK and YieldK accept
 * a ctx object and a KFunction whose own signature takes the script, a ScriptStatus and a ctx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using YScript.Code;
using YScript.Hosting;
using YScript.IO;
using YScript.Runtime;

namespace YScript
{
    public interface IScript : IDisposable
    {
        /// <summary>
        /// Both are plain ints, so they can be passed to the int-indexed methods below;
        /// RegistryIndexes holds constant slot numbers such as Globals = 2.
        /// </summary>
        int RegistryIndex { get; }
        int SelfIndex { get; }
        ScriptStatus Status { get; }
        Version Version { get; }
        CultureInfo Culture { get; set; }
        string Signature { get; }
        IScriptHost Host { get; }

        //State Manipulation

        IScript NewThread();
        bool PushThread();
        ScriptStatus CloseThread();
        IScript XMove(IScript to, int count);

        //Value Construction

        ScriptValue CreateValue(bool value);
        ScriptValue CreateValue(long value);
        ScriptValue CreateValue(double value);
        ScriptValue CreateValue(string value);
        ScriptValue CreateTable();
        /// <summary>
        /// upValues is a params array, so any number of values, including none, may follow self.
        /// </summary>
        ScriptValue CreateMethod(ExternalFunction func, ScriptValue self, params ScriptValue[] upValues);
        /// <summary>
        /// nUserValues defaults to 0 here and in PushUserData; GetUserValue and SetUserValue take
        /// the number n of one such value.
        /// </summary>
        ScriptValue CreateUserData(object udata, int nUserValues = 0);
        ScriptValue CreateLightUserData(object udata);

        string TypeName(ScriptValueType type);

        //Stack Manipulation

        IScript PushNil();
        IScript PushBool(bool value);
        IScript PushInt(long value);
        IScript PushFloat(double value);
        IScript PushString(string value);
        IScript Push(ScriptValue value);
        IScript Push(IEnumerable<ScriptValue> values);
        IScript PushStack(int index);
        /// <summary>
        /// count defaults to 1; PopValue returns the value itself, while Pop returns the IScript
        /// for chaining.
        /// </summary>
        IScript Pop(int count = 1);
        ScriptValue PopValue();
        ScriptValue Get(int index);

        bool IsNumber(int index);
        bool IsInteger(int index);
        bool IsString(int index);
        bool IsExternalFunction(int index);
        bool IsUserData(int index);

        ScriptValueType Type(int index);

        /// <summary>
        /// ToNumber, ToInteger and StringToNumber have nullable results that callers must handle,
        /// while ToBoolean always returns a plain bool.
        /// </summary>
        double? ToNumber(int index);
        long? ToInteger(int index);
        bool ToBoolean(int index);
        string ToString(int index);
        ExternalFunction ToExternalFunction(int index);
        object ToUserData(int index);
        IScript ToThread(int index);
        /// <summary>
        /// Generic form of ToUserData that returns T instead of object.
        /// </summary>
        T ToUserData<T>(int index);
        string NumberToString(int index);
        double? StringToNumber(string str);
        /// <summary>
        /// Top has two overloads: Top(int) returns the IScript for chaining, and Top() returns an
        /// int.
        /// </summary>
        IScript Top(int idx);
        int Top();
        int AbsIndex(int index);
        bool CheckStack(int count);
        bool Copy(int fromIdx, int toIdx);
        bool Rotate(int index, int count);
        IScript ToClose(int index);
        bool CloseSlot(int index);
        IScript PushNewTable();
        /// <summary>
        /// The get methods report a ScriptValueType and the set methods return the IScript; each
        /// Raw variant is a separate method from its plain counterpart.
        /// </summary>
        ScriptValueType RawGetTable(int index);
        ScriptValueType RawGetField(int index, string field);
        ScriptValueType RawGetI(int index, long i);
        ScriptValueType GetTable(int index);
        ScriptValueType GetField(int index, string field);
        ScriptValueType GetI(int index, long i);
        IScript RawSetTable(int index);
        IScript RawSetField(int index, string field);
        IScript RawSetI(int index, long i);
        IScript SetTable(int index);
        IScript SetField(int index, string field);
        IScript SetI(int index, long i);
        IScript LoadTable(int index, int count);
        bool Next(int index);

        IScript PushUserData(object udata, int nUserValues = 0);
        IScript PushLightUserData(object udata);

        bool GetUserValue(int index, int n);
        bool SetUserValue(int index, int n);

        /// <summary>
        /// The function, the isMethod flag and the upvalue count are given together; UpValIndex
        /// maps an upvalue number i to an int index.
        /// </summary>
        IScript PushClosure(ExternalFunction function, bool isMethod, int upValues);
        int UpValIndex(int i);

        //Call And Run

        int Error();
        /// <summary>
        /// result is nullable here and in PCallK, as is errorHandler; PCallK returns an Exception
        /// and also gives a count through out returns, so callers read both.
        /// </summary>
        int CallK(int args, int? result, object ctx, KFunction kfnc);
        Exception PCallK(int args, out int returns, int? result, int? errorHandler, object ctx, KFunction kfnc);
        /// <summary>
        /// Returns a ScriptStatus, whose Yield value and 0x10 error bit callers can test, together
        /// with the result count through out results.
        /// </summary>
        ScriptStatus Resume(int args, out int results);
        int YieldK(int results, object ctx, KFunction kfnc);
        bool IsYieldable();
        bool GetMetatable(int index);
        IScript SetMetatable(int index);
        bool RawEqual(int index1, int index2);
        /// <summary>
        /// op is an OpeRel, so only Eq, Lt and Le can be requested, whereas Arith takes the wider
        /// OpeArith set.
        /// </summary>
        bool Compare(int index1, int index2, OpeRel op);
        int RawLen(int index);
        IScript Len(int index);
        IScript Concat(int count);
        IScript Arith(OpeArith op);

        IScript GetGlobal(string name);
        IScript SetGlobal(string name);

        /// <summary>
        /// infos defaults to DebugInfosKind.None in both calls, so callers must request any extra
        /// detail they want.
        /// </summary>
        IDebugInfos GetDebugCall(int level, DebugInfosKind infos = DebugInfosKind.None);
        IDebugInfos GetDebugFunc(DebugInfosKind infos = DebugInfosKind.None);

        /// <summary>
        /// Each setter takes the same hook, event flags and count that its getter returns as a
        /// tuple.
        /// </summary>
        IScript SetHook(ScriptHook hook, HookEvents events, int count);
        (ScriptHook, HookEvents, int) GetHook();

        IScript SetDebuggerHook(ScriptHook hook, HookEvents events, int count);
        (ScriptHook, HookEvents, int) GetDebuggerHook();

        /// <summary>
        /// pushName defaults to false.
        /// </summary>
        bool GetUpValue(int funcIndex, int upVal, bool pushName = false);
        bool SetUpValue(int funcIndex, int upVal);
        int GetUpValueId(int funcIndex, int upVal);
        bool UpValueJoin(int funcIndex1, int n1, int funcIndex2, int n2);

        /// <summary>
        /// There are three Load overloads, for a text reader, a Stream or an IFileReader; the last
        /// two default mode to BinaryOrText, which is Text | Binary.
        /// </summary>
        ScriptStatus Load(ITextReader source, string name);
        ScriptStatus Load(Stream source, string name, FileMode mode = FileMode.BinaryOrText);
        ScriptStatus Load(IFileReader source, string name, FileMode mode = FileMode.BinaryOrText);
        void Dump(Stream output, bool strip);
        /// <summary>
        /// arg defaults to -1 when it is left out.
        /// </summary>
        int ControlGC(GcCommand command, int arg = -1);
        /// <summary>
        /// SetWarning and SetPanic each pair a callback with a userData object; both delegate types
        /// take that object as their first parameter.
        /// </summary>
        void SetWarning(WarnFunction function, object userData);
        void Warning(string message, bool toContinue);
        void SetPanic(PanicFunction function, object userData);
    }
}

/*
 * Debug view returned by IScript.GetDebugCall and GetDebugFunc. It exposes call-level and function
 * facts, has LoadInfos to fill in the details chosen by DebugInfosKind flags, and offers indexed
 * access to locals and upvalues.
 */
namespace YScript.Runtime
{
    public interface IDebugInfos
    {
        HookEvents HookEvent { get; }
        int Level { get; }
        FunctionType FunctionType { get; }
        string Source { get; }
        string ShortSource { get; }
        string What { get; }
        int StartLine { get; }
        int CurrentLine { get; }
        int EndLine { get; }
        int UpValues { get; }
        bool IsVarArg { get; }
        int Params { get; }
        string Name { get; }
        string NameWhat { get; }
        /// <summary>
        /// target defaults to null, and infos selects which groups of detail to load.
        /// </summary>
        void LoadInfos(DebugInfosKind infos, IScript target = null);

        (ScriptValue, string) GetUpValue(int idx);
        (ScriptValue, string) GetLocal(int idx);
        bool SetLocal(int idx, ScriptValue value);
        bool SetUpValue(int idx, ScriptValue value);

        ScriptValue GetSelf();
    }
}

/*
 * Hook callback taking the script and its debug info; SetHook and SetDebuggerHook install it.
 */
using YScript.Runtime;

namespace YScript
{
    public delegate void ScriptHook(IScript script, IDebugInfos debug);
}

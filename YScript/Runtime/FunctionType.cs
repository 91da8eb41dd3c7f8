/*
 * Classifies a function as Main, External or Script, as reported by IDebugInfos.FunctionType.
 */
namespace YScript.Runtime
{
    public enum FunctionType
    {
        Main, External, Script
    }
}

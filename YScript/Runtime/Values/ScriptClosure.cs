/*
 * A closure variant carrying a ScriptFunction, with inherited upvalues and Self.
 */
using YScript.Code;

namespace YScript.Runtime.Values
{
    public class ScriptClosure : Closure
    {
        public ScriptFunction Function { get; set; }
    }
}

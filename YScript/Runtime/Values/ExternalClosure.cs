/*
 * A closure variant carrying an ExternalFunction, with inherited upvalues and Self.
 */
namespace YScript.Runtime.Values
{
    public class ExternalClosure : Closure
    {
        public ExternalFunction Function { get; set; }
    }
}

/*
 * Continuation callback taking the script, a ScriptStatus and the ctx object and returning an int;
 * CallK, PCallK and YieldK take one.
 */
namespace YScript
{
    public delegate int KFunction(IScript script, ScriptStatus status, object ctx);
}

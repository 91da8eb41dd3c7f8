/*
 * Internal extension of IScriptValue that exposes the underlying value as an untyped object.
 */
namespace YScript
{
    interface IRawScriptValue: IScriptValue
    {
        object RawValue { get; }
    }
}

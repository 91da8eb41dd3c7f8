/*
 * Common interface for script values, exposing only their ScriptValueType.
 */
using System;

namespace YScript
{
    public interface IScriptValue
    {
        ScriptValueType ValueType { get; }
    }
}

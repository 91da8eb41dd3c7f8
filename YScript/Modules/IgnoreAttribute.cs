using System;

namespace YScript.Modules
{
    /// <summary>
    /// Represents an ignore attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class IgnoreAttribute
        : Attribute
    {
    }
}

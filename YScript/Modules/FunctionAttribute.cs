using System;

namespace YScript.Modules
{
    /// <summary>
    /// Represents a script function attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class FunctionAttribute
        : Attribute
    {
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance with a function name.
        /// </summary>
        /// <param name="name">The name for the function.</param>
        public FunctionAttribute(string name)
        {
            // A null or blank name makes ExtractFunctions use the lower-cased method name.
            _name = name;
        }

        /// <summary>
        /// Gets the script function name.
        /// </summary>
        public string Name => _name;
    }
}

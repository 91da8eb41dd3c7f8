using System;

namespace YScript.Modules
{
    /// <summary>
    /// Represents a Script Module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class ModuleAttribute
        : Attribute
    {
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance with a name.
        /// </summary>
        /// <param name="name">The name for this module.</param>
        public ModuleAttribute(string name)
        {
            // A null or blank name makes ResolveModuleName fall back to the type name.
            _name = name;
        }

        /// <summary>
        /// Gets the module name.
        /// </summary>
        /// <remarks>
        /// If the name is not resolved, the corresponding class name will be used.
        /// </remarks>
        public string Name => _name;

        /// <summary>
        /// Gets or sets whether a global variable is created pointing to the module table.
        /// </summary>
        public bool IsGlobal { get; set; }
    }
}

using System;
using YScript.Modules;

namespace YScript
{
    /// <summary>
    ///     Extensions for available modules.
    /// </summary>
    public static class ModuleExtensions
    {
        /// <summary>
        ///     Initialize a module, its called as a function.
        /// </summary>
        /// <typeparam name="T">A script module type.</typeparam>
        /// <param name="script">The script.</param>
        /// <returns></returns>
        public static IScript Require<T>(this IScript script) where T : BaseScriptModule
        {
            // A new module instance is created on every call. T needs a public parameterless
            // constructor.
            Activator.CreateInstance<T>().OpenModule(script);
            return script;
        }
    }
}

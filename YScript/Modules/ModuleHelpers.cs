using System;
using System.Collections.Generic;
using System.Reflection;

namespace YScript.Modules
{
    /// <summary>
    /// Provides helpers for managing Script Modules.
    /// </summary>
    public static class ModuleHelpers
    {
        /// <summary>
        /// Resolves the module name by a given module type.
        /// </summary>
        /// <param name="moduleType">The module type to resolve the module name from.</param>
        /// <returns>Returns the resolved module name.</returns>
        /// <remarks>
        /// If a <see cref="ModuleAttribute"/> is applied to the type, and it has a <see cref="ModuleAttribute.Name"/> set,
        /// that will be used as module name. Otherwise we will use the type's name, trimmed off 'Library' and 'Module'.
        /// </remarks>
        public static string ResolveModuleName(this Type moduleType)
        {
            if (moduleType == null)
            {
                throw new ArgumentNullException(nameof(moduleType));
            }
            
            ModuleAttribute mattr = moduleType.GetCustomAttribute<ModuleAttribute>(true);
            if (mattr != null && !string.IsNullOrWhiteSpace(mattr.Name))
            {
                return mattr.Name;
            }
            // Removes every occurrence, not only a suffix; for example "MathModule" gives "Math"
            // and "ModuleLibraryX" gives "X".
            return moduleType.Name.Replace("Library", string.Empty).Replace("Module", string.Empty);
        }

        /// <summary>
        /// Creates a script function from a Member Method.
        /// </summary>
        /// <param name="method">The reflection-based method.</param>
        /// <param name="target">The object that implements <paramref name="method"/>.</param>
        /// <returns>Returns a new <see cref="ExternalFunction"/> instance if the method could be convert to it, or null otherwise.</returns>
        public static ExternalFunction CreateExternalFunction(System.Reflection.MethodInfo method, object target)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            try
            {
                if (method.IsStatic)
                {
                    // Methods whose signature does not match ExternalFunction fail binding and
                    // yield null through the catch, so they are simply skipped.
                    return Delegate.CreateDelegate(typeof(ExternalFunction), method, true) as ExternalFunction;
                }
                // Binding by name with ignoreCase true means an overload or a differently-cased
                // method of the same name may be chosen instead of this MethodInfo.
                return Delegate.CreateDelegate(typeof(ExternalFunction), target, method.Name, false, true) as ExternalFunction;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts script functions from a source.
        /// </summary>
        /// <param name="funcs">The destination dictionary to fill with the extracted script functions.</param>
        /// <param name="source">The source from which script functions should be extracted.</param>
        /// <remarks>
        /// For each method in source object, a script function is extracted if it is not ignored by a <see cref="IgnoreAttribute"/>,
        /// and is convertible to <see cref="ExternalFunction"/>. If it has a <see cref="FunctionAttribute"/>, with a non-blank <see cref="FunctionAttribute.Name"/>,
        /// that will be used as the function name, otherwise the .NET method's name in lower case will be used.
        /// </remarks>
        public static void ExtractFunctions(Dictionary<string, ExternalFunction> funcs, object source)
        {
            if (funcs == null)
            {
                throw new ArgumentNullException(nameof(funcs));
            }
            
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Inherited public methods such as ToString are included too; only those matching the
            // delegate signature survive.
            var methods = source.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
            foreach (var method in methods)
            {
                IgnoreAttribute iattr = method.GetCustomAttribute<IgnoreAttribute>(true);
                if (iattr != null)
                {
                    continue;
                }

                var ef = CreateExternalFunction(method, source);
                if (ef == null)
                {
                    continue;
                }

                FunctionAttribute fattr = method.GetCustomAttribute<FunctionAttribute>(true);
                string funcName = fattr?.Name;
                if (string.IsNullOrWhiteSpace(funcName))
                {
                    funcName = method.Name.ToLower();
                }
                // A later method with the same name overwrites an earlier one.
                funcs[funcName] = ef;
            }
        }
    }
}

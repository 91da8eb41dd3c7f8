using System.Collections.Generic;
using System.Reflection;

namespace YScript.Modules
{
    /// <summary>
    /// Represents the base class for script modules.
    /// </summary>
    public abstract class BaseScriptModule
    {
        /// <summary>
        /// Gets the name for this module, during loading time.
        /// </summary>
        /// <returns>Returns the module name.</returns>
        protected virtual string GetModuleName()
        {
            return ModuleHelpers.ResolveModuleName(GetType());
        }

        /// <summary>
        /// Gets whether this module should be linked to the Global Table.
        /// </summary>
        /// <returns>Returns true if it should create a global variable linked to the module, false otherwise.</returns>
        protected virtual bool IsModuleGlobal()
        {
            // Without a ModuleAttribute the module is not made global.
            return GetType().GetCustomAttribute<ModuleAttribute>(true)?.IsGlobal ?? false;
        }

        /// <summary>
        /// Builds module functions.
        /// </summary>
        /// <param name="funcs">The dictionary to fill with module functions</param>
        protected virtual void BuildModuleFunctions(Dictionary<string, ExternalFunction> funcs)
        {
            ModuleHelpers.ExtractFunctions(funcs, this);
        }

        /// <summary>
        /// Gets the dictionary with module functions.
        /// </summary>
        /// <returns>Returns a new dictionary with module functions.</returns>
        protected Dictionary<string, ExternalFunction> GetModuleFunctions()
        {
            Dictionary <string, ExternalFunction> funcs = new Dictionary<string, ExternalFunction>();
            BuildModuleFunctions(funcs);
            return funcs;
        }

        /// <summary>
        /// Builds all module related upvalues.
        /// </summary>
        /// <param name="script">The script that will receive module upvalues.</param>
        /// <returns>Returns the number of built upvalues.</returns>
        [Ignore]
        protected virtual int BuildUpvalues(IScript script)
        {
            return 0;
        }

        /// <summary>
        /// Builds the module dictionary table with functions.
        /// </summary>
        /// <param name="script">The script where to build module table.</param>
        /// <remarks>
        /// This function should place the module table in top of script's stack.
        /// </remarks>
        protected virtual void BuildModuleTable(IScript script)
        {
            ScriptAuxiliary.NewLibraryTable(script);
        }

        /// <summary>
        /// Registers all module functions to script VM.
        /// </summary>
        /// <param name="script">The VM for registering.</param>
        /// <returns>Returns the number of returns.</returns>
        [Ignore]
        protected virtual int RegisterFunctions(IScript script)
        {
            // Argument 1 must be a string, the module name passed by Require.
            ScriptAuxiliary.CheckString(script, 1);

            Dictionary<string, ExternalFunction> funcs = GetModuleFunctions();
            // Functions are collected before the table is pushed; upvalues are pushed after the
            // table so SetFunctions can bind them to every function.
            BuildModuleTable(script);
            int upvals = BuildUpvalues(script);
            ScriptAuxiliary.SetFunctions(script, funcs, upvals);
            // One result: the module table left on the stack.
            return 1;
        }

        /// <summary>
        /// Opens the module.
        /// </summary>
        /// <param name="script">The script for opening the module.</param>
        [Ignore]
        public virtual void OpenModule(IScript script)
        {
            string moduleName = GetModuleName();
            bool global = IsModuleGlobal();
            ScriptAuxiliary.Require(script, moduleName, RegisterFunctions, global);
        }
    }
}

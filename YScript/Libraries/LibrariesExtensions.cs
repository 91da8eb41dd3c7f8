/*
 * Extension methods that load the built-in libraries into a script and return the same script so
 * calls can be chained. Each one loads its module through Require, which leaves a value on the
 * stack, and then pops it so the stack ends as it began. OpenLibs opens eight of them in a fixed
 * order. The io, os and dotnet libraries are not among those eight and are opened only by their
 * own methods.
 */
using YScript;
using YScript.Libraries;
using YScript.Modules;

namespace YScript.Libraries
{
    public static class LibrariesExtensions
    {
        public static IScript OpenBaseLib(this IScript script)
        {
            // Pop(1) discards the module value that Require left on top.
            return script.Require<BaseLibrary>().Pop(1);
        }

        public static IScript OpenCoroutineLib(this IScript script)
        {
            return script.Require<CoroutineLibrary>().Pop(1);
        }

        public static IScript OpenPackageLib(this IScript script)
        {
            return script.Require<PackageLibrary>().Pop(1);
        }

        public static IScript OpenTableLib(this IScript script)
        {
            return script.Require<TableLibrary>().Pop(1);
        }

        public static IScript OpenMathLib(this IScript script)
        {
            return script.Require<MathLibrary>().Pop(1);
        }

        public static IScript OpenIOLib(this IScript script)
        {
            return script.Require<IOLibrary>().Pop(1);
        }

        public static IScript OpenOSLib(this IScript script)
        {
            return script.Require<OSLibrary>().Pop(1);
        }

        public static IScript OpenStringLib(this IScript script)
        {
            return script.Require<StringLibrary>().Pop(1);
        }

        public static IScript OpenRegexLib(this IScript script)
        {
            return script.Require<RegexLibrary>().Pop(1);
        }

        public static IScript OpenDebugLib(this IScript script)
        {
            return script.Require<DebugLibrary>().Pop(1);
        }

        public static IScript OpenDotnetLib(this IScript script)
        {
            return script.Require<DotnetLibrary>().Pop(1);
        }

        public static IScript OpenLibs(this IScript script)
        {
            // Starts with the base library, and each call returns the same script, so the chain
            // continues on it.
            return script
                .OpenBaseLib()
                .OpenCoroutineLib()
                .OpenPackageLib()
                .OpenTableLib()
                .OpenMathLib()
                .OpenStringLib()
                .OpenRegexLib()
                .OpenDebugLib();
        }
    }
}

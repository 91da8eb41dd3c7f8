/*
 * Exposes a script-facing bridge to .NET through which scripts resolve type names and create
 * instances, arrays and constructed generic types. Scripts can also test and retag objects by
 * type, dispose them, and attach or detach CLR event handlers. Every name lookup goes through
 * ResolveType, which tries the name as given across Type.GetType and all loaded assemblies, then
 * retries it prefixed with each namespace in a per-script usings list. That list lives in the
 * script registry under a fixed key and is created lazily from four default namespaces. The using
 * function extends it, so namespaces added there affect every later lookup on the same script.
 * Each script function leaves its results on the script stack and returns how many values it
 * pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using YScript.Dotnet;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    /// <summary>
    /// Standard library for interacting with the .NET platform. It exposes the
    /// ability to create instances, resolve types, perform casts, and subscribe
    /// to CLR events. All functionality located in this library is exposed through
    /// the <c>dotnet</c> global variable.
    /// </summary>
    [Module("dotnet", IsGlobal = true)]
    public class DotnetLibrary : BaseScriptModule
    {
        /// <summary>
        /// Namespaces copied into a script's usings list the first time it is requested; the array
        /// itself is never modified.
        /// </summary>
        private static readonly string[] DefaultUsings =
            { "System", "System.Text", "System.Collections.Generic", "System.Linq" };

        /// <summary>
        /// Reads the list from the registry and pops it again, leaving the stack unchanged. If the
        /// slot holds no List&lt;string&gt;, a fresh list seeded from DefaultUsings is stored
        /// there. Later calls therefore get the same instance, which Using mutates in place.
        /// </summary>
        private static List<string> GetUsings(IScript script)
        {
            const string usingsKey = "YSCRIPT_DOTNET_USINGS";
            script.GetField(script.RegistryIndex, usingsKey);
            var usings = script.ToUserData(-1) as List<string>;
            script.Pop(1);
            if (usings is null)
            {
                usings = new List<string>(DefaultUsings);
                script.PushUserData(usings);
                script.SetField(script.RegistryIndex, usingsKey);
            }
            return usings;
        }

        /// <summary>
        /// Matching is case-insensitive and the first hit wins. Type.GetType covers
        /// assembly-qualified names, and the loop then scans assemblies in AppDomain order. An
        /// assembly loaded through loadassembly becomes visible here because it joins the
        /// AppDomain.
        /// </summary>
        private static Type? ResolveTypeName(string fullName)
        {
            // First try an explicit assembly-qualified or namespace-qualified name.
            Type? type = Type.GetType(fullName, throwOnError: false, ignoreCase: true);
            if (type is not null)
                return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullName, throwOnError: false, ignoreCase: true);
                if (type is not null)
                    return type;
            }
            return null;
        }

        private static Type? ResolveType(IScript script, string name)
        {
            Type? type = ResolveTypeName(name);
            if (type is not null)
                return type;

            // Namespaces are tried in list order, so earlier entries win. For example,
            // "StringBuilder" fails as given, then as "System.StringBuilder", and finally matches
            // as "System.Text.StringBuilder".
            foreach (var usingNs in GetUsings(script))
            {
                type = ResolveTypeName(usingNs + "." + name);
                if (type is not null)
                    return type;
            }
            return null;
        }

        #region Global Methods

        [Function("using")]
        public int Using(IScript script)
        {
            var usings = GetUsings(script);
            int count = script.Top();
            // Every argument is taken, whatever the count. Blank names and names already present
            // under a case-insensitive comparison are skipped, so repeated calls add no
            // duplicates.
            for (int i = 1; i <= count; i++)
            {
                string? name = ScriptAuxiliary.OptionalString(script, i, null);
                if (!string.IsNullOrWhiteSpace(name) &&
                    !usings.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    usings.Add(name);
                }
            }
            return 0;
        }

        [Function("loadassembly")]
        public int LoadAssembly(IScript script)
        {
            string path = ScriptAuxiliary.CheckString(script, 1);
            try
            {
                Assembly assembly;
                // A path that exists on the host is loaded from the file; otherwise the string is
                // treated as an assembly display name.
                if (script.Host.FileExists(path))
                    assembly = Assembly.LoadFrom(path);
                else
                    assembly = Assembly.Load(new AssemblyName(path));
                // On success the function returns true; a failure returns nil plus the exception
                // message instead of raising a script error.
                script.PushBool(assembly is not null);
                return 1;
            }
            catch (Exception ex)
            {
                script.PushNil();
                script.PushString(ex.Message);
                return 2;
            }
        }

        [Function("new")]
        public int New(IScript script)
        {
            string typeName = ScriptAuxiliary.CheckString(script, 1);
            Type? type = ResolveType(script, typeName);
            if (type is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, typeName);

            // Constructor arguments are stack slots 2 through Top. For example,
            // new("StringBuilder", "abc") has Top 2 and yields a one-element array holding "abc".
            int total = script.Top();
            var args = new ScriptValue[total - 1];
            for (int i = 0; i < total - 1; i++)
                args[i] = script.Get(i + 2);

            return ConstructInstance(script, type, args);
        }

        [Function("type")]
        public int TypeOf(IScript script)
        {
            string typeName = ScriptAuxiliary.CheckString(script, 1);
            Type? type = ResolveType(script, typeName);
            if (type is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, typeName);

            // The result is a wrapper around the Type itself, not an instance of it.
            var typeRef = new DotnetTypeRef { Type = type };
            script.PushObject(typeRef);
            return 1;
        }

        [Function("generic")]
        public int Generic(IScript script)
        {
            string baseName = ScriptAuxiliary.CheckString(script, 1);
            int typeArgCount = script.Top() - 1;
            // At least one type argument is required after the base name.
            ScriptAuxiliary.ArgCheck(script, typeArgCount > 0, 2, SRDotnetLib.Err_GenericArgRequired);

            var typeArgs = new Type[typeArgCount];
            // Type arguments are resolved before the definition, so an unknown argument is
            // reported by its own name first.
            for (int i = 0; i < typeArgCount; i++)
            {
                string argName = ScriptAuxiliary.CheckString(script, i + 2);
                typeArgs[i] = ResolveType(script, argName)!;
                if (typeArgs[i] is null)
                    return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, argName);
            }

            // CLR generic definitions carry a backtick and their arity. For example,
            // generic("Dictionary", "String", "Int32") looks up "Dictionary`2", which the usings
            // turn into System.Collections.Generic.Dictionary`2.
            string genericName = $"{baseName}`{typeArgCount}";
            Type? genericDef = ResolveType(script, genericName);
            if (genericDef is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, genericName);

            Type constructed = genericDef.MakeGenericType(typeArgs);
            var typeRef = new DotnetTypeRef { Type = constructed };
            script.PushObject(typeRef);
            return 1;
        }

        [Function("array")]
        public int Array(IScript script)
        {
            string elementTypeName = ScriptAuxiliary.CheckString(script, 1);
            long length = ScriptAuxiliary.CheckInteger(script, 2);
            ScriptAuxiliary.ArgCheck(script, length >= 0, 2, SRDotnetLib.Err_ArrayLengthNegative);

            Type? elementType = ResolveType(script, elementTypeName);
            if (elementType is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, elementTypeName);

            Type arrType = elementType.MakeArrayType();
            // Registration happens before the push so the array value is pushed under a metatable
            // already set up for its array type.
            EnsureArrayMetatable(script, arrType);
            var array = System.Array.CreateInstance(elementType, (int)length);
            script.PushObject(array, arrType);
            return 1;
        }

        [Function("isinstance")]
        public int IsInstance(IScript script)
        {
            ScriptAuxiliary.CheckAny(script, 1);
            string typeName = ScriptAuxiliary.CheckString(script, 2);
            Type? type = ResolveType(script, typeName);
            if (type is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, typeName);

            object? value = script.ToObject(1);
            // A nil or non-object value yields false rather than an error, but the type name must
            // still resolve.
            script.PushBool(value is not null && type.IsInstanceOfType(value));
            return 1;
        }

        [Function("cast")]
        public int Cast(IScript script)
        {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.UserData);
            object value = script.ToUserData(1)!;
            string typeName = ScriptAuxiliary.CheckString(script, 2);
            Type? type = ResolveType(script, typeName);
            if (type is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_TypeNotFound, typeName);

            // No conversion is performed: the object must already be of the target type. It is
            // then pushed again associated with that type instead of its runtime type.
            if (!type.IsInstanceOfType(value))
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_InvalidCast,
                    value.GetType().FullName!, type.FullName!);

            script.PushObject(value, type);
            return 1;
        }

        [Function("dispose")]
        public int Dispose(IScript script)
        {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.UserData);
            object value = script.ToUserData(1)!;
            (value as IDisposable)?.Dispose();

            return 0;
        }

        [Function("addevent")]
        public int AddEvent(IScript script)
        {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.UserData);
            object value = script.ToUserData(1)!;
            string eventName = ScriptAuxiliary.CheckString(script, 2);
            ScriptAuxiliary.CheckAny(script, 3);
            var fn = script.Get(3);
            ScriptAuxiliary.ArgCheck(script, fn.IsFunction(), 3,
                string.Format(SRDotnetLib.Err_FunctionExpectedForEvent, eventName));

            // Only public instance events are considered, and the name match ignores case.
            EventInfo? evt = value.GetType().GetEvent(eventName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (evt is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_EventNotFound,
                    eventName, value.GetType().FullName!);

            // Wraps the script function in a delegate of the event's exact handler type, using the
            // script's culture for argument conversion.
            var del = DotnetHelpers.CreateScriptDelegate(script, fn, evt.EventHandlerType!, script.Culture);
            evt.AddEventHandler(value, del);

            // The delegate is returned because it is the handle removeevent needs to detach this
            // handler later.
            script.PushObject(del);
            return 1;
        }

        [Function("totable")]
        public int ToTable(IScript script)
        {
            ScriptAuxiliary.CheckAny(script, 1);
            // Conversion depth defaults to 32 when the second argument is omitted.
            long depth = ScriptAuxiliary.OptionalInteger(script, 2, 32);
            object? value = script.ToObject(1);
            // Pushes the value with objects expanded into tables, down to the given depth.
            script.PushDotnetValue(value, objectAsTable: true, depth: (int)depth);
            return 1;
        }

        [Function("removeevent")]
        public int RemoveEvent(IScript script)
        {
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.UserData);
            object value = script.ToUserData(1)!;
            string eventName = ScriptAuxiliary.CheckString(script, 2);

            ScriptAuxiliary.CheckType(script, 3, ScriptValueType.UserData);
            Delegate? del = script.ToUserData(3) as Delegate;
            // The third argument must be a delegate, typically the one addevent returned.
            ScriptAuxiliary.ArgExpected(script, del is not null, 3, "delegate");

            EventInfo? evt = value.GetType().GetEvent(eventName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (evt is null)
                return ScriptAuxiliary.Error(script, SRDotnetLib.Err_EventNotFound,
                    eventName, value.GetType().FullName!);

            evt.RemoveEventHandler(value, del);
            return 0;
        }

        #endregion

        #region Support

        /// <summary>
        /// Registers a metatable for an array type only once, keyed by the type's full name. Later
        /// arrays of the same element type reuse the existing registration.
        /// </summary>
        private static void EnsureArrayMetatable(IScript script, Type arrType)
        {
            // If a metatable has already been registered for this array type, leave it alone.
            script.GetDotnetMetatable(arrType.FullName!);
            bool existing = script.IsTable(-1);
            script.Pop(1);

            if (!existing)
            {
                script.RegisterType(arrType, typeof(DotnetArrayMetatable));
                // Pops the one stack slot remaining after registration so the caller's stack is
                // unchanged.
                script.Pop(1);
            }
        }

        /// <summary>
        /// Also usable outside this class for constructing from already collected arguments. Only
        /// public instance constructors are candidates. ResolveBestConstructor picks the overload
        /// and returns the arguments coerced for it; when nothing matches, a script error names the
        /// type.
        /// </summary>
        internal static int ConstructInstance(IScript script, Type type, ScriptValue[] args)
        {
            var ctors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            var (ctor, coerced) = DotnetHelpers.ResolveBestConstructor(ctors, args, script, script.Culture);
            if (ctor is null)
                return ScriptAuxiliary.Error(script,
                    SRDotnetLib.Err_NoMatchingConstructor, type.FullName!);

            // Exceptions thrown by the constructor itself surface from Invoke rather than being
            // turned into a nil result.
            object instance = ctor.Invoke(coerced!);
            script.PushObject(instance, type);
            return 1;
        }

        #endregion
    }
}

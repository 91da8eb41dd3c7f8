using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using YScript.Dotnet;
using YScript.Locales;
using YScript.Runtime;
using YScript.Runtime.Values;


namespace YScript
{
    /// <summary>
    ///     Extensions to better handle dotnet objects.
    /// </summary>
    public static class DotnetExtensions
    {
        /// <summary>
        ///     The registry table that holds the metatables of registered types, by type name.
        /// </summary>
        public const string DotnetRegistry = "_DOTNET";

        /// <summary>
        ///     Pushes the object.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="obj">The object.</param>
        /// <param name="tObj">An optional System.Type whose metatable is used instead of the one for the object's own type.</param>
        /// <returns></returns>
        public static IScript PushObject(this IScript script, object obj, Type tObj = null)
        {
            // A null object maps to script nil, and no metatable lookup is done for it.
            if (obj == null)
            {
                return script.PushNil();
            }

            if (obj is bool b)
            {
                return script.PushBool(b);
            }

            // Integral types up to long fit in a signed 64-bit script integer. ulong is left out
            // because values above long.MaxValue would overflow.
            if ((obj is byte) || (obj is sbyte) || (obj is short) || (obj is ushort) || (obj is uint) || (obj is int) ||
                (obj is long))
            {
                return script.PushInt(Convert.ToInt64(obj));
            }

            // ulong goes to float so large values keep their magnitude, though not full precision.
            // For example, ulong.MaxValue becomes about 1.8e19. decimal likewise loses precision
            // beyond a double's range.
            if ((obj is ulong) || (obj is float) || (obj is double) || (obj is decimal))
            {
                return script.PushFloat(Convert.ToDouble(obj));
            }

            if (obj is string str)
            {
                return script.PushString(str);
            }

            // Enums cross as their name string, not their numeric value; ToObject parses the name
            // back.
            if (obj is Enum)
            {
                return script.PushString(obj.ToString());
            }

            // The userdata must be on the stack before its metatable. SetMetatable(-2) below
            // applies the table on top to the value just under it.
            script.PushUserData(obj);

            // An explicit tObj wins over the attribute-based type. PushTypedObject uses this so a
            // value is exposed as its static type.
            tObj = tObj ?? script.GetAsTypeForMeta(obj);

            // This always pushes one value, either a table or nil, so the branch below can pop
            // unconditionally.
            script.GetDotnetMetatable(tObj.FullName);

            if (!script.IsTable(-1))
            {
                // The nil (or non-table) result is dropped before registering. RegisterType then
                // fetches the fresh metatable itself, leaving it on top for SetMetatable.
                script.Pop(1);
                // Task types get the task metatable, arrays the 1-based array one; all other types
                // get the dynamic one.
                var metatable = typeof(Task).IsAssignableFrom(tObj) ? typeof(TaskMetatable)
                    : tObj.IsArray ? typeof(DotnetArrayMetatable) : typeof(DynamicMetatable);
                script.RegisterType(tObj, metatable);
            }

            script.SetMetatable(-2);

            return script;
        }

        /// <summary>
        ///     Pushes a statically typed object with its metatable, if set.
        /// </summary>
        /// <typeparam name="T">Any type.</typeparam>
        /// <param name="script">The script.</param>
        /// <param name="obj">The object.</param>
        /// <returns><paramref name="script"/></returns>
        public static IScript PushTypedObject<T>(this IScript script, T obj)
        {
            return script.PushObject(obj, typeof(T));
        }

        /// <summary>
        ///     Test if a user data at index is an object of the type set in its metatable.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="ud">The index.</param>
        /// <param name="name">The type name, which is the metatable name.</param>
        /// <returns></returns>
        public static object TestObject(this IScript script, int ud, string name)
        {
            // The non-null userdata check comes first, so light or missing values return null
            // without touching the stack.
            var obj = script.ToUserData(ud);
            if (obj != null)
            {
                // Inside this branch two values are on the stack: the object's own metatable and
                // the named one. Both are popped before returning.
                if (script.GetMetatable(ud))
                {
                    script.GetDotnetMetatable(name);

                    // The match uses raw identity of the two metatables, so a type sharing a name
                    // but not the table instance is rejected.
                    if (!script.RawEqual(-1, -2))
                    {
                        obj = null;
                    }

                    script.Pop(2);

                    return obj;
                }
            }

            return null;
        }

        /// <summary>
        ///     Check if a user data at index is an object of the type set in its metatable. If not, raise an argument exception.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="ud">The index.</param>
        /// <param name="typeName">The type name, which is the metatable name.</param>
        /// <returns></returns>
        public static object CheckObject(this IScript script, int ud, string typeName)
        {
            object obj = script.TestObject(ud, typeName);

            // On mismatch this raises a script argument error naming typeName. obj is returned
            // only when it passed.
            script.ArgExpected(obj != null, ud, typeName);

            return obj;
        }

        /// <summary>
        ///     Converts value at index to a CLR object.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="index">The index.</param>
        /// <returns>The converted value</returns>
        public static object ToObject(this IScript script, int index)
        {
            return script.Get(index).ToObject();
        }

        /// <summary>
        ///     Converts value at index to a CLR object.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="index">The index.</param>
        /// <param name="asType">The desired type of conversion.</param>
        /// <param name="defaultValue">The default value if the conversion fails.</param>
        /// <returns>The converted value</returns>
        public static object ToObject(this IScript script, int index, Type asType, object defaultValue)
        {
            // Conversion failures yield defaultValue, not an exception. The script's culture
            // governs string-to-number parsing.
            return script.Get(index).ToObject(asType, defaultValue, script.Culture);
        }

        /// <summary>
        ///     Converts value at index to a CLR object.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="index">The index.</param>
        /// <param name="defaultValue">The default value if the conversion fails.</param>
        public static T ToObject<T>(this IScript script, int index, T defaultValue)
        {
            return script.Get(index).ToObject(defaultValue, script.Culture);
        }

        /// <summary>
        ///     Converts a value to a CLR object.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The converted value</returns>
        public static object ToObject(this IScriptValue value)
        {
            if (value == null)
            {
                return null;
            }

            // Each script type maps to one CLR shape. Integers become long and floats become
            // double. Tables become a List<object> or a Dictionary<object,object>.
            switch (value.ValueType)
            {
                case ScriptValueType.None:
                case ScriptValueType.Nil:
                    return null;
                case ScriptValueType.False:
                    return false;
                case ScriptValueType.True:
                    return true;
                case ScriptValueType.Integer:
                    return value.AsInt().Value;
                case ScriptValueType.Float:
                    return value.AsNumber().Value;
                case ScriptValueType.String:
                    return value.AsString();
                case ScriptValueType.ExternalFunction:
                case ScriptValueType.ExternalClosure:
                case ScriptValueType.ExternalMethod:
                    return value.AsExternalFunction();
                case ScriptValueType.UserData:
                case ScriptValueType.LightUserData:
                    return value.AsUserData();
                case ScriptValueType.Thread:
                    return value.AsThread();
                case ScriptValueType.Table:
                    return TableToObject(value.AsTable());
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Table conversion is recursive. A table met before in the same conversion (for example
        /// one that contains itself) gives the object it was already converted to.
        /// </summary>
        private static object TableToObject(Table table, Dictionary<Table, object> seen = null)
        {
            seen ??= new Dictionary<Table, object>();
            if (seen.TryGetValue(table, out object converted))
                return converted;
            object ItemToObject(ScriptValue item) => item.ValueType == ScriptValueType.Table ? TableToObject(item.AsTable(), seen) : item.ToObject();
            // Collect every key/value pair of the table.
            List<(ScriptValue Key, ScriptValue Value)> entries = new List<(ScriptValue, ScriptValue)>();
            // Starting from nil asks Next for the first pair. Iteration ends when Next returns a
            // nil key.
            ScriptValue key = ScriptValue.Nil;

            while (true)
            {
                var pair = table.Next(key);
                if (pair.key.IsNoneOrNil())
                {
                    break;
                }

                entries.Add((pair.key, pair.value));
                key = pair.key;
            }

            // An empty table cannot be told apart as array or map, so it becomes an empty list.
            if (entries.Count == 0)
            {
                return new List<object>();
            }

            // If every key is an integer and they are exactly {1..n}, it is a sequence.
            bool allIntegerKeys = entries.All(e => e.Key.ValueType == ScriptValueType.Integer);
            // A table is a list only if its keys are exactly 1..n. For example, {1,2,3} is a list,
            // while {1,3} or {0,1} become dictionaries. Keys are sorted before comparing, so
            // traversal order does not matter.
            bool isSequence = allIntegerKeys &&
                              entries.Select(e => e.Key.AsInt().Value).OrderBy(k => k)
                                  .SequenceEqual(Enumerable.Range(1, entries.Count).Select(i => (long) i));

            if (isSequence)
            {
                var list = new List<object>();
                seen[table] = list;
                list.AddRange(entries.OrderBy(e => e.Key.AsInt().Value)
                              .Select(e => ItemToObject(e.Value)));
                return list;
            }

            // Otherwise it is a dictionary.
            var dict = new Dictionary<object, object>();
            seen[table] = dict;
            foreach ((ScriptValue k, ScriptValue v) in entries)
            {
                // Keys that convert to null fall back to their string form so the dictionary never
                // gets a null key. A later duplicate key overwrites an earlier one.
                dict[ItemToObject(k) ?? k.ToString()] = ItemToObject(v);
            }

            return dict;
        }

        /// <summary>
        ///     Converts a value to a CLR object.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="asType">The desired type of conversion.</param>
        /// <param name="defaultValue">The default value if the conversion fails.</param>
        /// <returns>The converted value</returns>
        public static object ToObject(this IScriptValue value, Type asType, object defaultValue,
            CultureInfo culture = null)
        {
            object obj = value.ToObject();
            // The value is returned unchanged when it already has the right type. This also avoids
            // Convert.ChangeType, which fails for types that are not IConvertible.
            if (obj != null && asType.IsInstanceOfType(obj))
            {
                return obj;
            }

            try
            {
                // A null obj converts to null for reference types and throws for value types. That
                // throw is caught below, and defaultValue is returned. An enum name parses back to
                // the enum.
                if (asType.IsEnum && obj is string name)
                    return Enum.Parse(asType, name);
                return Convert.ChangeType(obj, asType, culture ?? CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        ///     Converts a value to a CLR object.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="defaultValue">The default value if the conversion fails.</param>
        /// <returns></returns>
        public static T ToObject<T>(this IScriptValue value, T defaultValue, CultureInfo culture = null)
        {
            // The cast is unboxing. It succeeds because ToObject returns either a value of T or
            // defaultValue, which is already a T.
            return (T) value.ToObject(typeof(T), defaultValue, culture);
        }

        // Memoization cache for the metatable type resolved for an object at push time.
        private static readonly ConcurrentDictionary<Type,Type> _asTypeForMetaCache = new ConcurrentDictionary<Type,Type>();

        /// <summary>
        ///     Gets the type for meta table. It check the attribute <see cref="MetaAsTypeAttribute"/> on obj type.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static Type GetAsTypeForMeta(this IScript script, object obj)
        {
            // A null object yields null. GetDotnetMetatable(Type) then treats null as "no
            // metatable".
            if (obj == null)
                return null;

            // Type-level intent is immutable: (concrete type -> visible base) can never change,
            // so the attribute outcome is memoized once per concrete runtime type.
            return _asTypeForMetaCache.GetOrAdd(obj.GetType(), ResolveAsTypeForMeta);
        }

        private static Type ResolveAsTypeForMeta(Type tp)
        {
            // An inherited attribute counts too. Its AsType is honoured only if the object really
            // is that type, so an unrelated AsType is ignored.
            MetaAsTypeAttribute attrib = tp.GetCustomAttribute<MetaAsTypeAttribute>(true);
            if (attrib?.AsType != null)
            {
                if (attrib.AsType.IsAssignableFrom(tp)) // "Is a" check
                {
                    return attrib.AsType;
                }
            }

            // Every Task<T> shares the Task entry, so one metatable serves all task results.
            if (typeof(Task).IsAssignableFrom(tp))
                return typeof(Task); // All Task(of T) are the same in scripts

            return tp;
        }

        /// <summary>
        ///     Gets a associated metatable for an object and push it on the stack.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="obj">The object.</param>
        /// <returns>True if the metatable was found and pushed on the stack.</returns>
        public static bool GetDotnetMetatable(this IScript script, object obj)
        {
            return script.GetDotnetMetatable(script.GetAsTypeForMeta(obj));
        }

        /// <summary>
        ///     Gets a associated metatable for an object and push it on the stack.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="tObj">The type of object to search the metatable.</param>
        /// <returns>True if the metatable was found and pushed on the stack.</returns>
        public static bool GetDotnetMetatable(this IScript script, Type tObj)
        {
            // This pushes nil on failure so callers can always pop one value.
            if (tObj == null)
            {
                script.PushNil();
                return false;
            }

            return script.GetDotnetMetatable(tObj.FullName);
        }

        /// <summary>
        ///     Gets a associated metatable for an object and push it on the stack.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="name">The FullName of an object type in the registry.</param>
        /// <returns>True if the metatable was found and pushed on the stack.</returns>
        public static bool GetDotnetMetatable(this IScript script, string name)
        {
            // The return is true even when the field is nil. Callers must check IsTable rather
            // than trust the result.
            if (string.IsNullOrEmpty(name))
            {
                script.PushNil();
                return false;
            }

            // get DOTNET registry
            script.GetSubTable(script.RegistryIndex, DotnetRegistry);

            // get the metatable
            script.GetField(-1, name);

            // Remove registry
            script.Remove(-2);

            return true;
        }

        public static IScript RegisterMetatable<T>(this IScript script, string name)
        {
            return script.RegisterMetatable(typeof(T), null, name);
        }

        /// <summary>
        ///     Registers a typed metatable (inheriting <see cref="MetaTableBase{TReference}" />), with default configuration.
        ///     The bound type is taken from the metatable's own declaration.
        /// </summary>
        /// <typeparam name="TMeta">The concrete typed metatable.</typeparam>
        public static IScript RegisterMetatable<TMeta>(this IScript script)
        {
            // TMeta must declare a target type. Otherwise the call fails instead of registering an
            // unbound table.
            Type tTarget = DotnetHelpers.FindTypedMetatableTarget(typeof(TMeta));

            if (tTarget == null)
            {
                throw new ArgumentException(
                    string.Format(SR.Err_TypedMetatableExpected, typeof(TMeta).FullName), nameof(TMeta));
            }

            return script.RegisterMetatable(typeof(TMeta), tTarget, tTarget.FullName);
        }

        public static IScript RegisterType<T>(this IScript script)
        {
            return script.RegisterType<T, DynamicMetatable>();
        }

        public static IScript RegisterType<TObj, TMeta>(this IScript script)
        {
            return script.RegisterType(typeof(TObj), typeof(TMeta));
        }

        public static IScript RegisterType(this IScript script, Type tObj, Type tMeta)
        {
            if (tObj == null)
            {
                throw new ArgumentNullException(nameof(tObj));
            }

            if (tMeta == null)
            {
                throw new ArgumentNullException(nameof(tMeta));
            }

            // Registration is idempotent by FullName. A second call for the same type keeps the
            // first metatable.
            script.GetDotnetMetatable(tObj.FullName); // search for metatable name
            if (script.IsTable(-1))
            {
                return script; // type already registered
            }

            script.Pop(1); // remove invalid metatable
            MetaTableAttribute attrib = tObj.GetCustomAttribute<MetaTableAttribute>(true);
            // A MetaTable attribute on the object type overrides tMeta. If it names no type, the
            // object type itself acts as the metatable.
            var tMetaObject = attrib == null ? tMeta : (attrib.MetaTableType ?? tObj);

            // A typed metatable may be registered ONLY against the object it declares to manage.
            // This blocks the "last write wins" alias hijack and violations of the per-type
            // setter-guard rule that the core relies on to fault a write cleanly.
            Type tTarget = DotnetHelpers.FindTypedMetatableTarget(tMetaObject);

            // The check allows subclasses of the declared target but rejects unrelated types.
            if (tTarget != null && !tTarget.IsAssignableFrom(tObj))
            {
                throw new ArgumentException(
                    string.Format(SR.Err_TypedMetatableMismatch, tMetaObject.FullName, tTarget.FullName,
                        tObj.FullName), nameof(tObj));
            }

            return script.RegisterMetatable(tMetaObject, tObj, tObj.FullName);
        }

        public static IScript RegisterMetatable(this IScript script, Type metatable, Type tobject, string name)
        {
            if (metatable == null)
            {
                throw new ArgumentNullException(nameof(metatable));
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(SR.Err_InvalidName);
            }

            // The table's absolute index is saved because later pushes shift relative indexes.
            int tableIndex = script.PushNewTable().Top();
            script.PushString(name).RawSetField(-2, "__name");
            script.PushString(metatable.FullName).RawSetField(-2, "__metatableName");
            if (tobject != null)
            {
                // store the managed CLR type so the interop gates can resolve it on the exact path
                script.PushLightUserData(tobject).RawSetField(-2, "__typeObject");
            }

            object obj = null;

            // Static classes cannot be instantiated. In that case obj stays null, and the
            // extractors receive null as the instance.
            if (!(metatable.IsClass && metatable.IsSealed && metatable.IsAbstract)) // static class
            {
                obj = Activator.CreateInstance(metatable);
            }
            
            if (obj is DynamicMetatable dynamicMetatable)
            {
                dynamicMetatable.BoundType = tobject;
                dynamicMetatable.CustomFunctions = DotnetHelpers.ExtractMetaFunctions(metatable, obj);
                DotnetHelpers.ExtractMetaProperties(metatable, obj, out var getters, out var setters);
                dynamicMetatable.CustomGetters = getters;
                dynamicMetatable.CustomSetters = setters;
            }

            var metaEvents = DotnetHelpers.ExtractMetaEvents(metatable, obj);
            // Meta events go into the table on top of the stack, which is still the new metatable.
            script.SetFunctions(metaEvents, 0);  // add meta events to table

            foreach (ExternalFunction action in DotnetHelpers.GetMetatableInitializers(metatable, obj))
            {
                // Each initializer is called with the metatable as its sole argument, after the
                // meta events are set, so it can override them.
                script.PushFunction(action).PushStack(tableIndex).Call(1);
            }

            // Retrieve Dotnet registry
            script.GetSubTable(script.RegistryIndex, DotnetRegistry); // registry
            // The table is stored under name, replacing any table already held there.
            script.PushStack(tableIndex).SetField(-2, name); // set new table to registry with type name.

            script.Pop(1); // remove registry

            return script;
        }

        private static bool IsDictionary(Type tp, out Type keyType, out Type valueType)
        {
            // The type itself is checked when it is an interface, because GetInterfaces does not
            // include the type itself.
            if (tp.IsInterface && TryDict(tp, out keyType, out valueType)) return true;
            foreach (Type candidate in tp.GetInterfaces())
                if (TryDict(candidate, out keyType, out valueType)) return true;
            keyType = null; valueType = null;
            return false;
        }

        internal static bool TryDict(Type candidate, out Type kt, out Type vt)
        {
            if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                var a = candidate.GetGenericArguments();
                kt = a[0]; vt = a[1]; return true;
            }
            kt = null; vt = null; return false;
        }

        private static bool IsGenericList(Type tp, out Type elementType)
        {
            if (tp.IsInterface && TryList(tp, out elementType)) return true;
            foreach (Type candidate in tp.GetInterfaces())
                if (TryList(candidate, out elementType)) return true;
            elementType = null;
            return false;
        }

        internal static bool TryList(Type candidate, out Type et)
        {
            if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IList<>))
            {
                et = candidate.GetGenericArguments()[0];
                return true;
            }
            et = null;
            return false;
        }

        private static bool IsPrimitiveDotnetValue(object value)
        {
            return value is bool || value is byte || value is sbyte || value is short || value is ushort ||
                   value is int || value is uint || value is long || value is ulong || value is float ||
                   value is double || value is decimal || value is string || value is Enum;
        }

        /// <summary>
        ///     Copy the structural content of a CLI object to a script table.  This will set:<br />
        ///       - dictionary entries or list items <br />
        ///       - public fields value <br />
        ///       - public properties value <br />
        ///       Nested objects are copied recursively up to <paramref name="depth"/> levels.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="value">The value.</param>
        /// <param name="depth">The maximum depth of copy in tables.</param>
        /// <param name="typeRef">The reference type for value.</param>
        /// <returns>A new script table with the value content.  This also pushes the new table into the stack</returns>
        public static IScript PushTableFromDotnet(this IScript script, object value, int depth = 32,
            Type typeRef = null)
        {
            // A depth of zero or below yields nil, which stops recursion on cyclic or deep object
            // graphs. For example, depth 2 copies the object and its direct members, and members
            // of members become nil.
            if (depth <= 0 || value == null)
            {
                return script.PushNil();
            }

            // typeRef lets a caller pick which type's members are copied.
            Type tp = typeRef ?? value.GetType();

            script.PushNewTable(); // Result
            int tableIndex = script.Top();

            // Element/entry conversion is recursive: a nested CLI object becomes a nested YScript
            // table. The anchor is the ORIGINAL caller's depth (required >= 1 by the guard above);
            // the result object itself already consumed one level by entering here, so its items are
            // pushed with (depth - 1). This bounds recursion and degrades SAFELY on a cycle (a graph
            // nested deeper than `depth` bottoms out at Nil; a primitive cycle is impossible).
            if (IsDictionary(tp, out Type _, out Type _)) // Is dictionary?
            {
                // A type may implement the generic dictionary without the non-generic IDictionary.
                // It then falls through to the list and member copying.
                if (value is IDictionary dic) // Is dictionary CLI?
                {
                    foreach (object key in dic.Keys)
                    {
                        script.PushDotnetValue(key, true, depth - 1);
                        // A key that converts to nil cannot index a table, so the pair is skipped
                        // and the key is popped.
                        if (script.IsNoneOrNil(-1))
                        {
                            script.Pop(1);
                        }
                        else
                        {
                            script.PushDotnetValue(dic[key], true, depth - 1);
                            script.SetTable(tableIndex);
                        }
                    }

                    return script;
                }
            }

            if (IsGenericList(tp, out Type _)) // Is list?
            {
                if (value is IList lst) // Is IList CLI?
                {
                    for (int i = 0; i < lst.Count; i++)
                    {
                        script.PushDotnetValue(lst[i], true, depth - 1);
                        // CLR index i maps to table index i + 1. An element pushed as nil leaves a
                        // hole in the table.
                        script.SetI(tableIndex, i + 1); // lua is 1 base
                    }

                    return script;
                }
            }

            // Convert public fields, public properties
            foreach (FieldInfo fi in tp.GetRuntimeFields().Where(f => f.IsPublic && !f.IsStatic))
            {
                script.PushDotnetValue(fi.GetValue(value), true, depth - 1);
                script.SetField(tableIndex, fi.Name);
            }

            // Indexers, non-public and static getters, and explicit interface implementations
            // (names containing '.') are skipped.
            foreach (PropertyInfo pi in tp.GetRuntimeProperties().Where(p =>
                p.CanRead && p.GetMethod.IsPublic && !p.GetMethod.IsStatic && p.GetIndexParameters().Length == 0 && !p.Name.Contains('.')))
            {
                object pValue = null;

                try
                {
                    pValue = pi.GetValue(value);
                }
                catch
                {
                    // A getter that throws leaves its field out rather than aborting the whole
                    // copy.
                    continue;
                }

                script.PushDotnetValue(pValue, true, depth - 1);
                script.SetField(tableIndex, pi.Name);
            }

            return script;
        }

        /// <summary>
        ///     Pushes the dotnet value to the stack.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="value">The value to push.</param>
        /// <param name="objectAsTable">if set to <c>true</c> a object will be represented as table;
        /// otherwise it will be pushed as user data.</param>
        /// <param name="depth">The depth when pushing object to table.</param>
        /// <returns></returns>
        public static IScript PushDotnetValue(this IScript script, object value, bool objectAsTable = true,
            int depth = 32)
        {
            if (depth <= 0 || value == null)
            {
                return script.PushNil();
            }

            // Primitives, strings and enums always go through PushObject, even when objectAsTable
            // is true.
            if (!objectAsTable || IsPrimitiveDotnetValue(value))
            {
                return script.PushObject(value);
            }

            return script.PushTableFromDotnet(value, depth);
        }
    }
}

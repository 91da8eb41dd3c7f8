using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using YScript.Hosting;
using YScript.IO;
using YScript.Locales;
using YScript.Runtime;
using YScript.Runtime.Values;

namespace YScript
{
    /// <summary>
    /// Auxiliary extension methods for <see cref="IScript"/>.
    /// </summary>
    public static class ScriptAuxiliary
    {
        /// <summary>
        /// Globals table's name in the registry.
        /// </summary>
        public const string GName = "_G";

        /// <summary>
        /// Table name in registry of all loaded modules and libraries.
        /// </summary>
        public const string LoadedTable = "_LOADED";

        /// <summary>
        /// Table name in registry of all preloaded modules and executed functions to open them.
        /// </summary>
        public const string PreloadTable = "_PRELOAD";

        /// <summary>
        /// A traceback longer than LEVELS1 + LEVELS2 frames keeps the first 10 and the last 11,
        /// eliding the levels in between.
        /// </summary>
        private const int LEVELS1 = 10;
        private const int LEVELS2 = 11;

        /// <summary>
        /// Push a nil value on to the top of the stack.
        /// </summary>
        /// <returns>The script itself.</returns>
        public static IScript PushFail(this IScript script) => script.PushNil();

        /// <summary>
        /// Depth-first search of the table on top of the stack for a string key whose value is
        /// raw-equal to the value at objIdx. On success, leaves the dotted key path (for example
        /// "string.format") on the stack in place of the iteration key; on failure, leaves the
        /// stack as it was.
        /// </summary>
        private static bool FindField(IScript script, int objIdx, int level)
        {
            // Level bounds the recursion depth, so only tables nested up to that depth are
            // searched, and non-table values end the branch.
            if (level == 0 || !script.IsTable(-1)) return false;

            // Stack indices move while keys are pushed, so the object is pinned to an absolute
            // index before the loop.
            objIdx = script.AbsIndex(objIdx);
            for (script.PushNil(); script.Next(-2);)
            {
                // Only string keys can form a readable name; other keys are skipped.
                if (script.Type(-2) == ScriptValueType.String)
                {
                    if (script.RawEqual(objIdx, -1))
                    {
                        // Drops the value and leaves the matching key on top as the name.
                        script.Pop(1);
                        return true;
                    }

                    if (FindField(script, objIdx, level - 1))
                    {
                        // Stack is key, inner name; the value slot is overwritten with "." so
                        // Concat(3) yields "key.inner".
                        script.PushString(".").Replace(-3);
                        script.Concat(3);
                        return true;
                    }
                }
                // Pops the value, keeping the key for the next Next call.
                script.Pop(1);
            }

            return false;
        }

        /// <summary>
        /// Looks up the function of the given call among the loaded modules (two levels deep). On
        /// success, its name replaces the function slot at top + 1; otherwise the stack is restored
        /// to its original height.
        /// </summary>
        private static bool PushGlobalFuncName(IScript script, IDebugInfos debug)
        {
            int top = script.Top();
            debug.LoadInfos(DebugInfosKind.PushFunction, script);
            script.GetField(script.RegistryIndex, LoadedTable);
            // The recursive search pushes keys and values at each level, so room is reserved
            // first.
            CheckStack(script, 6, SR.NotEnoughStack);
            if (FindField(script, top + 1, 2))
            {
                string name = script.ToString(-1);
                // Functions found through the globals table are reported without the "_G." prefix;
                // for example "_G.print" becomes "print".
                if (name.StartsWith("_G."))
                {
                    script.PushString(name.Substring(3));
                    script.Remove(-2);
                }
                // Moves the name into the slot of the pushed function, then drops everything above
                // it.
                script.Copy(-1, top + 1);
                script.Top(top + 1);
                return true;
            }
            else
            {
                script.Top(top);
                return false;
            }
        }

        /// <summary>
        /// Always pushes exactly one string describing the function: a global name when one is
        /// found, then the name kind from the call site, then main chunk, then definition site,
        /// with "?" for host functions.
        /// </summary>
        private static void PushFunctionName(IScript script, IDebugInfos info)
        {
            info.LoadInfos(DebugInfosKind.Name | DebugInfosKind.Source);
            string funcName = info.Name;
            string funcKind = info.NameWhat;
            if (PushGlobalFuncName(script, info))
            {
                script.PushStringFormat(SR.FunctionName, script.ToString(-1));
                script.Remove(-2);
            }
            else if (funcKind != null)
            {
                script.PushStringFormat("{0} '{1}'", funcKind, funcName);
            }
            else if (info.What == "main")
            {
                script.PushString(SR.MainChunk);
            }
            else if (info.What != "DotNet")
            {
                script.PushStringFormat(SR.FunctionDefinedAt, info.ShortSource, info.StartLine);
            }
            else
            {
                script.PushString("?");
            }
        }

        /// <summary>
        /// Finds the deepest valid call level. The doubling phase brackets it (li valid, le
        /// invalid), then binary search narrows the gap. For example, with levels 1 to 5 valid, le
        /// reaches 8, the search settles at le = 6, and 5 is returned.
        /// </summary>
        private static int LastLevel(IScript script)
        {
            int li = 1;
            int le = 1;
            while (script.GetDebugCall(le) != null)
            {
                li = le;
                le *= 2;
            }

            while (li < le)
            {
                int m = (li + le) / 2;
                if (script.GetDebugCall(m) != null) li = m + 1; else le = m;
            }
            return le - 1;
        }

        /// <summary>
        /// If <paramref name="message"/> is not null (or empty), push string 'message'+'\n' on stack.
        /// Push the stack traceback on to the top of the stack.
        /// </summary>
        /// <param name="script">Script that makes the traceback.</param>
        /// <param name="tracedScript">
        ///     Script/coroutine that is traced. If the script that makes traceback
        ///     is the same as the script that is traced, specify <paramref name="script"/>.
        /// </param>
        /// <param name="message">Message for traceback.</param>
        /// <param name="level">Level to start tracing.</param>
        public static IScript TraceBack(this IScript script, IScript tracedScript, string message, int level)
        {
            StringBuilder sb = new StringBuilder();
            IDebugInfos info;
            int lastlevel = LastLevel(tracedScript);
            // -1 never reaches zero in the countdown, so no levels are skipped for short stacks.
            int levels = lastlevel - level > LEVELS1 + LEVELS2 ? LEVELS1 : -1;
            if (!string.IsNullOrEmpty(message)) sb.AppendLine(message);
            sb.Append(SR.StackTracebackPrompt);
            while ((info = tracedScript.GetDebugCall(level++, DebugInfosKind.CurrentLine | DebugInfosKind.Source)) != null)
            {
                // After LEVELS1 printed frames, jumps ahead so that exactly LEVELS2 frames remain.
                // For example, with lastlevel 40 and level now 12, n = 40 - 12 - 11 + 1 = 18
                // levels are skipped.
                if (levels-- == 0)
                {
                    int n = lastlevel - level - LEVELS2 + 1;
                    sb.AppendLine().Append("\t...\t").AppendFormat(SR.TracebackSkippingLevels, n);
                    level += n;
                }
                else
                {
                    int line = info.CurrentLine;
                    if (line > 0)
                    {
                        sb.AppendLine().Append('\t').AppendFormat(SR.TracebackInNameLine, info.ShortSource, line).Append(' ');
                    }
                    else
                    {
                        sb.AppendLine().Append('\t').AppendFormat(SR.TracebackInName, info.ShortSource).Append(' ');
                    }
                    // The name is pushed on the tracing script's stack and popped at once, so the
                    // stack height is unchanged.
                    PushFunctionName(script, info);
                    sb.Append(script.PopValue().AsString());
                }
            }
            script.PushString(sb.ToString());
            return script;
        }

        #region Auxiliary standard library functions

        /// <summary>
        /// Make sure the script was open for <paramref name="strict"/> or more recent version,
        /// otherwise generate an error.
        /// </summary>
        /// <param name="script">Script for check version.</param>
        /// <param name="libVersion">Library version.</param>
        /// <param name="strict">If the comparison must be strict, equal versions are considered opened.</param>
        /// <returns>The <paramref name="script"/> itself.</returns>
        public static IScript CheckVersion(this IScript script, Version libVersion, bool strict)
        {
            Version version = script.Version;
            // Non-strict mode accepts any script version at least as new as the library version;
            // strict mode requires equality.
            if (strict && version != libVersion || !strict && version < libVersion)
                Error(script, SR.Err_VersionMismatch, libVersion, version);
            return script;
        }

        /// <summary>
        /// Push onto the stack the field named <paramref name="name"/> of the metatable
        /// of the object in the given index and return its type.
        /// If the object does not have a metatable or that metatable does not have the
        /// specified field, returns <see cref="ScriptValueType.Nil"/>.
        /// </summary>
        /// <param name="script">Script that pushs </param>
        /// <param name="obj">Index of the object.</param>
        /// <param name="name">Name of the field.</param>
        /// <returns></returns>
        public static ScriptValueType GetMetafield(this IScript script, int obj, string name)
        {
            if (script.IsNone(obj) || !script.GetMetatable(obj))
                return ScriptValueType.Nil;
            else
            {
                ScriptValueType type = script.RawGetField(-1, name);
                // On a missing field, pops both nil and the metatable, so nothing is left pushed;
                // otherwise only the metatable is removed under the field.
                if (type == ScriptValueType.Nil) script.Pop(2);
                else script.Remove(-2);
                return type;
            }
        }

        /// <summary>
        /// Call a metamethod and returns <c>true</c> if there was a metamethod.
        /// Otherwise, returns <c>false</c> without pushing any value on the stack.
        /// </summary>
        /// <param name="script">Script that call the metamethod.</param>
        /// <param name="obj">Index of the object.</param>
        /// <param name="method">Name of the metamethod.</param>
        /// <returns><c>true</c> if there was a metamethod; otherwise, returns <c>false</c>.</returns>
        public static bool CallMeta(this IScript script, int obj, string method)
        {
            // Pinned before GetMetafield pushes values, which would shift a relative index.
            obj = script.AbsIndex(obj);
            if (script.GetMetafield(obj, method) == ScriptValueType.Nil)
                return false;
            else
            {
                // The metamethod is called with the object as its single argument and one result
                // is kept.
                script.PushStack(obj);
                script.Call(1, 1);
                return true;
            }

        }

        /// <summary>
        /// Push onto the stack the metatable associated with name <paramref name="name"/>
        /// in the registry and return its type; if there is no metatable with that name, returns <see cref="ScriptValueType.Nil"/>.
        /// </summary>
        /// <param name="script">Script that gets the metatable.</param>
        /// <param name="name">Name of the metatable in the registry.</param>
        /// <returns></returns>
        public static ScriptValueType GetMetatable(this IScript script, string name)
            => script.GetField(script.RegistryIndex, name);

        /// <summary>
        /// If the registry already has the key <paramref name="name" />, return <c>false</c>.
        /// Otherwise, creates a new table to be used as a metatable for userdata and pushs on stack.
        /// Sets to store "<c>__name</c>" = <paramref name="name" /> in table through the raw method.
        /// Registers the metatable in the registry under the key <paramref name="name" />
        /// (will associate name with table) and return <c>true</c>.
        /// </summary>
        /// <param name="script">Script to create metatable.</param>
        /// <param name="name">Name of the metatable.</param>
        /// <returns></returns>
        public static bool NewMetatable(this IScript script, string name)
        {
            // An existing registry entry is left untouched, and that existing value stays pushed.
            if (script.GetMetatable(name) == ScriptValueType.Nil)
            {
                script.Pop(1);
                script.PushNewTable();
                script.PushString(name).SetField(-2, "__name");
                // The duplicate is stored in the registry, so the new table stays on the stack for
                // the caller.
                script.PushStack(-1).SetField(script.RegistryIndex, name);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Get metatable with controlling name from registry and set it as the metatable of the value on top of the stack.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="name">Name of the metatable.</param>
        public static void SetMetatable(this IScript script, string name)
        {
            script.GetMetatable(name);
            // Attaches the registry metatable to the value just below the one that was pushed.
            script.SetMetatable(-2);
        }

        /// <summary>
        /// Check the index of userdata is not null and metatable name is equals to <paramref name="name"/>.
        /// Return the user data or null.
        /// </summary>
        /// <param name="script">Script out of the function.</param>
        /// <param name="ud">Index of the userdata.</param>
        /// <param name="name">Name of the metatable.</param>
        /// <returns></returns>
        public static object TestUserData(this IScript script, int ud, string name)
        {
            object userdata = script.ToUserData(ud);
            // Only userdata whose metatable is raw-equal to the registered one passes. Both
            // metatables are popped either way.
            if (userdata != null && script.GetMetatable(ud))
            {
                script.GetMetatable(name);
                if (!script.RawEqual(-1, -2)) userdata = null;
                script.Pop(2);
                return userdata;
            }
            return null;
        }

        /// <summary>
        /// Check the index of userdata is not null and metatable name is equals to <paramref name="typeName"/>.
        /// Return the user data or null; if failed, generate an error with <see cref="TypeError(IScript, int, string)"/>.
        /// </summary>
        /// <param name="script">Script out of the function.</param>
        /// <param name="ud">Index of the userdata.</param>
        /// <param name="typeName">Name of the metatable.</param>
        /// <returns></returns>
        public static object CheckUserData(this IScript script, int ud, string typeName)
        {
            object userdata = script.TestUserData(ud, typeName);
            script.ArgExpected(userdata != null, ud, typeName);
            return userdata;
        }

        /// <summary>
        /// Ensure the value of table at <paramref name="idx" /> with controlling name.
        /// If such value is not present or has wrong type,
        /// then sets it to a new table and push the value onto the stack.
        /// Returns <c>true</c> if a table was already there; otherwise (a new table was created), returns <c>false</c>.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="idx">Index of table to check value.</param>
        /// <param name="name">Name of the value to check.</param>
        /// <returns></returns>
        public static bool GetSubTable(this IScript script, int idx, string name)
        {
            // The existing table is left pushed; true here means it already existed.
            if (ScriptValueType.Table == script.GetField(idx, name)) return true;
            script.Pop(1);
            // Pinned after the pop and before pushes so the index still refers to the same table.
            idx = script.AbsIndex(idx);
            script.PushNewTable();
            // The new table stays pushed after being stored in the field.
            script.PushStack(-1).SetField(idx, name);
            return false;
        }

        /// <summary>
        /// Converts the value at the given index to a string following the current conversion rule
        /// and push the resulting string on the stack and returns resulting string.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="idx">Index of convert value.</param>
        /// <param name="raw">
        /// If <c>false</c>, then if the value has a metatable with a "<c>__tostring</c>" field,
        /// then the function calls the corresponding value with the object as argument,
        /// and uses the result of the call as its result.
        /// </param>
        /// <returns></returns>
        public static string ToString(this IScript script, int idx, bool raw)
        {
            if (raw)
            {
                string str = script.ToString(idx);
                script.PushString(str);
                return str;
            }
            idx = script.AbsIndex(idx);
            if (script.CallMeta(idx, "__tostring"))
            {
                // A __tostring result that is not a string raises an error rather than being
                // converted.
                if (!script.IsString(-1)) script.Error(SR.Err_ToStringMustReturnString);
                return script.ToString(-1);
            }
            switch (script.Type(idx))
            {
                case ScriptValueType.Nil:
                    return script.PushString("nil").ToString(-1);
                case ScriptValueType.True:
                    return script.PushString("true").ToString(-1);
                case ScriptValueType.False:
                    return script.PushString("false").ToString(-1);
                case ScriptValueType.Integer:
                case ScriptValueType.Float:
                case ScriptValueType.String:
                    return script.PushString(script.ToString(idx)).ToString(-1);
                default:
                    {
                        string name;
                        // A string __name from the metatable replaces the plain type name in the
                        // result.
                        ScriptValueType nameType = script.GetMetafield(idx, "__name");
                        if (nameType == ScriptValueType.String) name = script.ToString(-1);
                        else name = script.TypeName(idx);
                        script.PushStringFormat("{0} : {1}", name, script.Get(idx).ToString());
                        // GetMetafield leaves the field pushed whenever it is not nil, so that
                        // field is removed under the result.
                        if (nameType != ScriptValueType.Nil) script.Remove(-2);
                        return script.ToString(-1);
                    }
            }
        }

        /// <summary>
        /// Returns the name of the type of the value at the given index.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="idx">Index of the object.</param>
        /// <returns></returns>
        public static string TypeName(this IScript script, int idx)
            => script.TypeName(script.Type(idx).MainType());

        /// <summary>
        /// Returns the result of the length operator over the value at the given index.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="idx">Index of the object to get length.</param>
        /// <returns>Length of the object in stack.</returns>
        public static int GetLen(this IScript script, int idx)
        {
            script.Len(idx);
            long? len = script.ToInteger(-1);
            // Raises when the length result is not an integer; a length outside int range is
            // truncated by the cast.
            if (!len.HasValue) script.Error(SR.Err_ObjectLenNotInteger);
            script.Pop(1);
            return (int)len.Value;
        }

        /// <summary>
        /// Creates a copy of string <paramref name="str" />, replacing any occurrence of the string <paramref name="search" />
        /// by the string <paramref name="replace" />, and push the result on the stack.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="str">Source string.</param>
        /// <param name="search">String to replace.</param>
        /// <param name="replace">Replacer string.</param>
        /// <returns>Replaced string.</returns>
        public static string GSub(this IScript script, string str, string search, string replace)
        {
            string res = (str ?? string.Empty).Replace(search, replace);
            script.PushString(res);
            return res;
        }

        /// <summary>
        /// Pushes onto the stack a string identifying the current position of the control
        /// at level i call stack.
        /// Typically this string has the following format:
        /// <code>chunkname:currentline:</code>.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="lvl">Level of the function to get information with.</param>
        /// <returns></returns>
        public static IScript Where(this IScript script, int lvl)
        {
            IDebugInfos info = script.GetDebugCall(lvl, DebugInfosKind.CurrentLine | DebugInfosKind.Source);
            // Pushes an empty string when the level does not exist or has no line information, so
            // callers can always concatenate.
            if (info != null && info.CurrentLine > 0)
                script.PushStringFormat("{0}:{1}: ", info.ShortSource, info.CurrentLine);
            else
                script.PushString(string.Empty);
            return script;
        }

        /// <summary>
        /// Raises an error adding on top of the stack information about the location
        /// where it occurred, followed by the formatted message.
        /// </summary>
        /// <param name="script">Script that raised error.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Format arguments.</param>
        public static int Error(this IScript script, string format, params object[] args)
        {
            // Level 1 is the function that called Error, so the location points at the caller of
            // the script function.
            script.Where(1);
            script.PushStringFormat(format, args);
            script.Concat(2);
            return script.Error();
        }

        /// <summary>
        /// Raises an error reporting a problem with argument <paramref name="arg" /> of the function that called it, using a
        /// standard message.
        /// </summary>
        /// <param name="script">Script that raised the error.</param>
        /// <param name="arg">Offset from position 0 of stack.</param>
        /// <param name="extraMessage">Extra message.</param>
        public static int ArgError(this IScript script, int arg, string extraMessage)
        {
            // Level 0 is the running function, whose call-site name gives the function name.
            IDebugInfos info = script.GetDebugCall(0, DebugInfosKind.None);
            if (info == null) // no debug information?
                return script.Error(SR.Err_BadArgumentMessage, arg, extraMessage);

            info.LoadInfos(DebugInfosKind.Name);
            string func = info.Name;
            if (info.NameWhat == "method")
            {
                // In method calls the receiver counts as argument 1, so positions shift down by
                // one, and argument 0 means the receiver itself.
                --arg; // do not count 'self'
                if (arg == 0) return script.Error(SR.Err_CallingOnBadSelf, func, extraMessage);
            }

            if (string.IsNullOrEmpty(func))
            {
                // The name found by the global search stays on the stack, since Error does not
                // return normally.
                if (PushGlobalFuncName(script, info)) func = script.ToString(-1);
                else func = "?";
            }
            return script.Error(SR.Err_BadArgumentToMessage, arg, func, extraMessage);
        }

        /// <summary>
        /// Raises an error reporting that argument <paramref name="arg" /> has wrong type and expected type <paramref name="typeName" />.
        /// </summary>
        /// <param name="script">Script that raises the error.</param>
        /// <param name="arg">Offset from position 0 of stack.</param>
        /// <param name="typeName">Expected type name.</param>
        /// <returns></returns>
        public static int TypeError(this IScript script, int arg, string typeName)
        {
            string typeArg;
            // A string __name from the metatable is preferred over the plain type name; the pushed
            // field stays on the stack for the error path.
            if (ScriptValueType.String == script.GetMetafield(arg, "__name"))
                typeArg = script.ToString(-1);
            else if (script.Type(arg) == ScriptValueType.LightUserData)
                typeArg = "light userdata";
            else
                typeArg = script.TypeName(arg);

            string msg = script.PushStringFormat(SR.Err_ExpectedGot, typeName, typeArg).Get(-1).AsString();
            return script.ArgError(arg, msg);
        }

        /// <summary>
        /// Raises an error reporting that argument <paramref name="arg" /> has wrong type and expected type of type <paramref name="type" />.
        /// </summary>
        /// <param name="script">Script that raises the error.</param>
        /// <param name="arg">Offset from position 0 of stack.</param>
        /// <param name="type">Expected type.</param>
        /// <returns></returns>
        public static int TypeError(this IScript script, int arg, ScriptValueType type)
            => script.TypeError(arg, script.TypeName(type));

        /// <summary>
        /// Fills in the table on top of the stack with pairs of <paramref name="functions"/>,
        /// and pops the upvalues, leaving the table on the stack.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="functions">Functions to register.</param>
        /// <param name="nUps">Count of upvalues for each value using.</param>
        /// <returns></returns>
        public static IScript SetFunctions(this IScript script, IDictionary<string, ExternalFunction> functions, int nUps)
        {
            // Expects nUps upvalues on top of the stack with the target table below them.
            if (functions != null)
            {
                script.CheckStack(nUps, SR.Err_ToManyUpvalues);
                foreach (KeyValuePair<string, ExternalFunction> func in functions)
                {
                    if (func.Value == null)
                        script.PushBool(false);
                    else
                    {
                        // Each closure gets its own copy of the shared upvalues. The offset -nUps
                        // points at the next original upvalue on each push.
                        for (int i = 0; i < nUps; i++) script.PushStack(-nUps);
                        script.PushClosure(func.Value, nUps);
                    }
                    // Below the new value lie the nUps upvalues, then the table.
                    script.SetField(-(nUps + 2), func.Key);
                }
            }
            // Removes the shared upvalues, leaving the table on the stack.
            return script.Pop(nUps);
        }

        /// <summary>
        /// Creates a new table so that it is big enough to hold a library,
        /// ready for use by function <see cref="SetFunctions(YScript.IScript,System.Collections.Generic.IDictionary{string,YScript.ExternalFunction},int)"/>.
        /// </summary>
        /// <param name="script">Script that creates the library.</param>
        /// <returns></returns>
        public static IScript NewLibraryTable(this IScript script)
            => script.PushNewTable();

        /// <summary>
        /// Creates a new library and set functions into.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="functions">Functions of the library.</param>
        /// <param name="checkVersion">
        /// If <c>not null</c>, then version of the library checks onto current version of the <see cref="IScript"/>.
        /// </param>
        /// <param name="checkVersionStrict">
        /// If strict, then versions <see cref="IScript.Version"/> and <paramref name="checkVersion"/>
        /// must be equal; otherwise it is sufficient if the script version is not before <paramref name="checkVersion"/>.
        /// </param>
        /// <returns></returns>
        public static IScript NewLibrary(this IScript script, IDictionary<string, ExternalFunction> functions,
            Version checkVersion = null, bool checkVersionStrict = false)
        {
            if (checkVersion != null) script.CheckVersion(checkVersion, checkVersionStrict);
            return script.NewLibraryTable()
                .SetFunctions(functions, 0);
        }

        /// <summary>
        /// If the entry <paramref name="moduleName" /> of the loaded table is true (the module has been loaded),
        /// push that value.
        /// 
        /// If not, calls function <paramref name="openFunc" /> with Lua string <paramref name="moduleName" /> as an argument
        /// and sets the call result to loaded[<paramref name="moduleName" />], as if it was require.
        /// </summary>
        /// <param name="script">Script that call the module.</param>
        /// <param name="moduleName">Name of the module to load.</param>
        /// <param name="openFunc">Function to open new module.</param>
        /// <param name="global">If <c>true</c>, set script libs as global variable; otherwise function local variable.</param>
        /// <returns></returns>
        public static IScript Require(this IScript script, string moduleName, ExternalFunction openFunc, bool global)
        {
            if (openFunc == null) throw new ArgumentNullException(nameof(openFunc));
            script.GetSubTable(script.RegistryIndex, ScriptAuxiliary.LoadedTable);
            script.GetField(-1, moduleName);
            // Any value that is neither false nor nil counts as already loaded.
            if (!script.ToBoolean(-1)) // package not already loaded?
            {
                script.Pop(1);
                // The module name is the only argument, and one result is kept and cached in the
                // loaded table.
                script.PushFunction(openFunc).PushString(moduleName).Call(1, 1);
                script.PushStack(-1).SetField(-3, moduleName);
            }
            // Drops the loaded table, leaving the module value on top.
            script.Remove(-2);
            if (global) script.PushStack(-1).SetGlobal(moduleName);
            return script;
        }

        /// <summary>
        /// Checks whether the stack has space to push additional <paramref name="count"/> slots.
        /// If not, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="count">Count of slots to check.</param>
        /// <param name="message">Extra message.</param>
        public static void CheckStack(this IScript script, int count, string message)
        {
            if (!script.CheckStack(count))
            {
                if (string.IsNullOrEmpty(message))
                    script.Error(SR.Err_StackOverflow);
                else script.Error(SR.Err_StackOverflowWithMessage, message);
            }

        }

        /// <summary>
        /// Checks whether <paramref name="cond" />? is true, if not
        /// generate an error for argument <paramref name="arg" /> and message <paramref name="message" />.
        /// </summary>
        /// <param name="script">Script that raises the error.</param>
        /// <param name="cond">Condition to check.</param>
        /// <param name="arg">Offset from position 0 of stack.</param>
        /// <param name="message">Message for argument error.</param>
        public static int ArgCheck(this IScript script, bool cond, int arg, string message)
        {
            if (!cond) return script.ArgError(arg, message);
            return 0;
        }

        /// <summary>
        /// Checks whether <paramref name="cond" />? is true, if not
        /// generate an error for argument <paramref name="arg" /> and expected type name <paramref name="typeName" />
        /// </summary>
        /// <param name="script">Script that raises the error.</param>
        /// <param name="cond">Condition to check.</param>
        /// <param name="arg">Offset from position 0 of stack.</param>
        /// <param name="typeName">Expected type to message.</param>
        public static int ArgExpected(this IScript script, bool cond, int arg, string typeName)
        {
            if (!cond) return script.TypeError(arg, typeName);
            return 0;
        }

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" />
        /// is a string if not, raises a type error; if yes, returns its value
        /// (with embedded possible zeros).
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        public static string CheckString(this IScript script, int arg)
        {
            string str = script.ToString(arg);
            if (str == null) script.TypeError(arg, ScriptValueType.String);
            return str;
        }

        /// <summary>
        /// If the function argument <paramref name="arg" /> is a string,
        /// returns this string; if this argument is absent or is nil,
        /// returns <paramref name="defaultValue" />. Otherwise, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="defaultValue">Default value to return.</param>
        /// <returns></returns>
        public static string OptionalString(this IScript script, int arg, string defaultValue = null)
            => script.Optional(arg, CheckString, defaultValue);

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" /> is a number
        /// and returns this number; otherwise, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <returns></returns>
        public static double CheckNumber(this IScript script, int arg)
        {
            double? number = script.ToNumber(arg);
            if (number == null) script.TypeError(arg, ScriptValueType.Float);
            // The TypeError call raises for a non-number, so .Value is reached only when a number
            // is present.
            return number.Value;
        }

        /// <summary>
        /// If the function argument <paramref name="arg" /> is a number, returns this number;
        /// if this argument is absent or is nil, returns <paramref name="defaultValue" />;
        /// otherwise, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="defaultValue">Default value to return.</param>
        /// <returns></returns>
        public static double OptionalNumber(this IScript script, int arg, double defaultValue)
            => script.Optional(arg, CheckNumber, defaultValue);

        private static void IntError(IScript script, int arg)
        {
            // Distinguishes a float with no integer value from an argument that is not a number at
            // all.
            if (script.IsNumber(arg))
                script.ArgError(arg, SR.Err_NumberIsNotInteger);
            else
                script.TypeError(arg, ScriptValueType.Number);
        }

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" />
        /// is an integer (or it can be converted to an integer)
        /// and returns this integer; otherwise, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <returns></returns>
        public static long CheckInteger(this IScript script, int arg)
        {
            long? integer = script.ToInteger(arg);
            if (!integer.HasValue) IntError(script, arg);
            return integer.Value;
        }

        /// <summary>
        /// If the function argument <paramref name="arg" /> is an integer
        /// (or convertible to an integer), returns this integer;
        /// if this argument is absent or is nil, returns <paramref name="defaultValue" />;
        /// otherwise, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="defaultValue">Default value to return.</param>
        /// <returns></returns>
        public static long OptionalInteger(this IScript script, int arg, long defaultValue)
            => script.Optional(arg, CheckInteger, defaultValue);

        /// <summary>
        /// If the function argument <paramref name="arg" /> is not null of nil, returns <c>f(script, arg)</c>;
        /// otherwise, return <paramref name="defaultValue" />.
        /// </summary>
        /// <typeparam name="T">Type of the value to check.</typeparam>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="f">Function to get value.</param>
        /// <param name="defaultValue">Default value to return.</param>
        public static T Optional<T>(this IScript script, int arg, Func<IScript, int, T> f, T defaultValue)
            => script.IsNoneOrNil(arg) ? defaultValue : f(script, arg);

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" /> is of the given type
        /// and returns the script; if not, raises an error.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="type">Expected type of the argument.</param>
        /// <returns></returns>
        public static IScript CheckType(this IScript script, int arg, ScriptValueType type)
        {
            // A main type accepts all of its variants; a variant type must match exactly.
            bool isMain = type == type.MainType();
            if ((isMain && !script.Type(arg).IsType(type)) || (!isMain && script.Type(arg) != type))
                script.TypeError(arg, type);
            return script;
        }

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" />
        /// has one of the <paramref name="types"/>.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        /// <param name="expectedTypeName">Type name shown in the error message.</param>
        /// <param name="types">Expected types.</param>
        public static IScript CheckType(this IScript script, int arg, string expectedTypeName, params ScriptValueType[] types)
        {
            if (!types.Contains(script.Type(arg)) && !types.Contains(script.Type(arg).MainType()))
                script.TypeError(arg, expectedTypeName);
            return script;
        }

        /// <summary>
        /// Checks whether the function has an argument of any type.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="arg">Argument to check.</param>
        public static IScript CheckAny(this IScript script, int arg)
        {
            if (script.Type(arg) == ScriptValueType.None) script.ArgError(arg, SR.Err_ValueExpected);
            return script;
        }

        /// <summary>
        /// Checks whether the function argument <paramref name="arg" />
        /// matches one of the strings in list <paramref name="options" />
        /// and returns the index in the list where the option in stack was found.
        /// The parameter <paramref name="defaultValue" />, when present, specifies
        /// a default value to the option used when there is no argument in this position.
        /// </summary>
        /// <param name="options">Names of the allowed options.</param>
        /// <param name="arg">Argument position in stack.</param>
        /// <param name="defaultValue">Default value for <paramref name="arg"/> or null without default value.</param>
        /// <returns></returns>
        public static int CheckOption(this IScript script, int arg, string defaultValue, params string[] options)
        {
            // An empty default counts as no default, so the argument becomes required.
            string name = string.IsNullOrEmpty(defaultValue) ? script.CheckString(arg) : script.OptionalString(arg, defaultValue);
            for (int i = 0, n = options.Length; i < n; i++)
                if (string.Equals(options[i], name))
                    return i;
            return script.ArgError(arg, string.Format(SR.Err_InvalidOption, name));
        }

        /// <summary>
        /// Write string into host.
        /// </summary>
        /// <param name="script">Script that writing.</param>
        /// <param name="str">String to write.</param>
        public static IScript WriteString(this IScript script, string str)
        {
            script.Host.WriteString(str, HostOutput.Standard);
            return script;
        }

        /// <summary>
        /// Write string into host and flush buffer in newline.
        /// </summary>
        /// <param name="script">Script to using.</param>
        /// <param name="str">String to write.</param>
        public static IScript WriteLine(this IScript script, string str = null)
        {
            script.Host.WriteLineString(str, HostOutput.Standard);
            return script;
        }

        /// <summary>
        /// Write string into host error output without flush.
        /// </summary>
        /// <param name="script">Script that writing.</param>
        /// <param name="str">String to write.</param>
        public static IScript WriteStringError(this IScript script, string str)
        {
            script.Host.WriteString(str, HostOutput.Error);
            return script;
        }

        /// <summary>
        /// Write string into host error output and flush buffer in newline.
        /// </summary>
        /// <param name="script">Script to using.</param>
        /// <param name="str">String to write.</param>
        public static IScript WriteLineError(this IScript script, string str)
        {
            script.Host.WriteLineString(str, HostOutput.Error);
            return script;
        }
        #endregion

        #region DoString

        /// <summary>
        /// Loads a chunk, uses <see cref="PCall(IScript, int,int?,int?)"/> to call it with 0 results,
        /// and returns the status code.
        /// </summary>
        /// <param name="script">Script to using.</param>
        /// <param name="source">Source code to load.</param>
        /// <param name="name">Identifier for chunk.</param>
        public static ScriptStatus DoString(this IScript script, string source, string name = null)
            => script.Load(source, name).Then(status => script.PCall(0, out _).ToScriptStatus());

        /// <summary>
        /// Loads a chunk, uses <see cref="PCall(IScript, int,int?,int?)"/> to call it with 0 results,
        /// and returns the status code.
        /// Returns result count in <paramref name="nResult"/>.
        /// </summary>
        /// <param name="script">Script to using.</param>
        /// <param name="source">Source code to load.</param>
        /// <param name="nResult">Result count is push onto the stack after call.</param>
        /// <param name="name">Identifier for chunk.</param>
        public static ScriptStatus DoString(this IScript script, string source, out int nResult, string name = null)
        {
            int callRes = 0;
            var res = script.Load(source, name).Then(_ => script.PCall(0, out callRes).ToScriptStatus());
            nResult = callRes;
            return res;
        }
        #endregion

        /// <summary>
        /// Reads an external file and sets it up for execution as a function.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="fileName">
        /// Filename to load. If filename is e empty string, standard input is loaded.
        /// </param>
        /// <param name="mode">Kinds of chunk (text, binary) that may be loaded.</param>
        /// <returns>Status of the loading.</returns>
        public static ScriptStatus LoadFile(this IScript script, string fileName, FileMode mode = FileMode.BinaryOrText)
        {
            IFileReader file = null;
            try
            {
                Exception error;
                // Slot where the chunk name ("=stdin" or "@" plus the path) is pushed; ErrFile
                // strips the first character to get a readable name.
                int top = script.Top() + 1;
                if (string.IsNullOrEmpty(fileName))
                {
                    script.PushString("=stdin");
                    (file, error) = ErrFile(script, () => script.Host.OpenStdin(FileMode.BinaryOrText),
                        SR.Err_FileOpenActionName, top);
                    if (error != null) return error.ToScriptStatus();
                }
                else
                {
                    script.PushString('@' + fileName);
                    (file, error) = ErrFile(script, () => script.Host.OpenReadFile(fileName, FileMode.BinaryOrText),
                        SR.Err_FileOpenActionName, top);
                    if (error != null) return error.ToScriptStatus();
                }

                Queue<char> outs = new Queue<char>();
                // A leading '#' line is dropped but replaced by '\n' so that line numbers still
                // match the file.
                if (SkipComment(file, out int c))
                    outs.Enqueue('\n');
                // Binary chunks are detected by their first signature byte. The file is reopened
                // in binary mode and the comment is skipped again, with no line fix-up.
                if (c == script.Signature[0])
                {
                    outs.Clear();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        (file, error) = ErrFile(script, () => { file.Reopen(FileMode.Binary); return file; },
                            SR.Err_FileRepenActionName, top);
                        if (error != null) return error.ToScriptStatus();

                        SkipComment(file, out c);
                    }
                }
                if (c >= 0) outs.Enqueue((char)c);

                // Characters already consumed during detection are fed back ahead of the rest of
                // the file.
                file = new PreloadedFileReader(file, outs.ToArray(), false);
                ScriptStatus res = script.Load(file, script.ToString(top), mode);
                // On a read failure the loader message is replaced with a file-error message,
                // keeping the name slot at top.
                if (res == ScriptStatus.ErrorFile || res == ScriptStatus.ErrorDotnet)
                {
                    string msg = script.ToString(-1);
                    script.Top(top);
                    string name = script.ToString(top).Substring(1);
                    script.PushStringFormat(SR.Err_FileErrorMessageFormat,
                        SR.Err_FileReadActionName, name, msg.TrimEnd('.'));
                }
                // Removes the chunk name, leaving either the loaded function or the error message.
                script.Remove(top);
                return res;
            }
            finally
            {
                file?.Dispose();
            }

        }

        private static int SkipBOM(IFileReader file)
        {
            int c = file.Read();
            // A UTF-8 byte-order mark (EF BB BF) is skipped; a partial match drops the bytes that
            // were read.
            if (c == 0xEF && file.Read() == 0xBB && file.Read() == 0xBF)
                return file.Read();
            return c;
        }

        private static bool SkipComment(IFileReader file, out int firstChar)
        {
            int c = firstChar = SkipBOM(file);
            if (c == '#')
            {
                // skip first line
                do c = file.Read(); while (c >= 0 && c != '\n');
                // The character after the newline becomes the new first character, or -1 at end of
                // file.
                firstChar = file.Read();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// On failure, pushes a formatted message and removes the name slot so that only the
        /// message remains, and returns the error; nothing is pushed on success.
        /// </summary>
        private static (T result, Exception error) ErrFile<T>(IScript script, Func<T> action, string actionName, int fnameIndex)
        {
            string fname = script.ToString(fnameIndex).Substring(1);
            Exception error;
            try
            {
                return (action.Invoke(), null);
            }
            catch (Exception ex)
            {
                // Exceptions other than FileError are wrapped with the file name attached.
                error = ex is FileError ? ex : new FileError(ex.GetBaseException().Message, fname);
            }
            script.PushStringFormat(SR.Err_FileErrorMessageFormat,
                actionName, fname, error.GetBaseException().Message.TrimEnd('.'));
            script.Remove(fnameIndex);
            return (default, error);
        }

        /// <summary>
        /// Read external file and load it with <see cref="LoadFile(IScript,string,FileMode)"/>.
        /// If there is no error, calls the loaded chunk.
        /// </summary>
        /// <param name="script">Script to use.</param>
        /// <param name="fileName">
        /// Filename to load. If filename is e empty string, standard input is loaded.
        /// </param>
        /// <returns>Status of the loading.</returns>
        public static ScriptStatus DoFile(this IScript script, string fileName)
            => script.LoadFile(fileName).Then(status => script.PCall(0, out _).ToScriptStatus());
    }
}

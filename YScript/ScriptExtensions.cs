using System;
using System.IO;

namespace YScript
{
    /// <summary>
    /// Extensions for scripts.
    /// </summary>
    public static class ScriptExtensions
    {
        #region Status Extensions

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <see cref="ScriptStatus.Ok"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static ScriptStatus Then(this ScriptStatus status, Action<ScriptStatus> next)
        {
            // A failed status skips the action and flows through unchanged, so one error
            // short-circuits the rest of a chain.
            if (status == ScriptStatus.Ok)
                next(status);
            return status;
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <see cref="ScriptStatus.Ok"/>.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this (ScriptStatus, T) prev, Action<(ScriptStatus, T)> next)
        {
            // The value travels with the status; on failure the action is skipped and the pair is
            // returned as is.
            if (prev.Item1 == ScriptStatus.Ok)
                next(prev);
            return prev;
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new status.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static ScriptStatus Then(this ScriptStatus status, Func<ScriptStatus, ScriptStatus> next)
        {
            // The function's result replaces the status, so a step can turn a success into a
            // failure.
            if (status != ScriptStatus.Ok)
                return status;
            return next(status);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new status.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), ScriptStatus> next)
        {
            // Only the status is replaced; the carried value is kept even when the new status is a
            // failure.
            if (prev.Item1 != ScriptStatus.Ok)
                return prev;
            return (next(prev), prev.Item2);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this ScriptStatus status, Func<ScriptStatus, T> next)
        {
            // On failure the value is the default of T (null or zero), so callers must check the
            // status before using it.
            if (status != ScriptStatus.Ok)
                return (status, default);
            return (status, next(status));
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), T> next)
        {
            // The function supplies a new value while the status stays as it was, which here is
            // always Ok.
            if (prev.Item1 != ScriptStatus.Ok)
                return prev;
            return (prev.Item1, next(prev));
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this ScriptStatus status, Func<ScriptStatus, (ScriptStatus, T)> next)
        {
            // On failure the function is never called and the pair holds default(T).
            if (status != ScriptStatus.Ok)
                return (status, default);
            return next(status);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Then<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), (ScriptStatus, T)> next)
        {
            // The function returns the whole pair, so it may change the status and the value
            // together.
            if (prev.Item1 != ScriptStatus.Ok)
                return prev;
            return next(prev);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static ScriptStatus Else(this ScriptStatus status, Action<ScriptStatus> next)
        {
            // The mirror of Then: the action runs only on a non-Ok status, and the status is
            // returned unchanged either way.
            if (status != ScriptStatus.Ok)
                next(status);
            return status;
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/>.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this (ScriptStatus, T) prev, Action<(ScriptStatus, T)> next)
        {
            // The carried value passes through untouched whether or not the action runs.
            if (prev.Item1 != ScriptStatus.Ok)
                next(prev);
            return prev;
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new status.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static ScriptStatus Else(this ScriptStatus status, Func<ScriptStatus, ScriptStatus> next)
        {
            // An Ok status is returned without calling the function; otherwise its result may
            // recover or replace the error.
            if (status == ScriptStatus.Ok)
                return status;
            return next(status);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new status.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), ScriptStatus> next)
        {
            // Only the status is replaced on failure; the value from the failing step is kept.
            if (prev.Item1 == ScriptStatus.Ok)
                return prev;
            return (next(prev), prev.Item2);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this ScriptStatus status, Func<ScriptStatus, T> next)
        {
            // On Ok this returns default(T) and discards nothing useful, since an Ok status
            // carries no value here.
            if (status == ScriptStatus.Ok)
                return (status, default);
            return (status, next(status));
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), T> next)
        {
            // On failure the function replaces the value and the failing status is kept.
            if (prev.Item1 == ScriptStatus.Ok)
                return prev;
            return (prev.Item1, next(prev));
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this ScriptStatus status, Func<ScriptStatus, (ScriptStatus, T)> next)
        {
            // On Ok the function is skipped and the pair holds default(T).
            if (status == ScriptStatus.Ok)
                return (status, default);
            return next(status);
        }

        /// <summary>
        /// Calls a function with a <see cref="ScriptStatus"/> and the current return value if the current status is <b>NOT</b> <see cref="ScriptStatus.Ok"/> and returns its return value as the new return value.
        /// </summary>
        /// <param name="prev"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public static (ScriptStatus, T) Else<T>(this (ScriptStatus, T) prev, Func<(ScriptStatus, T), (ScriptStatus, T)> next)
        {
            // On failure the function decides both the new status and the new value.
            if (prev.Item1 == ScriptStatus.Ok)
                return prev;
            return next(prev);
        }

        /// <summary>
        /// Returns an appropriate <see cref="ScriptStatus"/> based on a <see cref="Exception"/>.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static ScriptStatus ToScriptStatus(this Exception error)
        {
            // A null exception means success, so this can be applied to a nullable error result
            // directly.
            if (error == null)
                return ScriptStatus.Ok;
            // The yield signal is matched first, so it is reported as Yield rather than as any
            // error.
            if (error is Runtime.ScriptState.YieldException)
                return ScriptStatus.Yield;
            // The more specific error types are tested before ScriptError, so a subclass maps to
            // its own status and not to the generic Error.
            if (error is RuntimeError)
                return ScriptStatus.ErrorRuntime;
            if (error is SyntaxError)
                return ScriptStatus.ErrorSyntax;
            if (error is FileError)
                return ScriptStatus.ErrorFile;
            if (error is ScriptError)
                return ScriptStatus.Error;
            // Any exception that is not a script error is reported as a host failure.
            return ScriptStatus.ErrorDotnet;
        }

        /// <summary>
        /// Returns true if the status is part of the error hierarchy.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsError(this ScriptStatus status)
        {
            // Only the high nibble is compared, so every status whose high nibble equals Error's
            // counts as an error whatever its low nibble.
            return (status & (ScriptStatus)0xF0) == ScriptStatus.Error;
        }

        #endregion

        /// <summary>
        /// Pushes the global table onto the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static IScript PushGlobalTable(this IScript script)
        {
            // Reads slot 2 of the registry table, which by this convention holds the global table.
            script.RawGetI(script.RegistryIndex, RegistryIndexes.Globals);
            return script;
        }

        /// <summary>
        /// Creates a function.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="func"></param>
        /// <param name="upValues"></param>
        /// <returns></returns>
        public static ScriptValue CreateFunction(this IScript script, ExternalFunction func, params ScriptValue[] upValues)
        {
            // A function is created as a method with no bound self, passing None in place of the
            // object.
            return script.CreateMethod(func, ScriptValue.None, upValues);
        }

        /// <summary>
        /// Pushes a formatted string onto the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static IScript PushStringFormat(this IScript script, string format, params object[] args)
        {
            // Formatting is done with the current culture, so numbers and dates follow the host's
            // locale.
            return script.PushString(string.Format(format, args));
        }
        
        /// <summary>
        /// Registers a C# function as the global variable <paramref name="name"/>.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="func"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static IScript Register(this IScript script, ExternalFunction func, string name)
        {
            // The function is pushed first because SetGlobal takes its value from the top of the
            // stack.
            return script.PushFunction(func).SetGlobal(name);
        }
        
        /// <summary>
        /// Replies true if the target is a thread.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsThread(this IScript script, int index) => script.Type(index) == ScriptValueType.Thread;

        /// <summary>
        /// Replies true if the target is a function
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsFunction(this IScript script, int index) => script.Type(index).IsFunction();
        
        /// <summary>
        /// Replies true if the target is a table.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsTable(this IScript script, int index) => script.Type(index) == ScriptValueType.Table;

        /// <summary>
        /// Replies true if the target is a light userdata.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsLightUserData(this IScript script, int index) => script.Type(index) == ScriptValueType.LightUserData;

        /// <summary>
        /// Replies true if the target is null.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsNil(this IScript script, int index) => script.Type(index) == ScriptValueType.Nil;

        /// <summary>
        /// Replies true if the target is false or true.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsBoolean(this IScript script, int index) => script.Type(index).MainType() == ScriptValueType.Boolean;

        /// <summary>
        /// Replies true if the target is none
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsNone(this IScript script, int index) => script.Type(index) == ScriptValueType.None;
        
        /// <summary>
        /// Replies true if the target is none or null
        /// </summary>
        /// <param name="script"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool IsNoneOrNil(this IScript script, int index) => script.Type(index) <= ScriptValueType.Nil;

        /// <summary>
        /// Moves the top of stack element to the index, shifting up the elements above it.
        /// Returns true if an object was found.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool Insert(this IScript script, int index)
        {
            // Rotating the range from index to the top by one step brings the top element down to
            // index and shifts the rest up.
            return script.Rotate(index, 1);
        }

        /// <summary>
        /// Removes the element on the index from the stack.
        /// Returns true if an object was found.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool Remove(this IScript script, int index)
        {
            // Rotating by minus one moves the element at index to the top, where Pop then drops
            // it.
            var result = script.Rotate(index, -1);
            // Nothing is popped when the rotation failed, so the stack is left as it was.
            if (result)
                script.Pop(1);
            return result;
        }

        /// <summary>
        /// Replaces an element on the stack with the top of the stack.
        /// Returns true if an object was found.
        /// </summary>
        public static bool Replace(this IScript script, int index)
        {
            // The top is copied over the target first and then popped, so the stack shrinks by
            // exactly one.
            var result = script.Copy(-1, index);
            if (result)
                script.Pop(1);
            return result;
        }

        /// <summary>
        /// Pushes an external function that captures the given number of values from the top of the
        /// stack as upvalues.
        /// </summary>
        public static IScript PushClosure(this IScript script, ExternalFunction function, int upValues)
        {
            return script.PushClosure(function, false, upValues);
        }

        /// <summary>
        /// Pushes the function marked as a method, with no upvalues.
        /// </summary>
        public static IScript PushMethod(this IScript script, ExternalFunction function)
        {
            return script.PushClosure(function, true, 0);
        }

        /// <summary>
        /// Pushes a plain external function with neither upvalues nor method marking.
        /// </summary>
        public static IScript PushFunction(this IScript script, ExternalFunction function)
        {
            return script.PushClosure(function, false, 0);
        }

        /// <summary>
        /// Calls a function with the specified amount of arguments.<br />
        /// The function is accessed with -(args + 1) from the top of the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="args"></param>
        public static int Call(this IScript script, int args, int? result = null)
        {
            // Calls without a continuation, so the call cannot be resumed after a yield inside it.
            return script.CallK(args, result, null, null);
        }

        /// <summary>
        /// Calls a function in a protected way with the specified amount of arguments.<br />
        /// The function is accessed with -(args + 1) from the top of the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="args"></param>
        /// <param name="returns"></param>
        public static Exception PCall(this IScript script, int args, out int returns, int? result = null, int? errorHandler = null)
        {
            // Errors come back as the returned exception instead of being thrown; the number of
            // results is reported in returns.
            return script.PCallK(args, out returns, result, errorHandler, null, null);
        }

        /// <summary>
        /// Yields the current execution of a <see cref="IScript"/> thread and passes the provided arguments as result.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public static int Yield(this IScript script, int results)
        {
            // Yields without a continuation, so nothing runs in this function when the thread is
            // resumed.
            return script.YieldK(results, null, null);
        }

        /// <summary>
        /// Calls a method with the specified amount of arguments.<br />
        /// The object is accessed with -(args + 1) from the top of the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="args"></param>
        public static int CallMethod(this IScript script, int obj, string name, int args, int? result = null)
        {
            // The index is made absolute first, because pushing the method below would shift any
            // index relative to the top.
            obj = script.AbsIndex(obj);
            // The method is looked up on the object itself and pushed on top of the arguments.
            script.GetField(obj, name);
            // Moving the method to the object's slot leaves the object just above it as the first
            // argument, like a self parameter.
            Insert(script, obj);
            // One is added to the argument count because the object now counts as an argument.
            return script.Call(args + 1, result);
        }

        /// <summary>
        /// Calls a method in a protected way with the specified amount of arguments.<br />
        /// The object is accessed with -(args + 1) from the top of the stack.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="args"></param>
        /// <param name="returns"></param>
        public static Exception PCallMethod(this IScript script, int obj, string name, int args, out int returns, int? result = null, int? errorHandler = null)
        {
            // Made absolute before the push, for the same reason as in CallMethod.
            obj = script.AbsIndex(obj);
            script.GetField(obj, name);
            Insert(script, obj);
            // The object is passed as the extra first argument, and failures come back as an
            // exception instead of being thrown.
            return script.PCall(args + 1, out returns, result, errorHandler);
        }

        /// <summary>
        /// Loads a script with debug information.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="source"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ScriptStatus Load(this IScript script, string source, string name = null)
        {
            // Without a name the source text itself serves as the chunk name shown in debug
            // output.
            if (string.IsNullOrEmpty(name))
                name = source;
            // The reader is disposed once loading has finished.
            using (var reader = new IO.YScriptTextReader(source))
                return script.Load(reader, name);
        }

        /// <summary>
        /// Loads a script with debug information.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="source"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ScriptStatus Load(this IScript script, TextReader source, string name = null)
        {
            // The false flag is passed so that disposing this wrapper does not close the caller's
            // TextReader.
            using (var reader = new IO.YScriptTextReader(source, false))
                return script.Load(reader, name);
        }
    }
}

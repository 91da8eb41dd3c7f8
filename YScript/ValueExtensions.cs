using System.Globalization;
using YScript.Code;
using YScript.Runtime.Memory;
using YScript.Runtime.Values;

namespace YScript
{
    /// <summary>
    /// Extensions for values.
    /// </summary>
    public static class ValueExtensions
    {
        #region String Extensions

        internal static string ValueToString(this IRawScriptValue value)
        {
            switch (value.ValueType)
            {
                case ScriptValueType.Nil:
                    return "nil";
                case ScriptValueType.True:
                    return "true";
                case ScriptValueType.False:
                    return "false";
                case ScriptValueType.Integer:
                    return value.AsInt().GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
                case ScriptValueType.Float:
                    return value.AsFloat().GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
                case ScriptValueType.String:
                    // Embedded double quotes are escaped with a backslash; other characters pass
                    // through unchanged.
                    return $"\"{value.AsString().Replace("\"", "\\\"")}\"";
                case ScriptValueType.ExternalFunction:
                    // The hash code is printed as eight hex digits, so two distinct values may
                    // print the same.
                    return $"external-function({value.GetHashCode():X8})";
                case ScriptValueType.ExternalClosure:
                    return $"external-closure({value.GetHashCode():X8})";
                case ScriptValueType.ExternalMethod:
                    return $"external-method({value.GetHashCode():X8})";
                case ScriptValueType.ScriptFunction:
                    return $"script-function({value.GetHashCode():X8})";
                case ScriptValueType.ScriptClosure:
                    return $"script-closure({value.GetHashCode():X8})";
                case ScriptValueType.ScriptMethod:
                    return $"script-method({value.GetHashCode():X8})";
                case ScriptValueType.Table:
                    return $"table({value.GetHashCode():X8})";
                case ScriptValueType.UserData:
                    // Shows the .NET type name of the data wrapped in the userdata.
                    return $"userdata({value.GetHashCode():X8}:{((UserData) value.RawValue).Data.GetType().FullName})";
                case ScriptValueType.LightUserData:
                    return $"light-userdata({value.GetHashCode():X8}:{value.RawValue.GetType().FullName})";
                case ScriptValueType.Thread:
                    return $"thread({value.GetHashCode():X8})";
                case ScriptValueType.None:
                // None and any unknown type both print as none.
                default:
                    return "none";
            }
        }

        #endregion

        #region Value Type Check Extensions

        /// <summary>
        /// Returns true if the type is None or Nil.
        /// </summary>
        public static bool IsNoneOrNil(this IScriptValue value)
        {
            // A null reference counts as None and as Nil.
            return value == null || value.ValueType == ScriptValueType.None || value.ValueType == ScriptValueType.Nil;
        }

        /// <summary>
        /// Returns true if the type is None.
        /// </summary>
        public static bool IsNone(this IScriptValue value)
        {
            return value == null || value.ValueType == ScriptValueType.None;
        }

        /// <summary>
        /// Returns true if the type is Nil.
        /// </summary>
        public static bool IsNil(this IScriptValue value)
        {
            return value == null || value.ValueType == ScriptValueType.Nil;
        }

        /// <summary>
        /// Returns true if the value is a boolean.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsBool(this IScriptValue value)
        {
            return value != null && value.ValueType.MainType() == ScriptValueType.Boolean;
        }

        /// <summary>
        /// Returns true if the value is an integer.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsInt(this IScriptValue value)
        {
            return value != null && value.ValueType == ScriptValueType.Integer;
        }

        /// <summary>
        /// Returns true if the value is a float.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsFloat(this IScriptValue value)
        {
            return value != null && value.ValueType == ScriptValueType.Float;
        }

        /// <summary>
        /// Returns true if the value is either an integer or a float.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNumber(this IScriptValue value)
        {
            return value != null && (value.ValueType == ScriptValueType.Float || value.ValueType == ScriptValueType.Integer);
        }

        /// <summary>
        /// Returns true if the value is a string.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsString(this IScriptValue value)
        {
            return value != null && value.ValueType == ScriptValueType.String;
        }

        /// <summary>
        /// Returns true if the value is a table.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsTable(this IScriptValue value)
        {
            return value != null && value.ValueType == ScriptValueType.Table;
        }

        /// <summary>
        /// Replies true if the type is a function
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsFunction(this IScriptValue value)
        {
            return value != null && value.ValueType.IsFunction();
        }

        /// <summary>
        /// Replies true if the type is a boolean
        /// </summary>
        /// <param name="valType"></param>
        /// <returns></returns>
        public static bool IsBoolean(this ScriptValueType valType)
        {
            return valType.MainType() == ScriptValueType.Boolean;
        }

        /// <summary>
        /// Replies true if the type is a function
        /// </summary>
        /// <param name="valType"></param>
        /// <returns></returns>
        public static bool IsFunction(this ScriptValueType valType)
        {
            var mainType = valType.MainType();
            return mainType == ScriptValueType.ExternalFunction || mainType == ScriptValueType.ScriptFunction;
        }

        /// <summary>
        /// Replies true if the type is an external function
        /// </summary>
        /// <param name="valType"></param>
        /// <returns></returns>
        public static bool IsExternalFunction(this ScriptValueType valType)
        {
            return valType.MainType() == ScriptValueType.ExternalFunction;
        }

        /// <summary>
        /// Replies true if the type is a script function
        /// </summary>
        /// <param name="valType"></param>
        /// <returns></returns>
        public static bool IsScriptFunction(this ScriptValueType valType)
        {
            return valType.MainType() == ScriptValueType.ScriptFunction;
        }

        /// <summary>
        /// Replies true if the value is user data
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsUserData(this IScriptValue value)
        {
            return value != null && (value.ValueType == ScriptValueType.UserData || value.ValueType == ScriptValueType.LightUserData);
        }

        /// <summary>
        /// Replies true if the value is a thread.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsThread(this IScriptValue value)
        {
            return value != null && value.ValueType == ScriptValueType.Thread;
        }

        /// <summary>
        /// Replies true if the value is <b>not</b> a number
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNaN(this IScriptValue value)
        {
            // Integers are never NaN; only a Float can hold one.
            return value != null && value.ValueType == ScriptValueType.Float && double.IsNaN(value.AsNumber().GetValueOrDefault());
        }

        /// <summary>
        /// Returns true if the value is considered false.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsFalse(this IScriptValue value)
        {
            // A value that does not expose a raw value is treated as false.
            if (value is not IRawScriptValue)
                return true;

            switch (value.ValueType)
            {
                case ScriptValueType.None:
                case ScriptValueType.Nil:
                case ScriptValueType.False:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the main type of the value.
        /// </summary>
        public static ScriptValueType MainType(this ScriptValueType type)
        {
            // The high nibble is the main type and the low nibble a subtype, so True and False
            // share Boolean.
            return (ScriptValueType) ((byte) type & 0xF0);
        }

        /// <summary>
        /// Replies true if the type is the same type as the other or if the type is part of the same main type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static bool IsType(this ScriptValueType type, ScriptValueType other)
        {
            // Types match if they are equal or share the main type, so True matches False.
            return type == other || type.MainType() == other.MainType();
        }

        #endregion

        #region Value Getter Extensions

        /// <summary>
        /// Gets the bool from the value or null if the value is not a bool.
        /// </summary>
        public static bool? AsBool(this IScriptValue value)
        {
            // Reads ValueType directly, so a null value throws where the other getters would
            // return null.
            switch (value.ValueType)
            {
                case ScriptValueType.True:
                    return true;
                case ScriptValueType.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the long from the value or null if the value is not an int.
        /// </summary>
        public static long? AsInt(this IScriptValue value)
        {
            // Assumes an Integer payload is a boxed long; any other boxed type would throw on
            // unboxing.
            return value is IRawScriptValue { ValueType: ScriptValueType.Integer } rawValue ? (long?) rawValue.RawValue : null;
        }

        /// <summary>
        /// Gets the double from the value or null if the value is not a float.
        /// </summary>
        public static double? AsFloat(this IScriptValue value)
        {
            return value is IRawScriptValue { ValueType: ScriptValueType.Float } rawValue ? (double?) rawValue.RawValue : null;
        }

        /// <summary>
        /// Gets the double from the value or null if the value is not a number.
        /// </summary>
        public static double? AsNumber(this IScriptValue value)
        {
            if (!(value is IRawScriptValue rawValue))
                return null;
            // An integer is widened to double, so values above 2^53 may lose precision.
            return rawValue.ValueType switch
            {
                ScriptValueType.Integer => (long) rawValue.RawValue,
                ScriptValueType.Float => (double?) rawValue.RawValue,
                _ => null,
            };
        }

        /// <summary>
        /// Gets the string from the value or null if the value is not a string.
        /// </summary>
        public static string AsString(this IScriptValue value)
        {
            return value is IRawScriptValue { ValueType: ScriptValueType.String } rawValue ? (string) rawValue.RawValue : null;
        }

        /// <summary>
        /// Gets the external function from the value or null if the value is not a external function.
        /// </summary>
        public static ExternalFunction AsExternalFunction(this IScriptValue value)
        {
            // Closures and methods give back their underlying function, and their upvalues and
            // bound self are dropped.
            return value is IRawScriptValue rawValue ? rawValue.ValueType switch
            {
                ScriptValueType.ExternalFunction => (ExternalFunction)rawValue.RawValue,
                ScriptValueType.ExternalClosure => ((ExternalClosure)rawValue.RawValue).Function,
                ScriptValueType.ExternalMethod => ((ExternalClosure)rawValue.RawValue).Function,
                _ => null,
            } : null;
        }

        /// <summary>
        /// Gets the script function from the value or null if the value is not a script function.
        /// </summary>
        internal static ScriptFunction AsScriptFunction(this IScriptValue value)
        {
            return value is IRawScriptValue rawValue ? rawValue.ValueType switch
            {
                ScriptValueType.ScriptFunction => (ScriptFunction)rawValue.RawValue,
                ScriptValueType.ScriptClosure => ((ScriptClosure)rawValue.RawValue).Function,
                ScriptValueType.ScriptMethod => ((ScriptClosure)rawValue.RawValue).Function,
                _ => null,
            } : null;
        }

        /// <summary>
        /// Gets the user data from the value or null if the value is not user data.
        /// </summary>
        public static object AsUserData(this IScriptValue value)
        {
            // Full userdata gives its wrapped object, while light userdata gives the raw payload
            // itself.
            return value is IRawScriptValue rawValue ? rawValue.ValueType switch
            {
                ScriptValueType.UserData => ((UserData)rawValue.RawValue).Data,
                ScriptValueType.LightUserData => rawValue.RawValue,
                _ => null,
            } : null;
        }

        /// <summary>
        /// Gets the user data from the value or null if the value is not user data.
        /// </summary>
        public static T AsUserData<T>(this IScriptValue value)
        {
            var userData = value.AsUserData();
            // A payload of another type gives default(T) rather than throwing.
            return userData is T typedData ? typedData : default;
        }

        /// <summary>
        /// Gets the thread from the value or null if the value is not a thread.
        /// </summary>
        public static IScript AsThread(this IScriptValue value)
        {
            return value is IRawScriptValue { ValueType: ScriptValueType.Thread } rawValue ? (IScript) rawValue.RawValue : null;
        }

        /// <summary>
        /// Gets the value with no write access from the value.
        /// </summary>
        public static ScriptValue AsValue(this IScriptValue value)
        {
            // An existing ScriptValue is returned as is; other raw values are rewrapped, which
            // registers a new collector reference.
            return value is ScriptValue scriptValue ? scriptValue : 
                   value is IRawScriptValue rawValue ? new ScriptValue(rawValue.ValueType, rawValue.RawValue) : ScriptValue.None;
        }

        /// <summary>
        /// Gets the table from the value or null if the value is not a table
        /// </summary>
        internal static Table AsTable(this IScriptValue value)
        {
            return value is IRawScriptValue { ValueType: ScriptValueType.Table } rawValue ? (Table) rawValue.RawValue : null;
        }
        
        internal static ICollectableObject AsCollectableObject(this IScriptValue value)
        {
            // Throws when the value is not a raw script value, since the null result of the as
            // cast is then dereferenced.
            return (value as IRawScriptValue).RawValue as ICollectableObject;
        }
        #endregion
    }
}

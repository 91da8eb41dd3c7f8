using YScript.Runtime.Memory;

namespace YScript
{
    /// <summary>
    /// Represents a script value abstracted of its internal implementation.<br />
    /// <br />
    /// Unlike <see cref="IRawScriptValue"/>, this type makes sure that no write access to itself is possible.<br />
    /// This should be used, for example, for the 'previous' in metamethods.
    /// </summary>
    public readonly struct ScriptValue : IScriptValue, IRawScriptValue
    {
        #region Fields

        /// <summary>
        /// Represents none.
        /// </summary>
        public static readonly ScriptValue None = new ScriptValue(ScriptValueType.None, null);

        /// <summary>
        /// Represents nil.
        /// </summary>
        public static readonly ScriptValue Nil = new ScriptValue(ScriptValueType.Nil, null);

        /// <summary>
        /// Represents true.
        /// </summary>
        public static readonly ScriptValue True = new ScriptValue(ScriptValueType.True, null);

        /// <summary>
        /// Represents false.
        /// </summary>
        public static readonly ScriptValue False = new ScriptValue(ScriptValueType.False, null);
        
        /// <summary>
        /// The raw payload, which is null for None, Nil, True and False.
        /// </summary>
        readonly object _rawValue;
        /// <summary>
        /// Holds a registered reference to a collectable payload, so the object is known to its
        /// collector while this value exists.
        /// </summary>
        readonly CollectableObjectRef _colRef;
        #endregion

        #region Constructor

        /// <summary>
        /// Collectable payloads are registered with their collector here, and each construction
        /// registers a new reference.
        /// </summary>
        internal ScriptValue(ScriptValueType valType, object value = null)
        {
            this.ValueType = valType;
            this._rawValue = value;
            if (this._rawValue is ICollectableObject collectable)
                _colRef = collectable.GC.RegisterReference(collectable);
            else
                _colRef = null;
        }
        
        #endregion

        #region Properties

        /// <summary>
        /// Gets the type of the object.
        /// </summary>
        public ScriptValueType ValueType { get; }
        
        object IRawScriptValue.RawValue => _rawValue;

        #endregion

        #region Comparisons

        /// <summary>
        /// Checks if the given object is equal to this value.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is IRawScriptValue valueObj)
            {
                // None and nil are counted as equal to each other.
                if (this.IsNoneOrNil() && valueObj.IsNoneOrNil())
                    return true;
                // For booleans the type alone decides, since True and False carry no payload.
                if (valueObj.ValueType == this.ValueType)
                    return this.ValueType.IsBoolean() || Equals(this._rawValue, valueObj.RawValue);
            }

            // For a value that is not a script value, booleans are compared as host bools, so True
            // equals true.
            var hostValue = (this.ValueType == ScriptValueType.False) ? false :
                       (this.ValueType == ScriptValueType.True) ? true : 
                       this._rawValue;
            return Equals(obj, hostValue);
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // Uses the same fields as Equals, and None and Nil hash alike as they compare equal.
            return this.IsNoneOrNil() ? 0 : this.ValueType.GetHashCode() ^ (this._rawValue?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Converts the value to its string representation.
        /// </summary>
        public override string ToString()
        {
            return this.ValueToString();
        }

        #endregion

        #region Operators

        /// <summary>
        /// Converts the value to a boolean.
        /// </summary>
        public static implicit operator bool(ScriptValue value)
        {
            // A value that is not a boolean converts to false; it is not judged by script
            // truthiness.
            return value.AsBool().GetValueOrDefault();
        }
        
        /// <summary>
        /// Converts the value to a boolean or null.
        /// </summary>
        public static implicit operator bool?(ScriptValue value)
        {
            return value.AsBool();
        }

        /// <summary>
        /// Converts the value to a long.
        /// </summary>
        public static implicit operator long(ScriptValue value)
        {
            // Only Integer values convert; floats and strings give 0 and are not converted.
            return value.AsInt().GetValueOrDefault();
        }

        /// <summary>
        /// Converts the value to a long or null.
        /// </summary>
        public static implicit operator long?(ScriptValue value)
        {
            return value.AsInt();
        }

        /// <summary>
        /// Converts the value to an int.
        /// </summary>
        public static implicit operator int(ScriptValue value)
        {
            // The cast takes the low 32 bits, so integers outside the int range wrap around.
            return (int) value.AsInt().GetValueOrDefault();
        }

        /// <summary>
        /// Converts the value to an int or null.
        /// </summary>
        public static implicit operator int?(ScriptValue value)
        {
            var val = value.AsInt();
            return val.HasValue ? (int) val.Value : null;
        }

        /// <summary>
        /// Converts the value to a double.
        /// </summary>
        public static implicit operator double(ScriptValue value)
        {
            // Only Float values convert; integers give 0, unlike AsNumber.
            return value.AsFloat().GetValueOrDefault();
        }

        /// <summary>
        /// Converts the value to a double or null.
        /// </summary>
        public static implicit operator double?(ScriptValue value)
        {
            return value.AsFloat();
        }

        /// <summary>
        /// Converts the value to a float.
        /// </summary>
        public static implicit operator float(ScriptValue value)
        {
            // Narrowing to float may lose precision, and out-of-range doubles become infinity.
            return (float) value.AsFloat().GetValueOrDefault();
        }

        /// <summary>
        /// Converts the value to a float or null.
        /// </summary>
        public static implicit operator float?(ScriptValue value)
        {
            var val = value.AsFloat();
            return val.HasValue ? (float) val.Value : null;
        }

        /// <summary>
        /// Converts the value to a decimal.
        /// </summary>
        public static implicit operator decimal(ScriptValue value)
        {
            // Casting NaN, an infinity or a double beyond the decimal range throws
            // OverflowException.
            return (decimal) value.AsFloat().GetValueOrDefault();
        }

        /// <summary>
        /// Converts the value to a decimal or null.
        /// </summary>
        public static implicit operator decimal?(ScriptValue value)
        {
            var val = value.AsFloat();
            return val.HasValue ? (decimal) val.Value : null;
        }

        /// <summary>
        /// Converts the value to a string.
        /// </summary>
        public static implicit operator string(ScriptValue value)
        {
            // Gives null for any value that is not a string.
            return value.AsString();
        }

        /// <summary>
        /// Replies true if two values are equal.
        /// </summary>
        public static bool operator == (ScriptValue a, ScriptValue b)
        {
            return a.Equals(b);
        }

        /// <summary>
        /// Replies true if two values are <b>not</b> equal.
        /// </summary>
        public static bool operator != (ScriptValue a, ScriptValue b)
        {
            return !a.Equals(b);
        }

        #endregion
    }
}

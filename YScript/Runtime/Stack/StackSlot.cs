/*
 * Holds one script value as a type tag plus a raw payload, and every setter writes both together.
 * The same mutable cell serves as a stack slot in Stack, as an array element in Table, and as a
 * key and value of a table node. Stack clears trimmed slots with SetNone and turns exposed none
 * slots into nil, so none means never written while nil is a real empty value. Equals and
 * GetHashCode treat none and nil alike, so slots can serve as dictionary keys in Table's general
 * index.
 */
using System;
using System.Collections.Generic;
using YScript.Code;
using YScript.Runtime.Memory;
using YScript.Runtime.Values;

namespace YScript.Runtime.Stack
{
    public class StackSlot : IScriptValue, IRawScriptValue
    {
        /// <summary>
        /// For booleans the tag alone carries true or false; RawValue also holds the boxed bool.
        /// </summary>
        public ScriptValueType ValueType { get; private set; }

        public object RawValue { get; private set; }

        /// <summary>
        /// Drops the payload reference as well as the tag, which Stack relies on so trimmed slots
        /// keep no object reachable.
        /// </summary>
        public void SetNone()
        {
            ValueType = ScriptValueType.None;
            RawValue = null;
        }
        public void SetNil()
        {
            ValueType = ScriptValueType.Nil;
            RawValue = null;
        }
        public void SetBool(bool val)
        {
            ValueType = val ? ScriptValueType.True : ScriptValueType.False;
            RawValue = val;
        }
        /// <summary>
        /// Integers are boxed as long and floats as double, so 1 and 1.0 carry different tags and
        /// different payload types.
        /// </summary>
        public void SetInt(long val)
        {
            ValueType = ScriptValueType.Integer;
            RawValue = val;
        }
        public void SetFloat(double val)
        {
            ValueType = ScriptValueType.Float;
            RawValue = val;
        }
        public void SetString(string val)
        {
            ValueType = ScriptValueType.String;
            RawValue = val;
        }
        public void SetTable(Table table)
        {
            // Reference-typed setters reject null, so these value types always carry an object.
            RawValue = table ?? throw new ArgumentNullException(nameof(table));
            // The tag is set only after the payload assignment succeeds, so a null argument throws
            // and leaves the slot unchanged.
            ValueType = ScriptValueType.Table;
        }
        public void SetFunction(ExternalFunction func)
        {
            RawValue = func ?? throw new ArgumentNullException(nameof(func));
            ValueType = ScriptValueType.ExternalFunction;
        }
        public void SetClosure(ExternalClosure closure)
        {
            RawValue = closure ?? throw new ArgumentNullException(nameof(closure));
            // A closure bound to a Self object is tagged ExternalMethod; an unbound one is tagged
            // ExternalClosure.
            ValueType = closure.Self != null ? ScriptValueType.ExternalMethod : ScriptValueType.ExternalClosure;
        }
        public void SetFunction(ScriptFunction func)
        {
            RawValue = func ?? throw new ArgumentNullException(nameof(func));
            ValueType = ScriptValueType.ScriptFunction;
        }
        public void SetClosure(ScriptClosure closure)
        {
            RawValue = closure ?? throw new ArgumentNullException(nameof(closure));
            ValueType = closure.Self != null ? ScriptValueType.ScriptMethod : ScriptValueType.ScriptClosure;
        }

        public void SetUserData(UserData udata)
        {
            RawValue = udata ?? throw new ArgumentNullException(nameof(udata));
            ValueType = ScriptValueType.UserData;
        }
        /// <summary>
        /// Unlike the setters above, this one and SetThread accept null, so these tags can come
        /// with a null payload.
        /// </summary>
        public void SetLightUserData(object udata)
        {
            ValueType = ScriptValueType.LightUserData;
            RawValue = udata;
        }
        public void SetThread(IScript thread)
        {
            ValueType = ScriptValueType.Thread;
            RawValue = thread;
        }
        public void SetFrom(IScriptValue value)
        {
            // A null source becomes nil. A source that is not an IRawScriptValue keeps its type
            // but loses its payload.
            ValueType = value != null ? value.ValueType : ScriptValueType.Nil;
            RawValue = (value as IRawScriptValue)?.RawValue;
        }
        /// <summary>
        /// The tag is chosen from the runtime class of the object, and the object itself becomes
        /// the payload. A null argument matches no class and ends up as nil.
        /// </summary>
        public void SetFrom(ICollectableObject collectable)
        {
            if (collectable is Table)
            {
                ValueType = ScriptValueType.Table;
            }
            else if (collectable is Thread)
            {
                ValueType = ScriptValueType.Thread;
            }
            else if (collectable is UserData)
            {
                ValueType = ScriptValueType.UserData;
            }
            else if (collectable is ExternalClosure exClo)
            {
                ValueType = exClo.Self != null ? ScriptValueType.ExternalMethod : ScriptValueType.ExternalClosure;
            }
            else if (collectable is ScriptClosure sClo)
            {
                ValueType = sClo.Self != null ? ScriptValueType.ScriptMethod : ScriptValueType.ScriptClosure;
            }
            else
            {
                // Unrecognized collectables are stored as nil rather than under a wrong type.
                ValueType = ScriptValueType.Nil;
                // Dropping the reference keeps the unrecognized object from being reachable
                // through this slot.
                collectable = null;
            }
            RawValue = collectable;
        }

        /// <summary>
        /// Two slots holding Integer 5 are equal, and so is a slot holding Integer 5 compared with
        /// a boxed long 5.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is IRawScriptValue other)
            {
                // None and nil compare equal, so both behave as the same absent key in
                // dictionaries.
                if (this.IsNoneOrNil() && other.IsNoneOrNil())
                    return true;
                if (other.ValueType == this.ValueType)
                {
                    // Booleans compare by type alone, because the type already encodes true or
                    // false.
                    return this.ValueType.IsBoolean() || object.Equals(this.RawValue, other.RawValue);
                }
            }
            // Comparing against a plain object unwraps the boolean or raw value, so a slot can
            // equal a bare string or long.
            object val = ValueType == ScriptValueType.False ? false : ValueType == ScriptValueType.True ? true : RawValue;
            return object.Equals(obj, val);
        }

        /// <summary>
        /// XORs the tag's hash with the payload's hash, so an integer and a string payload under
        /// different tags usually hash apart.
        /// </summary>
        public override int GetHashCode()
        {
            // Nil and none hash alike, as they compare equal.
            return this.IsNoneOrNil() ? 0 : ValueType.GetHashCode() ^ (RawValue?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return this.ValueToString();
        }
    }
}

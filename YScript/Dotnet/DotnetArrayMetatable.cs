/*
 * Exposes .NET arrays to scripts as 1-based sequences: integer keys read and write elements, other
 * keys go to the base metatable, and length gives the element count.
 */
using System;
using YScript.Locales;

namespace YScript.Dotnet {
	public class DotnetArrayMetatable : TypedMetatable<Array> {
		[MetaEvent("__index")]
		public override int Index(IScript script) {
			Array array = Self(script);
			ScriptValue indexValue = script.CheckAny(2).Get(2);
			if (indexValue.ValueType == ScriptValueType.Integer) {
				// If the value does exist but is nil, we intentionally push nil rather than propagating
				// metamethods, since .NET has proper nil storage
				long i = indexValue.AsInt().GetValueOrDefault() - 1;
				// Script index 1 maps to element 0, so on a 3-element array index 4 gives i = 3
				// and reads as nil rather than failing.
				if (i < 0 || i >= array.Length) {
					script.PushNil();
				} else {
					script.PushObject(array.GetValue((int)i));
				}
				return 1;
			} else {
				return base.Index(script);
			}
		}

		[MetaEvent("__newindex")]
		public override int NewIndex(IScript script) {
			Array array = Self(script);
			ScriptValue indexValue = script.CheckAny(2).Get(2);
			if (indexValue.ValueType == ScriptValueType.Integer) {
				long i = indexValue.AsInt().GetValueOrDefault() - 1;
				// Writes, unlike reads, reject out-of-range indexes with an argument error.
				script.ArgCheck(i >= 0 && i < array.Length, 2, SRDotnetLib.Err_ArrayIndexOutOfRange);
				Type elemType = array.GetType().GetElementType();
				ScriptValue value = script.CheckAny(3).Get(3);
				// The value is converted to the array's element type, using the script's culture.
				array.SetValue(value.ToObject(elemType, null, script.Culture), (int)i);
				return 0;
			} else {
				return base.NewIndex(script);
			}
		}

		[MetaEvent("__len")]
		public override int Len(IScript script) {
			script.PushInt(Self(script).Length);
			return 1;
		}
	}
}

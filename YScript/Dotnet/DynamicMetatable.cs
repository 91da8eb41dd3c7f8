/*
 * A general metatable for userdata that wraps .NET objects. Index and NewIndex check the custom
 * function, getter and setter maps first, then fall back to reflection on BoundType or the
 * object's runtime type. Call invokes the object and returns a tuple as several values. Len works
 * for ICollection. Pairs builds an EnumeratorState and returns an iterator triple whose generator
 * walks it step by step.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using YScript;
using YScript.Locales;

namespace YScript.Dotnet
{
	public class DynamicMetatable
	{
		public Type BoundType { get; internal set; }

		public IReadOnlyDictionary<string, ExternalFunction> CustomFunctions { get; internal set; }

		public IReadOnlyDictionary<string, ExternalFunction> CustomGetters { get; internal set; }

		public IReadOnlyDictionary<string, ExternalFunction> CustomSetters { get; internal set; }

		/// <summary>
		/// Returns how many values were pushed: none for a void call, one value, or one value per
		/// tuple element, e.g. a (1, "a") tuple gives 2.
		/// </summary>
		public static int DefaultMetaCall(IScript script)
		{
			var self = script.CheckType(1, ScriptValueType.UserData).ToUserData(1);

			var argCount = script.Top() - 1;
			var args = new ScriptValue[argCount];
			for (int i = 0; i < argCount; i++)
				args[i] = script.Get(i + 2);

			bool hasReturnValue;
			object returnValue;

			if (!DotnetHelpers.InvokeObject(script, self, args, out hasReturnValue, out returnValue, script.Culture))
				return script.Error(SR.Err_CantInvokeDotnetObject, self.GetType().FullName);

			if (hasReturnValue)
			{
				var rvType = returnValue?.GetType();

				// Detect Tuples
				if (DotnetHelpers.IsTupleType(rvType))
				{
					var returnValues = DotnetHelpers.FlattenTuple(returnValue, rvType);
					foreach (var item in returnValues)
						script.PushObject(item);

					return returnValues.Length;
				}
				else
				{
					script.PushObject(returnValue);
					return 1;
				}
			}

			return 0;
		}

		[MetaEvent("__index")]
		public virtual int Index(IScript script)
		{
			var self = script.CheckType(1, ScriptValueType.UserData).ToUserData(1);
			var index = script.CheckAny(2).Get(2);

			object returnValue;

			if (index.IsString())
			{
				var indexString = index.AsString();
				ExternalFunction func;

				// Custom functions take precedence over getters for the same name. A getter pushes
				// its own results and returns its own count.
				if (CustomFunctions != null && CustomFunctions.TryGetValue(indexString, out func))
				{
					script.PushFunction(func);
					return 1;
				}

				if (CustomGetters != null && CustomGetters.TryGetValue(indexString, out func))
				{
					return func(script);
				}
			}

			returnValue = DotnetHelpers.GetIndexedProperty(BoundType ?? self.GetType(), self, index, script.Culture);
			script.PushObject(returnValue);

			return 1;
		}

		[MetaEvent("__newindex")]
		public virtual int NewIndex(IScript script)
		{
			var self = script.CheckType(1, ScriptValueType.UserData).ToUserData(1);
			var index = script.CheckAny(2).Get(2);
			var value = script.CheckAny(3).Get(3);

			ExternalFunction func;
			if (index.IsString() && CustomSetters != null && CustomSetters.TryGetValue(index.AsString(), out func))
			{
				return func(script);
			}

			DotnetHelpers.SetIndexedProperty(BoundType ?? self.GetType(), self, index, value, script.Culture);

			return 0;
		}

		[MetaEvent("__call")]
		public virtual int Call(IScript script)
		{
			return DefaultMetaCall(script);
		}

		[MetaEvent("__len")]
		public virtual int Len(IScript script)
		{
			var self = script.CheckType(1, ScriptValueType.UserData).ToUserData(1);

			var t = self as ICollection;

			if (t != null)
			{
				script.PushInt((t).Count);
				return 1;
			}

			return script.Error(SR.Err_CantOpLenOnDotnetObject, self.GetType().FullName);
		}

		/// <summary>
		/// Iteration state kept between generator calls. Idx is the 1-based position of the last
		/// item returned, and ValueType is the element type passed to PushObject.
		/// </summary>
		protected class EnumeratorState
		{
			public object Object { get; set; }
			public Type ValueType { get; set; }
			public IEnumerator Enumerator { get; set; }
			public int Idx { get; set; }
			public object Key { get; set; } 
		}

		/// <summary>
		/// Reads the state from argument 1, which is where the iteration passes back the second
		/// value returned by Pairs. Dictionaries yield key, value and position; other sequences
		/// yield position and value. Pushing nil ends the loop.
		/// </summary>
		protected virtual int EnumeratorGenerator(IScript script)
		{
			var state = script
				.CheckType(1, ScriptValueType.UserData)
				.ToUserData<EnumeratorState>(1);

			if (state.Enumerator.MoveNext())
			{
				state.Idx += 1;

				var dict = state.Object as IDictionary;

				if (dict != null)
				{
					var key = state.Enumerator.Current;
					script.PushObject(key);
					script.PushObject(dict[key], state.ValueType);
					script.PushInt(state.Idx);
					return 3;
				}
				else
				{
					script.PushInt(state.Idx);
					script.PushObject(state.Enumerator.Current, state.ValueType);
					return 2;
				}
			}

			script.PushNil();
			return 1;
		}

		[MetaEvent("__pairs")]
		public virtual int Pairs(IScript script)
		{
			var self = script.CheckType(1, ScriptValueType.UserData).ToUserData(1);

			EnumeratorState state = null;

			// IDictionary is checked first because dictionaries are also IEnumerable. Keys are
			// enumerated and each value is read through dict[key]. For Dictionary<string,int>,
			// ValueType is int.
			var d = (self as IDictionary);
			if (d != null)
			{
				var types = self.GetType().GetGenericArguments();

				state = new EnumeratorState
				{
					Object = self,
					ValueType = types.Length > 1 ? types[1] : null,
					Enumerator = d.Keys.GetEnumerator(),
					Idx = 0,
					Key = null
				};
			}
			else
			{
				var l = (self as IEnumerable);
				if (l != null)
				{
					var types = self.GetType().GetGenericArguments();

					state = new EnumeratorState
					{
						Object = self,
						ValueType = types.Length > 0 ? types[0] : null,
						Enumerator = l.GetEnumerator(),
						Idx = 0,
					};
				}
				else
				{
					// A bare IEnumerator is used as it is, with no element type.
					var e = (self as IEnumerator);
					if (e != null)
					{
						state = new EnumeratorState
						{
							Object = self,
							Enumerator = e,
							Idx = 0,
						};
					}
				}
			}

			if (state != null)
			{
				script.PushFunction(EnumeratorGenerator);
				script.PushLightUserData(state);
				script.PushNil();
				return 3;
			}


			return script.Error(SR.Err_CantPairsOnDotnetObject, self.GetType().FullName);
		}

		/// <summary>
		/// A hook run when the metatable is set up; here it does nothing.
		/// </summary>
		[MetaTableInit]
		public virtual int InitMetatable(IScript script)
		{
			return 0;
		}
	}
}

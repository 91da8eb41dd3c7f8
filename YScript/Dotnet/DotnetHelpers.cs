using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using YScript.Locales;

namespace YScript.Dotnet
{
	/// <summary>
	/// A helper class that provides methods to easily work with objects through <see cref="System.Reflection"/>.
	/// </summary>
	public static class DotnetHelpers
	{
		// --- Per-(type, name) reflection cache ---------------------------------
		// Member lookups resolve a case-insensitive property, then field, then
		// method group. These caches pay that cost once per (type, name) pair.
		//
		// Keyed by the script-visible name exactly as written (IgnoreCase preserved).
		// staticOnly keys the no-instance (bare type) variant.
		//
		// Properties/fields are resolved to a compiled delegate (or direct
		// reflection fallback) so repeated access skips the slow
		// PropertyInfo.GetValue/SetValue path entirely.
		//
		// NOTE: this caches the member *kind*, but the methods array still
		// resolves overloads per call, since arg count/types vary.
		private static readonly ConcurrentDictionary<(Type type, string name, bool staticOnly), MemberAccessor> _memberCache
			= new ConcurrentDictionary<(Type, string, bool), MemberAccessor>();

		// Cached string-indexer (`this[string]`) property per type, for the
		// dictionary-like last-resort path. Null = no string indexer.
		private static readonly ConcurrentDictionary<Type, PropertyInfo> _stringIndexerCache
			= new ConcurrentDictionary<Type, PropertyInfo>();

		// Builds a getter delegate for a property, or null if impossible
		// (no getter / non-static on a value type / unreflectable).
		private static Func<object, object> CompilePropertyGetter(PropertyInfo prop)
		{
			MethodInfo m = prop.CanRead ? prop.GetGetMethod(nonPublic: true) : null;

			if (m == null)
				return null;
			// Converting an object to a value type unboxes a copy, so an instance accessor would
			// act on that copy; such members stay on the reflection path.
			if (!m.IsStatic && m.DeclaringType.IsValueType)
				return null; // value-type receivers need by-ref handling; keep reflection

			try
			{
				ParameterExpression obj = Expression.Parameter(typeof(object), "obj");
				MethodCallExpression call = m.IsStatic
					? Expression.Call(m)
					: Expression.Call(Expression.Convert(obj, m.DeclaringType), m);

				// The getter result is boxed to object so value-typed properties fit the
				// Func<object, object> shape.
				return Expression.Lambda<Func<object, object>>(Expression.Convert(call, typeof(object)), obj).Compile();
			}
			catch
			{
				return null;
			}
		}

		// Builds a setter delegate for a property, or null if impossible.
		private static Action<object, object> CompilePropertySetter(PropertyInfo prop)
		{
			MethodInfo m = prop.CanWrite ? prop.GetSetMethod(nonPublic: true) : null;

			if (m == null)
				return null;
			if (!m.IsStatic && m.DeclaringType.IsValueType)
				return null;

			try
			{
				ParameterExpression obj = Expression.Parameter(typeof(object), "obj");
				ParameterExpression value = Expression.Parameter(typeof(object), "value");
				// The incoming value must already match PropertyType after ToObject; a mismatched
				// value makes the compiled convert throw at call time.
				UnaryExpression argConv = Expression.Convert(value, prop.PropertyType);

				Expression call = m.IsStatic
					? Expression.Call(m, argConv)
					: Expression.Call(Expression.Convert(obj, m.DeclaringType), m, argConv);

				return Expression.Lambda<Action<object, object>>(call, obj, value).Compile();
			}
			catch
			{
				return null;
			}
		}

		// Builds a getter delegate for a field, or null if impossible.
		private static Func<object, object> CompileFieldGetter(FieldInfo field)
		{
			if (!field.IsStatic && field.DeclaringType.IsValueType)
				return null;
			try
			{
				ParameterExpression obj = Expression.Parameter(typeof(object), "obj");
				MemberExpression access = field.IsStatic
					? Expression.Field(null, field)
					: Expression.Field(Expression.Convert(obj, field.DeclaringType), field);

				return Expression.Lambda<Func<object, object>>(Expression.Convert(access, typeof(object)), obj).Compile();
			}
			catch
			{
				return null;
			}
		}

		// Builds a setter delegate for a (non-readonly) field, or null if impossible.
		private static Action<object, object> CompileFieldSetter(FieldInfo field)
		{
			// Readonly and const fields get no setter; SetMember then falls back to
			// FieldInfo.SetValue.
			if (field.IsInitOnly || field.IsLiteral) // readonly / const
				return null;
			if (!field.IsStatic && field.DeclaringType.IsValueType)
				return null;
			try
			{
				ParameterExpression obj = Expression.Parameter(typeof(object), "obj");
				ParameterExpression value = Expression.Parameter(typeof(object), "value");
				MemberExpression access = field.IsStatic
					? Expression.Field(null, field)
					: Expression.Field(Expression.Convert(obj, field.DeclaringType), field);

				UnaryExpression argConv = Expression.Convert(value, field.FieldType);
				BinaryExpression assign = Expression.Assign(access, argConv);
				return Expression.Lambda<Action<object, object>>(assign, obj, value).Compile();
			}
			catch
			{
				return null;
			}
		}

		// Resolves a member once, in this lookup order: case-insensitive property
		// first, then case-insensitive field, then all case-insensitive methods
		// with the name. The method-array filter runs only once per (type, name)
		// thanks to the cache above.
		private static MemberAccessor ResolveMember(Type type, string name, bool staticOnly)
		{
			// GetProperty and GetField in the flags have no effect on lookup; IgnoreCase is what
			// makes script names case-insensitive.
			BindingFlags staticFlags = BindingFlags.GetProperty | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static;
			// Instance lookups also include statics, so a static member can be reached through an
			// instance.
			BindingFlags instFlags = BindingFlags.GetProperty | BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static;

			// Property lookup by name throws AmbiguousMatchException if two properties differ only
			// by case.
			PropertyInfo prop = staticOnly ? type.GetProperty(name, staticFlags) : type.GetProperty(name, instFlags);

			if (prop != null)
			{
				return MemberAccessor.ForProperty(prop);
			}

			FieldInfo fld = staticOnly
				? type.GetField(name, BindingFlags.GetField | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static)
				: type.GetField(name, BindingFlags.GetField | BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);

			if (fld != null)
			{
				return MemberAccessor.ForField(fld);
			}

			BindingFlags methodFlags = staticOnly
				? BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.IgnoreCase
				: BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.IgnoreCase | BindingFlags.Instance;

			MethodInfo[] methods = type.GetMethods(methodFlags);
			List<MethodInfo> filtered = null;
			for (int i = 0; i < methods.Length; i++)
			{
				// Method names are matched case-insensitively a second time because GetMethods
				// returns every method, not just ones with this name.
				if (string.Equals(methods[i].Name, name, StringComparison.InvariantCultureIgnoreCase))
				{
					(filtered ?? (filtered = new List<MethodInfo>())).Add(methods[i]);
				}
			}

			// A miss is cached as NotFound, so a member added later by reflection is never seen
			// for the same key.
			return filtered != null ? MemberAccessor.ForMethods(filtered.ToArray()) : MemberAccessor.NotFound;
		}

		// Resolves a member accessor through the per-(type, name, staticOnly) cache.
		private static MemberAccessor GetMemberAccessor(Type type, string name, bool staticOnly)
		{
			// The factory can run more than once under contention; only one result is kept, and a
			// duplicate resolution costs only time.
			return _memberCache.GetOrAdd((type, name, staticOnly), key => ResolveMember(key.type, key.name, key.staticOnly));
		}

		// Finds the `this[string]` indexer accessor for a type, cached per type.
		// Returns null if the type exposes no string indexer.
		private static PropertyInfo GetStringIndexer(Type type)
		{
			// A null result is cached too, so types without a string indexer are probed only once.
			return _stringIndexerCache.GetOrAdd(type, t => FindIndexedProperty(t, typeof(string)));
		}

		/// <summary>
		/// Finds the index property of the specified type.
		/// </summary>
		/// <param name="type">The type to look.</param>
		/// <param name="indexes">The types of the indexes to look for.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"/>
		/// <exception cref="System.ArgumentOutOfRangeException"/>
		public static PropertyInfo FindIndexedProperty(Type type, params Type[] indexes)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			// An empty index list throws rather than matching every non-indexed property.
			if (indexes.Length == 0)
				throw new ArgumentOutOfRangeException(nameof(indexes), SR.Err_IndexTypeRequired);

			IEnumerable<PropertyInfo> properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo propInfo in properties)
			{
				ParameterInfo[] indexParams = propInfo.GetIndexParameters();

				if (indexParams.Length != indexes.Length)
					continue;

				bool allMatch = true;
				for (int i = 0; i < indexParams.Length; i++)
				{
					// Each declared index type must accept the requested type; for example, an
					// indexer on object matches a request for string.
					if (!indexParams[i].ParameterType.IsAssignableFrom(indexes[i]))
					{
						allMatch = false;
						break;
					}
				}
				if (allMatch)
					return propInfo;
			}

			return null;
		}

		/// <summary>
		/// Gets the member of the specified name, if any; otherwise returns null.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="source"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"/>
		/// <exception cref="System.ArgumentException"/>
		public static object GetMember(Type type, object source, string name)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException(SR.Err_PropertyOrFieldNameRequired, nameof(name));

			// A null source selects the static-only variant, so only static members resolve for
			// bare types.
			MemberAccessor accessor = GetMemberAccessor(type, name, source == null);

			switch (accessor.Kind)
			{
				case MemberKind.Property:
					// The compiled getter is used when available; otherwise the reflection path
					// covers value-type instances and failed compiles.
					return accessor.Getter != null
						? accessor.Getter(source)
						: accessor.Property.GetValue(source);

				case MemberKind.Field:
					return accessor.Getter != null
						? accessor.Getter(source)
						: accessor.Field.GetValue(source);

				// A method group is returned as a callable wrapper bound to the source; the
				// overload is chosen only when it is invoked.
				case MemberKind.Methods:
					return new DotnetMethod
					{
						Source = source,
						Methods = accessor.Methods
					};

				default:
					// Interface-parent lookup (e.g. IList<T>.Count when the static type is List<T>),
					// preserving order: last-resort, dictionary-like lookup.
					if (type.IsInterface)
					{
						Type[] bases = type.GetInterfaces();
						for (int i = 0; i < bases.Length; i++)
						{
							object inherited = GetMember(bases[i], source, name);
							// A member whose value is null cannot be told apart from a miss, so
							// the search moves on to the next parent.
							if (inherited != null)
								return inherited;
						}
					}

					if (source != null)
					{
						// The string indexer comes last, so a real member always wins over a
						// dictionary key with the same name.
						PropertyInfo indexer = GetStringIndexer(type);
						if (indexer != null)
						{
							return indexer.GetValue(source, new object[] { name });
						}
					}

					return null;
			}
		}

		/// <summary>
		/// Gets the indexed property of the specified name, if any; otherwise returns null.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="source"></param>
		/// <param name="key"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"/>
		public static object GetIndexedProperty(Type type, object source, ScriptValue key, CultureInfo culture = null)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			// String keys go through named-member lookup first, then fall back to a string
			// indexer.
			if (key.IsString())
				return GetMember(type, source, key.AsString());

			// Indexers are instance members, so without a source there is nothing to read.
			if (source == null)
				return null;

			PropertyInfo compatible = null;
			PropertyInfo coercible = null;

			foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				ParameterInfo[] indexParams = prop.GetIndexParameters();
				if (indexParams.Length != 1)
					continue;

				Type paramType = indexParams[0].ParameterType;
				// When several indexers qualify, the last one in reflection order wins within each
				// group; an exact-compatible one always beats a coercible one.
				if (IsCompatibleWith(key, paramType))
					compatible = prop;
				else if (IsConvertibleTo(key, paramType))
					coercible = prop;
			}

			PropertyInfo target = compatible ?? coercible;

			if (target != null)
			{
				// The key is converted to the chosen indexer's parameter type before the read.
				object index = key.ToObject(target.GetIndexParameters()[0].ParameterType, null, culture: culture);

				return target.GetValue(source, new object[] { index });
			}

			return null;
		}

		/// <summary>
		/// Sets the member of the specified name, if any; otherwise it has no effect.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="source"></param>
		/// <param name="name"></param>
		/// <param name="value"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"/>
		/// <exception cref="System.ArgumentException"/>
		public static bool SetMember(Type type, object source, string name, ScriptValue value, CultureInfo culture = null)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException(SR.Err_PropertyOrFieldNameRequired, nameof(name));

			MemberAccessor accessor = GetMemberAccessor(type, name, source == null);

			// A read-only property falls through to the interface and indexer path instead of
			// failing at once.
			if (accessor.Kind == MemberKind.Property && accessor.Property.CanWrite)
			{
				object resultValue = value.ToObject(accessor.Property.PropertyType, null, culture: culture);

				if (accessor.Setter != null)
					accessor.Setter(source, resultValue);
				else
					accessor.Property.SetValue(source, resultValue);

				return true;
			}
			else if (accessor.Kind == MemberKind.Field)
			{
				object resultValue = value.ToObject(accessor.Field.FieldType, null, culture: culture);

				if (accessor.Setter != null)
					accessor.Setter(source, resultValue);
				else
					accessor.Field.SetValue(source, resultValue);

				return true;
			}
			else
			{
				// Interface-parent lookup (e.g. IList<T>.Count when the static type is List<T>),
				// preserving order: last-resort, dictionary-like lookup.
				if (type.IsInterface)
				{
					Type[] bases = type.GetInterfaces();
					for (int i = 0; i < bases.Length; i++)
					{
						if (SetMember(bases[i], source, name, value, culture))
							return true;
					}
				}

				if (source != null)
				{
					PropertyInfo indexer = GetStringIndexer(type);
					// The indexer must be writable, and the value is converted to the indexer's
					// property type.
					if (indexer != null && indexer.CanWrite)
					{
						indexer.SetValue(source, value.ToObject(indexer.PropertyType, null, culture: culture), new object[] { name });
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Sets the indexed property of the specified name, if any; otherwise it has no effect.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="source"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException"/>
		public static bool SetIndexedProperty(Type type, object source, ScriptValue key, ScriptValue value, CultureInfo culture = null)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			if (key.IsString())
				return SetMember(type, source, key.AsString(), value, culture);

			if (source == null)
				return false;

			PropertyInfo compatible = null;
			PropertyInfo coercible = null;

			foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				// Only writable indexers are considered, unlike the read path.
				if (!prop.CanWrite)
					continue;

				ParameterInfo[] indexParams = prop.GetIndexParameters();
				if (indexParams.Length != 1)
					continue;

				Type paramType = indexParams[0].ParameterType;
				if (IsCompatibleWith(key, paramType))
					compatible = prop;
				else if (IsConvertibleTo(key, paramType))
					coercible = prop;
			}

			PropertyInfo target = compatible ?? coercible;

			if (target != null)
			{
				target.SetValue(source, value.ToObject(target.PropertyType, null, culture: culture), new object[] { key.ToObject(target.GetIndexParameters()[0].ParameterType, null, culture: culture) });
				return true;
			}

			return false;
		}

		private static bool IsIntegerLike(Type targetType)
		{
			// ulong is left out of this list on purpose and handled as float-like, so a script
			// integer is not treated as an exact match for ulong.
			return targetType == typeof(byte) ||
				targetType == typeof(sbyte) ||
				targetType == typeof(short) ||
				targetType == typeof(ushort) ||
				targetType == typeof(uint) ||
				targetType == typeof(int) ||
				targetType == typeof(long);
		}

		private static bool IsFloatLike(Type targetType)
		{
			return targetType == typeof(ulong) ||
				targetType == typeof(float) ||
				targetType == typeof(double) ||
				targetType == typeof(decimal);
		}

		/// <summary>
		/// Gets a value indicating whether the specified script value matches the target type
		/// without coercion.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="targetType">Type of the target.</param>
		/// <returns><c>true</c> if it is compatible; otherwise, <c>false</c>.</returns>
		public static bool IsCompatibleWith(ScriptValue value, Type targetType)
		{
			if (value.IsNoneOrNil())
			{
				// Nil fits any reference type or Nullable<T>, but no plain value type.
				return targetType.IsClass || targetType.IsInterface || Nullable.GetUnderlyingType(targetType) != null;
			}

			if (value.IsBool() && targetType == typeof(bool)) return true;

			// Every script value converts to a .NET object as it is.
			if (targetType == typeof(object)) return true;

			// Script integer: int and long match exactly; narrower integer types are only
			// coercions (IsConvertibleTo), so they never win over these.
			if (value.ValueType == ScriptValueType.Integer && (targetType == typeof(int) || targetType == typeof(long))) return true;

			// Untyped script float: allow implicit widening to any native numeric type.
			if (value.ValueType == ScriptValueType.Float && IsFloatLike(targetType)) return true;

			if (value.ValueType == ScriptValueType.String && targetType == typeof(string)) return true;

			// Userdata matches when its runtime type is assignable to the target; a null payload
			// throws here.
			if (value.IsUserData() && targetType.IsAssignableFrom(value.AsUserData().GetType()))
				return true;

			if (value.IsFunction() && IsDelegateType(targetType))
				return true;

			return false;
		}

		internal static bool IsDelegateType(Type targetType)
		{
			// The abstract Delegate and MulticastDelegate types are excluded because no concrete
			// signature can be built for them.
			return typeof(Delegate).IsAssignableFrom(targetType) &&
				targetType != typeof(Delegate) &&
				targetType != typeof(MulticastDelegate);
		}

		/// <summary>
		/// Gets a value indicating whether the specified script value can be converted
		/// (possibly by coercion) to the target type.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="targetType">Type of the target.</param>
		/// <returns><c>true</c> if it is convertible; otherwise, <c>false</c>.</returns>
		public static bool IsConvertibleTo(ScriptValue value, Type targetType)
		{
			bool isIntegerLike = IsIntegerLike(targetType);
			bool isFloatLike = IsFloatLike(targetType);

			if (value.IsNoneOrNil())
			{
				return targetType.IsClass || targetType.IsInterface || Nullable.GetUnderlyingType(targetType) != null;
			}

			// Numbers and booleans coerce freely between bool, numeric and string targets; strings
			// convert only to string.
			if (value.IsBool() && (targetType == typeof(bool) || isFloatLike || isIntegerLike || targetType == typeof(string)))
				return true;

			if (value.ValueType == ScriptValueType.Integer && (targetType == typeof(bool) || isFloatLike || isIntegerLike || targetType == typeof(string)))
				return true;

			if (value.ValueType == ScriptValueType.Float && (targetType == typeof(bool) || isFloatLike || isIntegerLike || targetType == typeof(string)))
				return true;

			// Strings also convert to enums, which cross to scripts as their names.
			if (value.ValueType == ScriptValueType.String && (targetType == typeof(string) || targetType.IsEnum))
				return true;

			if (value.IsUserData() && targetType.IsAssignableFrom(value.AsUserData().GetType()))
				return true;

			return false;
		}

		/// <summary>
		/// Determines whether <paramref name="type"/> is a tuple type — any
		/// <see cref="ValueTuple{T1, …, T8}"/> or <see cref="Tuple{T1, …, T8}"/>
		/// instantiation — including the nested-rest forms produced by tuples of
		/// arity greater than 7.
		/// </summary>
		public static bool IsTupleType(Type type)
		{
			if (type == null || !type.IsGenericType)
				return false;

			Type def = type.GetGenericTypeDefinition();

			return def == typeof(ValueTuple<>)
				|| def == typeof(ValueTuple<,>)
				|| def == typeof(ValueTuple<,,>)
				|| def == typeof(ValueTuple<,,,>)
				|| def == typeof(ValueTuple<,,,,>)
				|| def == typeof(ValueTuple<,,,,,>)
				|| def == typeof(ValueTuple<,,,,,,>)
				|| def == typeof(ValueTuple<,,,,,,,>)
				|| def == typeof(Tuple<>)
				|| def == typeof(Tuple<,>)
				|| def == typeof(Tuple<,,>)
				|| def == typeof(Tuple<,,,>)
				|| def == typeof(Tuple<,,,,>)
				|| def == typeof(Tuple<,,,,,>)
				|| def == typeof(Tuple<,,,,,,>)
				|| def == typeof(Tuple<,,,,,,,>);
		}

		/// <summary>
		/// Flattens a tuple instance (of arbitrary arity, possibly nested beyond 7
		/// elements) into its ordered item values.
		/// </summary>
		/// <param name="tuple">The tuple instance. Must not be <c>null</c>.</param>
		/// <param name="tupleType">The concrete tuple type of <paramref name="tuple"/>.</param>
		public static object[] FlattenTuple(object tuple, Type tupleType)
		{
			var values = new List<object>();
			FlattenTupleInto(tuple, tupleType, values);
			return values.ToArray();
		}

		private static void FlattenTupleInto(object tuple, Type tupleType, List<object> values)
		{
			// ValueTuple (a struct) exposes Item1..ItemN as fields;
			// Tuple (a class) exposes them as properties.
			bool isValueType = tupleType.IsValueType;
			Type[] typeArgs = tupleType.GetGenericArguments();

			// The last type parameter is Rest when it is itself a tuple (8-arity and
			// above); otherwise every parameter is an actual item.
			int inlineCount = typeArgs.Length == 8 ? 7 : typeArgs.Length;

			for (int i = 1; i <= inlineCount; i++)
			{
				string itemName = "Item" + i;
				// ValueTuple items are fields and Tuple items are properties, so the lookup kind
				// follows IsValueType.
				values.Add(isValueType ? tupleType.GetField(itemName).GetValue(tuple) : tupleType.GetProperty(itemName).GetValue(tuple));
			}

			if (typeArgs.Length == 8)
			{
				Type restType = typeArgs[7];
				object rest = isValueType ? tupleType.GetField("Rest").GetValue(tuple) : tupleType.GetProperty("Rest").GetValue(tuple);

				// A Rest that is a tuple is flattened recursively; for example, 10 items become 7
				// inline items plus a Rest tuple of 3.
				if (IsTupleType(restType))
					FlattenTupleInto(rest, restType, values);
				else
					values.Add(rest);
			}
		}

		/// <summary>
		/// Determines whether the specified object is a valid script value.
		/// </summary>
		/// <param name="obj">The object to analyze.</param>
		/// <returns>
		///   <c>true</c> if the specified object is script value; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsScriptValue(object obj)
		{
			if (obj == null)
				return true;

			// Enums count as script values, while char and other structs do not.
			if (obj is bool)
				return true;

			if (obj is byte || obj is sbyte || obj is short || obj is ushort ||
				obj is uint || obj is int || obj is long)
				return true;

			if (obj is ulong || obj is float || obj is double || obj is decimal)
				return true;

			if (obj is string || obj is Enum)
				return true;

			return false;
		}

		// Cheap fingerprint of a script value list, used as a shape guard for the
		// overload-resolution cache. We cache only by exact ValueType plus, for
		// userdata, the exact concrete runtime type. Other values are still resolved
		// through the slow path, since they may require convertibility/coercion.
		private sealed class OverloadCacheEntry
		{
			public ScriptValueType[] ArgKinds;
			public Type[] UserDataTypes; // only meaningful for UserData args
			public MethodInfo Method;
		}

		// Cache: methods array (one chosen-name group) -> last chosen overload, gated
		// by argument shape. Shared across threads; ConcurrentDictionary is thread-safe.
		private static readonly ConcurrentDictionary<MethodInfo[], OverloadCacheEntry> _overloadCache
			= new ConcurrentDictionary<MethodInfo[], OverloadCacheEntry>();

		private static bool ShapeMatches(OverloadCacheEntry entry, ScriptValue[] args)
		{
			// The shape guard compares arity, each arg's ValueType, and for userdata the exact
			// runtime type; a subclass instance is a miss even if the cached overload would accept
			// it.
			if (entry.ArgKinds.Length != args.Length)
				return false;

			for (int i = 0; i < args.Length; i++)
			{
				var arg = args[i];

				if (entry.ArgKinds[i] != arg.ValueType)
					return false;

				if (arg.IsUserData())
				{
					// A null userdata payload gives a null type, which matches only an entry that
					// also recorded null.
					Type runtimeType = arg.AsUserData()?.GetType();

					if (entry.UserDataTypes[i] != runtimeType)
						return false;
				}
			}

			return true;
		}

		private static bool TryGetCachedOverload(
			MethodInfo[] methods,
			ScriptValue[] args,
			IScript script,
			CultureInfo culture,
			out MethodInfo method,
			out object[] callParams)
		{
			method = null;
			callParams = null;

			OverloadCacheEntry entry;
			if (!_overloadCache.TryGetValue(methods, out entry))
				return false;

			if (!ShapeMatches(entry, args))
				return false;

			// Shape matches; validate against the cached overload (defaults could
			// make a different parameter list legal, so we still re-run checking).
			OverloadCandidate candidate = TryBuildMethodParams(entry.Method, args, script, culture);

			if (!candidate.Success)
				return false;

			method = entry.Method;
			callParams = candidate.Params;
			return true;
		}

		private static void CacheOverload(MethodInfo[] methods, ScriptValue[] args, MethodInfo chosen)
		{
			var kinds = new ScriptValueType[args.Length];
			var userdataTypes = new Type[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				kinds[i] = args[i].ValueType;

				if (args[i].IsUserData())
					userdataTypes[i] = args[i].AsUserData()?.GetType();
			}

			// The last writer wins: concurrent callers may overwrite each other's entry, and each
			// entry describes one arg shape only.
			_overloadCache[methods] = new OverloadCacheEntry { ArgKinds = kinds, UserDataTypes = userdataTypes, Method = chosen };
		}

		// Builds the native call-parameter array for a single overload candidate.
		// Mutates nothing; returns Failed if the overload cannot accept the args.
		private static OverloadCandidate TryBuildMethodParams(
			System.Reflection.MethodBase method,
			ScriptValue[] args,
			IScript script,
			CultureInfo culture)
		{
			ParameterInfo[] ps = method.GetParameters();

			object[] parms = new object[ps.Length];
			int paramsUsed = 0; // how many of the script args this overload actually consumes
			int convertibleCount = 0;

			// Allow fewer native parameters than script args (e.g. an instance method
			// bound as a function still gets `self` as a leading script arg). Any
			// extra script args beyond paramsUsed are simply ignored.
			for (int p = 0, len = ps.Length; p < len; p++)
			{
				ParameterInfo param = ps[p];

				// Script args beyond the parameter count are never read, so an overload can
				// succeed while consuming fewer args than were passed; ParamsUsed records how many
				// it consumed.
				if (p < args.Length)
				{
					ScriptValue arg = args[p];

					// An exact-compatible arg does not count as a coercion; a merely convertible
					// arg raises ConvertibleCount, which ranks this overload lower.
					if (!IsCompatibleWith(arg, param.ParameterType))
					{
						if (IsConvertibleTo(arg, param.ParameterType))
						{
							convertibleCount++;
						}
						else
						{
							return OverloadCandidate.Failed;
						}
					}

					parms[p] = ConvertArgument(script, arg, param.ParameterType, culture);
					// A value that does not convert (e.g. 300 for a byte) rules the overload out.
					if (parms[p] == null && !arg.IsNoneOrNil())
						return OverloadCandidate.Failed;
					paramsUsed++;
				}
				else if (param.HasDefaultValue)
				{
					parms[p] = param.DefaultValue;
				}
				else
				{
					return OverloadCandidate.Failed; // missing required arg
				}
			}

			return new OverloadCandidate(parms, paramsUsed, convertibleCount);
		}

		// Exact-shape match: an overload whose parameter list can consume all of
		// `args` with no extra (defaulted) parameters. Used for instance-method
		// self-stripping: only strip the leading UserData when SOME overload
		// accepts the full arg list. This distinguishes `area(self)` (rectangle
		// has `area(self)` with 1 param and expects the strip) from
		// `WhiteColor:Interpolate(this, red, 0.5)` where Interpolate is
		// `static Interpolate(this, startColor, endColor, value)` — 4 params,
		// and stripping `this` would leave 3 args for a 4-param overload.
		private static bool HasFullMatch(
			MethodInfo[] methods,
			ScriptValue[] args,
			IScript script,
			CultureInfo culture)
		{
			for (int i = 0; i < methods.Length; i++)
			{
				OverloadCandidate candidate = TryBuildMethodParams(methods[i], args, script, culture);

				// A full match needs every arg consumed; an overload that only succeeds by
				// ignoring extra args does not count.
				if (candidate.Success && candidate.ParamsUsed == args.Length)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Outcome of evaluating one overload against the supplied args.
		/// </summary>
		private readonly struct OverloadCandidate
		{
			public OverloadCandidate(object[] parameters, int paramsUsed, int convertibleCount)
			{
				Params = parameters;
				ParamsUsed = paramsUsed;
				ConvertibleCount = convertibleCount;
			}

			/// <summary>
			/// Materialised native call parameters, or <c>null</c> when the overload
			/// is not invokable with the given arguments.
			/// </summary>
			public object[] Params { get; }

			/// <summary>
			/// How many leading script args this overload actually consumed.
			/// </summary>
			public int ParamsUsed { get; }

			/// <summary>
			/// Number of arguments that required a coercion (worse than an exact
			/// type match); used when choosing between overloads.
			/// </summary>
			public int ConvertibleCount { get; }

			/// <summary>
			/// <c>true</c> when <see cref="Params"/> is usable.
			/// </summary>
			public bool Success => Params != null;

			/// <summary>
			/// The default struct has null Params, so Success is false.
			/// </summary>
			public static readonly OverloadCandidate Failed = default;
		}

		/// <summary>
		/// Invokes a .NET method group or delegate with the given script arguments.
		/// For method groups with several overloads, a candidate replaces the
		/// current choice when it consumes more script arguments, or as many with
		/// fewer coerced arguments, than the best seen so far.
		/// </summary>
		/// <returns><c>true</c> if an invocable overload was found and invoked; otherwise, <c>false</c>.</returns>
		public static bool InvokeObject(IScript script, object obj, ScriptValue[] args, out bool hasResult, out object result, CultureInfo culture)
		{
			result = null;
			hasResult = false;

			if (obj == null)
				return false;

			// A null args array is treated as zero arguments.
			args = args ?? new ScriptValue[0];

			MethodInfo method = null;
			object[] callParams = null;
			object instance = null;

			if (obj is DotnetMethod)
			{
				var dotnetMethod = obj as DotnetMethod;
				instance = dotnetMethod.Source;

				ScriptValue[] effectiveArgs = args;

				// An instance method called with its receiver as the first script
				// argument (e.g. `obj:Method(...)`) repeats the receiver in the
				// args list.
				//
				// Strip it ONLY when some overload *fully* accepts the shifted
				// args (params consumed = args.Length - 1, no missing args via
				// default values). This keeps instance methods such as
				// `circle:circleFrom2D(other)` (args.Length = 2, params = 1)
				// working while leaving statics bound to a userdata receiver
				// alone (e.g. `WhiteColor:Interpolate(this, red, 0.5)` —
				// Interpolate has params = (this, start, end, value) = 4, and
				// stripping would leave only 3 for it).
				if (args.Length > 0 && args[0].IsUserData() && args[0].AsUserData() == dotnetMethod.Source)
				{
					ScriptValue[] shifted = new ScriptValue[args.Length - 1];
					System.Array.Copy(args, 1, shifted, 0, shifted.Length);

					// Strip only when some overload accepts exactly the shifted args with nothing
					// filled from defaults; otherwise statics that take the receiver explicitly
					// would lose an argument.
					if (HasFullMatch(dotnetMethod.Methods, shifted, script, culture))
						effectiveArgs = shifted;
				}

				// A single overload skips the overload cache; a failed build leaves the method
				// null and the call returns false.
				if (dotnetMethod.Methods.Length == 1)
				{
					MethodInfo only = dotnetMethod.Methods[0];
					OverloadCandidate candidate = TryBuildMethodParams(only, effectiveArgs, script, culture);
					callParams = candidate.Params;
					method = candidate.Success ? only : null;
				}
				else if (!TryGetCachedOverload(dotnetMethod.Methods, effectiveArgs, script, culture, out method, out callParams))
				{
					int bestConvertible = int.MaxValue;
					int bestParamsUsed = 0;
					for (int i = 0; i < dotnetMethod.Methods.Length; i++)
					{
						MethodInfo candidate = dotnetMethod.Methods[i];
						OverloadCandidate built = TryBuildMethodParams(candidate, effectiveArgs, script, culture);

						if (!built.Success)
							continue;

						// A candidate replaces the current best when it consumes more script args,
						// or as many with fewer coercions.
						if (built.ParamsUsed > bestParamsUsed || (built.ParamsUsed == bestParamsUsed && built.ConvertibleCount < bestConvertible))
						{
							method = candidate;
							callParams = built.Params;
							bestConvertible = built.ConvertibleCount;
							bestParamsUsed = built.ParamsUsed;
						}
					}

					// Only a successful resolution is cached, and it replaces any earlier entry
					// for this method group.
					if (method != null)
						CacheOverload(dotnetMethod.Methods, effectiveArgs, method);
				}
			}
			else if (obj is MulticastDelegate)
			{
				// Delegates (including script functions wrapped as delegates)
				// invoke a single method bound to their target.
				var del = obj as MulticastDelegate;
				method = del.GetMethodInfo();
				OverloadCandidate candidate = TryBuildMethodParams(method, args, script, culture);
				callParams = candidate.Params;
				instance = del.Target;
			}

			// A delegate whose parameters cannot be built gives null callParams, so the call
			// returns false instead of invoking.
			if (method == null || callParams == null)
				return false;

			// For void methods Invoke still returns null; hasResult tells callers that null means
			// no result, not a null value.
			hasResult = method.ReturnType != typeof(void);
			result = method.Invoke(instance, callParams);
			return true;
		}

		/// <summary>
		/// Resolves the parameters for an object construction call.
		/// </summary>
		/// <param name="ctors">The type constructors.</param>
		/// <param name="args">The script function arguments.</param>
		/// <param name="script">The script.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>
		/// The chosen constructor and its native arguments; both are <c>null</c> when no suitable constructor was found.
		/// </returns>
		public static (ConstructorInfo ctor, object[] parm) ResolveBestConstructor(ConstructorInfo[] ctors, ScriptValue[] args, IScript script, CultureInfo culture)
		{
			ConstructorInfo bestCtor = null;
			object[] bestParams = null;
			int bestConvertible = int.MaxValue;
			int bestParamsUsed = 0;

			for (int i = 0; i < ctors.Length; i++)
			{
				ConstructorInfo candidate = ctors[i];
				OverloadCandidate built = TryBuildMethodParams(candidate, args, script, culture);

				if (!built.Success)
					continue;

				// Same replacement rule as method overloads: more consumed args, or as many with
				// fewer coercions, wins.
				if (built.ParamsUsed > bestParamsUsed || (built.ParamsUsed == bestParamsUsed && built.ConvertibleCount < bestConvertible))
				{
					bestCtor = candidate;
					bestParams = built.Params;
					bestConvertible = built.ConvertibleCount;
					bestParamsUsed = built.ParamsUsed;
				}
			}

			return (bestCtor, bestParams);
		}

		/// <summary>
		/// Converts an argument from a ScriptValue to a native type.
		/// </summary>
		/// <param name="script">The script.</param>
		/// <param name="arg">The argument to convert.</param>
		/// <param name="targetType">The native target type.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>
		/// The converted native argument.
		/// </returns>
		public static object ConvertArgument(IScript script, ScriptValue arg, Type targetType, CultureInfo culture)
		{
			if (arg.IsFunction() && IsDelegateType(targetType))
			{
				return CreateScriptDelegate(script, arg, targetType, culture);
			}

			return arg.ToObject(targetType, null, culture: culture);
		}

		/// <summary>
		/// Creates a delegate wrapping a script function.
		/// </summary>
		/// <param name="script">The script.</param>
		/// <param name="func">The script function value.</param>
		/// <param name="delegateType">The type of the delegate.</param>
		/// <param name="culture">The culture.</param>
		/// <returns>
		/// A delegate.
		/// </returns>
		public static Delegate CreateScriptDelegate(IScript script, ScriptValue func, Type delegateType, CultureInfo culture)
		{
			// Delegate types are called through their Invoke method, whose signature gives the
			// wrapper's parameters and return type.
			MethodInfo invokeMethod = delegateType.GetMethod("Invoke");
			ParameterInfo[] delegateParameters = invokeMethod.GetParameters();

			// Build the wrapper as an expression tree: the body allocates an object[]
			// for the delegate's actual arguments and hands it to InvokeScriptFunction
			// together with the script, the script function, the delegate's
			// declared return type, and the caller's culture. The return type and
			// culture are burned into the lambda as constants so the wrapper needs
			// no per-call ParameterInfo lookups or closure captures.
			ParameterExpression[] delegateParams = new ParameterExpression[delegateParameters.Length];
			Expression[] argConversions = new Expression[delegateParameters.Length];

			for (int i = 0; i < delegateParameters.Length; i++)
			{
				delegateParams[i] = Expression.Parameter(delegateParameters[i].ParameterType, delegateParameters[i].Name);
				// Each argument is boxed into the object[] passed to the script.
				argConversions[i] = Expression.Convert(delegateParams[i], typeof(object));
			}

			NewArrayExpression argsArray = Expression.NewArrayInit(typeof(object), argConversions);

			// The script and function are fixed as constants, so the delegate stays bound to this
			// script instance for as long as it lives.
			MethodCallExpression invokeCall = Expression.Call(_invokeScriptFunctionMethod, Expression.Constant(script, typeof(IScript)),
				Expression.Constant(func, typeof(ScriptValue)), argsArray,
				Expression.Constant(invokeMethod.ReturnType, typeof(Type)),
				Expression.Constant(culture, typeof(CultureInfo)));

			// Non-void results are cast to the declared return type; a wrong object type fails at
			// that cast.
			Expression returned = invokeMethod.ReturnType != typeof(void) ? Expression.Convert(invokeCall, invokeMethod.ReturnType) : invokeCall;

			LambdaExpression lambda = Expression.Lambda(delegateType, returned, delegateParams);

			return lambda.Compile();
		}

		private static object InvokeScriptFunction(IScript script, ScriptValue func, object[] args, Type returnType, CultureInfo culture)
		{
			bool returns = returnType != typeof(void);

			// The function is pushed first, then its arguments; Call pops both and leaves at most
			// one result.
			script.Push(func);

			for (int i = 0; i < args.Length; i++)
				script.PushObject(args[i]);

			script.Call(args.Length, returns ? 1 : 0);

			if (!returns)
				return null;

			// A result that cannot be converted becomes default(T) for value types and null
			// otherwise; the result slot is then popped to keep the stack balanced.
			object resultVal = script.ToObject(-1, returnType, returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
			script.Pop(1);

			return resultVal;
		}

		/// <summary>
		/// Creates an external function from a MethodInfo.
		/// </summary>
		public static ExternalFunction CreateExternalFunction(MethodInfo method, object target)
		{
			if (method == null)
				throw new ArgumentNullException(nameof(method));

			try
			{
				if (method.IsStatic)
				{
					// Static method - create delegate directly
					return (ExternalFunction)Delegate.CreateDelegate(typeof(ExternalFunction), method);
				}
				else
				{
					// Instance method - create delegate with target
					return (ExternalFunction)Delegate.CreateDelegate(typeof(ExternalFunction), target, method.Name, false, true);
				}
			}
			catch
			{
				// Any method that cannot bind to ExternalFunction is skipped by the meta
				// extractors instead of causing an error.
				return null;
			}
		}

		/// <summary>
		/// Extracts meta events from a metatable type.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="source"></param>
		public static Dictionary<string, ExternalFunction> ExtractMetaEvents(Type type, object source)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			var result = new Dictionary<string, ExternalFunction>();

			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

			foreach (var method in methods)
			{
				var attr = method.GetCustomAttribute<MetaEventAttribute>();
				if (attr != null)
				{
					var externalFunc = CreateExternalFunction(method, source);
					if (externalFunc != null)
					{
						// Duplicate event names overwrite each other, so the last method in
						// reflection order wins.
						result[attr.MetaEvent] = externalFunc;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Extracts meta functions from a metatable type.
		/// </summary>
		public static Dictionary<string, ExternalFunction> ExtractMetaFunctions(Type type, object source)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			var result = new Dictionary<string, ExternalFunction>();

			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

			foreach (var method in methods)
			{
				var attr = method.GetCustomAttribute<MetaFunctionAttribute>();
				if (attr != null)
				{
					var externalFunc = CreateExternalFunction(method, source);
					if (externalFunc != null)
					{
						result[attr.Name] = externalFunc;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Extracts meta properties from a metatable type.
		/// </summary>
		public static void ExtractMetaProperties(Type type, object source,
			out Dictionary<string, ExternalFunction> getters,
			out Dictionary<string, ExternalFunction> setters)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			getters = new Dictionary<string, ExternalFunction>();
			setters = new Dictionary<string, ExternalFunction>();

			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

			foreach (var method in methods)
			{
				var attr = method.GetCustomAttribute<MetaPropertyAttribute>();
				if (attr != null)
				{
					var externalFunc = CreateExternalFunction(method, source);
					if (externalFunc != null)
					{
						// Any kind other than Get is stored as a setter.
						if (attr.Kind == MetaPropertyKind.Get)
							getters[attr.Name] = externalFunc;
						else
							setters[attr.Name] = externalFunc;
					}
				}
			}
		}

		/// <summary>
		/// Discovers the running type bound to a <see cref="TypedMetatable{T}"/> derivative.
		/// Returns <c>null</c> if the metatable type is not a typed metatable; the type's
		/// metamethods are then treated as plain (instance-less) with <c>self</c> supplied
		/// as a regular first argument.
		/// </summary>
		public static Type FindTypedMetatableTarget(Type metatableType)
		{
			if (metatableType == null)
				throw new ArgumentNullException(nameof(metatableType));

			Type current = metatableType;

			while (current != null)
			{
				// The base chain is walked so that subclasses of a typed metatable still report
				// its type argument.
				if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(TypedMetatable<>))
					return current.GetGenericArguments()[0];

				current = current.BaseType;
			}

			return null;
		}

		/// <summary>
		/// Finds all MetaTableInit methods on a metatable type.
		/// </summary>
		public static IEnumerable<ExternalFunction> GetMetatableInitializers(Type type, object source)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

			foreach (var method in methods)
			{
				var attr = method.GetCustomAttribute<MetaTableInitAttribute>();

				if (attr != null)
				{
					var externalFunc = CreateExternalFunction(method, source);
					if (externalFunc != null)
					{
						// Lazily enumerated: reflection and binding run only when the sequence is
						// iterated.
						yield return externalFunc;
					}
				}
			}
		}

		// Captured once and reused for every nested-call delegate.
		private static readonly MethodInfo _invokeScriptFunctionMethod
			= typeof(DotnetHelpers).GetMethod(nameof(InvokeScriptFunction), BindingFlags.NonPublic | BindingFlags.Static);

		/// <summary>
		/// The accessor kind.
		/// </summary>
		private enum MemberKind
		{
			None,
			Property,
			Field,
			Methods
		}

		// Both `GetMember` and `SetMember` use three case-insensitive lookups
		// (property → field → methods) plus an optional string indexer. The
		// reflection result is independent of the value being accessed (only the
		// target type + name), so we cache an accessor per (type, name, staticOnly)
		// tuple. The cache stores `NotFound` for "no such member", which is still a
		// valid result (avoids re-probing reflection on every miss from a hot loop).
		private sealed class MemberAccessor
		{
			public static readonly MemberAccessor NotFound = new MemberAccessor { Kind = MemberKind.None };

			public MemberKind Kind { get; private set; }

			/// <summary>
			/// The resolved property, when the name resolved to a property.
			/// </summary>
			public PropertyInfo Property { get; private set; }

			/// <summary>
			/// The resolved field, when the name resolved to a field.
			/// </summary>
			public FieldInfo Field { get; private set; }

			/// <summary>
			/// The resolved methods, when the name resolved to overload set.
			/// </summary>
			public MethodInfo[] Methods { get; private set; }

			/// <summary>
			/// A precomputed getter for property/field, or <c>null</c> when the
			/// member couldn't be compiled (it then falls back to reflection).
			/// </summary>
			public Func<object, object> Getter { get; private set; }

			/// <summary>
			/// A precomputed setter for property/field, or <c>null</c>.
			/// </summary>
			public Action<object, object> Setter { get; private set; }

			public static MemberAccessor ForProperty(PropertyInfo prop) =>
				new MemberAccessor
				{
					Kind = MemberKind.Property,
					Property = prop,
					Getter = CompilePropertyGetter(prop),
					Setter = CompilePropertySetter(prop),
				};

			public static MemberAccessor ForField(FieldInfo field) =>
				new MemberAccessor
				{
					Kind = MemberKind.Field,
					Field = field,
					Getter = CompileFieldGetter(field),
					Setter = CompileFieldSetter(field),
				};

			public static MemberAccessor ForMethods(MethodInfo[] methods) =>
				new MemberAccessor
				{
					Kind = MemberKind.Methods,
					Methods = methods,
				};
		}
	}
}

/*
 * Lets scripts use a .NET Type as a value. Indexing and assigning reach static members (the
 * instance passed is null), calling the value constructs an instance from the script arguments,
 * and tostring gives the full type name.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using YScript;
using YScript.Libraries;

namespace YScript.Dotnet
{
	[MetaTable]
	public class DotnetTypeRef
	{
		public Type Type { get; set; }

		[MetaEvent("__index")]
		public int Index(IScript script)
		{
			var dt = (DotnetTypeRef)script.CheckObject(1, GetType().FullName);
			var index = script.CheckAny(2).Get(2);

			// Only string keys name members; any other key yields nil.
			if (!index.IsString())
			{
				script.PushNil();
				return 1;
			}

			var value = DotnetHelpers.GetMember(dt.Type, null, index.AsString());
			script.PushObject(value);

			return 1;
		}

		[MetaEvent("__newindex")]
		public int NewIndex(IScript script)
		{
			var dt = (DotnetTypeRef)script.CheckObject(1, GetType().FullName);
			var index = script.CheckString(2);
			var value = script.CheckAny(3).Get(3);

			DotnetHelpers.SetMember(dt.Type, null, index, value, script.Culture);
			return 0;
		}

		[MetaEvent("__call")]
		public int Call(IScript script)
		{
			var dt = (DotnetTypeRef)script.CheckObject(1, GetType().FullName);

			// Slot 1 is the type reference itself, so arguments run from slot 2 to Top, and there
			// are Top-1 of them.
			var argCount = script.Top() - 1;
			var args = new ScriptValue[argCount];
			for (int i = 0; i < argCount; i++)
				args[i] = script.Get(i + 2);

			return DotnetLibrary.ConstructInstance(script, dt.Type, args);
		}

		[MetaEvent("__tostring")]
		public int ToStringMeta(IScript script)
		{
			var dt = (DotnetTypeRef)script.CheckObject(1, GetType().FullName);
			script.PushString(dt.Type.FullName);
			return 1;
		}
	}
}

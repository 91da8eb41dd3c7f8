/*
 * Marks a class or struct for metatable binding, optionally naming a metatable type.
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
	public sealed class MetaTableAttribute : Attribute
	{
		public MetaTableAttribute(Type metaTableType = null)
		{
			MetaTableType = metaTableType;
		}

		public Type MetaTableType { get; private set; }

	}
}

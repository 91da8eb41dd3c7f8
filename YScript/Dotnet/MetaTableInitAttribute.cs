/*
 * Marks the method run to initialise a metatable.
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class MetaTableInitAttribute : Attribute
	{
		public MetaTableInitAttribute()
		{
		}
	}
}

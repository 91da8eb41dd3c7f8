/*
 * Marks a method as a named script property, with Kind choosing getter or setter.
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class MetaPropertyAttribute : Attribute
	{
		public MetaPropertyAttribute(string name, MetaPropertyKind kind)
		{
			Name = name;
			Kind = kind;
		}

		public string Name { get; private set; }
		public MetaPropertyKind Kind { get; private set; }
	}
}

/*
 * Marks a method as a script-callable function under the given name.
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class MetaFunctionAttribute : Attribute
	{
		public MetaFunctionAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}

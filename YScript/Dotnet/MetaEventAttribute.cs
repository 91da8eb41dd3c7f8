/*
 * Marks a method as the handler for the named metaevent, such as "__index".
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class MetaEventAttribute : Attribute
	{
		public MetaEventAttribute(string metaEvent)
		{
			MetaEvent = metaEvent;
		}

		public string MetaEvent { get; private set; }
	}
}

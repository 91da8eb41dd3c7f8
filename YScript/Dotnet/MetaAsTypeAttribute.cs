/*
 * Attribute holding a required, non-null Type for a class or struct, inherited by subclasses.
 */
using System;

namespace YScript.Dotnet
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
	public sealed class MetaAsTypeAttribute : Attribute
	{
		public MetaAsTypeAttribute(Type asType)
		{
			if (asType == null)
				throw new ArgumentNullException(nameof(asType), "Type is required.");

			this.AsType = asType;
		}

		public Type AsType { get; private set; }
	}
}

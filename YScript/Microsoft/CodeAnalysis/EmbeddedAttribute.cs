namespace Microsoft.CodeAnalysis
{
    /// <summary>
	/// Indicates that code that was not originally written for the project it is being
	/// compiled into.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute
	{
	}
}

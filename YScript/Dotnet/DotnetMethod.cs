using System.Reflection;
using YScript;

namespace YScript.Dotnet
{
	[MetaTable]
	public class DotnetMethod
	{
		public object Source { get; set; }
		public MethodInfo[] Methods { get; set; }
		
		[MetaEvent("__call")]
		public int Call(IScript script)
		{
			// The check only rejects calls whose first argument is not this userdata type before
			// dispatching.
			script.CheckObject(1, GetType().FullName);
			return DynamicMetatable.DefaultMetaCall(script);
		}
	}
}

/*
 * Base for typed metatables; Self casts the userdata in argument 1 to T.
 */
namespace YScript.Dotnet
{
	public abstract class TypedMetatable<T> : DynamicMetatable
	{
		protected T Self(IScript script)
		{
			return (T)script.CheckType(1, ScriptValueType.UserData).ToUserData(1);
		}
	}
}

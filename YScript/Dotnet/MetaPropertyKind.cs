/*
 * Tells get access from set access for a meta property.
 */
namespace YScript.Dotnet
{
    public enum MetaPropertyKind
    {
        Get,
        Set
    }
}

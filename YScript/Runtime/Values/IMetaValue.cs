/*
 * Value that carries a settable metatable Table.
 */
namespace YScript.Runtime.Values
{
    public interface IMetaValue
    {
        Table Metatable { get; set; }
    }
}

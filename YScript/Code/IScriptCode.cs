/*
 * Gives access to the owning script and builds SyntaxError values from a message, nearby text, a
 * source and an optional position.
 */
namespace YScript.Code
{
    public interface IScriptCode
    {
        IScript Script { get; }
        SyntaxError MakeSyntaxError(string message, string near, string source, Position? position);
    }
}

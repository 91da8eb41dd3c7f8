/*
 * Signature for host functions callable from scripts: each takes the script and returns an int.
 */
namespace YScript
{
    public delegate int ExternalFunction(IScript script);
}

/*
 * Selects the standard or the error output stream for the host's write calls.
 */
namespace YScript.Hosting
{
    public enum HostOutput
    {
        Standard,
        Error,
    }
}

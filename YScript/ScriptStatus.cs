/*
 * Status codes in which every error shares the 0x10 bit: Error is 0x10, ErrorRuntime is 0x11 and
 * ErrorFile is 0x14.
 */
namespace YScript
{
    public enum ScriptStatus
    {
        Ok = 0,
        Yield = 1,
        Destroyed = 2,
        Error = Ok | 0x10,
        ErrorRuntime = Error | 1,
        ErrorSyntax = Error | 2,
        ErrorDotnet = Error | 3,
        ErrorFile = Error | 4,
    }
}

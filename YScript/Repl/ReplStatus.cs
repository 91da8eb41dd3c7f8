/*
 * Outcomes of a Repl step, including IncompletedLine and Exit as well as Success and Error.
 */
namespace YScript.Repl
{
    public enum ReplStatus
    {
        Success,
        Error,
        Exit,
        NothingToExecute,
        IncompletedLine
    }
}

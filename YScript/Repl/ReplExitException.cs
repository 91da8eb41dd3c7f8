using System;

namespace YScript.Repl
{
    /// <summary>
    /// Represents a REPL exit exception.
    /// </summary>
    public class ReplExitException
        : Exception
    {
        /// <summary>
        /// Initializes this instance with a specified exit reason.
        /// </summary>
        /// <param name="message">The message for this exception.</param>
        public ReplExitException(string message)
            : base(message)
        { }
    }
}

using System;
using YScript.Code;

namespace YScript
{
    /// <summary>
    /// Base class for exceptions returned by execution and file processing in host.
    /// Types of errors are: <see cref="RuntimeError"/>,  <see cref="FileError"/> and <see cref="SyntaxError"/>.
    /// </summary>
    public abstract class ScriptError : Exception
    {
        /// <summary>
        /// Error message from error making.
        /// </summary>
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Creates a new instance of a <see cref="ScriptError"/>.
        /// </summary>
        /// <param name="message">Message of this error.</param>
        protected ScriptError(string message) : base(message) { ErrorMessage = message; }
    }

    /// <summary>
    /// Represents an error loading/writing external files.
    /// </summary>
    public class FileError : ScriptError
    {
        /// <summary>
        /// Name of file which error is occurred.
        /// </summary>
        public string Filename { get; }

        /// <summary>
        /// Creates a new instance of a <see cref="FileError"/>.
        /// </summary>
        /// <param name="message">Message of this error.</param>
        /// <param name="filename">Name of file which error is occurred.</param>
        public FileError(string message, string filename) : base(message)
        {
            Filename = filename;
        }
    }

    /// <summary>
    /// Represents a low-level execution error such as casting a timer to a string, etc.
    /// </summary>
    public class RuntimeError : ScriptError
    {
        /// <summary>
        /// Script-level error object.
        /// </summary>
        public ScriptValue Error { get; private set; } = ScriptValue.None;

        /// <summary>
        /// Creates a new instance of a <see cref="RuntimeError"/>.
        /// </summary>
        /// <param name="message">Message of this error.</param>
        public RuntimeError(string message) : base(message) { }

        /// <summary>
        /// Creates a new instance of a <see cref="RuntimeError"/>.
        /// </summary>
        /// <param name="error">Script-level error object.</param>
        public RuntimeError(ScriptValue error) : base(error.AsString() ?? error.ToString())
        {
            // The message text falls back to the value's ToString when the value is not a string.
            Error = error;
        }
    }

    /// <summary>
    /// Represents a syntax error or a compilation error.
    /// </summary>
    public class SyntaxError : ScriptError
    {
        /// <summary>
        /// Position of token where the error is occurred, <c>null</c> if unknown.
        /// </summary>
        public Position? Position { get; }
        /// <summary>
        /// Script-level error object.
        /// </summary>
        public ScriptValue Error { get; private set; } = ScriptValue.None;

        /// <summary>
        /// Creates a new instance of a <see cref="SyntaxError"/>.
        /// </summary>
        /// <param name="message">Message of this error.</param>
        /// <param name="position">Position (line and column) of the error.</param>
        public SyntaxError(string message, Position? position = null) : base(message)
        {
            Position = position;
        }

        /// <summary>
        /// Creates a new instance of a <see cref="SyntaxError"/>.
        /// </summary>
        /// <param name="error">Script-level error object.</param>
        /// <param name="position">Position (line and column) of the error.</param>
        public SyntaxError(ScriptValue error, Position? position = null) :
            this(error.AsString() ?? error.ToString(), position)
        {
            // Message and position are set by the chained constructor; only the error value is
            // added here.
            Error = error;
        }
    }
}

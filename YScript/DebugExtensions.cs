using System;
using System.Diagnostics;
using YScript;

namespace YScript
{
    /// <summary>
    ///     Provides a common set of debug functions.
    /// </summary>
    public static class DebugExtensions
    {
        /// <summary>
        ///     Throws an assertion exception if the specified condition if false.
        ///     ONLY ACTIVE IN DEBUG BUILDS.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="condition">if set to <c>true</c> if the value is true.</param>
        /// <param name="message">The message to include with the assertion exception.</param>
        [DebuggerStepThrough]
        [Conditional("DEBUG")]
        public static void Assert(this object source, bool condition, string message = null)
        {
            // The whole method, and evaluation of its arguments, is removed from calls in builds
            // without DEBUG.
            if (condition)
            {
                return;
            }

            if (message != null)
            {
                throw new AssertException(message);
            }

            throw new AssertException();
        }

        /// <summary>
        ///     An exception which is thrown if an assertion fails.
        /// </summary>
        public class AssertException : Exception
        {
            /// <summary>
            ///     Initializes a new instance of the <see cref="AssertException" /> class.
            /// </summary>
            public AssertException()
            {
            }

            /// <summary>
            ///     Initializes a new instance of the <see cref="AssertException" /> class.
            /// </summary>
            /// <param name="message">The message.</param>
            public AssertException(string message) : base(message)
            {
            }
        }
    }
}

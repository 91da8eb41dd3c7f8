using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using YScript.Repl;

namespace YScript.Repl
{
    /// <summary>
    /// Provides a REPL (Read-Eval-Print-Loop) handling.
    /// REPL reads an user input and evaluates a script line, showing the script result.
    /// </summary>
    public class ScriptReplEngine
    {
        /// <summary>
        /// Represents a default first line prompt.
        /// </summary>
        public const string DefaultFirstLinePrompt = ">";

        /// <summary>
        /// Represents a default next line prompt.
        /// </summary>
        public const string DefaultNextLinePrompt = ">>";

        /// <summary>
        /// Gets or sets the script REPL name. The default is '=eval'.
        /// </summary>
        public string ReplScriptName { get; set; } = "=eval";
        /// <summary>
        /// Holds only inputs that loaded and ran without error, unlike History, which records every
        /// non-blank line entered.
        /// </summary>
        private readonly List<string> _session = new List<string>();

        /// <summary>
        /// Gets the script REPL history.
        /// </summary>
        protected List<string> History { get; } = new List<string>();

        /// <summary>
        /// Gets the current history position.
        /// </summary>
        public int CurrentHistory { get; protected set; } = -1;

        /// <summary>
        /// Gets or sets the history entries size.
        /// </summary>
        public int HistorySize { get; set; } = 100;

        /// <summary>
        /// Gets the current user input buffer.
        /// </summary>
        protected StringBuilder InputBuffer { get; } = new StringBuilder();

        /// <summary>
        /// Gets or sets the first line prompt.
        /// </summary>
        public string FirstLinePrompt { get; set; } = DefaultFirstLinePrompt;

        /// <summary>
        /// Gets or sets the next line prompt.
        /// </summary>
        public string NextLinePrompt { get; set; } = DefaultNextLinePrompt;

        /// <summary>
        /// Initializes a new REPL instance.
        /// </summary>
        /// <param name="script">The script that will be used for script evaluations.</param>
        public ScriptReplEngine(IScript script)
        {
            Script = script ?? throw new ArgumentNullException(nameof(script));
        }

        /// <summary>
        /// Gets the script instance for this REPL.
        /// </summary>
        public virtual IScript Script { get; }

        /// <summary>
        /// Gets or sets a value indicating whether this REPL is in debug mode.
        /// </summary>
        /// <remarks>
        /// If the REPL status is in debug mode, internal messages and callstack will be outputted to the Console.
        /// </remarks>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Gets or sets the program name.
        /// </summary>
        /// <remarks>
        /// The program name will be appended after error messages.
        /// </remarks>
        public string ProgramName { get; set; }

        /// <summary>
        /// Outputs a line to the console as error message.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void WriteLineError(string message = null)
        {
            ScriptAuxiliary.WriteLineError(Script, message);
        }

        /// <summary>
        /// Outputs a line to the console.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void WriteLine(string message = null)
        {
            ScriptAuxiliary.WriteLine(Script, message);
        }

        /// <summary>
        /// Displays a generic error message.
        /// </summary>
        /// <param name="error">The error instance to output.</param>
        protected virtual void DisplayError(Exception error)
        {
            if (error == null)
            {
                return;
            }
            if (error is ScriptError)
            {
                // The message handler left the message with its traceback on the script stack.
                WriteLineError(Script.ToString(-1));
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ProgramName))
                {
                    WriteLineError(DebugMode ? error.Message : error.GetBaseException().Message);
                }
                else
                {
                    WriteLineError(ProgramName + ": " + (DebugMode ? error.Message : error.GetBaseException().Message));
                }

                // shows stack trace
                if (DebugMode)
                {
                    Exception top = error;
                    do
                    {
                        WriteLineError("\n > " + top.GetType().Name + ": " + top.Message);
                        if (top.StackTrace != null)
                        {
                            foreach (string line in top.StackTrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                            {
                                WriteLineError("  - " + line.Trim());
                            }
                        }

                        top = top.InnerException;
                    } while (top != null);
                }
            }

            WriteLineError(string.Empty);
        }

        /// <summary>
        /// Displays a script status exception error message.
        /// </summary>
        /// <param name="status">The script status error to display.</param>
        protected virtual void DisplayError(ScriptStatus status)
        {
            if (status == ScriptStatus.Ok)
            {
                return;
            }
            // A failed load leaves its error message on the stack; traceback pushes one more
            // value, so two are popped.
            ScriptAuxiliary.TraceBack(Script, Script, Script.ToString(-1), 1);
            WriteLineError(Script.ToString(-1));
            Script.Pop(2);
            WriteLineError(string.Empty);
        }

        /// <summary>
        /// Displays an exit message.
        /// </summary>
        /// <param name="message">The exit message.</param>
        protected virtual void DisplayReplExitMessage(string message)
        {
            WriteLine(message);
        }

        /// <summary>
        /// Displays an eval time message.
        /// </summary>
        /// <param name="time">The time, as TimeSpan, to be displayed.</param>
        protected virtual void DisplayEvalTime(TimeSpan time)
        {
            WriteLine($" ran in {time}");
        }

        /// <summary>
        /// Displays the stack result.
        /// </summary>
        /// <param name="returns">The amount of items at the stack top to display.</param>
        protected virtual void DisplayResult(int returns)
        {
            StringBuilder sb = new StringBuilder().Append("=> ");
            // Converted to an absolute index first, so each Pop does not shift the positions still
            // to be read.
            int firstStackAt = Script.AbsIndex(-returns);
            for (int i = 0; i < returns; i++)
            {
                if (i > 0)
                {
                    sb.Append("\t");
                }

                sb.Append(ScriptAuxiliary.ToString(Script, firstStackAt + i, false));
                Script.Pop(1);
            }
            WriteLine(sb.ToString());
        }

        /// <summary>
        /// Displays a prompt to wait for user input.
        /// </summary>
        protected virtual void DisplayPrompt()
        {
            string prompt = GetPrompt();
            WriteLine(prompt + " ");
        }

        /// <summary>
        /// Clears the REPL session.
        /// </summary>
        /// <remarks>
        /// A REPL session lists all successfully executed user inputs.
        /// </remarks>
        protected virtual void ClearSession()
        {
            _session.Clear();
        }

        /// <summary>
        /// Writes an entry to REPL session.
        /// </summary>
        /// <param name="line">The input line.</param>
        protected virtual void SaveToSession(string line)
        {
            if (line == null)
            {
                return;
            }
            _session.Add(line);
        }

        /// <summary>
        /// Gets the current REPL session.
        /// </summary>
        /// <returns>Returns the current session.</returns>
        /// <remarks>
        /// A REPL session lists all successfully executed user inputs.
        /// </remarks>
        public virtual string GetSession()
        {
            return string.Join(Environment.NewLine, _session);
        }

        /// <summary>
        /// Fills the REPL history list.
        /// </summary>
        /// <param name="history">The history lines to fill.</param>
        public virtual void WriteHistory(IEnumerable<string> history)
        {
            History.Clear();
            History.AddRange(history ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Gets the list of lines from the current REPL History.
        /// </summary>
        /// <returns>Returns an enumerable instance with the history list.</returns>
        public IEnumerable<string> GetHistory()
        {
            return History.AsEnumerable();
        }

        /// <summary>
        /// Writes a line to history queue.
        /// </summary>
        /// <param name="line">The line to add in History.</param>
        public virtual void AddHistory(string line)
        {
            // Consecutive duplicates are stored once, and the oldest entries are dropped to keep
            // at most HistorySize lines.
            if (History.Count == 0 ||
                History[History.Count - 1] != line)
            {
                History.Add(line);
            }
            CurrentHistory = -1;
            while (History.Count > HistorySize)
            {
                History.RemoveAt(0);
            }
        }

        /// <summary>
        /// Moves to a previous item in history queue.
        /// </summary>
        /// <returns>Returns the line to be loaded from History.</returns>
        /// <remarks>A line found is also put into <see cref="CurrentLine"/>.</remarks>
        public virtual string MovePrevHistory()
        {
            if (CurrentHistory < 0)
            {
                // -1 means not browsing; starting from Count makes the first move land on the
                // newest entry.
                CurrentHistory = History.Count;
            }

            // Clamped to the list bounds; with an empty history this gives -1 and null is
            // returned.
            CurrentHistory = Math.Min(History.Count - 1, Math.Max(0, CurrentHistory - 1));
            string res = (CurrentHistory >= 0) ? History[CurrentHistory] : null;
            if (res != null)
            {
                CurrentLine = res;
            }
            return res;
        }

        /// <summary>
        /// Moves to a next item in history queue.
        /// </summary>
        /// <returns>Returns the line to be loaded from History.</returns>
        /// <remarks>A line found is also put into <see cref="CurrentLine"/>.</remarks>
        public virtual string MoveNextHistory()
        {
            if (CurrentHistory >= 0)
            {
                CurrentHistory = Math.Min(History.Count - 1, Math.Max(0, CurrentHistory + 1));
            }

            string res = (CurrentHistory >= 0) ? History[CurrentHistory] : null;
            if (res != null)
            {
                CurrentLine = res;
            }
            return res;
        }

        /// <summary>
        /// Resets the current History position.
        /// </summary>
        public virtual void ResetHistoryPosition()
        {
            CurrentHistory = -1;
        }

        /// <summary>
        /// Checks whether the user input is incomplete.
        /// </summary>
        /// <param name="line">The user input to check.</param>
        /// <returns>Returns true if it is incomplete, false otherwise.</returns>
        protected virtual bool IsIncomplete(string line)
        {
            if (line.StartsWith(":"))
            {
                return false;       // REPL command
            }

            if (line.StartsWith("="))
            {
                // A leading '=' is shorthand for return, as in "=x" becoming "return x".
                line = "return " + line.TrimStart('=');
            }

            // Input that loads as an expression is complete, as DoEval runs it so first. A syntax
            // error at the end of the input (its message moves when a newline is appended, as for
            // a missing 'end' or an unfinished long string) means the input needs more lines.
            // Load always leaves one value on the stack, a chunk or an error, hence the Pops.
            if (Script.Load("return " + line, "?") == ScriptStatus.Ok)
            {
                Script.Pop(1);
                return false;
            }
            Script.Pop(1);
            if (Script.Load(line, "?") == ScriptStatus.ErrorSyntax)
            {
                string error = Script.ToString(-1);
                Script.Pop(1);
                Script.Load(line + "\n", "?");
                return Script.PopValue().AsString() != error;
            }

            Script.Pop(1);
            return false;
        }

        /// <summary>
        /// Gets the prompt for current user input.
        /// </summary>
        /// <returns>Returns the prompt string.</returns>
        public virtual string GetPrompt()
        {
            // if we have a prompt for current global variable
            {
                // A global prompt function takes precedence; it is called with whether this is the
                // first line, and an empty result falls back to the next source.
                Script.GetGlobal("prompt");

                if (Script.IsFunction(-1))
                {
                    Script.PushBool(IsFirstLine);
                    Script.Call(1, 1);
                    string prompt = Script.ToString(-1);
                    Script.Pop(1);
                    if (!string.IsNullOrEmpty(prompt))
                    {
                        return prompt;      // got prompt from prompt function with appropriate status
                    }
                }
                else
                {
                    Script.Pop(1);
                }
            }

            // if it's a script-specific prompt, generate it
            {
                // _PROMPT is read for a first line and _PROMPT2 for continuation lines.
                string promptVariable = (IsFirstLine ? "_PROMPT" : "_PROMPT2");
                Script.GetGlobal(promptVariable);
                string prompt = Script.ToString(-1);
                Script.Pop(1);
                if (!string.IsNullOrEmpty(prompt))
                {
                    return prompt;      // got global prompt
                }
            }

            // at this point we don't have a known prompt, let's just answer the default
            return IsFirstLine ? FirstLinePrompt : NextLinePrompt;
        }

        /// <summary>
        /// Resets current user line/current user input buffers.
        /// </summary>
        protected virtual void ResetInput()
        {
            InputBuffer.Clear();
            CurrentLine = string.Empty;
        }

        /// <summary>
        /// Gets the user input buffer.
        /// </summary>
        /// <remarks>
        /// That includes user inputs from multiple lines, when reading incomplete lines.
        /// </remarks>
        public string CurrentInput => InputBuffer.ToString();

        /// <summary>
        /// Gets or sets the current user input.
        /// </summary>
        /// <remarks>
        /// A line is a single input to the user, a REPL user can enter multiple lines before eval every one.
        /// </remarks>
        public string CurrentLine { get; set; }

        /// <summary>
        /// Gets a value indicating whether the current line is the first line for the current input.
        /// </summary>
        public bool IsFirstLine => InputBuffer.Length == 0;

        /// <summary>
        /// Evaluates the user input as script.
        /// </summary>
        /// <param name="line">The script line to eval.</param>
        /// <returns>Returns a count that enumerates how many items on the stack is returned by the script.</returns>
        protected virtual int? DoEval(string line)
        {
            if (line.StartsWith("="))
            {
                line = "return " + line.TrimStart('=');
            }

            // Input is first tried as an expression so bare values are printed; if that fails to
            // load, it is loaded again as a statement.
            // first try to return as expression
            ScriptStatus status = Script.Load("return " + line, ReplScriptName);
            if (status != ScriptStatus.Ok)
            {
                Script.Pop(1);
            }
            // if it did not load as an expression, load it as a statement
            if (status != ScriptStatus.Ok)
            {
                status = Script.Load(line, ReplScriptName);
            }

            if (status != ScriptStatus.Ok)
            {
                DisplayError(status);
                return null;
            }

            // something to be executed! let's do it, under a message handler that takes the
            // traceback before the stack unwinds
            int handler = Script.Top();
            Script.PushFunction(s => { s.TraceBack(s, s.ToString(1, false), 1); return 1; });
            Script.Insert(handler);
            Exception error = Script.PCall(0, out int returns, null, handler);
            Script.Remove(handler);
            if (error != null)
            {
                DisplayError(error);
                Script.Pop(returns);
                return null;
            }

            // Only successfully run input is kept in the session.
            SaveToSession(line);

            // show returns
            if (returns > 0)
            {
                // A __tostring that raises an error is shown like any other error; the REPL goes on.
                try
                {
                    DisplayResult(returns);
                }
                catch (ScriptError e)
                {
                    WriteLineError(e.Message);
                }
                Script.Pop(returns);
            }

            return returns;
        }

        /// <summary>
        /// Starts the REPL session.
        /// </summary>
        public virtual void StartSession()
        {
            ClearSession();
            ResetInput();
            DisplayPrompt();
        }

        /// <summary>
        /// Executes the current user line, returning the execution status.
        /// </summary>
        /// <returns>Returns the REPL execution status.</returns>
        /// <remarks>
        /// If the user line is not complete, so its input buffer will be kept for the next line.
        /// </remarks>
        public virtual ReplStatus RunCurrentLine()
        {
            // A blank line still falls through, so an incomplete buffered input is re-checked and
            // can run.
            if (!string.IsNullOrWhiteSpace(CurrentLine))
            {
                if (InputBuffer.Length > 0)
                {
                    InputBuffer.AppendLine();
                }
                InputBuffer.Append(CurrentLine);
                AddHistory(CurrentLine);
                CurrentLine = string.Empty;
            }

            string line = InputBuffer.ToString();
            if (string.IsNullOrWhiteSpace(line))
            {
                return ReplStatus.NothingToExecute;
            }

            if (line.Trim().ToLower() == ":exit")
            {
                return ReplStatus.Exit;
            }

            // Multi-line input keeps the buffer and waits for more lines.
            if (IsIncomplete(line))
            {
                DisplayPrompt();
                return ReplStatus.IncompletedLine;
            }

            Stopwatch sw = new Stopwatch();
            sw.Restart();

            int? returns;
            try
            {
                returns = DoEval(line);
            }
            finally
            {
                // The elapsed time is reported even when evaluation throws; a ReplExitException
                // thrown during evaluation propagates before ResetInput.
                sw.Stop();
                if (DebugMode)
                {
                    DisplayEvalTime(sw.Elapsed);
                }
            }

            ResetInput();
            DisplayPrompt();
            return returns == null ? ReplStatus.Error : ReplStatus.Success;
        }
    }
}

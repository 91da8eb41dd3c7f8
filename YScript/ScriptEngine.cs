using YScript.Hosting;
using YScript.IO;
using YScript.Runtime;
using YScript.Locales;

namespace YScript
{
    /// <summary>
    /// Script machine state.
    /// </summary>
    public class ScriptEngine : ScriptState
    {
        /// <inheritdoc cref="ScriptState(IScriptHost, ScriptOptions)"/>
        public ScriptEngine() : base(null, null) { }
        /// <inheritdoc cref="ScriptState(IScriptHost, ScriptOptions)"/>
        public ScriptEngine(ScriptOptions options) : base(null, options) { }
        /// <inheritdoc cref="ScriptState(IScriptHost, ScriptOptions)"/>
        public ScriptEngine(IScriptHost host, ScriptOptions options) : base(host, options) { }

        /// <inheritdoc/>
        protected override void InitializeState(IScriptHost host, ScriptContext context)
        {
            base.InitializeState(host, context);
            // Warnings start disabled; only an "@on" control message enables them.
            SetWarning(WarnOff, this);
        }

        #region Warning Functions

        /// <summary>
        /// Warning function for warning off state.
        /// </summary>
        /// <param name="userData"></param>
        /// <param name="message"></param>
        /// <param name="toContinue"></param>
        protected static void WarnOff(object userData, string message, bool toContinue)
            => CheckWarnControl(userData as IScript, message, toContinue);
        /// <summary>
        /// Warning function for first warning message.
        /// </summary>
        /// <param name="userData"></param>
        /// <param name="message"></param>
        /// <param name="toContinue"></param>
        protected static void WarnOn(object userData, string message, bool toContinue)
        {
            IScript script = (IScript)userData;
            if (CheckWarnControl(script, message, toContinue)) return;
            // Only the first piece of a message gets the prefix; pieces that follow go through
            // WarnContinue until a piece ends the message.
            script.WriteStringError(SR.WarningStartMessage + " ");
            WarnContinue(userData, message, toContinue);
        }

        /// <summary>
        /// Warning function for warning continues state.
        /// </summary>
        /// <param name="userData"></param>
        /// <param name="message"></param>
        /// <param name="toContinue"></param>
        protected static void WarnContinue(object userData, string message, bool toContinue)
        {
            IScript script = (IScript)userData;
            script.WriteStringError(message);
            // A message sent in pieces keeps the continue handler so that no second prefix is
            // written.
            if (toContinue) script.SetWarning(WarnContinue, script);
            else
            {
                script.WriteLineError(string.Empty);
                // A finished message ends its line and re-arms the prefix for the next warning.
                script.SetWarning(WarnOn, script);
            }
        }

        /// <summary>
        /// Set warning off, on or print it.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="message"></param>
        /// <param name="toContinue"></param>
        /// <returns></returns>
        protected static bool CheckWarnControl(IScript script, string message, bool toContinue)
        {
            // Control messages are whole single pieces beginning with '@'. Unknown '@' messages
            // are swallowed without any output.
            if (toContinue || string.IsNullOrEmpty(message) || message[0] != '@') return false;
            if (string.Equals("@off", message))
                script.SetWarning(WarnOff, script);
            else if (string.Equals("@on", message))
                script.SetWarning(WarnOn, script);
            return true;
        }

        #endregion
    }
}

using System;
using System.Diagnostics;
using System.Text;
using YScript.IO;
using YScript.Libraries;
using YScript.Repl;

namespace YScript.Hosting
{
    /// <summary>
    /// The console program: runs a script file given as argument, or the REPL on standard input.
    /// Script output goes straight to the console, so it shows in order before any read or exit.
    /// </summary>
    public class ScriptConsoleHost : DefaultHost
    {
        private IFileHandle _stdout;
        private IFileHandle _stderr;

        /// <inheritdoc/>
        public override IFileHandle StandardOutput =>
            _stdout ??= new TextIOFileHandle("stdout", FileAccessMode.Write, null, Console.Out);
        /// <inheritdoc/>
        public override IFileHandle StandardError =>
            _stderr ??= new TextIOFileHandle("stderr", FileAccessMode.Write, null, Console.Error);
        /// <inheritdoc/>
        public override bool HasCommandShell => true;

        /// <inheritdoc/>
        public override int ExecuteCommand(string command)
        {
            using Process process = Process.Start("/bin/sh", new[] { "-c", command });
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <inheritdoc/>
        public override IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding encoding = null)
        {
            var info = new ProcessStartInfo("/bin/sh", new[] { "-c", command })
            {
                RedirectStandardOutput = access.HasFlag(FileAccessMode.Read),
                RedirectStandardInput = access.HasFlag(FileAccessMode.Write),
                StandardOutputEncoding = encoding,
            };
            return new ProcessPipeFileHandle(Process.Start(info), command, access);
        }

        public static int Main(string[] args)
        {
            // Disposing the engine at the end runs the finalizers still pending.
            using IScript script = new ScriptEngine(new ScriptConsoleHost(), null);
            script.OpenLibs().OpenIOLib().OpenOSLib().OpenDotnetLib();
            if (args.Length > 0)
            {
                // The message handler adds the traceback where the error was raised, after the
                // error value as tostring shows it.
                script.PushFunction(s => { s.TraceBack(s, s.ToString(1, false), 1); return 1; });
                if (script.LoadFile(args[0]) == ScriptStatus.Ok && script.PCall(0, out _, 0, 1) == null)
                {
                    return 0;
                }
                script.WriteLineError(script.ToString(-1));
                return 1;
            }

            var repl = new ScriptReplEngine(script);
            repl.StartSession();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                repl.CurrentLine = line;
                if (repl.RunCurrentLine() == ReplStatus.Exit)
                {
                    break;
                }
            }
            return 0;
        }
    }
}

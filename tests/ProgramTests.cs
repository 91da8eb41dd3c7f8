/*
 * Starts the console program as a child process through dotnet, feeding it standard input and
 * capturing its exit code and both output streams. These results are used to test running a script
 * file and the interactive REPL. The last check drives ScriptReplEngine in the same process to
 * confirm the stack is empty after an error.
 */
using System.Diagnostics;

namespace YScript.Tests;

public class ProgramTests
{
    /// <summary>Starts the yscript program with the given arguments and standard input.</summary>
    static (int code, string stdout, string stderr) Start(string input, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "YScript.Console.dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info);
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to the end, so that
        // neither pipe can fill up and block the child process.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Only standard output has CRLF turned into LF.
        return (p.ExitCode, output.Replace("\r\n", "\n"), err.Result);
    }

    [Fact]
    public void RunsScriptFile()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "io.write('a ') print(io.popen('echo hi'):read('a'), os.execute('exit 3'))\nlocal function f() error('boom') end\nf()");
        var (code, stdout, stderr) = Start("", file);
        Assert.Equal("a hi\n\tnil\texit\t3\n", stdout);
        Assert.Equal(1, code);
        Assert.Contains(":2: boom", stderr);
        Assert.Contains("traceback", stderr);
        File.WriteAllText(file, "setmetatable({}, {__gc = function() print('bye') end}) print('end') error(setmetatable({}, {__tostring = function() return 'custom' end}))");
        (code, stdout, stderr) = Start("", file);
        // "bye" appears after "end", so finalizers still run at exit after an uncaught error. The
        // error object's __tostring text is what gets written to standard error.
        Assert.Equal("end\nbye\n", stdout);
        Assert.StartsWith("custom\n", stderr);
    }

    [Fact]
    public void RunsRepl()
    {
        // "=x*7" prints "=> 42", and the for loop spanning two lines runs once it is complete.
        // "local = 1" produces a syntax error containing "near", and ":exit" stops the REPL before
        // 'never' is printed.
        var (code, stdout, stderr) = Start("x = 6\n=x*7\nfor i = 1, 2 do\nprint(i) end\nlocal = 1\nprint('on')\n:exit\nprint('never')\n");
        Assert.Equal(0, code);
        Assert.Contains("=> 42\n", stdout);
        Assert.Contains("1\n2\n", stdout);
        Assert.Contains("on\n", stdout);
        Assert.DoesNotContain("never", stdout);
        Assert.Contains("near", stderr);
        (_, stdout, stderr) = Start("x = 6\nx\nreturn 1 2\nprint('after')\ns = [[first\nsecond]]\n=s\n--[[ a\nb ]] y = 1\nfunction returnx() return 9 end\nreturnx()\nerror('oops')\n:exit\n");
        // "> " is the normal prompt and ">> " prompts for the next line of an unfinished chunk,
        // such as a long string or comment. "=s" shows a two-line string value.
        Assert.Contains("=> 6\n> \n> \nafter\n> \n>> \n> \n=> first\nsecond\n", stdout);
        Assert.Contains(">> \n> \n> \n=> 9\n", stdout);
        Assert.Contains("eval:1: oops\nstack traceback:\n\t[DotNet]: in function 'error'\n\teval:1:", stderr);
        (_, stdout, stderr) = Start("=1, setmetatable({}, {__tostring = function() error('bad') end})\n=2\n:exit\n");
        Assert.Contains("=> 2\n", stdout);
        Assert.Contains("eval:1: bad", stderr);
        var repl = new Repl.ScriptReplEngine(Yes.Engine()) { CurrentLine = "error('x')" };
        Assert.Equal(Repl.ReplStatus.Error, repl.RunCurrentLine());
        // After an error the engine's stack must be back to empty.
        Assert.Equal(0, repl.Script.Top());
    }
}

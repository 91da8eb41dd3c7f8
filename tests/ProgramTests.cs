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
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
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
    }

    [Fact]
    public void RunsRepl()
    {
        var (code, stdout, stderr) = Start("x = 6\n=x*7\nfor i = 1, 2 do\nprint(i) end\nlocal = 1\nprint('on')\n:exit\nprint('never')\n");
        Assert.Equal(0, code);
        Assert.Contains("=> 42\n", stdout);
        Assert.Contains("1\n2\n", stdout);
        Assert.Contains("on\n", stdout);
        Assert.DoesNotContain("never", stdout);
        Assert.Contains("near", stderr);
    }
}

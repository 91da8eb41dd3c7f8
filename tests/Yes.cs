using YScript;
using YScript.Hosting;
using YScript.Libraries;

namespace YScript.Tests;

/// <summary>Runs chunks in a ScriptEngine that opens the libraries the program opens.</summary>
static class Yes
{
    public static ScriptEngine Engine(DefaultHost host = null)
    {
        var script = new ScriptEngine(host ?? new DefaultHost(), null);
        script.OpenLibs().OpenIOLib().OpenOSLib().OpenDotnetLib();
        return script;
    }

    /// <summary>Returns what the chunk printed; a failing chunk throws with its message.</summary>
    public static string Run(string code)
    {
        var host = new DefaultHost();
        var script = Engine(host);
        if (script.DoString(code) != ScriptStatus.Ok)
            throw new Exception(script.ToString(-1) + "\n--- output:\n" + host.Output);
        return host.Output.ToString().Replace("\r\n", "\n");
    }

    /// <summary>Returns the error message of a chunk that must fail.</summary>
    public static string Error(string code)
    {
        var script = Engine();
        Assert.NotEqual(ScriptStatus.Ok, script.DoString(code));
        return script.ToString(-1);
    }
}

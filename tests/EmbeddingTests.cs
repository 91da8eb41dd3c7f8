/*
 * Tests the embedding surface: the package library's search paths, preload and loading of .NET
 * assemblies; io and os functions in a temporary directory; host calls that load and run code and
 * report statuses; .NET objects passed into scripts; and the bytecode listing. Script facts
 * compare printed output, while API facts inspect returned statuses and the stack.
 */
using YScript.Code;
using YScript.IO;
using YScript.Modules;

namespace YScript.Tests;

/// <summary>Package, io/os, embedding and the bytecode listing, grouped as issue 10 asks.</summary>
public class EmbeddingTests
{
    /// <summary>
    /// The fact further down checks that require('greet') returns the same table as the global
    /// greet.
    /// </summary>
    [Module("greet", IsGlobal = true)]
    public class GreetModule : BaseScriptModule
    {
        [Function("hello")]
        public int Hello(IScript s) { s.PushString("hello " + s.CheckString(1)); return 1; }
    }

    [Fact]
    public void Package()
    {
        // The directory path ends in '/', so the script templates and the expected text join to it
        // by plain concatenation.
        var dir = Directory.CreateTempSubdirectory().FullName + "/";
        Directory.CreateDirectory(dir + "m");
        File.WriteAllText(dir + "m/init.yes", "return { name = ... }");
        var bin = AppContext.BaseDirectory.TrimEnd('/', '\\');
        // require returns the module and the file it came from, and a second require gives the
        // same table. The preload loader receives ':preload:' as its extra argument. A failed
        // searchpath lists the file it tried. dotnetpath finds zip.dll beside the test binaries.
        Assert.Equal($"m\t{dir}m/init.yes\ttrue\n7\t:preload:\n{dir}m/init.yes\nnil\tno file '{dir}x.yes'\nexternal\t{bin}/zip.dll\n", Yes.Run($$"""
            package.path = "{{dir}}?.yes;{{dir}}?/init.yes"
            local m, where = require("m") print(m.name, where, require("m") == m)
            package.preload.p = function(_, extra) return 7, extra end print(require("p"))
            print(package.searchpath("m", package.path))
            print(package.searchpath("x", "{{dir}}?.yes"))
            package.dotnetpath = "{{dir}}?.dll;{{bin}}/?.dll" local zip, file = require("zip") print(type(zip.open), file)
            """));
    }

    [Fact]
    public void IOAndOS()
    {
        var dir = Directory.CreateTempSubdirectory().FullName + "/";
        // The trailing Replace strips the temp directory, so paths and messages show bare names.
        // seek gives 2, read gives 'c' and seeking to the end gives 5. 86400 seconds is one day
        // past the epoch, a Friday, so wday is 6. Under fr-FR, 1.5 prints as '1,5'.
        Assert.Equal("2\tc\t5\ttrue\tfalse\ttrue\nsub\ttrue\tf\t5\nnil\ttrue\tfalse\n36bbe50ed96841d10443bcb670d6554f0a34b761be67ec9c4a8ad2c0c44ca42c\n" +
            "1970-01-02 00:00:00\t1970\t6\ttrue\ttrue\tnil\nfalse\ttrue\ttrue\tnil\tcannot remove x: Could not find file 'x'\n" +
            "true\tfr-FR\t1,5\tnil\tnil\ttrue\n", Yes.Run($$"""
            local D = "{{dir}}"
            local f = io.open(D .. "f", "w+") f:write("abcde") print(f:seek("set", 2), f:read(1), f:seek("end"), io.exists(D .. "f"), io.exists(D .. "g"), io.direxists(D)) f:close()
            io.mkdir(D .. "sub/x") local l = io.listdir(D) table.sort(l, function(a, b) return a.name < b.name end) print(l[2].name, l[2].isdirectory, l[1].name, l[1].size)
            print(io.rmdir(D .. "sub"), io.rmdir(D .. "sub", true), io.direxists(D .. "sub"))
            print(io.sha256file(D .. "f"))
            local t = os.date("!*t", 86400) print(os.date("!%Y-%m-%d %H:%M:%S", 86400), t.year, t.wday, os.time(os.date("*t", 1000000)) == 1000000, os.getenv("PATH") ~= nil, os.getenv("NO_SUCH_VAR"))
            local n = os.tmpname() print(os.rename(n, n .. "b") and io.exists(n), io.exists(n .. "b"), os.remove(n .. "b"), os.remove(D .. "x"))
            print(os.setculture("fr-FR"), os.getculture(), tostring(1.5), os.setculture("no-such-culture"), os.setculture("fr-FR", "process"), #os.cultures() > 1)
            """).Replace(dir, ""));
    }

    [Fact]
    public void Embedding()
    {
        var dir = Directory.CreateTempSubdirectory().FullName + "/";
        File.WriteAllText(dir + "ok.yes", "answer = 42");
        var script = Yes.Engine();
        // Requiring the module type is what lets the script below call greet.hello.
        script.Require<GreetModule>();
        Assert.Equal(ScriptStatus.Ok, script.DoString("r = greet.hello('x') .. tostring(require('greet') == greet)"));
        Assert.Equal("hello xtrue", script.GetGlobal("r").ToString(-1));
        // Each kind of failure returns its own status and leaves a message on top of the stack.
        Assert.Equal(ScriptStatus.ErrorRuntime, script.DoString("error('boom')"));
        Assert.EndsWith("boom", script.ToString(-1));
        Assert.Equal(ScriptStatus.ErrorSyntax, script.DoString("x ="));
        Assert.Equal(ScriptStatus.ErrorFile, script.DoFile(dir + "none.yes"));
        Assert.Contains("none.yes", script.ToString(-1));
        Assert.Equal(ScriptStatus.Ok, script.DoFile(dir + "ok.yes"));
        Assert.Equal("42", script.GetGlobal("answer").ToString(-1));
        // The handler's stack index is passed to PCall. PCall returns non-null on failure, and the
        // handler replaces the error value with 'handled: bad'.
        script.PushFunction(s => { s.PushString("handled: " + s.ToString(1)); return 1; });
        int handler = script.Top();
        script.Load("error('bad', 0)");
        Assert.NotNull(script.PCall(0, out _, null, handler));
        Assert.Equal("handled: bad", script.ToString(-1));
    }

    [Fact]
    public void DotnetValues()
    {
        var script = Yes.Engine();
        Assert.Equal(ScriptStatus.Ok, script.DoString("t, sb = dotnet.type('System.Int32'), dotnet.new('System.Text.StringBuilder')"));
        script.GetGlobal("t").GetGlobal("sb");
        // TestObject gives null for a value of another type, while CheckObject returns the
        // StringBuilder. Neither changes the stack, which still holds only the two globals.
        Assert.IsType<Dotnet.DotnetTypeRef>(script.TestObject(1, typeof(Dotnet.DotnetTypeRef).FullName));
        Assert.Null(script.TestObject(2, typeof(Dotnet.DotnetTypeRef).FullName));
        Assert.IsType<System.Text.StringBuilder>(script.CheckObject(2, typeof(System.Text.StringBuilder).FullName));
        Assert.Equal(2, script.Top());
        // Added to a .NET list, the table is indexed from 0, so l[0][2] is its third item. The
        // cycle is kept: back refers to the same object as l[0]. dotnet.totable turns it back into
        // a table.
        Assert.Equal("3\ty\ttrue\ttable\n", Yes.Run("""
            local t = {1, 2, {x = "y"}} t[3].back = t
            local l = dotnet.new("System.Collections.ArrayList") l:Add(t)
            print(l[0].Count, l[0][2]["x"], dotnet.type("System.Object").ReferenceEquals(l[0][2]["back"], l[0]), type(dotnet.totable(t)[3].back))
            """));
        // totable keeps AbsolutePath, while the other two names read as nil.
        Assert.Equal("/a\tnil\tnil\n", Yes.Run("local u = dotnet.totable(dotnet.new('System.Uri', 'http://x/a')) print(u.AbsolutePath, u.PrivateAbsolutePath, u.Syntax)"));
        // The string 'Friday', added to a List of DayOfWeek, becomes that enum value, and both
        // entries print by name.
        Assert.Equal("2\tMonday\tFriday\n", Yes.Run("local l = dotnet.new('System.Collections.Generic.List`1[System.DayOfWeek]') l:Add(dotnet.type('System.DateTime')(2026, 12, 14).DayOfWeek) l:Add('Friday') print(l.Count, l[0], l[1])"));
    }

    [Fact]
    public void BytecodeListing()
    {
        var lexer = Yes.Engine().CreateScriptLexer(new YScriptTextReader("local t = {} return #t + 2"), "chunk");
        var listing = new CodeDecompiler().Decompile(new ScriptCompiler().Compile(new ScriptParser().Parse("chunk", lexer), lexer.ScriptCode));
        Assert.Contains("function main(", listing);
        // The listing of this chunk must contain a main function and the NEWTABLE, LEN, ADDI and
        // RETURN opcodes.
        foreach (var op in new[] { "NEWTABLE", "LEN", "ADDI", "RETURN" })
            Assert.Contains(op, listing);
    }

    [Fact]
    public void DotnetErrorRunsMessageHandler()
    {
        // A .NET exception thrown by Parse becomes a script error, so xpcall's handler runs.
        Assert.Equal("false\thandled\n", Yes.Run("print(xpcall(function() return dotnet.type('System.Int32').Parse('zz') end, function(m) return 'handled' end))"));
    }

    [Fact]
    public void ListingHeaderGivesLastLine()
    {
        var lexer = Yes.Engine().CreateScriptLexer(new YScriptTextReader("local x = 1\n\nlocal function f()\n  return x\n\nend"), "chunk");
        var listing = new CodeDecompiler().Decompile(new ScriptCompiler().Compile(new ScriptParser().Parse("chunk", lexer), lexer.ScriptCode));
        Assert.Contains("-- line 3 through 6 @", listing);
    }
}

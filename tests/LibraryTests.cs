/*
 * Script tests for the dotnet interop library, math, os.exit and io, plus two direct checks of
 * engine classes: StreamFileReader reopening a pipe and OpenLibs with a value already on the
 * stack. Most tests compare tab-separated printed output. The interop tests cover creating objects
 * from type names, generic types, casts, events, arrays, enum values passed as strings and number
 * conversions. The io tests check how the read formats, line modes and file modes behave, and that
 * the file position stays correct.
 */
namespace YScript.Tests;

/// <summary>The dotnet, math and io libraries, grouped as issue 7 asks.</summary>
public class LibraryTests
{
    [Fact]
    public void Dotnet()
    {
        // Worked trace: "ab" plus "c", then Length set to 2, gives "ab". The event handler adds
        // NewItems[0] for 1 and 2, giving 3, and it is removed before 4 is added. A disposed
        // MemoryStream reports CanRead false. Lists here are indexed from 0, as l[0] and a[0]
        // show.
        Assert.Equal("ab\t5\ttrue\t1\t3\tfalse\t2\n", Yes.Run("""
            local sb = dotnet.new("System.Text.StringBuilder", "ab") sb:Append("c") sb.Length = 2
            local d = dotnet.new("Dictionary`2[System.String,System.Int32]") d["k"] = 5
            local l = dotnet.new("List`1[System.Boolean]") l:Add(true)
            local c = dotnet.cast(dotnet.new("List`1[System.Int32]"), "System.Collections.Generic.ICollection`1[System.Int32]") c:Add(4)
            dotnet.loadassembly("System.ObjectModel")
            local oc = dotnet.generic("System.Collections.ObjectModel.ObservableCollection", "System.Int32")()
            n = 0
            local h = dotnet.addevent(oc, "CollectionChanged", function(s, e) n = n + e.NewItems[0] end)
            oc:Add(1) oc:Add(2) dotnet.removeevent(oc, "CollectionChanged", h) oc:Add(4)
            local ms = dotnet.new("System.IO.MemoryStream") dotnet.dispose(ms)
            local a = dotnet.new("System.Collections.ArrayList") a:Add(2)
            print(sb:ToString(), d["k"], l[0], c.Count, n, ms.CanRead, a[0])
            """));
        // Each call passes a first argument of the wrong kind and must be rejected with an
        // argument error.
        foreach (var call in new[] { "cast(1, 'System.Object')", "dispose('x')", "addevent({}, 'E', print)", "removeevent(true, 'E', print)" })
            Assert.Contains("bad argument #1", Yes.Error("dotnet." + call));
    }

    [Fact]
    public void DotnetConversions()
    {
        // -(1 << 40) is -1099511627776, and Abs returns it as a positive integer.
        // Convert.ToString(-1, 16) gives "ffffffff", which shows the -1 was passed as a 32-bit
        // int.
        Assert.Equal("1099511627776\tffffffff\n", Yes.Run("""
            print(dotnet.type("System.Math").Abs(-(1 << 40)), dotnet.type("System.Convert").ToString(-1, 16))
            """));
        // The array returned by GetBytes is read from index 1 here: b[1] is 97, the byte for 'a',
        // and #b is 2. An array made with dotnet.array also stores and reads back a[1].
        Assert.Equal("97\t2\t7\n", Yes.Run("""
            local b = dotnet.type("System.Text.Encoding").UTF8:GetBytes("ab") local a = dotnet.array("System.Byte", 1) a[1] = 7 print(b[1], #b, a[1])
            """));
        // The strings "OrdinalIgnoreCase", "Utc" and "Create" are taken as enum values, and enum
        // values print as their names.
        Assert.Equal("true\tUtc\tCreate\n", Yes.Run("""
            local D, o = dotnet.type("System.DateTime"), dotnet.new("System.IO.FileStreamOptions") o.Mode = "Create"
            print(dotnet.type("System.String").Equals("abc", "ABC", "OrdinalIgnoreCase"), D.SpecifyKind(D.Now, "Utc").Kind, o.Mode)
            """));
    }

    [Fact]
    public void Math()
    {
        // fmod keeps the sign of the dividend, so fmod(-7.5, 2) is -1.5. The float 2^63 has no
        // integer form, so tointeger gives nil. math.type("1") is nil for a string.
        // abs(mininteger) wraps around to mininteger.
        Assert.Equal("1.5\t-1.5\tnil\tnil\ttrue\ninteger\n", Yes.Run("""
            print(math.fmod(7.5, 2), math.fmod(-7.5, 2), math.tointeger(2^63), math.type("1"), math.abs(math.mininteger) == math.mininteger)
            math.randomseed() print(math.type(math.random(10)))
            """));
    }

    [Fact]
    public void MathUltRandomModf()
    {
        // random(0) returns a full-range integer, and two such calls are expected to differ.
        // modf(huge) gives infinity and 0, NaN gives NaN twice, and 1e20 gives 1E+20 and 0. The
        // integral part is always a float, as math.type(math.modf(3.5)) shows.
        Assert.Equal("true\ttrue\ttrue\ttrue\nInfinity\t0\tNaN\tNaN\t1E+20\t0\tfloat\n", Yes.Run("""
            print(math.ult(1, 2), math.random(2^40, 2^40 + 1) >= 2^40, math.random(math.maxinteger, math.maxinteger) == math.maxinteger, math.random(0) ~= math.random(0))
            local a, b = math.modf(math.huge) local c, d = math.modf(0/0) local e, f = math.modf(1e20) print(a, b, c, d, e, f, math.type(math.modf(3.5)))
            """));
        Assert.EndsWith("bad argument #1 to 'math.ult' (number has no integer representation)", Yes.Error("math.ult(1.5, 2)"));
        Assert.EndsWith("bad argument #2 to 'math.ult' (number expected, got no value)", Yes.Error("math.ult(1)"));
    }

    [Fact]
    public void OsExitWithBoolean()
    {
        var host = new ExitHost();
        // ExitHost records each exit code and returns, so the script carries on after os.exit.
        // DoString returns Ok, true is recorded as 0 and false as 1.
        Assert.Equal(ScriptStatus.Ok, Yes.Engine(host).DoString("os.exit(true) os.exit(false)"));
        Assert.Equal(new[] { 0, 1 }, host.Codes);
    }

    class ExitHost : YScript.Hosting.DefaultHost
    {
        public List<int> Codes = new();
        public override void Exit(int exitCode) => Codes.Add(exitCode);
    }

    [Fact]
    public void IO()
    {
        // The file holds "0x1F 2.5\nab\n". The "n" format reads the hex number 31 and then 2.5.
        // io.lines(name, 1, "l") takes one character and then the rest of the line, giving "0" and
        // "x1F 2.5", then "a" and "b". lines("n") yields 31 and 2.5 and stops at "ab". In "a+"
        // mode, "cd" is appended after the existing content.
        Assert.Equal("31\t2.5\n0\tx1F 2.5\na\tb\n31\n2.5\n0x1F 2.5\nab\ncd\n", Yes.Run("""
            local name = os.tmpname()
            local f = io.open(name, "w") f:write("0x1F 2.5\nab\n") f:close()
            f = io.open(name) print(f:read("n", "n")) f:close()
            for a, b in io.lines(name, 1, "l") do print(a, b) end
            f = io.open(name) for v in f:lines("n") do print(v) end f:close()
            f = assert(io.open(name, "a+")) f:write("cd") f:seek("set") print(f:read("a")) f:close()
            os.remove(name)
            """));
    }

    [Fact]
    public void IOModesAndLineEnds()
    {
        // Opening with "w+" truncates the file, so reading it back gives "new". "r+" on the
        // removed file returns nil and a message starting "cannot open". In
        // "one\r\ntwo\rthree\nfour" a lone \r does not end a line, so text mode and binary mode
        // each count 3 lines. The break at more than 5 lines keeps the loops finite.
        Assert.Equal("new\tnil\tcannot open\na\tb\t5\t3\n", Yes.Run("""
            local p = os.tmpname()
            local f = io.open(p, "w") f:write("HELLO 42\n") f:close()
            f = io.open(p, "w+") f:write("new") f:seek("set") local s = f:read("a") f:close() os.remove(p)
            local h, e = io.open(p, "r+") print(s, h, e:sub(1, 11))
            f = io.open(p, "w") f:write("a\nb\n") f:close()
            local t = {} for l in io.open(p, "rb"):lines() do t[#t + 1] = l if #t > 5 then break end end
            f = io.open(p, "w") f:write("one\r\ntwo\rthree\nfour") f:close()
            local n, nb = 0, 0 for l in io.lines(p, "l") do n = n + 1 end for l in io.open(p, "rb"):lines("l") do nb = nb + 1 if nb > 5 then break end end
            print(t[1], t[2], #t + n, nb) os.remove(p)
            """));
    }

    [Fact]
    public void ReadNumberWithExponent()
    {
        // Both "e" and "E" exponents are read, including a negative exponent, and every result is
        // a float.
        Assert.Equal("1000\t-1200\t0.25\tfloat\n", Yes.Run("""
            local p = os.tmpname()
            local f = io.open(p, "w") f:write("1e3 -12E2 2.5e-1") f:close()
            f = io.open(p) local a, b, c = f:read("n", "n", "n") f:close() os.remove(p)
            print(a, b, c, math.type(a))
            """));
    }

    [Fact]
    public void ReopenPipeBeforeReading()
    {
        using var server = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.Out);
        using var client = new System.IO.Pipes.AnonymousPipeClientStream(System.IO.Pipes.PipeDirection.In, server.ClientSafePipeHandle);
        // The two bytes are written before the reader is created. Reopening in binary mode must
        // not lose them, so the first byte read is 65.
        server.Write(new byte[] { 65, 66 });
        using var reader = new YScript.IO.StreamFileReader(client, "pipe", YScript.FileMode.Text);
        reader.Reopen(YScript.FileMode.Binary);
        Assert.Equal(65, reader.ReadByte());
    }

    [Fact]
    public void PackagePathsWithValueOnStack()
    {
        var host = new YScript.Hosting.DefaultHost();
        var script = new ScriptEngine(host, null);
        // The extra table pushed before OpenLibs means the libraries are opened with a value
        // already on the stack, and the package paths must still come out as strings.
        script.PushNewTable();
        YScript.Libraries.LibrariesExtensions.OpenLibs(script);
        Assert.Equal(ScriptStatus.Ok, script.DoString("print(type(package.path), type(package.dotnetpath))"));
        Assert.Equal("string\tstring", host.Output.ToString().Trim());
    }

    [Fact]
    public void ReadsThatLookAheadKeepThePosition()
    {
        // read(0) must not move the position, so seek still reports 0, and read(1) then returns
        // "é". Reading the number "12" looks ahead at the space but leaves the position at 2, so
        // the rest of the file is " 34".
        Assert.Equal("0\té\t12\t2\t 34\n", Yes.Run("""
            local p = os.tmpname()
            local f = io.open(p, "w") f:write("é") f:close()
            f = io.open(p) f:read(0) local a, b = f:seek("cur"), f:read(1) f:close()
            f = io.open(p, "w") f:write("12 34") f:close()
            f = io.open(p) local n = f:read("n") print(a, b, n, f:seek("cur"), f:read("a")) f:close() os.remove(p)
            """));
    }
}

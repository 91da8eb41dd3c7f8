namespace YScript.Tests;

/// <summary>The dotnet, math and io libraries, grouped as issue 7 asks.</summary>
public class LibraryTests
{
    [Fact]
    public void Dotnet()
    {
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
        foreach (var call in new[] { "cast(1, 'System.Object')", "dispose('x')", "addevent({}, 'E', print)", "removeevent(true, 'E', print)" })
            Assert.Contains("bad argument #1", Yes.Error("dotnet." + call));
    }

    [Fact]
    public void DotnetConversions()
    {
        Assert.Equal("1099511627776\tffffffff\n", Yes.Run("""
            print(dotnet.type("System.Math").Abs(-(1 << 40)), dotnet.type("System.Convert").ToString(-1, 16))
            """));
        Assert.Equal("97\t2\t7\n", Yes.Run("""
            local b = dotnet.type("System.Text.Encoding").UTF8:GetBytes("ab") local a = dotnet.array("System.Byte", 1) a[1] = 7 print(b[1], #b, a[1])
            """));
        Assert.Equal("true\tUtc\tCreate\n", Yes.Run("""
            local D, o = dotnet.type("System.DateTime"), dotnet.new("System.IO.FileStreamOptions") o.Mode = "Create"
            print(dotnet.type("System.String").Equals("abc", "ABC", "OrdinalIgnoreCase"), D.SpecifyKind(D.Now, "Utc").Kind, o.Mode)
            """));
    }

    [Fact]
    public void Math()
    {
        Assert.Equal("1.5\t-1.5\tnil\tnil\ttrue\ninteger\n", Yes.Run("""
            print(math.fmod(7.5, 2), math.fmod(-7.5, 2), math.tointeger(2^63), math.type("1"), math.abs(math.mininteger) == math.mininteger)
            math.randomseed() print(math.type(math.random(10)))
            """));
    }

    [Fact]
    public void IO()
    {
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
}

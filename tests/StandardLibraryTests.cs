/*
 * Tests the base, string, table, regex and debug libraries by running scripts and comparing their
 * printed output or the host's captured output. Several tests change tables during pairs,
 * including weak tables collected partway through a loop, and check how many entries are visited.
 * BestTime and AssertLinear time the same script at sizes 2500 and 20000 to catch work that grows
 * faster than the size. The last test sorts on a thread with a 128 KiB stack.
 */
using YScript.Hosting;

namespace YScript.Tests;

/// <summary>The base, string, table, regex and debug libraries, grouped as issue 10 asks.</summary>
public class StandardLibraryTests
{
    [Fact]
    public void Base()
    {
        var host = new DefaultHost();
        // This test reads the host's Output and ErrorOutput instead of the return value of
        // Yes.Run.
        Assert.Equal(ScriptStatus.Ok, Yes.Engine(host).DoString("""
            local n = 0
            for k, v in pairs({10, 20, x = 1}) do n = n + v end
            for i, v in ipairs({10, 20}) do n = n + i end
            print(n, next({}), select("#", 1, nil), select(-1, "a", "b"), tonumber("0x10"), tonumber("z", 36), tonumber("1x"), tostring(nil))
            local env = {y = 5}
            print(load("x = 1 return y", "c", "t", env)(), env.x, x, select(3, xpcall(load, debug.traceback, "return +", "=c")))
            local name = os.tmpname()
            local f = io.open(name, "w") f:write("return ... or 7") f:close()
            print(dofile(name), loadfile(name)(8)) os.remove(name)
            local ok, e = pcall(error, {code = 42}) print(ok, e.code, pcall(error, "m", 0))
            warn("hidden") warn("@on") warn("a", "b")
            """));
        // Trace: pairs adds 10 + 20 + 1 = 31 and ipairs adds the indices 1 + 2, giving 34.
        // select("#", 1, nil) is 2 and tonumber("z", 36) is 35. The load with env returns y = 5
        // and sets env.x to 1, while the global x stays nil. dofile gives 7 and loadfile(name)(8)
        // gives 8.
        Assert.Equal("34\tnil\t2\tb\t16\t35\tnil\tnil\n5\t1\tnil\tc:1,9: unexpected symbol near \'<EOF>\'\n7\t8\nfalse\t42\tfalse\tm\n", host.Output.ToString().Replace("\r\n", "\n"));
        // Warnings are ignored until "@on", and then the pieces of one warning are joined into
        // "ab".
        Assert.Equal("YScript warning: ab\n", host.ErrorOutput.ToString().Replace("\r\n", "\n"));
    }

    [Fact]
    public void String()
    {
        // Trace: "$b" is missing from the table, so that match is kept and the result is "1 $b".
        // The frontier pattern replaces three words, giving "W (W) W". packsize("!8i1i8") is 16
        // because the i8 is aligned to offset 8, and unpack returns 258, "hi", "zz" and the next
        // position, 9. #u is 4 while ulen(u) is 3, so the emoji counts twice for # but once for
        // ulen, and its UTF-8 form is 7 bytes long.
        Assert.Equal("1\t9\tkey\tval\na1;b2;<hi> <yo>\t1 $b\t2 4\tW (W) W\t3\n4\t16\t258\thi\tzz\t9\n0042| ab\t4\t3\t128512\t3\t7\ttrue\n", Yes.Run("""
            print(("key = val"):find("(%w+)%s*=%s*(%w+)"))
            for k, v in ("a=1, b=2"):gmatch("(%w+)=(%w+)") do io.write(k, v, ";") end
            print(("hi yo"):gsub("(%w+)", "<%1>"), ("$a $b"):gsub("%$(%w+)", {a = 1}), ("1 2"):gsub("%d", function(d) return d * 2 end), ("THE (quick) fox"):gsub("%f[%a]%a+", "W"))
            print(#string.pack("<i4", 1), string.packsize("!8i1i8"), string.unpack(">I2 s1 z", string.pack(">I2 s1 z", 258, "hi", "zz")))
            local u = "h\u{E9}\u{1F600}"
            print(string.netformat("{0:D4}|{1,3}", 42, "ab"), #u, string.ulen(u), string.ucodepoint(u, 3), string.uoffset(u, -1), #string.toencoding(u, "utf-8"), string.fromencoding(string.toencoding(u, "utf-8"), "utf-8") == u)
            """));
        // An empty match right after a non-empty one is not counted, so "%a*" on "abc" gives a
        // single "abc" and "hello world" becomes "X X". "abc" with "-" gives one replacement.
        Assert.Equal("abc;X X\t-\t1\n", Yes.Run("""
            for w in ("abc"):gmatch("%a*") do io.write(w, ";") end
            print(("hello world"):gsub("%w*", "X"), ("abc"):gsub("%a*", "-"))
            """));
    }

    [Fact]
    public void Table()
    {
        // Trace: after the inserts t is 0,1,2,3,4. remove returns 4, remove(t, 1) returns 0, and
        // concat from index 2 gives "2,3". move({1, 2, 3}, 1, 3, 2) gives 1,1,2,3. merge with true
        // combines the nested y tables. Without a flag the later y replaces the earlier one, so
        // y.a is nil. merge with false returns v itself, skips the number 5, and replaces v.y.
        Assert.Equal("0,1,2,3,4\t4\t0\t2,3\n3 2 1\t1,1,2,3\t2\t3\n1\t2\t3\tnil\ntrue\t4\t6\tnil\t2\n", Yes.Run("""
            local t = {1, 2, 3}
            table.insert(t, 4) table.insert(t, 1, 0)
            print(table.concat(t, ","), table.remove(t), table.remove(t, 1), table.concat(t, ",", 2))
            table.sort(t, function(a, b) return a > b end)
            print(table.concat(t, " "), table.concat(table.move({1, 2, 3}, 1, 3, 2), ","), table.unpack({1, 2, 3}, 2))
            local m = table.merge(true, {y = {a = 1}}, {y = {b = 2}, z = 3})
            print(m.y.a, m.y.b, m.z, table.merge({y = {a = 1}}, {y = {}}).y.a)
            local v = {y = {a = 1}}
            print(table.merge(false, v, {d = 4, y = {b = 2}}, 5, {e = 6}) == v, v.d, v.e, v.y.a, v.y.b)
            """));
        // A comparator that always returns true is inconsistent, and sort must detect it instead
        // of going on.
        Assert.Contains("invalid order function for sorting", Yes.Error("table.sort({3, 1, 2}, function() return true end)"));
        // Without a comparator, sort uses the __lt metamethod and orders by k. unpack with 2^32 +
        // 1 results is rejected.
        Assert.Equal("1\t2\t3\ttoo many results to unpack\tbad argument #1 to 'table.concat' (table expected, got no value)\n", Yes.Run("""
            local V = {__lt = function(a, b) return a.k < b.k end}
            local t = {setmetatable({k = 3}, V), setmetatable({k = 1}, V), setmetatable({k = 2}, V)}
            table.sort(t)
            print(t[1].k, t[2].k, t[3].k, select(2, pcall(table.unpack, {}, 1, 2^32 + 1)), select(2, pcall(table.concat)))
            """));
    }

    [Fact]
    public void Regex()
    {
        // Trace: split gives three parts, with "c" last. find starting at position 3 in "a1b22"
        // returns 4, 5 and "22". In "$2, $1", the $ references are capture groups. re printed
        // shows its pattern, and re:find("x 10-20") gives 3, 7, "10" and "20".
        Assert.Equal("3\tc\ta\\.b\ttrue\t4\t5\t22\na1 b2 k\tSmith, Jo\t1 b\t2 3\t2\n(\\d+)-(\\d+)\t1\tfalse\t2-1\t4\t2\t3\t7\t10\t20\n", Yes.Run("""
            local p = regex.split("a, b,c", ",\\s*")
            print(#p, p[3], regex.escape("a.b"), regex.test("ABC", "^a", 1, "i"), regex.find("a1b22", "(\\d+)", 3))
            for a, b in regex.gmatch("a=1;b=2", "(\\w)=(\\d)") do io.write(a, b, " ") end
            print(regex.match("k=v", "(\\w)=(\\w)"), regex.gsub("Jo Smith", "(\\w+) (\\w+)", "$2, $1"), regex.gsub("a b", "\\w", {a = "1"}), regex.gsub("1 2", "\\d", function(d) return d + 1 end))
            local re = regex.new("(\\d+)-(\\d+)")
            print(re, re:match("1-2"), re:test("a"), re:gsub("1-2", "$2-$1"), #re:split("a1-2b"), #re:Matches("1-2 3-4"), re:find("x 10-20"))
            """));
    }

    [Fact]
    public void Debug()
    {
        // setlocal(1, 3, 10) sets c, the third local after a and b, so c prints 10. getlocal and
        // getupvalue are cut to their name by the next argument. The line hook sees the two lines
        // run before it is cleared. After that, gethook returns nil, an empty mask and 0.
        Assert.Equal("a\t10\tf\tlocal\t1\t4\nup\tup\t5\n12 13\tl\tnil\t\t0\n[string \"local function f(a, b)...\"]:16: boom\nstack traceback:\n"
            + "\t[DotNet]: in function 'error'\n\t[string \"local function f(a, b)...\"]:16: in function 'boom'\n\t[DotNet]: in function 'xpcall'\n\t[string \"local function f(a, b)...\"]:18: in main chunk\n", Yes.Run("""
            local function f(a, b)
              local c = a + b
              debug.setlocal(1, 3, 10)
              local i = debug.getinfo(1, "nSl")
              print(debug.getlocal(1, 1), c, i.name, i.namewhat, i.linedefined, i.currentline)
            end
            f(1, 2)
            local up = 1 local function g() return up end
            print(debug.getupvalue(g, 1), debug.setupvalue(g, 1, 5), g())
            local lines = {}
            debug.sethook(function(ev, line) lines[#lines + 1] = line end, "l")
            local mask = select(2, debug.gethook())
            debug.sethook()
            print(table.concat(lines, " "), mask, debug.gethook())
            local function boom()
              error("boom")
            end
            print(select(2, xpcall(boom, debug.traceback)))
            """));
    }

    [Fact]
    public void DebugUserValuesOfFullUserdata()
    {
        // io.stdout has no user values: getting one gives nil, and setting index 1 is out of
        // range.
        Assert.Equal("nil\n", Yes.Run("print(debug.getuservalue(io.stdout))"));
        Assert.Contains("user value index 1 out of range", Yes.Error("debug.setuservalue(io.stdout, 1)"));
    }

    [Fact]
    public void PatternAndArgumentErrors()
    {
        foreach (var (pattern, message) in new[] { ("(()", "invalid pattern capture"), ("a)", "invalid pattern capture"), ("[a", "malformed pattern (missing ']')") })
            Assert.Contains(message, Yes.Error($"string.find('abc', '{pattern}')"));
        // The back-reference to a position capture gives nil from find, and is not treated as a
        // pattern error.
        Assert.Equal("nil\tbad argument #1 to 'next' (table expected, got string)\n", Yes.Run("print(string.find('abc', '()%1'), select(2, pcall(next, 'x')))"));
    }

    [Fact]
    public void PairsWhileClearingFields()
    {
        // Trace: clearing every key during pairs still visits all 10 keys. Clearing the even
        // values visits all 6. Keys come array part first and then the hash part, and "y" is the
        // only one kept, so next(m) gives y, 2. Clearing c[1], which never existed, inside the
        // loop must not stop the other keys from being removed.
        Assert.Equal("10\tnil\n6\n1 2 3 4 x y\ty\t2\nnil\n", Yes.Run("""
            local t = {} for i = 1, 10 do t["k" .. i] = i end local seen = 0 for k in pairs(t) do seen = seen + 1 t[k] = nil end print(seen, next(t))
            local a = {1, 2, 3, 4, 5, 6} local n = 0 for k, v in pairs(a) do n = n + 1 if v % 2 == 0 then a[k] = nil end end print(n)
            local m, keys = {1, 2, 3, 4, x = 1, y = 2}, {} for k in pairs(m) do keys[#keys + 1] = k if k ~= "y" then m[k] = nil end end print(table.concat(keys, " "), next(m))
            local c = {a = 1, b = 2, c = 3, d = 4} for k in pairs(c) do c[k] = nil c[1] = nil end print(next(c))
            """));
    }

    [Fact]
    public void PairsWhileUpdatingFields()
    {
        // u[1] is cleared first, so pairs visits keys 2 to 5 plus x and y, 6 in all, and each
        // value goes up by one. Clearing a and changing c in the middle of the loop still gives 3
        // visits.
        Assert.Equal("6\t2\t3\n3\n", Yes.Run("""
            local u = {10, 20, 30, 40, 50, x = 1, y = 2} u[1] = nil local n = 0 for k, v in pairs(u) do n = n + 1 u[k] = v + 1 end print(n, u.x, u.y)
            local t = {} t.a = 1 t.b = 2 t.c = 3 local n = 0 for k in pairs(t) do if k == "a" then t.a = nil t.c = 30 end n = n + 1 end print(n)
            """));
    }

    [Fact]
    public void PairsOverAWeakTableGoesOnAfterACollection()
    {
        // Ten keys are kept alive by keep. Removing entry 3 and collecting during the loop must
        // not stop the iteration from reaching all 10 of them. In w only k1 is unkept, so 4 kept
        // keys are counted. In v the only unkept value, at key 20, is collected after it has been
        // visited, so 5 are counted.
        Assert.Equal("10\n4\n5\n", Yes.Run("""
            local keep, cache = {}, setmetatable({}, {__mode = "k"})
            for i = 1, 20 do local o = {} cache[o] = i if i <= 10 then keep[o] = true end end
            local visited = 0
            for obj, n in pairs(cache) do if keep[obj] then visited = visited + 1 end if n == 3 then cache[obj] = nil collectgarbage() end end
            print(visited)
            local w, v = setmetatable({}, {__mode = "v"}), setmetatable({}, {__mode = "v"})
            for i = 1, 5 do local o = {} if i ~= 1 then keep["k" .. i] = o end w["k" .. i] = o end
            local n = 0 for k in pairs(w) do if keep[k] then n = n + 1 end collectgarbage() end print(n)
            for i = 1, 5 do local o = {} if i ~= 2 then keep[i] = o end v[i * 10] = o end
            n = 0 for k in pairs(v) do n = n + 1 if k == 20 then collectgarbage() end end print(n)
            """));
    }

    /// <summary>Best of five runs of the code, after the setup has run with n set to the size.</summary>
    static double BestTime(int n, string setup, string code)
    {
        // The setup runs once with the global n set. Only the timed code is repeated, so it must
        // leave the state ready for the next run.
        var script = Yes.Engine();
        Assert.Equal(ScriptStatus.Ok, script.DoString($"n = {n} " + setup));
        double best = double.MaxValue;
        for (int r = 0; r < 5; r++)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(ScriptStatus.Ok, script.DoString(code));
            best = Math.Min(best, watch.Elapsed.TotalSeconds);
        }
        return best;
    }

    // Eight times the work takes about eight times as long; work that grows with the square would take 64.
    static void AssertLinear(string setup, string code)
    {
        // The first result is thrown away as a warm-up. The bound of 30 allows for timing noise
        // while still being far below the factor of 64 that quadratic work would give.
        BestTime(2500, setup, code);
        Assert.InRange(BestTime(20000, setup, code) / BestTime(2500, setup, code), 0, 30);
    }

    [Fact]
    public void ClearedEntryPastTheEndStaysOutOfTheArray()
    {
        // Trace: after slot 3 is cleared and "b" is stored in slot 2, insert places "x" at 3,
        // giving "a,b,x". For u, #u is 2, remove returns "b", and u[2] is nil afterwards.
        Assert.Equal("3\tb\ta,b,x\n2\tb\t1\tnil\n", Yes.Run("""
            local t = {"a"} t[3] = "c" t[3] = nil t[2] = "b" table.insert(t, "x") print(#t, t[#t - 1], table.concat(t, ","))
            local u = {} u[2] = "b" u[3] = "c" u[3] = nil u[1] = "a" print(#u, table.remove(u), #u, u[2])
            """));
    }

    [Fact]
    public void ArrayGrowingOntoAClearedEntryTakesItsKey()
    {
        // pairs visits 1, 2, 3, 4 and x, which is 5 keys. Key 4 is cleared during the loop, so #t
        // ends up as 3.
        Assert.Equal("5\t3\n", Yes.Run("""
            local t = {1, 2, x = "a"} t[4] = 4 t[4] = nil t[3] = 3 t[4] = 4 local n = 0 for k in pairs(t) do n = n + 1 if k == 4 then t[k] = nil end end print(n, #t)
            """));
    }

    [Fact]
    public void PairsTimeGrowsWithSize()
    {
        AssertLinear("t = {} for i = 1, n do t['k' .. i] = i end", "for k in pairs(t) do end");
    }

    [Fact]
    public void QueueTimeGrowsWithSize()
    {
        AssertLinear("q, head, tail = {}, 1, 0 for i = 1, n do tail = tail + 1 q[tail] = i end",
            "for i = 1, n do q[head] = nil head = head + 1 tail = tail + 1 q[tail] = i end");
    }

    [Fact]
    public void NilWrittenToAMissingKeyStoresNothing()
    {
        // Assigning nil to a key that is not in the table must leave the table empty, and the cost
        // must not build up over the iterations.
        AssertLinear("t = {}", "for i = 1, n do t['job' .. i] = nil assert(next(t) == nil) end");
    }

    [Fact]
    public void EmptyFileRunsAndLoads()
    {
        // An empty file run with dofile returns no values, and loadfile still returns a function.
        Assert.Equal("0\tfunction\n", Yes.Run("""
            local name = os.tmpname() io.open(name, "w"):close()
            print(select("#", dofile(name)), type(loadfile(name))) os.remove(name)
            """));
    }

    [Fact]
    public void SortOfEqualValuesOnASmallStack()
    {
        string output = null;
        // Every value is 1 except the six multiples of 500. After sorting, t[1] and t[2994] are 1
        // and t[3000] is 3000, and the sort must fit in the 128 KiB stack even though most values
        // are equal.
        var thread = new Thread(() => output = Yes.Run("local t = {} for i = 1, 3000 do t[i] = i % 500 == 0 and i or 1 end table.sort(t) print(t[1], t[2994], t[3000])"), 128 * 1024);
        thread.Start();
        thread.Join();
        Assert.Equal("1\t1\t3000\n", output);
    }
}

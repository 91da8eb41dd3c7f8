/*
 * Runs scripts that suspend and resume coroutines and compares their printed output. They cover
 * locals kept across yields, yields inside pcall and xpcall, coroutine status values, missing
 * resume values becoming nil, a repeatedly called load reader, and a resume whose results cannot
 * be returned.
 */
namespace YScript.Tests;

public class CoroutineTests
{
    [Fact]
    public void YieldsPcallAndLoadReader()
    {
        // The third co call passes 1, 2 as the results of the second yield. Errors raised after a
        // yield inside pcall and xpcall are still caught, and xpcall's handler turns 'e' into
        // 'H:e'. load calls its reader until it returns the empty string, giving a chunk that
        // returns 42.
        Assert.Equal("ab\tab\n1\t2\nfalse\te\tH:e\nend\n42\n", Yes.Run(@"
            local co = coroutine.wrap(function() local s = 'a' coroutine.yield(1) local r = s .. 'b' print(r, s .. 'b') print(coroutine.yield()) end)
            co() co() co(1, 2)
            co = coroutine.wrap(function()
                local a, m = pcall(function() coroutine.yield() error('e', 0) end)
                local b, n = xpcall(function() coroutine.yield() error('e', 0) end, function(m) return 'H:' .. m end)
                print(a, m, n) return 'end' end)
            co() co() print(co())
            local n = 0
            print(load(function() n = n + 1 return n == 1 and 'return 42' or '' end)())"));
    }

    [Fact]
    public void LongChunks()
    {
        // pad holds 300 named fields and 300 list items, which makes the chunk long. pad.k1 +
        // 3000000000 stays an integer, 3000000001.
        string pad = "local pad = {" + string.Concat(Enumerable.Range(0, 300).Select(i => $"k{i} = {i}, ")) + string.Join(", ", Enumerable.Range(1, 300)) + "}";
        // The message for indexing nil t names it as (local 't'). load returns its error instead
        // of raising it, so xpcall never calls the handler and m is load's message.
        Assert.Equal("300\t300\t299\t1.75\t3000000001\nX\tB\t3\t1\t0\n(local 't')\ttrue\n", Yes.Run(pad + @"
            local o = {v = 1.5} function o:get() return self.v + 0.25 end
            print(#pad, pad[300], pad.k299, o:get(), pad.k1 + 3000000000)
            local e = {a = 'X'}
            local function g(c) return e[c] or c:upper() end
            local function f(a, b, ...) return a, select('#', ...) end
            print(g('a'), g('b'), (e.z or 2) + 1, f(1))
            local ok, f, m = xpcall(load, function() return 'handled' end, 'x x')
            print(select(2, pcall(function() local t = nil return t.x end)):match('%(.*%)'), m ~= 'handled')"));
    }

    [Fact]
    public void StatusNormal()
    {
        // outer resumed the inner coroutine, so from inside the inner one both outer and main are
        // 'normal' and the inner one is 'running'. Closing a normal coroutine is an error.
        Assert.Equal("normal\tnormal\trunning\tcannot close a normal coroutine\n", Yes.Run(@"
            local main, outer = coroutine.running()
            outer = coroutine.create(function() coroutine.resume(coroutine.create(function()
                print(coroutine.status(outer), coroutine.status(main), coroutine.status(coroutine.running()), select(2, pcall(coroutine.close, outer)))
            end)) end)
            coroutine.resume(outer)"));
    }

    [Fact]
    public void ResumeWithFewerValuesGivesNil()
    {
        // Missing resume values fill with nil: x is 10 and y nil. A yield reached through a method
        // call gives 'p', nil, nil.
        Assert.Equal("10\tnil\np\tnil\tnil\n", Yes.Run(
            "local co = coroutine.wrap(function() local x, y = coroutine.yield('a', 'b') print(x, y) end) co() co(10) " +
            "co = coroutine.create(function() local obj = {y = function(self, ...) return coroutine.yield(...) end} local x, y, z = obj:y(1, 2, 3) print(x, y, z) end) " +
            "coroutine.resume(co) coroutine.resume(co, 'p')"));
    }

    [Fact]
    public void TooManyResultsStayOffTheCallersStack()
    {
        // Returning 600000 values makes resume fail with 'too many results'. The caller's own
        // 450000 varargs must stay intact, the coroutine ends up dead, and a second resume fails.
        Assert.Equal("false\ttoo many results to resume\t450000\t450000\tdead\tcannot resume dead coroutine\n", Yes.Run(@"
            local co = coroutine.create(function() return table.unpack({}, 1, 600000) end)
            local function g(...)
                local ok, m = coroutine.resume(co)
                print(ok, m, select('#', ...), (select(-1, ...)), coroutine.status(co), select(2, coroutine.resume(co)))
            end
            local t = {} for i = 1, 450000 do t[i] = i end
            g(table.unpack(t))"));
    }
}

/*
 * Runs script chunks through Yes.Run and compares the printed text, each tab-separated line being
 * one print call, to pin down how the virtual machine behaves at edge cases. The cases cover
 * integer and float arithmetic, loops and table keys at the integer limits, metatables,
 * coroutines, binary chunks and to-be-closed variables. The last test works directly on the
 * runtime's stack slots and frames.
 */
namespace YScript.Tests;

public class VmTests
{
    [Fact]
    public void ArithmeticAndShifts()
    {
        // Floor division and modulo round toward minus infinity, so -7//2 is -4, -7%3 is 2 and
        // 7%-3 is -2. Shifting by 64 or more gives 0. The second print repeats these cases through
        // locals, and also expects mininteger // -1 to wrap back to mininteger and 3//0.0 to be
        // math.huge.
        Assert.Equal("-4\t2\t-2\ttrue\t0\t0\n-4\t2\t-2\ttrue\ttrue\ttrue\ttrue\t0\t0\n", Yes.Run(@"
            print(-7//2, -7%3, 7%-3, -5.5%2 == 0.5, 1<<64, 1>>65)
            local a, b, c, h, s = -7, 2, 3, 0.5, 64
            print(a//b, a%c, -a%-c, 5//h == 10 and math.type(5//h) == 'float', c//(h-h) == math.huge,
                (a-h)%b == 0.5, math.mininteger // -1 == math.mininteger, 1<<s, 1<<(s+1))"));
    }

    [Fact]
    public void LoopsAndTables()
    {
        // Each loop reaches an integer limit and runs exactly three times without wrapping, so c
        // is 6. The float keys 1e15 and -1.0 must land on the same slots as the integers
        // 1000000000000000 and -1.
        Assert.Equal("6\ttrue\na\tm\tx\tx\tnil\tneg\n", Yes.Run(@"
            local m, n, c, last = math.maxinteger, math.mininteger, 0
            for i = m-2, m do c = c + 1 last = i end
            for i = n+2, n, -1 do c = c + 1 end
            print(c, last == m)
            local t = {} t[2147483648] = 'a' t[m] = 'm' t[1e15] = 'x' t[-1.0] = 'neg'
            print(t[2147483648], t[m], t[10^15], t[1000000000000000], t[0], t[-1])"));
    }

    [Fact]
    public void MetamethodsAndErrorHandling()
    {
        // When the xpcall handler itself errors, the result is false plus the handler's message
        // 'h', and the chunk still goes on to print 'on'.
        Assert.Equal("neg\nfalse\th\non\n", Yes.Run(@"
            print(-setmetatable({}, {__unm = function() return 'neg' end}))
            print(xpcall(function() error('x') end, function(m) error('h', 0) end))
            print('on')"));
        var script = Yes.Engine();
        // A syntax error is reported as ErrorSyntax and leaves exactly one value on the stack.
        Assert.Equal(ScriptStatus.ErrorSyntax, script.Load("x = = 1", "chunk"));
        Assert.Equal(1, script.Top());
    }

    [Fact]
    public void Coroutines()
    {
        // pcall around yield still passes 'y' out to the caller. Resuming a dead coroutine twice
        // gives false both times, with equal messages.
        Assert.Equal("y\ndone\nfalse\tx\nfalse\tfalse\ttrue\n", Yes.Run(@"
            local co = coroutine.wrap(function() pcall(coroutine.yield, 'y') return 'done' end)
            print(co()) print(co())
            print(coroutine.wrap(function() return pcall(error, 'x') end)())
            local d = coroutine.create(function() end) coroutine.resume(d)
            local ok1, e1 = coroutine.resume(d) local ok2, e2 = coroutine.resume(d)
            print(ok1, ok2, e1 == e2)"));
    }

    [Fact]
    public void BinaryChunksAndLexer()
    {
        // The reader function hands out the dumped chunk five bytes at a time. Loading it either
        // way must rebuild a function that doubles 21 to 42.
        Assert.Equal("42\t42\t1\t0\n", Yes.Run(@"
            local s, pos = string.dump(function(a) return a*2 end), 1
            local function read() if pos <= #s then pos = pos + 5 return s:sub(pos - 5, pos - 1) end end
            print(load(s)(21), load(read)(21), #'\0', ('a\0b'):byte(2))"));
    }

    [Fact]
    public void IntegerComparisonsAndLogicalShifts()
    {
        // The values just above 2^53 must compare and pick exactly as integers. maxinteger + 0.0
        // rounds up to 2^63, so it is not <= maxinteger.
        Assert.Equal("true\ttrue\t9007199254740993\t9007199254740992\ttrue\tfalse\n", Yes.Run(@"
            print(math.maxinteger - 1 < math.maxinteger, 9007199254740992 < 9007199254740993, math.max(9007199254740992, 9007199254740993),
                math.min(9007199254740993, 9007199254740992), math.maxinteger < 2^63, math.maxinteger + 0.0 <= math.maxinteger)"));
        // Right shift fills with zeros, so -1 >> 1 is maxinteger. A negative count shifts the
        // other way: 3 >> -1 is 6, and 1 << -1 is 0.
        Assert.Equal("9223372036854775807\t6\t0\t1\t0\n", Yes.Run("local n = -1 print(-1 >> 1, 3 >> -1, 1 << n, -1 >> 63, 1 << -64)"));
    }

    [Fact]
    public void NaNInALocalDiffersFromItself()
    {
        Assert.Equal("true\tfalse\n", Yes.Run("local v = 0/0 print(v ~= v, v == v)"));
    }

    [Fact]
    public void ChainedIndexHandlersGetTheirOwnTable()
    {
        // The inner __index handler receives P, not the child, so rawget finds 'P'. The __newindex
        // chain stores into N, which leaves c.y nil.
        Assert.Equal("P\nnil\t1\n", Yes.Run(
            "local P = setmetatable({name = 'P'}, {__index = function(t, k) return rawget(t, 'name') end}) print(setmetatable({name = 'c'}, {__index = P}).x) " +
            "local N = setmetatable({}, {__newindex = function(t, k, v) rawset(t, k, v) end}) local c = setmetatable({}, {__newindex = N}) c.y = 1 print(rawget(c, 'y'), rawget(N, 'y'))"));
    }

    [Fact]
    public void SharedMetatablesCoverTheWholeType()
    {
        // One metatable per type covers both integers and floats (4 → 8, 4.5 → 9), both booleans,
        // and every function.
        Assert.Equal("8\ttrue\t9\nB\tB\nfn\tfn\n", Yes.Run(
            "debug.setmetatable(1, {__index = {twice = function(n) return n * 2 end}}) local a, b = 4, 4.5 print(a:twice(), pcall(function() return b:twice() end)) " +
            "debug.setmetatable(true, {__tostring = function() return 'B' end}) print(tostring(true), tostring(false)) " +
            "debug.setmetatable(print, {__index = {k = 'fn'}}) print(print.k, (function() end).k)"));
    }

    [Fact]
    public void TableConstructorsEndingInResumedYield()
    {
        // The constructor takes all values passed to the resume, so resuming with only 'a' gives
        // length 1.
        Assert.Equal("1\ta\tnil\n", Yes.Run(@"
            local co = coroutine.wrap(function() local t = {coroutine.yield(1, 2, 3)} print(#t, t[1], t[2]) end)
            co() co('a')"));
    }

    [Fact]
    public void ToBeClosedValues()
    {
        // Capturing x in a closure closes nothing, but y is still closed when g returns.
        Assert.Equal("1\nclosed\t2\n", Yes.Run(@"
            local mt = {__close = function(v) print('closed', v.n) end}
            local function f() local x = setmetatable({n = 1}, mt) return function() return x end end
            print(f()().n)
            local function g() local y <close> = setmetatable({n = 2}, mt) return function() return y end end
            g()"));
        // The for loop's fourth value is closed when the loop ends, before x, whose n is
        // select('#') = 2.
        Assert.Equal("closed\tfor\nclosed\t2\n", Yes.Run(@"
            local mt = {__close = function(v) print('closed', v.n) end}
            local function f(...) local x <close> = setmetatable({n = select('#', ...)}, mt)
                for k in next, {1}, nil, setmetatable({n = 'for'}, mt) do end end
            f(1, 2)"));
    }

    [Fact]
    public void StackSlotsAndFrames()
    {
        var none = new YScript.Runtime.Stack.StackSlot();
        none.SetNone();
        var nil = new YScript.Runtime.Stack.StackSlot();
        nil.SetNil();
        // A none slot and a nil slot hash and compare equal, so the set keeps one entry.
        Assert.Single(new HashSet<YScript.Runtime.Stack.StackSlot> { none, nil });
        var stack = new YScript.Runtime.Stack.Stack(10, 100);
        stack.SetTop(5);
        var frame = stack.OpenFrame(3);
        Assert.Equal(3, frame.IncTop());
        Assert.Equal(3, frame.StackSize);
    }
}

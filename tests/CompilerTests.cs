/*
 * Runs short scripts with Yes.Run and compares its returned text with the lines their print calls
 * should produce: values joined by tabs, one newline per call. The snippets cover register and
 * scope handling, multiple assignment, constant folding, and/or operands, to-be-closed variables,
 * goto labels and escapes. A few use Yes.Error and only check that the message holds a phrase. One
 * fact builds a bytecode listing directly from parser and compiler, then probes ScriptFunction's
 * address-to-line entries. The facts share no state.
 */
namespace YScript.Tests;

public class CompilerTests
{
    [Fact]
    public void RegistersAndScopes()
    {
        // A local function is in scope inside its own body, so fact can call itself: fact(5) =
        // 5*4*3*2*1 = 120.
        Assert.Equal("120\n", Yes.Run("for i=1,2 do end local function fact(n) if n<=1 then return 1 end return n*fact(n-1) end print(fact(5))"));
        // Local a goes out of scope before b is declared, and the closure captures b, so f()
        // returns 2.
        Assert.Equal("2\n", Yes.Run("do local a=1 end local b=2 local f=function() return b end print(f())"));
        Assert.Equal("6\n", Yes.Run("while false do local k=1 end local n=0 if n<5 then n=6 end print(n)"));
        // The loop limits come from a field and then from a call, giving 1..3 and then 1..2.
        Assert.Equal("1\n2\n3\n1\n2\n", Yes.Run("local t={a=3} for i=1,t.a do print(i) end local function f() return 2 end for i=1,f() do print(i) end"));
        // The until condition can see y, a local of the loop body. y takes 0, 1, 2, 3, and the
        // loop stops after the pass where y is 3, when x has reached 4.
        Assert.Equal("4\n", Yes.Run("local x=0 repeat local y=x; x=x+1 until y>=3 print(x)"));
        // The right-hand sides are evaluated before the new locals come into scope, so the inner x
        // is outer x + 1 = 2 and y is the outer x, 1.
        Assert.Equal("2\t1\n", Yes.Run("local print = print local x = 1 do local x, y = x + 1, x print(x, y) end"));
    }

    [Fact]
    public void AssignmentAndUpvalues()
    {
        // Assigning c inside set writes the captured outer local rather than creating a global, so
        // c becomes 7.
        Assert.Equal("7\n", Yes.Run("local c=0 local function set(a,v) c=v end set(1,7) print(c)"));
        // a,b=b,a swaps to 2 1, and x,y,z=z,x,y rotates to 3 1 2. In i, t[i] = i+1, 20 the index
        // uses i before it is assigned, so t[1] gets 20, t[2] stays nil and i becomes 2.
        Assert.Equal("2\t1\n3\t1\t2\n2\t20\tnil\n", Yes.Run(
            "local a,b=1,2 a,b=b,a print(a,b) local x,y,z=1,2,3 x,y,z=z,x,y print(x,y,z) local t={} local i=1 i, t[i] = i+1, 20 print(i, t[1], t[2])"));
    }

    [Fact]
    public void Expressions()
    {
        // y or 0 gives 5, and 0 once y is nil. d and '/' or '' gives the empty string for false d,
        // and in the loop only the second pass appends '/'.
        Assert.Equal("15\n10\nx\nx\nx/\n", Yes.Run(
            "y=5 x=10 print(x + (y or 0)) y=nil print(x + (y or 0)) local d=false print('x'..(d and '/' or '')) for i=1,2 do print('x'..(i>1 and '/' or '')) end"));
        // 2.5 > 1 is true. The constructor {1000 < 1, 3} has two entries whatever the first one
        // is, so # gives 2. Unary minus binds looser than ^, so -x^2 is -(2^2) = -4.
        Assert.Equal("true\t2\n-4\n", Yes.Run("local t={a=1} print(2.5 > t.a, #{1000 < t.a, 3}) local x=2 print(-x^2)"));
        // Folding leaves a division by zero to run time, which treats it as it treats variables.
        Assert.Equal("true\ttrue\n", Yes.Run("local a,b,c=3,0,0.0 print(pcall(function() return 3 % 0 end) == pcall(function() return a % b end), " +
            "tostring(select(2, pcall(function() return 3 // 0.0 end))) == tostring(select(2, pcall(function() return a // c end))))"));
        // The result 'sub1' shows that a - 1 called __sub and not __add.
        Assert.Equal("sub1\n", Yes.Run("local a=setmetatable({}, {__sub=function(a,b) return 'sub'..b end, __add=function(a,b) return 'add'..b end}) print(a - 1)"));
    }

    [Fact]
    public void CloseAtBlockEndAndBreak()
    {
        // Each loop pass closes its own x at the end of the body. On i == 2, break still closes
        // that pass's x before 'after' prints, and no third pass runs.
        Assert.Equal("closed\nafter\nclosed\t1\nclosed\t2\nafter\n", Yes.Run(
            "do local x <close> = setmetatable({}, {__close=function() print('closed') end}) end print('after') " +
            "for i=1,3 do local x <close> = setmetatable({}, {__close=function() print('closed', i) end}) if i==2 then break end end print('after')"));
        // goto out leaves the do block and closes x on the way out. After goto done each closure
        // keeps its own j, so fs[1]() and fs[2]() give 1 and 2.
        Assert.Equal("closed\n1\t2\n", Yes.Run(
            "do local x <close> = setmetatable({}, {__close=function() print('closed') end}) goto out end ::out:: " +
            "local fs = {} for i = 1, 3 do local j = i fs[i] = function() return j end if i == 2 then goto done end end ::done:: print(fs[1](), fs[2]())"));
    }

    [Fact]
    public void ErrorInCloseIsRaised()
    {
        // In the first call, pcall gets the error raised by __close. In the second, error('orig')
        // unwinds and b is closed first, raising 'in close', which replaces 'orig'. a's handler
        // then receives 'in close' as its error argument, and pcall reports that message.
        Assert.Equal("false\tclose failed\nin close\nfalse\tin close\n", Yes.Run(
            "print(pcall(function() local a <close> = setmetatable({}, {__close = function() error('close failed', 0) end}) end)) " +
            "print(pcall(function() local a <close> = setmetatable({}, {__close = function(_, e) print(e) end}) " +
            "local b <close> = setmetatable({}, {__close = function() error('in close', 0) end}) error('orig', 0) end))"));
    }

    [Fact]
    public void JumpingExpressionsAsTableKeys()
    {
        // t[x or 1] reads and writes t[2], and the constructor key [x or 1] is 2. Comparisons give
        // the boolean keys true and false, so c[x == 3] finds 'F', and the assignment through c[x
        // > 1] replaces c[true].
        Assert.Equal("b\tz\t5\tz\nT\tF\tnew\n", Yes.Run(
            "local t, x = {'a', 'b'}, 2 local u = t[x or 1] t[x or 1] = 'z' local k = {[x or 1] = 5} print(u, t[2], k[2], t[x == 2 and 2 or 1]) " +
            "local c = {[true] = 'T', [x < 1] = 'F'} print(c[x > 1], c[x == 3], (function() c[x > 1] = 'new' return c[true] end)())"));
    }

    [Fact]
    public void ZeroIsTrue()
    {
        // Only nil and false count as false here. 0 and 0.0 are true, so not n gives false, n or
        // 'default' gives 0, the while 0.0 loop runs once before break, and if 0 takes its branch.
        Assert.Equal("true\tyes\tfalse\t0\nif0\t0\tfalse\tfalse\t1\n", Yes.Run(
            "local n = 0 print(n and true or false, n and 'yes', not n, n or 'default') " +
            "local c = 0 while 0.0 do c = c + 1 break end if 0 then print('if0', 0 or 5, not 0, not 0.0, c) end"));
        // The number 0 has no __close metamethod, so declaring it <close> fails with a message
        // naming it non-closable.
        Assert.Contains("non-closable", Yes.Error("local x <close> = 0"));
    }

    [Fact]
    public void AndOrExpressionsAsTables()
    {
        // A parenthesized or result must work as the base of both a field index and a method call.
        // opts is not nil, so both reads give true, and s:upper() gives ABC.
        Assert.Equal("true\ttrue\nABC\n", Yes.Run("""
            local opts, s = {verbose = true}, "abc"
            print((opts or {}).verbose, (opts or {})["verbose"])
            print((s or ""):upper())
            """));
    }

    [Fact]
    public void AndOrOperandsLeaveNoStrayValue()
    {
        // a and f(a) is 10, used in addition (11), in a concatenation inside a constructor ('x5',
        // with #t = 2) and under unary minus (-10). The trailing 'z' values show that no extra
        // value slipped into the lists.
        Assert.Equal("11\n2\tx5\tz\n-10\tz\n", Yes.Run("""
            local a = 5 local function f(x) return x * 2 end
            print(1 + (a and f(a)))
            local t = {"x" .. (a and tostring(a)), "z"} print(#t, t[1], t[2])
            print(-(a and f(a)), "z")
            """));
    }

    [Fact]
    public void LabelsBelongToTheirBlock()
    {
        // Each ::skip:: belongs to its own loop body, so line a prints only i = 2 and line b only
        // i = 1. Labels inside a nested do or for block are not visible from outside it, so those
        // gotos reach the body-level labels. The name x may be declared both inside a block and
        // after it.
        Assert.Equal("a\t2\nb\t1\nc\t1\nc\t3\nd\t2\n", Yes.Run("""
            for i = 1, 2 do if i == 1 then goto skip end print("a", i) ::skip:: end
            for i = 1, 2 do if i == 2 then goto skip end print("b", i) ::skip:: end
            do goto x ::x:: end ::x::
            for i = 1, 3 do if i == 2 then goto nxt end do ::nxt:: end print("c", i) ::nxt:: end
            for i = 1, 2 do if i == 1 then goto skip end for j = 1, 1 do ::skip:: end print("d", i) ::skip:: end
            """));
        // A label inside a block that has ended cannot be reached by a later goto.
        Assert.Contains("no visible label 'y'", Yes.Error("do ::y:: end goto y"));
    }

    [Fact]
    public void EscapedQuotesInEitherString()
    {
        // \' is valid inside a double-quoted string and \" inside a single-quoted one, each giving
        // one character.
        Assert.Equal("it's\t1\nsay \"hi\"\t1\n", Yes.Run("""
            print("it\'s", #"\'")
            print('say \"hi\"', #'\"')
            """));
    }

    [Fact]
    public void NilLoadAfterAnOrEndingInNil()
    {
        // An or whose right operand is nil and a local without an initializer must both load
        // correctly, giving 5 and nil.
        Assert.Equal("5\tnil\n", Yes.Run("local t = {x = 5} local v = t.x or nil local count print(v, count)"));
    }

    [Fact]
    public void ShiftsByWideLiterals()
    {
        // 255 << 8 = 65280, 0xFF00 >> 8 = 255 and 1000 >> 8 = 3. A shift of 64 or more gives 0 in
        // either direction, and >> fills with zeros, so -1 >> 200 is 0.
        Assert.Equal("65280\t255\t3\t0\t0\n", Yes.Run("local n, m, one = 8, -1, 1 print(255 << n, 0xFF00 >> n, 1000 >> n, m >> 200, one << 300)"));
    }

    [Fact]
    public void CalledFunctionLiteralAsRightOperand()
    {
        // A called function literal works as the right operand of .. and of +: 'a'..1 gives 'a1',
        // and #'ab' + 3 gives 5.
        Assert.Equal("a1\t5\n", Yes.Run("""print("a" .. (function() return 1 end)(), #"ab" + (function() return 3 end)())"""));
    }

    [Fact]
    public void VarargFunctionInsideAFunctionExpression()
    {
        // g is vararg inside a non-vararg function expression, and f returns both of g's values.
        Assert.Equal("1\t2\n", Yes.Run("local f = function() local function g(...) return ... end return g(1, 2) end print(f())"));
    }

    [Fact]
    public void FoldedAndOrAsConcatOperand()
    {
        // nil or v, true and v and false or v each reduce to v, so every concatenation starts with
        // 'a'.
        Assert.Equal("ax\tab\taa\n", Yes.Run("""local v = "a" print((nil or v) .. "x", (true and v) .. "b", (false or v) .. v)"""));
    }

    [Fact]
    public void AndOrEndingInConcatAsConcatOperand()
    {
        // .. binds tighter than or, and k is 'zb', so k or w .. 5 gives 'zb', producing 'azb' and
        // then 'azbz'. k and 'q' gives 'q', framed as '[q]'. With n nil the or falls through to w
        // .. 5 = '75', giving 'a75'.
        Assert.Equal("azb\tazbz\t[q]\ta75\n", Yes.Run("""
            local k, w, n = "zb", 7, nil
            print("a" .. (k or w .. 5), ("a" .. (k or w .. 5)) .. "z", "[" .. ("" .. (k and "q" or k .. "")) .. "]", "a" .. (n or w .. 5))
            """));
    }

    [Fact]
    public void SemicolonBeforeBlockEndAndFractionBeforeE()
    {
        // Semicolons are accepted right before end and at the end of the chunk.
        Assert.Equal("2\n", Yes.Run("local x = 1; do local y = x; end if x then x = 2; end print(x);"));
        // 1.5e is not a complete numeral, and the error reported is the missing ')' of the call.
        Assert.Contains("')' expected", Yes.Error("local e = 1 print(1.5e)"));
    }

    [Fact]
    public void ExtraArgFormatAndLinesInDecreasingOrder()
    {
        // A constructor with 600 items must produce an EXTRAARG line with 1 as its first operand
        // in the listing.
        var code = "return {" + string.Join(",", Enumerable.Repeat("0", 600)) + "}";
        var lexer = Yes.Engine().CreateScriptLexer(new IO.YScriptTextReader(code), "chunk");
        var listing = new Code.CodeDecompiler().Decompile(new Code.ScriptCompiler().Compile(new Code.ScriptParser().Parse("chunk", lexer), lexer.ScriptCode));
        Assert.Matches(@"EXTRAARG\s+1\s", listing);
        // The entries (10, 5) and (4, 3) are registered in decreasing order of their first value.
        // Looking up 6 must still return 3, the value paired with 4, the nearest registered key
        // below 6.
        var f = new Code.ScriptFunction();
        f.RegisterLineOfAddress(10, 5);
        f.RegisterLineOfAddress(4, 3);
        Assert.Equal(3, f.FindLineOfAddress(6));
    }

    [Fact]
    public void CapturedLocalsCloseAtTheirRegister()
    {
        // a, b and c go out of scope before x and each loop's j are declared, yet each closure
        // must return its own captured value: 10, then 1, 2, 3.
        Assert.Equal("10\n1\t2\t3\n", Yes.Run("""
            local fs = {}
            do local a, b, c = 1, 2, 3 end
            do local x = 10 fs[1] = function() return x end end
            local y = 20
            print(fs[1]())
            local function f()
              local gs = {}
              do local a, b, c = 1, 2, 3 end
              for i = 1, 3 do local j = i gs[i] = function() return j end end
              return gs[1](), gs[2](), gs[3]()
            end
            print(f())
            """));
    }
}

/*
 * Checks the wording of script error messages: the kind and name of the variable, the argument
 * position, basic type names, and string.format output and errors. Yes.Error returns the message,
 * and most checks use EndsWith or Contains so that the chunk-name prefix does not have to match.
 */
namespace YScript.Tests;

public class MessagesTests
{
    [Fact]
    public void ScriptErrorNamesValueAndPosition()
    {
        Assert.EndsWith("]:2: attempt to index a nil value (local 't')", Yes.Error("local t = nil\nt.x = 1"));
        Assert.EndsWith(":1: attempt to index a nil value (global 'y')", Yes.Error("x = y.z"));
        Assert.EndsWith(":1: attempt to index a nil value (field 'a')", Yes.Error("local t = {} print(t.a.b)"));
        Assert.EndsWith(":1: bad argument #1 to 'string.rep' (string expected, got no value)", Yes.Error("string.rep()"));
    }

    [Fact]
    public void ErrorsNameTypesNotVariants()
    {
        // got pulls the word after "got" from next's argument error, so booleans, numbers and
        // functions must be reported by their basic type names.
        Assert.Equal("boolean\tnumber\tfunction\n", Yes.Run("local function got(v) return (select(2, pcall(next, v)):match('got (%a+)')) end print(got(true), got(1), got(got))"));
        Assert.EndsWith(":1: attempt to get length of a number value (local 'n')", Yes.Error("local n = 5 print(#n)"));
    }

    [Fact]
    public void ArgumentNumbers()
    {
        Assert.EndsWith("bad argument #2 to 'math.fmod' (zero)", Yes.Error("math.fmod(1, 0)"));
        Assert.EndsWith("bad argument #1 to 'math.max' (number expected, got no value)", Yes.Error("math.max()"));
        Assert.EndsWith("bad argument #1 to 'math.min' (number expected, got no value)", Yes.Error("math.min()"));
        Assert.Contains("bad argument #1 to 'read'", Yes.Error("io.stdin:read('x')"));
    }

    [Fact]
    public void StringFormat()
    {
        // Worked examples: %+04d of 42 gives "+042", %A of 1 gives "0X1P+0", %6s pads the
        // 5-character string with one space, and %g of 1e6 gives "1e+06".
        Assert.Equal(" 3.14|+042|ff|0X1P+0| 'a\"b'|\"x\\\"y\"|1e+06|100%\n",
            Yes.Run("print(string.format('%5.2f|%+04d|%x|%A|%6s|%q|%g|%d%%', 3.14159, 42, 255, 1, \"'a\\\"b'\", 'x\"y', 1e6, 100))"));
        Assert.EndsWith("invalid option '%y' to 'format'", Yes.Error("string.format('%y', 1)"));
        // Each value is written with %q, loaded back, and checked for the same value and the same
        // integer or float subtype. A mismatch prints the value, so empty output means every value
        // survived the round trip, including infinities, mininteger and control characters
        // followed by digits.
        Assert.Equal("", Yes.Run("""
            for _, x in ipairs{1.5, 0.1, 1e100, math.huge, -math.huge, math.mininteger, 2.0, "\1" .. "2", "\0" .. "1", "\r" .. "5", "a\nb\\"} do
              local y = load("return " .. string.format("%q", x))()
              if y ~= x or math.type(y) ~= math.type(x) then print(x) end
            end
            """));
    }
}

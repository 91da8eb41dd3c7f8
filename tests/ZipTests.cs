/*
 * Tests the zip library from script code. Each chunk runs with a fresh temporary directory in D,
 * and all of its archives are created there. The tests cover writing, appending, listing, reading,
 * replacing and removing entries, whole-directory compression and extraction, use across
 * coroutines, and the messages of failing calls.
 */
namespace YScript.Tests;

public class ZipTests
{
    /// <summary>Runs the chunk with zip loaded and D a new temp directory, whose path is cut from the output.</summary>
    static string Run(string code)
    {
        // A unique folder name keeps tests apart. The backslashes become forward slashes and a
        // trailing slash is added, so D .. 'name' forms a path and the folder text can be stripped
        // from the output.
        string dir = Path.Combine(Path.GetTempPath(), "yszip-" + Guid.NewGuid().ToString("N")).Replace('\\', '/') + "/";
        Directory.CreateDirectory(dir);
        return Yes.Run($"local zip = require 'zip' local D = '{dir}' " + code).Replace(dir, "");
    }

    [Fact]
    public void WritesReopensAndReadsBack()
    {
        // Before close, an entry added in 'w' mode shows size nil. After close, zip.type turns
        // 'archive' into 'closed archive'. Read back, 'x.txt' has size 5 and 'd/' is a directory
        // of size 0.
        Assert.Equal("1\tnil\narchive\tclosed archive\nx.txt 5 false d/ 0 true\nhello\ttrue\tfalse\n", Run(@"
            local a = zip.open(D .. 't.zip', 'w')
            a:add('x.txt', 'hello') print(#a:entries(), a:entries()[1].size)
            a:add('d/', '') print(zip.type(a), (a:close() and zip.type(a)))
            local r = zip.open(D .. 't.zip')
            local t = {} for _, e in ipairs(r:entries()) do t[#t + 1] = e.name .. ' ' .. e.size .. ' ' .. tostring(e.isdirectory) end
            print(table.concat(t, ' ')) print(r:read('x.txt'), r:exists('d/'), r:exists('y')) r:close()"));
    }

    [Fact]
    public void UpdatesAndLists()
    {
        // Entries added or replaced in 'a' mode show size nil until closed, while the stored b.txt
        // shows 3. The list is sorted so its order is fixed.
        Assert.Equal("one\na.txt nil\nb.txt 3\nc.txt nil\nONE\tthree\tfalse\n", Run(@"
            local f = io.open(D .. 'src.txt', 'w') f:write('three') f:close()
            local w = zip.open(D .. 'u.zip', 'a') w:add('a.txt', 'one') w:add('b.txt', 'two') w:add('x.txt', 'x') w:close()
            local u = zip.open(D .. 'u.zip', 'a') print(u:read('a.txt'))
            u:replace('a.txt', 'ONE') u:remove('x.txt') u:addfile('c.txt', D .. 'src.txt')
            local t = {} for _, e in ipairs(u:entries()) do t[#t + 1] = e.name .. ' ' .. tostring(e.size) end
            table.sort(t) print(table.concat(t, '\n')) u:close()
            local r = zip.open(D .. 'u.zip') print(r:read('a.txt'), r:read('c.txt'), r:exists('x.txt')) r:close()"));
    }

    [Fact]
    public void ExtractsAndCompressesDirectory()
    {
        // With includebase, entry names start with 'in/'. The empty folder 'in/e' survives as the
        // entry 'in/e/' and comes back as a directory after extractall.
        Assert.Equal("deep\ttop\ttrue\nin/e/ in/s/f.txt in/top.txt\ntop\n", Run(@"
            io.mkdir(D .. 'in/s') io.mkdir(D .. 'in/e')
            local f = io.open(D .. 'in/s/f.txt', 'w') f:write('deep') f:close()
            f = io.open(D .. 'in/top.txt', 'w') f:write('top') f:close()
            zip.compressdir(D .. 'in', D .. 'c.zip', {includebase = true})
            zip.extractall(D .. 'c.zip', D .. 'out')
            print(io.open(D .. 'out/in/s/f.txt'):read('a'), io.open(D .. 'out/in/top.txt'):read('a'), io.direxists(D .. 'out/in/e'))
            local r = zip.open(D .. 'c.zip')
            local t = {} for _, e in ipairs(r:entries()) do t[#t + 1] = e.name end
            table.sort(t) print(table.concat(t, ' '))
            r:extract('in/top.txt', D .. 'one.txt') r:extractall(D .. 'all') r:close()
            print(io.open(D .. 'all/in/top.txt'):read('a'))"));
    }

    [Fact]
    public void WorksFromAnyCoroutine()
    {
        // An archive opened inside one coroutine is written from the main chunk and read from
        // another coroutine.
        Assert.Equal("a\tb\n", Run(@"
            local w = coroutine.wrap(function() local w = zip.open(D .. 'w.zip', 'w') w:add('x', 'a') return w end)()
            w:add('y', 'b') w:close()
            local r = zip.open(D .. 'w.zip') print(coroutine.wrap(function() return r:read('x'), r:read('y') end)())"));
    }

    [Fact]
    public void ReportsErrors()
    {
        // zip.open reports failures as nil plus a message, while methods raise errors that pcall
        // catches. Using a closed archive raises a bad-argument error, and extractall on a missing
        // file raises the not-found message.
        Assert.Equal("nil\tarchive 'none.zip' not found\n"
            + "nil\t'bad.zip' is not a valid zip archive: Central Directory corrupt.\n"
            + "false\tentry 'y' not found\nfalse\tentry 'd/' is a directory\nfalse\tentry 'x' already exists\n"
            + "false\tbad argument #1 to '?' (attempt to use a closed archive)\nfalse\tarchive 'none.zip' not found\n", Run(@"
            local f = io.open(D .. 'bad.zip', 'w') f:write('not a zip') f:close()
            print(zip.open(D .. 'none.zip')) print(zip.open(D .. 'bad.zip'))
            local a = zip.open(D .. 'e.zip', 'w') a:add('d/', '') a:add('x', '1') a:close()
            local r = zip.open(D .. 'e.zip')
            print(pcall(r.read, r, 'y')) print(pcall(r.read, r, 'd/'))
            local w = zip.open(D .. 'e.zip', 'a') print(pcall(w.add, w, 'x', '2')) w:close()
            r:close() print(pcall(r.read, r, 'x')) print(pcall(zip.extractall, D .. 'none.zip', D))"));
    }
}

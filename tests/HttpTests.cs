/*
 * Runs a local HTTP echo server on a free loopback port and shares it as an xUnit class fixture
 * with the script tests of the http module. Each test puts http and U (the server's base URL) in
 * front of its script and compares the printed output with text built from server.Url. The echo
 * reply carries the method, the raw URL, the X-A header, the content type and the body, so scripts
 * can see exactly what was sent. The tests cover the sync verbs and bodies, file targets, a client
 * with a base URL and request hooks, async requests polled with http.ready, and error messages.
 */
using System.Net;
using System.Net.Sockets;

namespace YScript.Tests;

/// <summary>A loopback echo server: "/bin" sends bytes 0-255, "/raw" the request body, "/slow" waits,
/// "/missing" is 404, anything else "METHOD URL X-A CONTENT-TYPE|BODY".</summary>
public sealed class EchoServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Url;

    public EchoServer()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        // The probe is then stopped so that the HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // The accept loop never returns, and each request gets its own task, so the 1500 ms sleep
        // of "/slow" does not hold up other requests.
        Task.Run(async () => { while (true) { var c = await listener.GetContextAsync(); _ = Task.Run(() => Handle(c)); } });
    }

    static void Handle(HttpListenerContext c)
    {
        var q = c.Request;
        var body = new MemoryStream();
        // The request body is read in full for every path, not only for "/raw" and the echo reply.
        q.InputStream.CopyTo(body);
        var path = q.Url.AbsolutePath;
        if (path == "/slow") Thread.Sleep(1500);
        c.Response.StatusCode = path == "/missing" ? 404 : 200;
        c.Response.Headers["X-Echo"] = "yes";
        // For example, a GET of /g?q=a%20b with X-A 1 and no content type gives "GET /g?q=a%20b 1
        // |". Latin1 turns each character into exactly one byte.
        var bytes = path == "/bin" ? Enumerable.Range(0, 256).Select(i => (byte)i).ToArray()
            : path == "/raw" ? body.ToArray()
            : System.Text.Encoding.Latin1.GetBytes($"{q.HttpMethod} {q.RawUrl} {q.Headers["X-A"]} {q.ContentType}|").Concat(body.ToArray()).ToArray();
        // Write failures are ignored, for example when a client has already given up on "/slow"
        // after its timeout.
        try { c.Response.OutputStream.Write(bytes); c.Response.Close(); } catch (Exception) { }
    }

    public void Dispose() => listener.Close();
}

public class HttpTests(EchoServer server) : IClassFixture<EchoServer>
{
    /// <summary>
    /// U is placed inside single quotes in the script, so the URL must not contain a single quote.
    /// </summary>
    string Run(string code) => Yes.Run("local http = require 'http'\nlocal U = '" + server.Url + "'\n" + code);

    [Fact]
    public void SyncRequestsAndBodies()
    {
        // Tabs in the output are turned into spaces before comparing. A content type without a
        // charset has "; charset=utf-8" added to it. HEAD gives an empty body, and the 404
        // response has ok set to false.
        Assert.Equal($"""
            200 OK true {server.Url}/g?q=a%20b yes GET
            GET /g?q=a%20b 1 |
            POST /p  text/x; charset=utf-8|hi
            POST /p  text/x; charset=utf-8|hi POST /p  application/x-www-form-urlencoded; charset=utf-8|a=1
            POST /f  application/x-www-form-urlencoded; charset=utf-8|a=1&b=x%20y
            PUT /u  text/plain; charset=utf-8|1 PATCH /u  text/plain; charset=utf-8|2 DELETE /d  |
            200  404 false
            PUT /s?k=v 2 text/y; charset=utf-8|B true

            """, Run("""
            local r = http.get(U .. '/g', {headers = {['X-A'] = '1'}, query = {q = 'a b'}})
            print(r.status, r.statustext, r.ok, r.url, r.headers['X-Echo'], r.request.method)
            print(r.body)
            print(http.post(U .. '/p', 'hi', {contenttype = 'text/x'}).body)
            print(http.post(U .. '/p', 'hi', {contenttype = 'text/x; charset=utf-8'}).body,
                http.post(U .. '/p', {a = '1'}, {contenttype = 'application/x-www-form-urlencoded; charset=utf-8'}).body)
            local f = http.post(U .. '/f', {a = '1', b = 'x y'}, {contenttype = 'application/x-www-form-urlencoded'}).body
            print((f:gsub('b=x%%20y&a=1', 'a=1&b=x%%20y')))
            print(http.put(U .. '/u', '1').body, http.patch(U .. '/u', '2').body, http.delete(U .. '/d').body)
            local m = http.get(U .. '/missing')
            print(http.head(U .. '/h').status, http.head(U .. '/h').body, m.status, m.ok)
            local req = http.request('get', U .. '/x')
            req.method = 'put'; req.url = U .. '/s'; req.body = 'B'; req.contenttype = 'text/y'
            req.headers['X-A'] = '2'; req.query.k = 'v'
            local s = req:send()
            print(s.body, s.request == req)
            """).Replace("\t", " "));
    }

    [Fact]
    public void Files()
    {
        // The trailing slash lets file names be appended to the path directly. Files a, b and c
        // must each end up holding the 256 bytes from "/bin".
        var dir = Directory.CreateTempSubdirectory().FullName + "/";
        var all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        Assert.Equal("nil\ttrue\n", Run($$"""
            local r = http.get(U .. '/bin', {tofile = '{{dir}}a'})
            local f = io.open('{{dir}}b', 'wb')
            http.get(U .. '/bin', {tofile = f})
            f:close()
            f = io.open('{{dir}}a', 'rb')
            http.put(U .. '/raw', nil, {fromfile = f, tofile = '{{dir}}c'})
            f:close()
            print(r.body, r.file == '{{dir}}a')
            """));
        // Iterating over the string "abc" gives the file names 'a', 'b' and 'c'.
        foreach (var n in "abc")
            Assert.Equal(all, File.ReadAllBytes(dir + n));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Client()
    {
        // With base URL U/api, both 'items' and '/items' resolve to /api/items, while an absolute
        // URL is used unchanged. A client header is sent by default and is overridden by a
        // per-request header. The function added to debug.getuservalue(c, 2) runs on each request
        // and sets X-A to the body, so the last line shows "b".
        Assert.Equal($"""
            GET /api/items?n=1 c |
            POST /api/items d text/plain; charset=utf-8|x
            {server.Url}/abs
            POST /api/items b text/plain; charset=utf-8|b

            """, Run("""
            local c = http.client(U .. '/api')
            c.headers['X-A'] = 'c'
            print(c:get('items', {query = {n = '1'}}).body)
            print(c:post('/items', 'x', {headers = {['X-A'] = 'd'}}).body)
            print(c:get(U .. '/abs').url)
            table.insert(debug.getuservalue(c, 2), function(req) req.headers['X-A'] = req.body end)
            print(c:post('items', 'b').body)
            """));
    }

    [Fact]
    public void Async()
    {
        // The first http.ready is false because "/slow" sleeps 1500 ms. The loop busy-waits until
        // the request is ready, and then resume returns true and the response. http.ready stays
        // true after the response has been taken.
        Assert.Equal("false\ttrue\ttrue\t200\tGET /slow 1 |\tGET\ttrue\n", Run("""
            local t = http.getasync(U .. '/slow', {headers = {['X-A'] = '1'}})
            local first = http.ready(t)
            while not http.ready(t) do end
            local ok, r = coroutine.resume(t)
            print(first, ok, r.ok, r.status, r.body, r.request.method, http.ready(t))
            """));
    }

    [Fact]
    public void Errors()
    {
        // gsub cuts each message at the first ": ", so only the leading text is compared. The 200
        // ms timeout is shorter than the server's 1500 ms sleep, and port 1 refuses the
        // connection. The async failure surfaces through coroutine.resume. A table body for a POST
        // with no content type needs a "json" module, and none is available here.
        Assert.Equal("""
            HTTP request failed
            HTTP request failed
            HTTP request failed
            a file target must be a path string or an open file
            JSON needs a module that require "json" can find, and there is none

            """, Run("""
            local function e(ok, m) print((m:gsub(': .*', ''))) end
            e(pcall(http.get, U .. '/slow', {timeout = 200}))
            e(pcall(http.get, 'http://127.0.0.1:1/'))
            e(coroutine.resume(http.getasync('http://127.0.0.1:1/')))
            e(pcall(http.get, U, {tofile = true}))
            e(pcall(http.post, U, {a = 1}))
            """));
    }
}

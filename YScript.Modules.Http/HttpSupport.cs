/*
 * Builds and sends HTTP requests for YScript scripts. Requests and responses are userdata whose
 * plain fields live in .NET classes, while tables and script values (headers, query, body, file
 * targets, the originating request) are kept in numbered user value slots. A send runs
 * BuildRequestMessage, which turns the query slot into the URL, copies the headers and builds
 * content from either the fromfile or the body slot. It then runs SendMessage on one shared
 * HttpClient, and then PushResponse, which either streams the body into a file through the
 * script's io library or decodes it in memory with string.fromencoding. Most helpers leave the
 * stack as they found it, while the Push and Open helpers leave one value on top.
 */
namespace YScript.Modules.Http;

using System;
using System.IO;
using System.Net.Http;
using System.Text;
using YScript;
using YScript.Dotnet;
using YScript.Modules.Http.Locales;

internal static class HttpSupport {
    /// <summary>
    /// Request user value layout: headers table, query table, body (string or table) and fromfile
    /// target. ReqUserValues is the slot count passed to PushUserData, so it must stay equal to the
    /// highest slot number.
    /// </summary>
    internal const int ReqHeadersSlot = 1;
    internal const int ReqQuerySlot = 2;
    internal const int ReqBodySlot = 3;
    internal const int ReqFromFileSlot = 4;
    internal const int ReqUserValues = 4;

    /// <summary>
    /// Response user value layout: merged headers table, the request userdata the response came
    /// from, and the tofile target, which is set only when the body was streamed to a file.
    /// </summary>
    internal const int ResHeadersSlot = 1;
    internal const int ResRequestSlot = 2;
    internal const int ResFileSlot = 3;
    internal const int ResUserValues = 3;

    /// <summary>
    /// Client user value layout; RunHandlers reads the handlers slot as a sequence of functions.
    /// </summary>
    internal const int ClientHeadersSlot = 1;
    internal const int ClientHandlersSlot = 2;
    internal const int ClientExtensionSlot = 3;
    internal const int ClientUserValues = 3;

    /// <summary>
    /// A single client is shared by every request, so per-request timeouts are applied through
    /// cancellation tokens in SendMessage and WaitBounded rather than through the client's Timeout
    /// property.
    /// </summary>
    internal static readonly HttpClient NetClient = new HttpClient();

    /// <summary>
    /// Leaves a new request userdata on top of the stack with empty headers and query tables; the
    /// body and fromfile slots are not set here. The method is stored uppercased, so "post" becomes
    /// "POST".
    /// </summary>
    internal static void PushNewRequest(IScript script, string method, string url) {
        if (string.IsNullOrEmpty(method)) {
            script.Error(SR.Err_InvalidMethod);
        }
        if (string.IsNullOrEmpty(url)) {
            script.Error(SR.Err_InvalidUrl);
        }

        var req = new Request { Method = method!.ToUpperInvariant(), Url = url! };
        script.PushUserData(req, ReqUserValues);

        // The metatable is looked up by the full .NET type name, so it must have been registered
        // under that exact name beforehand.
        script.GetDotnetMetatable(typeof(Request).FullName!);
        script.SetMetatable(-2);

        var ud = script.Top();
        script.PushNewTable();
        script.SetUserValue(ud, ReqHeadersSlot);
        script.PushNewTable();
        script.SetUserValue(ud, ReqQuerySlot);
    }

    /// <summary>
    /// Copies every key/value pair of the table at srcIndex into the table held in the given user
    /// value slot, overwriting keys already there. Indices are made absolute first because the
    /// pushes below would shift relative ones.
    /// </summary>
    internal static void MergeInto(IScript script, int udIndex, int slot, int srcIndex) {
        udIndex = script.AbsIndex(udIndex);
        srcIndex = script.AbsIndex(srcIndex);
        script.GetUserValue(udIndex, slot);
        var dstIndex = script.Top();
        script.PushNil();
        while (script.Next(srcIndex)) {
            // Next has pushed key and value; the two copies push key then value again, SetTable
            // consumes the copies, and popping the original value leaves the key for the next Next
            // call.
            script.PushStack(-2);
            script.PushStack(-2);
            script.SetTable(dstIndex);
            script.Pop(1);
        }
        script.Pop(1);
    }

    /// <summary>
    /// Calls each function in the client's handlers list in order 1..n with the request as the only
    /// argument and discards the results. Call is used rather than PCall, so an error from a
    /// handler is not caught here and skips the remaining handlers.
    /// </summary>
    internal static void RunHandlers(IScript script, int clientIndex, int reqIndex) {
        clientIndex = script.AbsIndex(clientIndex);
        reqIndex = script.AbsIndex(reqIndex);
        script.GetUserValue(clientIndex, ClientHandlersSlot);
        var listIndex = script.Top();
        var count = script.RawLen(listIndex);
        for (var i = 1; i <= count; i++) {
            script.RawGetI(listIndex, i);
            script.PushStack(reqIndex);
            script.Call(1, 0);
        }
        script.Pop(1);
    }

    /// <summary>
    /// Applies the options table to the request: the fields with a request setter go through that
    /// setter, and headers and query are merged into the request's own tables. An optionsIndex of
    /// 0 means that no options argument was given. The stack is left as it was.
    /// </summary>
    internal static void ApplyOptions(IScript script, int reqIndex, int optionsIndex) {
        // Both 0 and a nil or absent argument mean there are no options.
        if (optionsIndex == 0 || script.IsNoneOrNil(optionsIndex)) {
            return;
        }
        reqIndex = script.AbsIndex(reqIndex);
        optionsIndex = script.AbsIndex(optionsIndex);
        foreach (var name in new[] { "method", "url", "contenttype", "timeout", "body", "fromfile" }) {
            // SetField pops the value after passing it to the setter; a nil option is popped here.
            if (script.GetField(optionsIndex, name) != ScriptValueType.Nil) {
                script.SetField(reqIndex, name);
            } else {
                script.Pop(1);
            }
        }
        // MergeInto leaves the headers value on top, so the Pop below removes it in both branches,
        // as it also removes a nil.
        if (script.GetField(optionsIndex, "headers") != ScriptValueType.Nil) {
            MergeInto(script, reqIndex, ReqHeadersSlot, -1);
        }
        script.Pop(1);
        if (script.GetField(optionsIndex, "query") != ScriptValueType.Nil) {
            MergeInto(script, reqIndex, ReqQuerySlot, -1);
        }
        script.Pop(1);
    }

    /// <summary>
    /// Calls request:send on a copy of the request, passing options.tofile as the only argument
    /// when it is present, and returns 1 for the single result that send leaves on the stack.
    /// </summary>
    internal static int SendWithOptions(IScript script, int reqIndex, int optionsIndex) {
        reqIndex = script.AbsIndex(reqIndex);
        script.PushStack(reqIndex);
        var selfIndex = script.Top();
        var userArgs = 0;
        if (optionsIndex != 0 && !script.IsNoneOrNil(optionsIndex)) {
            var normalized = script.AbsIndex(optionsIndex);
            if (script.GetField(normalized, "tofile") != ScriptValueType.Nil) {
                // The tofile value stays on the stack as send's argument; only its shape is
                // checked here, and the file is opened later by PushResponse.
                ValidateFileTargetShape(script, -1);
                userArgs = 1;
            } else {
                script.Pop(1);
            }
        }
        script.CallMethod(selfIndex, "send", userArgs, 1);
        return 1;
    }

    /// <summary>
    /// Reports whether the global io is present; the file helpers call it through RequireIO before
    /// they touch io.open or file methods.
    /// </summary>
    internal static bool IsIOLoaded(IScript script) {
        script.GetGlobal("io");
        var ok = !script.IsNoneOrNil(-1);
        script.Pop(1);
        return ok;
    }

    internal static void RequireIO(IScript script) {
        if (!IsIOLoaded(script)) {
            script.Error(SR.Err_IORequired);
        }
    }

    /// <summary>
    /// Accepts nil, a path string, or an io file userdata (metatable named FILE*); any other value
    /// raises Err_InvalidFileTarget. Nothing is opened here.
    /// </summary>
    internal static void ValidateFileTargetShape(IScript script, int index) {
        if (script.IsNoneOrNil(index) || script.IsString(index) || script.TestUserData(index, "FILE*") != null) {
            return;
        }
        script.Error(SR.Err_InvalidFileTarget);
    }

    // Opens a write handle to `tofile`: a path string (opened "wb" and closed
    // by the caller) or an already open io file (returned as-is, left open).
    internal static bool OpenWriteTarget(IScript script, int targetIndex, out bool ownsHandle) {
        // Both paths leave exactly one file handle on top, so callers take script.Top() as the
        // handle index. The result is true whenever the method returns.
        RequireIO(script);
        targetIndex = script.AbsIndex(targetIndex);
        if (script.IsString(targetIndex)) {
            script.GetGlobal("io");
            script.GetField(-1, "open");
            script.PushStack(targetIndex);
            script.PushString("wb");
            var error = script.PCall(2, out var nresults);
            // PCall leaves the io table beneath its results; removing it keeps only io.open's
            // results on the stack.
            script.Remove(script.Top() - nresults);
            // io.open reports failure by returning nil plus a message, so a nil first result is
            // treated the same as a raised error.
            if (error != null || script.IsNoneOrNil(-nresults)) {
                script.Pop(nresults > 0 ? nresults : 1);
                script.Error(SR.Err_FileTargetNotWritable);
            }
            // Only the file handle is kept; any extra results are dropped.
            if (nresults > 1) {
                script.Pop(nresults - 1);
            }
            ownsHandle = true;
            return true;
        }
        script.PushStack(targetIndex);
        ownsHandle = false;
        return true;
    }

    /// <summary>
    /// Mirrors OpenWriteTarget but opens path strings in "rb" mode and raises
    /// Err_FileTargetNotReadable on failure.
    /// </summary>
    internal static bool OpenReadTarget(IScript script, int targetIndex, out bool ownsHandle) {
        RequireIO(script);
        targetIndex = script.AbsIndex(targetIndex);
        if (script.IsString(targetIndex)) {
            script.GetGlobal("io");
            script.GetField(-1, "open");
            script.PushStack(targetIndex);
            script.PushString("rb");
            var error = script.PCall(2, out var nresults);
            script.Remove(script.Top() - nresults);
            if (error != null || script.IsNoneOrNil(-nresults)) {
                script.Pop(nresults > 0 ? nresults : 1);
                script.Error(SR.Err_FileTargetNotReadable);
            }
            if (nresults > 1) {
                script.Pop(nresults - 1);
            }
            ownsHandle = true;
            return true;
        }
        script.PushStack(targetIndex);
        ownsHandle = false;
        return true;
    }

    /// <summary>
    /// Calls file:write(chunk) in protected mode; on failure the error value is popped and replaced
    /// by Err_FileTargetNotWritable.
    /// </summary>
    internal static void WriteChunk(IScript script, int fileIndex, string chunk) {
        fileIndex = script.AbsIndex(fileIndex);
        script.PushStack(fileIndex);
        var selfIndex = script.Top();
        script.PushString(chunk);
        var error = script.PCallMethod(selfIndex, "write", 1, out _, 0);
        if (error != null) {
            script.Pop(1);
            script.Error(SR.Err_FileTargetNotWritable);
        }
    }

    /// <summary>
    /// Reads the whole file with file:read("a"); a result that is not a string is returned as an
    /// empty string.
    /// </summary>
    internal static string ReadFully(IScript script, int fileIndex) {
        fileIndex = script.AbsIndex(fileIndex);
        script.PushStack(fileIndex);
        var selfIndex = script.Top();
        script.PushString("a");
        var error = script.PCallMethod(selfIndex, "read", 1, out _, 1);
        if (error != null) {
            script.Pop(1);
            script.Error(SR.Err_FileTargetNotReadable);
        }
        var result = script.IsString(-1) ? script.ToString(-1) : string.Empty;
        script.Pop(1);
        return result;
    }

    /// <summary>
    /// Close errors are not reported, so a failing close does not mask the outcome of the request.
    /// </summary>
    internal static void CloseFile(IScript script, int fileIndex) {
        fileIndex = script.AbsIndex(fileIndex);
        script.PushStack(fileIndex);
        var selfIndex = script.Top();
        script.PCallMethod(selfIndex, "close", 0, out _, 0);
    }

    // YScript strings treat s[i] as a byte, so binary I/O bypasses C# string
    // encoding entirely: each byte maps 1:1 to a YScript character.
    internal static string BytesToBinaryString(byte[] bytes, int count) {
        var chars = new char[count];
        for (var i = 0; i < count; i++) chars[i] = (char)bytes[i];
        return new string(chars);
    }

    /// <summary>
    /// Inverse of BytesToBinaryString: each char becomes one byte, keeping only the low 8 bits in
    /// the default unchecked context.
    /// </summary>
    internal static byte[] BinaryStringToBytes(string s) {
        var bytes = new byte[s.Length];
        for (var i = 0; i < s.Length; i++) bytes[i] = (byte)s[i];
        return bytes;
    }

    /// <summary>
    /// On success the json module is left on top for the caller, which pops it later; on failure
    /// the error value is popped and false is returned.
    /// </summary>
    private static bool TryRequireJson(IScript script) {
        script.GetGlobal("require");
        script.PushString("json");
        var error = script.PCall(1, out _, 1);
        if (error != null) {
            script.Pop(1);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Calls json.encode(value) and returns the result as a string; the final Pop removes both the
    /// encoded result and the module table.
    /// </summary>
    internal static string JsonEncode(IScript script, int valueIndex) {
        valueIndex = script.AbsIndex(valueIndex);
        if (!TryRequireJson(script)) {
            script.Error(SR.Err_MissingJsonModule);
        }
        script.GetField(-1, "encode");
        script.PushStack(valueIndex);
        script.Call(1, 1);
        var json = script.ToString(-1);
        script.Pop(2);
        return json;
    }

    /// <summary>
    /// Leaves the decoded value on top by removing the json module from beneath it.
    /// </summary>
    internal static void JsonDecodePush(IScript script, string json) {
        if (!TryRequireJson(script)) {
            script.Error(SR.Err_MissingJsonModule);
        }
        script.GetField(-1, "decode");
        script.PushString(json);
        script.Call(1, 1);
        script.Remove(script.Top() - 1);
    }

    private static string BuildUrl(IScript script, int reqIndex, Request req) {
        script.GetUserValue(reqIndex, ReqQuerySlot);
        var queryIndex = script.Top();
        var builder = new StringBuilder(req.Url);
        var first = !req.Url.Contains("?");
        script.PushNil();
        while (script.Next(queryIndex)) {
            builder.Append(first ? '?' : '&');
            first = false;
            var key = script.ToString(-2);
            var value = script.ToString(-1);
            builder.Append(Uri.EscapeDataString(key!)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
            script.Pop(1);
        }
        script.Pop(1);
        return builder.ToString();
    }

    private static void ApplyHeaders(IScript script, int reqIndex, HttpRequestMessage message) {
        script.GetUserValue(reqIndex, ReqHeadersSlot);
        var headersIndex = script.Top();
        script.PushNil();
        while (script.Next(headersIndex)) {
            var key = script.ToString(-2);
            var value = script.ToString(-1);
            // Content headers are skipped here; BuildContent sets the content type.
            if (!string.Equals(key, "content-type", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(key, "content-length", StringComparison.OrdinalIgnoreCase)) {
                message.Headers.TryAddWithoutValidation(key!, value!);
            }
            script.Pop(1);
        }
        script.Pop(1);
    }

    /// <summary>
    /// A fromfile target takes precedence over the body slot; the two setters keep them from being
    /// set together. File content is sent as raw bytes, defaulting to application/octet-stream.
    /// </summary>
    private static HttpContent? BuildContent(IScript script, int reqIndex, Request req) {
        script.GetUserValue(reqIndex, ReqFromFileSlot);
        if (!script.IsNoneOrNil(-1)) {
            var targetIndex = script.Top();
            OpenReadTarget(script, targetIndex, out var owns);
            var fileIndex = script.Top();
            try {
                var bytes = BinaryStringToBytes(ReadFully(script, fileIndex));
                var content = new ByteArrayContent(bytes);
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(req.ContentType ?? "application/octet-stream");
                return content;
            } finally {
                if (owns) CloseFile(script, fileIndex);
                // Pops everything from the fromfile value upward, including the opened handle, so
                // the stack is back to its height before GetUserValue.
                script.Pop(script.Top() - targetIndex + 1);
            }
        }
        script.Pop(1);

        script.GetUserValue(reqIndex, ReqBodySlot);
        var bodyIndex = script.Top();
        try {
            // A nil body gives no content at all, so the message is sent without a Content-Type
            // header.
            if (script.IsNoneOrNil(bodyIndex)) return null;
            if (script.IsString(bodyIndex)) {
                // String bodies are sent as UTF-8, defaulting to text/plain, and the charset is
                // forced to utf-8 whatever the given content type said.
                var content = new StringContent(script.ToString(bodyIndex)!, Encoding.UTF8);
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(req.ContentType ?? "text/plain");
                content.Headers.ContentType.CharSet = "utf-8";
                return content;
            }
            // Tables are encoded according to the media type: JSON by default, or form encoding;
            // any other type raises Err_CannotEncodeBodyAsContentType.
            if (script.IsTable(bodyIndex)) {
                var type = req.ContentType ?? "application/json";
                System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(type, out var mediaType);
                string text;
                if (string.Equals(mediaType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) {
                    text = JsonEncode(script, bodyIndex);
                } else if (string.Equals(mediaType?.MediaType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)) {
                    text = FormUrlEncode(script, bodyIndex);
                } else {
                    script.Error(SR.Err_CannotEncodeBodyAsContentType, type);
                    return null;
                }
                var content = new StringContent(text, Encoding.UTF8);
                mediaType!.CharSet = "utf-8";
                content.Headers.ContentType = mediaType;
                return content;
            }
            return null;
        } finally {
            script.Pop(1);
        }
    }

    /// <summary>
    /// Joins pairs as key=value with '&amp;', escaping both sides; {a="1", b="x&amp;y"} gives
    /// "a=1&amp;b=x%26y", in the order Next returns them. A nil value becomes an empty value.
    /// </summary>
    private static string FormUrlEncode(IScript script, int tableIndex) {
        tableIndex = script.AbsIndex(tableIndex);
        var builder = new StringBuilder();
        script.PushNil();
        while (script.Next(tableIndex)) {
            if (builder.Length > 0) builder.Append('&');
            builder.Append(Uri.EscapeDataString(script.ToString(-2)!)).Append('=').Append(Uri.EscapeDataString(script.ToString(-1) ?? string.Empty));
            script.Pop(1);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Builds the .NET message in three steps: URL with the query, then headers, then content.
    /// Script errors raised here (for example, a missing json module) occur before any network
    /// traffic.
    /// </summary>
    internal static HttpRequestMessage BuildRequestMessage(IScript script, int reqIndex) {
        reqIndex = script.AbsIndex(reqIndex);
        var req = (Request)script.ToUserData(reqIndex)!;
        var url = BuildUrl(script, reqIndex, req);
        var message = new HttpRequestMessage(new HttpMethod(req.Method), url);
        ApplyHeaders(script, reqIndex, message);
        var content = BuildContent(script, reqIndex, req);
        if (content != null) {
            message.Content = content;
        }
        return message;
    }

    /// <summary>
    /// ResponseHeadersRead returns once the headers have arrived, so this timeout bounds only the
    /// wait for headers, and PushResponse bounds the body reads separately. Every exception,
    /// including cancellation on timeout, is wrapped in HttpRequestFailedException for Send to
    /// report.
    /// </summary>
    internal static HttpResponseMessage SendMessage(HttpRequestMessage message, long? timeoutMs) {
        try {
            if (timeoutMs != null) {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds((double)timeoutMs.Value));
                return NetClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
            }
            return NetClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        } catch (Exception e) {
            throw new HttpRequestFailedException(e.Message, e);
        }
    }

    /// <summary>
    /// Falls back to utf-8 when the response has no Content-Type or no charset parameter.
    /// </summary>
    private static string DetectCharset(HttpResponseMessage netResponse) {
        return netResponse.Content.Headers.ContentType?.CharSet ?? "utf-8";
    }

    /// <summary>
    /// Waits at most timeoutMs, clamped to int.MaxValue, before raising HttpRequestFailedException
    /// with a timeout message; with no timeout it blocks until the task finishes.
    /// </summary>
    internal static T WaitBounded<T>(System.Threading.Tasks.Task<T> task, long? timeoutMs) {
        if (timeoutMs != null && !task.Wait((int)Math.Min(timeoutMs.Value, int.MaxValue))) {
            throw new HttpRequestFailedException(new TimeoutException().Message, new TimeoutException());
        }
        return task.GetAwaiter().GetResult();
    }

    // When tofileTarget is non-null, the body is streamed straight into the target: the
    // response uses the file contract (Body stays nil). Otherwise
    // the body is read fully into memory and decoded using the charset from Content-Type.
    internal static void PushResponse(IScript script, int reqIndex, HttpResponseMessage netResponse, int? tofileTarget, long? timeoutMs) {
        // Leaves one response userdata on top. The tofile target index is read again at the end,
        // so it must be an absolute index below the values pushed here.
        reqIndex = script.AbsIndex(reqIndex);

        var response = new Response {
            Status = (int)netResponse.StatusCode,
            StatusText = netResponse.ReasonPhrase,
            Url = netResponse.RequestMessage?.RequestUri?.AbsoluteUri,
        };

        if (tofileTarget != null) {
            OpenWriteTarget(script, tofileTarget.Value, out var owns);
            var fileIndex = script.Top();
            try {
                using var stream = netResponse.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                // Chunks of up to 81920 bytes are read; each is written as a binary string, so no
                // charset decoding happens in file mode.
                var buffer = new byte[81920];
                while (true) {
                    // Read on a thread-pool task so the blocking C# read can honour
                    // the request timeout like every other sync operation.
                    var n = WaitBounded(System.Threading.Tasks.Task.Run(() => stream.Read(buffer, 0, buffer.Length)), timeoutMs);
                    if (n <= 0) break;
                    WriteChunk(script, fileIndex, BytesToBinaryString(buffer, n));
                }
            } finally {
                if (owns) CloseFile(script, fileIndex);
                // Pops only the handle pushed by OpenWriteTarget; the caller's tofile value stays
                // where it is.
                script.Pop(1);
            }
            response.Body = null;
        } else {
            var bytes = WaitBounded(netResponse.Content.ReadAsByteArrayAsync(), timeoutMs);
            response.Body = DecodeBody(script, bytes, DetectCharset(netResponse));
        }

        script.PushUserData(response, ResUserValues);
        script.GetDotnetMetatable(typeof(Response).FullName!);
        script.SetMetatable(-2);
        var ud = script.Top();

        script.PushNewTable(); // headers: response headers merged with content headers
        // Content headers are set after message headers, so a name present in both keeps the
        // content header's value. Multiple values for one name are joined with ", ".
        foreach (var header in netResponse.Headers) {
            SetHeaderField(script, header);
        }
        foreach (var header in netResponse.Content.Headers) {
            SetHeaderField(script, header);
        }
        script.SetUserValue(ud, ResHeadersSlot);

        // Keeping the request in a user value keeps it reachable for as long as the response is.
        script.PushStack(reqIndex); // request reference
        script.SetUserValue(ud, ResRequestSlot);

        if (tofileTarget != null) {
            script.PushStack(tofileTarget.Value); // file reference
            script.SetUserValue(ud, ResFileSlot);
        }
    }

    private static void SetHeaderField(IScript script, System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>> header) {
        script.PushString(string.Join(", ", header.Value));
        script.SetField(-2, header.Key);
    }

    // Bytes decode to binary YScript strings; the response charset is then
    // applied via string.fromencoding.
    internal static string DecodeBody(IScript script, byte[] bytes, string charset) {
        // An empty body returns "" without calling string.fromencoding.
        if (bytes.Length == 0) return string.Empty;
        var raw = BytesToBinaryString(bytes, bytes.Length);
        script.GetGlobal("string");
        script.GetField(-1, "fromencoding");
        script.PushString(raw);
        script.PushString(charset);
        script.Call(2, 1);
        var decoded = script.ToString(-1);
        // Pops the decoded result and the string library table.
        script.Pop(2);
        return decoded!;
    }
}

/// <summary>
/// Carries network and timeout failures from SendMessage and WaitBounded to Send, which turns them
/// into Err_RequestFailed script errors.
/// </summary>
internal sealed class HttpRequestFailedException : Exception {
    public HttpRequestFailedException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Holds only the scalar request fields; headers, query, body and fromfile live in the userdata's
/// user value slots. Timeout is in milliseconds.
/// </summary>
public sealed class Request {
    public string Method { get; set; } = "GET";
    public string? Url { get; set; }
    public string? ContentType { get; set; }
    public long? Timeout { get; set; }
}

/// <summary>
/// Property setters receive the request at stack index 1 and the assigned value at index 3.
/// </summary>
public sealed class RequestMetatable : TypedMetatable<Request> {
    [MetaProperty("method", MetaPropertyKind.Get)]
    public int GetMethod(IScript script) {
        script.PushString(Self(script).Method);
        return 1;
    }

    [MetaProperty("method", MetaPropertyKind.Set)]
    public int SetMethod(IScript script) {
        var method = script.CheckString(3);
        script.ArgCheck(method.Length > 0, 3, SR.Err_InvalidMethod);
        Self(script).Method = method!.ToUpperInvariant();
        return 0;
    }

    [MetaProperty("url", MetaPropertyKind.Get)]
    public int GetUrl(IScript script) {
        script.PushString(Self(script).Url!);
        return 1;
    }

    [MetaProperty("url", MetaPropertyKind.Set)]
    public int SetUrl(IScript script) {
        var url = script.CheckString(3);
        script.ArgCheck(url.Length > 0, 3, SR.Err_InvalidUrl);
        Self(script).Url = url;
        return 0;
    }

    [MetaProperty("contenttype", MetaPropertyKind.Get)]
    public int GetContentType(IScript script) {
        var contentType = Self(script).ContentType;
        if (contentType == null) script.PushNil(); else script.PushString(contentType);
        return 1;
    }

    [MetaProperty("contenttype", MetaPropertyKind.Set)]
    public int SetContentType(IScript script) {
        // nil clears the content type, so BuildContent falls back to its per-body defaults.
        Self(script).ContentType = script.IsNoneOrNil(3) ? null : script.CheckString(3);
        return 0;
    }

    [MetaProperty("timeout", MetaPropertyKind.Get)]
    public int GetTimeout(IScript script) {
        var timeout = Self(script).Timeout;
        if (timeout != null) script.PushInt(timeout.Value); else script.PushNil();
        return 1;
    }

    [MetaProperty("timeout", MetaPropertyKind.Set)]
    public int SetTimeout(IScript script) {
        var request = Self(script);
        // nil removes the timeout, leaving only the shared client's own limits.
        request.Timeout = script.IsNoneOrNil(3) ? null : script.CheckInteger(3);
        return 0;
    }

    /// <summary>
    /// Returns the live table, so script changes to request.headers affect the next send.
    /// </summary>
    [MetaProperty("headers", MetaPropertyKind.Get)]
    public int GetHeaders(IScript script) {
        script.GetUserValue(1, HttpSupport.ReqHeadersSlot);
        return 1;
    }

    [MetaProperty("query", MetaPropertyKind.Get)]
    public int GetQuery(IScript script) {
        script.GetUserValue(1, HttpSupport.ReqQuerySlot);
        return 1;
    }

    [MetaProperty("body", MetaPropertyKind.Get)]
    public int GetBody(IScript script) {
        script.GetUserValue(1, HttpSupport.ReqBodySlot);
        return 1;
    }

    /// <summary>
    /// Only nil, strings and tables are accepted. A body and a fromfile target cannot be set at the
    /// same time, but clearing either one with nil always works: after req.fromfile = "a.bin",
    /// req.body = "x" fails while req.body = nil succeeds.
    /// </summary>
    [MetaProperty("body", MetaPropertyKind.Set)]
    public int SetBody(IScript script) {
        if (!script.IsNoneOrNil(3) && !script.IsString(3) && !script.IsTable(3)) {
            return script.Error(SR.Err_InvalidBodyType);
        }
        script.GetUserValue(1, HttpSupport.ReqFromFileSlot);
        var hasFile = !script.IsNoneOrNil(-1);
        script.Pop(1);
        if (hasFile && !script.IsNoneOrNil(3)) {
            return script.Error(SR.Err_ConflictingBodySource);
        }
        script.PushStack(3);
        script.SetUserValue(1, HttpSupport.ReqBodySlot);
        return 0;
    }

    [MetaProperty("fromfile", MetaPropertyKind.Get)]
    public int GetFromFile(IScript script) {
        script.GetUserValue(1, HttpSupport.ReqFromFileSlot);
        return 1;
    }

    /// <summary>
    /// Checks only the shape of the target and the conflict with body; the file is opened when the
    /// request is sent.
    /// </summary>
    [MetaProperty("fromfile", MetaPropertyKind.Set)]
    public int SetFromFile(IScript script) {
        HttpSupport.ValidateFileTargetShape(script, 3);
        script.GetUserValue(1, HttpSupport.ReqBodySlot);
        var hasBody = !script.IsNoneOrNil(-1);
        script.Pop(1);
        if (hasBody && !script.IsNoneOrNil(3)) {
            return script.Error(SR.Err_ConflictingBodySource);
        }
        script.PushStack(3);
        script.SetUserValue(1, HttpSupport.ReqFromFileSlot);
        return 0;
    }

    /// <summary>
    /// Optional argument 2 is a tofile target. The response is pushed while the .NET response is
    /// still undisposed, so the body has been fully read or streamed before disposal.
    /// </summary>
    [MetaFunction("send")]
    public int Send(IScript script) {
        var toIndex = !script.IsNoneOrNil(2) ? 2 : (int?)null;
        if (toIndex != null) {
            HttpSupport.ValidateFileTargetShape(script, toIndex.Value);
        }

        var message = HttpSupport.BuildRequestMessage(script, 1);
        var timeout = Self(script).Timeout;

        HttpResponseMessage netResponse;
        try {
            netResponse = HttpSupport.SendMessage(message, timeout);
        } catch (HttpRequestFailedException e) {
            return script.Error(SR.Err_RequestFailed, e.Message);
        }

        using (netResponse) {
            try {
                HttpSupport.PushResponse(script, 1, netResponse, toIndex, timeout);
            } catch (HttpRequestFailedException e) {
                return script.Error(SR.Err_RequestFailed, e.Message);
            }
        }
        return 1;
    }

    /// <summary>
    /// The tofile target is validated before the job starts, so a bad target raises an error at
    /// call time.
    /// </summary>
    [MetaFunction("sendasync")]
    public int SendAsync(IScript script) {
        var toIndex = !script.IsNoneOrNil(2) ? 2 : (int?)null;
        if (toIndex != null) {
            HttpSupport.ValidateFileTargetShape(script, toIndex.Value);
        }
        return AsyncSupport.StartJob(script, 1, toIndex);
    }

    [MetaEvent("__tostring")]
    public int ToStringMeta(IScript script) {
        var request = Self(script);
        script.PushStringFormat("request: {0} {1}", request.Method, request.Url);
        return 1;
    }
}

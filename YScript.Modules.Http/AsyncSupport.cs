using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using YScript.Modules.Http.Locales;

namespace YScript.Modules.Http
{
    /// <summary>
    /// Kickoff machinery behind <c>http.getasync</c> etc. Kickoff registers
    /// a background .NET task keyed to a coroutine thread and returns the
    /// thread. Resuming that thread performs the response assembly
    /// (metatable attach + user values) on the caller's current thread.
    /// </summary>
    internal static class AsyncSupport
    {
        /// <summary>
        /// Raw HTTP response captured from the background task. Holds
        /// plain .NET types only — <see cref="IScript"/> values are
        /// single-thread-affine and must not cross this boundary.
        /// </summary>
        private struct RawResponse
        {
            /// <summary>
            /// Numeric HTTP status code, cast from the response's status enum so no .NET enum
            /// crosses into script state.
            /// </summary>
            public int Status;
            public string StatusText;
            public string Url;
            public List<(string Key, string Value)> Headers;
            /// <summary>
            /// Kept undecoded so charset decoding can run later on the script thread, or be skipped
            /// entirely when the body is written to a file.
            /// </summary>
            public byte[] Body;        // raw response bytes, before Content-Type decoding
            public string Charset;
        }

        /// <summary>
        /// Keyed by the coroutine thread returned to the script; an entry exists from kickoff until
        /// that thread is first resumed.
        /// </summary>
        private static readonly ConcurrentDictionary<IScript, Task<RawResponse>> _jobs =
            new ConcurrentDictionary<IScript, Task<RawResponse>>();

        /// <summary>
        /// Runs the network-only half of a request: send the request and
        /// read the bytes. Touches no <see cref="IScript"/> state, so it
        /// is safe to call from a background <see cref="Task"/>.
        /// </summary>
        private static RawResponse RunNetworkOnly(HttpRequestMessage message, long? timeoutMs)
        {
            using var response = HttpSupport.SendMessage(message, timeoutMs);

            // Reading the body is bounded by the same timeout as the send, so a slow body cannot
            // stall past the request's limit.
            byte[] bytes = HttpSupport.WaitBounded(response.Content.ReadAsByteArrayAsync(), timeoutMs);

            // Response and content headers are collected into one list; a duplicate key later
            // overwrites the earlier one when copied into the headers table.
            var headerList = new List<(string, string)>();
            foreach (var kvp in response.Headers)
            {
                // Multi-valued headers are joined with ", ", so a header sent twice with "a" and
                // "b" becomes "a, b".
                headerList.Add((kvp.Key, string.Join(", ", kvp.Value)));
            }
            foreach (var kvp in response.Content.Headers)
            {
                headerList.Add((kvp.Key, string.Join(", ", kvp.Value)));
            }

            return new RawResponse
            {
                Status = (int)response.StatusCode,
                StatusText = response.ReasonPhrase,
                Url = response.RequestMessage?.RequestUri?.AbsoluteUri,
                Headers = headerList,
                Body = bytes,
                Charset = response.Content.Headers.ContentType?.CharSet ?? "utf-8",
            };
        }

        /// <summary>
        /// Starts a background fetch and returns a thread whose closure
        /// resumes the job when called. Called from a <c>*async</c>
        /// shortcut with the already-built <see cref="Request"/> at
        /// <paramref name="reqIndex"/> and an optional already-validated
        /// <c>tofile</c> target (<paramref name="tofileArg"/> records its
        /// absolute index, or <c>null</c> when absent).
        /// </summary>
        internal static int StartJob(IScript script, int reqIndex, int? tofileArg)
        {
            // Made absolute before anything is pushed, so later pushes do not shift what the index
            // points at.
            reqIndex = script.AbsIndex(reqIndex);
            var req = (Request)script.ToUserData(reqIndex);
            // The message is built here on the script thread, because building it reads script
            // state that the background task must not touch.
            HttpRequestMessage message = HttpSupport.BuildRequestMessage(script, reqIndex);
            long? timeout = req.Timeout;

            // Kick off the network half on a .NET ThreadPool thread.
            var task = Task.Run(() => RunNetworkOnly(message, timeout));

            var thread = script.NewThread();
            // Registered before the closure exists; the entry is removed only when the thread is
            // resumed.
            _jobs[thread] = task;

            // Build the resume closure on the child thread. It only closes
            // over `task` (a thread-safe .NET object). Move the request, and
            // tofile if it was provided, onto the child's stack and install
            // them as the closure's upvalues so the closure can find them.
            bool hasToFile = tofileArg != null;
            script.PushStack(reqIndex);
            script.XMove(thread, 1);
            if (hasToFile)
            {
                script.PushStack(tofileArg.Value);   // parent: tofile is now on top
                // XMove pops the copied tofile from the parent, leaving the new thread on top of
                // the parent stack.
                script.XMove(thread, 1);             // move tofile onto the child stack
            }
            // The moved request becomes upvalue 1 and the tofile value, when present, upvalue 2;
            // both are removed from the child stack.
            thread.PushClosure(
                s => JobBody(s, task, hasToFile),
                false,
                hasToFile ? 2 : 1
            );

            return 1; // `thread` remains on the parent's stack to be returned
        }

        /// <summary>
        /// <c>http.ready(thread)</c>: whether the request behind an async thread has finished. A
        /// thread that is no longer listed has already been resumed, so its request is over.
        /// </summary>
        internal static int Ready(IScript script)
        {
            var thread = script.ToThread(1);
            script.ArgExpected(thread != null, 1, "thread");
            script.PushBool(!_jobs.TryGetValue(thread, out var task) || task.IsCompleted);
            return 1;
        }

        /// <summary>
        /// Coroutine body executed when the caller resumes the async
        /// thread. At this point we're on the caller's thread — safe to
        /// do the full Response assembly including metatable wiring.
        /// </summary>
        private static int JobBody(IScript script, Task<RawResponse> task, bool hasToFile)
        {
            // Removed first, so a faulted job still drops its entry before the error is raised.
            // The body runs on the thread itself, while the entry is keyed by the thread handle
            // given to the script, which ToThread hands back.
            script.PushThread();
            _jobs.TryRemove(script.ToThread(-1), out _);
            script.Pop(1);

            try
            {
                // Blocks the resuming script thread until the network half finishes; no timeout is
                // applied here beyond the request's own.
                task.Wait();
            }
            catch (AggregateException)
            {
                // Drained via task.Exception below; no outer catch needed.
            }

            if (task.IsFaulted)
            {
                // Surface the fault as a script error. Flatten so network
                // failures nested inside aggregate task wrappers still
                // produce a useful message.
                var inner = task.Exception?.Flatten().InnerException;
                // An empty message is passed when no inner exception is available, so the error
                // format never receives null.
                return script.Error(SR.Err_RequestFailed, inner?.Message ?? string.Empty);
            }

            // Upvalue 1 holds the request and upvalue 2, when there is one, the tofile target.
            int? tofileIndex = hasToFile ? script.UpValIndex(2) : null;
            PushResponseFromRaw(script, task.Result, script.UpValIndex(1), tofileIndex);
            return 1;
        }

        /// <summary>
        /// Assembles the final <see cref="Response"/> userdata from the
        /// captured raw bytes (body or file target, metatable, user
        /// values) inside the coroutine resumption.
        /// </summary>
        private static void PushResponseFromRaw(IScript script, RawResponse raw, int reqIndex, int? tofileArg)
        {
            var resp = new Response
            {
                Status = raw.Status,
                StatusText = raw.StatusText,
                Url = raw.Url,
            };

            if (tofileArg != null)
            {
                // Pushes the open write target; wasPath says whether this call opened it from a
                // path and therefore must close it.
                HttpSupport.OpenWriteTarget(script, tofileArg.Value, out bool wasPath);
                int fileIdx = script.Top();
                try
                {
                    // The whole body is written in one chunk, since it was already fully buffered
                    // by the background task.
                    HttpSupport.WriteChunk(script, fileIdx, HttpSupport.BytesToBinaryString(raw.Body, raw.Body.Length));
                }
                finally
                {
                    if (wasPath) HttpSupport.CloseFile(script, fileIdx);
                    // Always pops the target, even when the write throws, so the stack stays
                    // balanced for the response push below.
                    script.Pop(1);
                }
            }
            else
            {
                resp.Body = HttpSupport.DecodeBody(script, raw.Body, raw.Charset);
            }

            // Three user-value slots are reserved to match the uv[1..3] layout set below.
            script.PushUserData(resp, HttpSupport.ResUserValues);
            script.GetDotnetMetatable(typeof(Response).FullName);
            script.SetMetatable(-2);

            // Attach user values on the Response userdata
            // (uv[1] headers, uv[2] request, optional uv[3] tofile).
            int respIdx = script.Top();
            script.PushNewTable();                                    // uv[1] headers
            foreach (var (k, v) in raw.Headers)
            {
                script.PushString(v);
                script.SetField(-2, k);
            }
            script.SetUserValue(respIdx, HttpSupport.ResHeadersSlot);

            script.PushStack(reqIndex);                               // uv[2] request
            script.SetUserValue(respIdx, HttpSupport.ResRequestSlot);

            if (tofileArg != null)
            {
                script.PushStack(tofileArg.Value);                    // uv[3] = tofile
                script.SetUserValue(respIdx, HttpSupport.ResFileSlot);
            }
        }

    }
}

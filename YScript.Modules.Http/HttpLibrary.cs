/*
 * Implements the global http module, whose opening registers the Request, Response and Client
 * metatables. Every shortcut follows one path: PushNewRequest leaves a request userdata on top of
 * the stack, a body is copied into its "body" field when given, ApplyOptions applies the options
 * table, and the request is then sent. The synchronous shortcuts hand the request to
 * SendWithOptions. The async variants hand it to AsyncSupport.StartJob, which returns a coroutine
 * thread that performs the response assembly when resumed. Http.client builds a Client userdata
 * that holds its own tables for headers, handlers and plugin fields.
 */
using System.Diagnostics.CodeAnalysis;
using YScript.Dotnet;

namespace YScript.Modules.Http
{
    [Module("http", IsGlobal = true)]
    public class HttpLibrary : BaseScriptModule
    {
        public override void OpenModule(IScript script)
        {
            base.OpenModule(script);

            // Register the Request, Response and Client metatables up
            // front so every userdata of these types is usable
            // immediately, in the sync and the async path.
            script.RegisterMetatable<RequestMetatable>().Pop(1);
            script.RegisterMetatable<ResponseMetatable>().Pop(1);
            script.RegisterMetatable<ClientMetatable>().Pop(1);
        }

        [Function("request")]
        public int Request(IScript script)
        {
            // Builds the request and returns it unsent; the caller configures it and sends it
            // later.
            string method = script.CheckString(1);
            string url = script.CheckString(2);
            HttpSupport.PushNewRequest(script, method, url);
            return 1;
        }

        private static int Shortcut(IScript script, string method, int urlArg, int optionsArg)
        {
            int t = script.Top();
            string url = script.CheckString(urlArg);
            // An index of 0 means "no options table". For example, http.get(url) has top 1 and
            // optionsArg 2, so options becomes 0.
            int options = optionsArg <= t ? optionsArg : 0;
            HttpSupport.PushNewRequest(script, method, url);
            // The request was just pushed, so Top is its absolute index and stays valid while
            // ApplyOptions and the send push further values.
            int reqIdx = script.Top();
            HttpSupport.ApplyOptions(script, reqIdx, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        private static int ShortcutWithBody(IScript script, string method)
        {
            int t = script.Top();
            string url = script.CheckString(1);
            // A nil body still takes argument position 2. In http.post(url, nil, opts) no body is
            // set, but the options table is still read from index 3.
            bool hasBody = t >= 2 && !script.IsNoneOrNil(2);
            int options = t >= 3 ? 3 : 0;
            HttpSupport.PushNewRequest(script, method, url);
            int reqIdx = script.Top();
            if (hasBody)
            {
                // The body is stored on the request before the options are applied.
                script.PushStack(2);                       // copy body
                script.SetField(reqIdx, "body");
            }
            HttpSupport.ApplyOptions(script, reqIdx, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        [Function("get")]
        public int Get(IScript script) => Shortcut(script, "GET", 1, 2);

        [Function("head")]
        public int Head(IScript script) => Shortcut(script, "HEAD", 1, 2);

        [Function("delete")]
        public int Delete(IScript script) => Shortcut(script, "DELETE", 1, 2);

        [Function("post")]
        public int Post(IScript script) => ShortcutWithBody(script, "POST");

        [Function("put")]
        public int Put(IScript script) => ShortcutWithBody(script, "PUT");

        [Function("patch")]
        public int Patch(IScript script) => ShortcutWithBody(script, "PATCH");

        private static int SendAsyncWithOptions(IScript script, int reqIndex, int optionsIndex)
        {
            reqIndex = script.AbsIndex(reqIndex);
            int? tofileArg = null;
            // The options table can be absent or nil. In that case the request is started with no
            // tofile target.
            if (optionsIndex != 0 && !script.IsNoneOrNil(optionsIndex))
            {
                int o = script.AbsIndex(optionsIndex);
                // GetField always pushes the field's value, so a non-nil tofile stays on the stack
                // and the nil case is popped.
                if (script.GetField(o, "tofile") != ScriptValueType.Nil)
                {
                    HttpSupport.ValidateFileTargetShape(script, -1);
                    // This absolute stack index is what StartJob copies onto the child thread,
                    // where the value becomes the resume closure's second upvalue.
                    tofileArg = script.Top();
                }
                else
                {
                    script.Pop(1);
                }
            }
            // StartJob leaves the new thread on this stack and returns 1, so the thread is the
            // function's result.
            return AsyncSupport.StartJob(script, reqIndex, tofileArg);
        }

        private static int ShortcutAsync(IScript script, string method, int urlArg, int optionsArg)
        {
            int t = script.Top();
            string url = script.CheckString(urlArg);
            int options = optionsArg <= t ? optionsArg : 0;
            HttpSupport.PushNewRequest(script, method, url);
            int reqIdx = script.Top();
            HttpSupport.ApplyOptions(script, reqIdx, options);
            // This differs from Shortcut only in the send step, which starts a background job
            // instead of waiting for the response.
            return SendAsyncWithOptions(script, reqIdx, options);
        }

        private static int ShortcutWithBodyAsync(IScript script, string method)
        {
            int t = script.Top();
            string url = script.CheckString(1);
            bool hasBody = t >= 2 && !script.IsNoneOrNil(2);
            int options = t >= 3 ? 3 : 0;
            HttpSupport.PushNewRequest(script, method, url);
            int reqIdx = script.Top();
            if (hasBody)
            {
                script.PushStack(2);
                script.SetField(reqIdx, "body");
            }
            HttpSupport.ApplyOptions(script, reqIdx, options);
            return SendAsyncWithOptions(script, reqIdx, options);
        }

        [Function("getasync")]
        public int GetAsync(IScript script) => ShortcutAsync(script, "GET", 1, 2);

        [Function("headasync")]
        public int HeadAsync(IScript script) => ShortcutAsync(script, "HEAD", 1, 2);

        [Function("deleteasync")]
        public int DeleteAsync(IScript script) => ShortcutAsync(script, "DELETE", 1, 2);

        [Function("postasync")]
        public int PostAsync(IScript script) => ShortcutWithBodyAsync(script, "POST");

        [Function("putasync")]
        public int PutAsync(IScript script) => ShortcutWithBodyAsync(script, "PUT");

        [Function("patchasync")]
        public int PatchAsync(IScript script) => ShortcutWithBodyAsync(script, "PATCH");

        /// <summary>
        /// Returns true once the background task has completed, or once the thread has already been
        /// resumed and its job entry removed.
        /// </summary>
        [Function("ready")]
        public int Ready(IScript script) => AsyncSupport.Ready(script);

        /// <summary>
        /// <c>local c = http.client("https://api.example.com")</c>.
        /// Creates a reusable client userdata carrying a base URL.
        /// Requests built from the client start with the client's
        /// headers and timeout already applied.
        /// </summary>
        [Function("client")]
        public int Client(IScript script)
        {
            // An empty string is stored as null, so ResolvePath then returns each request path
            // unchanged.
            string baseUrl = script.OptionalString(1, null);

            var client = new Client
            {
                BaseUrl = string.IsNullOrEmpty(baseUrl) ? null : baseUrl,
            };

            // Three user-value slots are reserved for headers, handlers and plugin
            // fields.
            script.PushUserData(client, HttpSupport.ClientUserValues);
            // Looked up by the type's full name, matching the metatable registered for Client in
            // OpenModule.
            script.GetDotnetMetatable(typeof(Client).FullName);
            script.SetMetatable(-2);

            // Attach user values: headers table, handlers, plugin fields.
            int clientIdx = script.Top();
            // Each client gets its own tables. PushClientRequest merges this headers table into
            // every request the client builds, so headers set on one client never reach another.
            script.PushNewTable();               // uv[1] headers
            script.SetUserValue(clientIdx, HttpSupport.ClientHeadersSlot);

            // The handlers table is the one RunHandlers is given slot 1 for. Those handlers run
            // after the base URL, headers, timeout, options and body are in place.
            script.PushNewTable();               // uv[2] handlers
            script.SetUserValue(clientIdx, HttpSupport.ClientHandlersSlot);

            // The __index and __newindex metamethods read and write string keys here when no
            // custom getter, setter or function matches.
            script.PushNewTable();               // uv[3] plugin fields
            script.SetUserValue(clientIdx, HttpSupport.ClientExtensionSlot);

            return 1;
        }
    }
}

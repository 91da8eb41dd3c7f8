using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using YScript.Dotnet;

namespace YScript.Modules.Http
{
    /// <summary>
    /// A reusable HTTP client userdata. Holds a base URL and request
    /// timeout; every shortcut below builds a new <see cref="Request"/>
    /// after merging the client's baseline into it.
    ///
    /// Headers live in the client's user-values table (<c>uv[1]</c>) so
    /// plugins can inspect or extend the baseline with plain script
    /// code. Scalar fields (baseurl, timeout) live on the .NET object
    /// so metaproperty accessors can validate them.
    /// </summary>
    public sealed class Client
    {
        /// <summary>
        /// Null means no base; an empty string is normalised to null when the client is created.
        /// </summary>
        public string BaseUrl { get; set; }
        public long? Timeout { get; set; }
    }

    /// <summary>
    /// Typed metatable for <see cref="Client"/>: metaproperty accessors
    /// for the scalar baseurl / timeout fields, metafunctions for every
    /// request method, and <c>__index</c>/<c>__newindex</c> overrides that
    /// route extension keys through the client's user-values tables so
    /// plugins can register their own methods and accessors.
    /// </summary>
    public sealed class ClientMetatable : TypedMetatable<Client>
    {
        [MetaProperty("baseurl", MetaPropertyKind.Get)]
        public int GetBaseUrl(IScript script)
        {
            var c = Self(script);
            if (c.BaseUrl == null) script.PushNil();
            else script.PushString(c.BaseUrl);
            return 1;
        }

        [MetaProperty("baseurl", MetaPropertyKind.Set)]
        public int SetBaseUrl(IScript script)
        {
            // Setter receives (self, key, value), so the new value sits at index 3; nil clears the
            // base URL.
            Self(script).BaseUrl = script.IsNoneOrNil(3) ? null : script.CheckString(3);
            return 0;
        }

        [MetaProperty("timeout", MetaPropertyKind.Get)]
        public int GetTimeout(IScript script)
        {
            var c = Self(script);
            if (c.Timeout.HasValue) script.PushInt(c.Timeout.Value);
            else script.PushNil();
            return 1;
        }

        [MetaProperty("timeout", MetaPropertyKind.Set)]
        public int SetTimeout(IScript script)
        {
            var c = Self(script);
            // Nil removes the client timeout, so requests fall back to whatever the request itself
            // carries.
            c.Timeout = script.IsNoneOrNil(3) ? null : script.CheckInteger(3);
            return 0;
        }

        [MetaProperty("headers", MetaPropertyKind.Get)]
        public int GetHeaders(IScript script)
        {
            // headers lives at uv[1]; return the same table on every access.
            script.GetUserValue(1, HttpSupport.ClientHeadersSlot);
            return 1;
        }

        private static string ResolvePath(IScript script, Client client, string path)
        {
            // An unset base passes the path through unchanged, so a client without a base behaves
            // like the plain module functions.
            if (string.IsNullOrEmpty(client.BaseUrl)) return path;
            // Treat absolute URLs ("://" before any other '/', '?' or '#') as bypassing the base.
            int scheme = path.IndexOf("://", System.StringComparison.Ordinal);
            if (scheme > 0 && path.IndexOfAny(new[] { '/', '?', '#' }) == scheme + 1) return path;
            if (client.BaseUrl.EndsWith("/") && path.StartsWith("/"))
                return client.BaseUrl + path.Substring(1);
            if (!client.BaseUrl.EndsWith("/") && !path.StartsWith("/"))
                return client.BaseUrl + "/" + path;
            return client.BaseUrl + path;
        }

        private int PushClientRequest(IScript script, string method, int pathArg, int options, int bodyArg = 0)
        {
            var client = Self(script);
            string path = script.CheckString(pathArg);
            HttpSupport.PushNewRequest(script, method, ResolvePath(script, client, path));
            // Absolute index of the new request, which stays valid while further values are pushed
            // and popped.
            int reqIdx = script.Top();

            // Merge client headers (client uv[1]) into request headers
            // (request uv[1]).
            script.GetUserValue(1, HttpSupport.ClientHeadersSlot);
            // Client headers are merged into the request before the options are applied, so
            // per-call headers in options take precedence.
            HttpSupport.MergeInto(script, reqIdx, HttpSupport.ReqHeadersSlot, script.Top());
            script.Pop(1);

            // Apply client timeout as baseline, then options override.
            if (client.Timeout.HasValue)
            {
                ((Request)script.ToUserData(reqIdx)).Timeout = client.Timeout;
            }

            HttpSupport.ApplyOptions(script, reqIdx, options);
            if (bodyArg != 0)
            {
                script.PushStack(bodyArg);        // copy body
                script.SetField(reqIdx, "body");
            }
            // Plugin handlers run last, after base URL, headers, timeout, options and body are all
            // in place.
            HttpSupport.RunHandlers(script, 1, reqIdx);

            return reqIdx;
        }

        [MetaFunction("request")]
        public int Request(IScript script)
        {
            int t = script.Top();
            string method = script.CheckString(2);
            // Arguments are (self, method, path, options), so options, when given, are at index 4.
            int options = t >= 4 ? 4 : 0;
            int reqIdx = PushClientRequest(script, method, 3, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        [MetaFunction("get")]
        public int Get(IScript script)
        {
            // Arguments are (self, path, options); an index of 0 means no options.
            int options = script.Top() >= 3 ? 3 : 0;
            int reqIdx = PushClientRequest(script, "GET", 2, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        [MetaFunction("head")]
        public int Head(IScript script)
        {
            int options = script.Top() >= 3 ? 3 : 0;
            int reqIdx = PushClientRequest(script, "HEAD", 2, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        [MetaFunction("delete")]
        public int Delete(IScript script)
        {
            int options = script.Top() >= 3 ? 3 : 0;
            int reqIdx = PushClientRequest(script, "DELETE", 2, options);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        private int PostLike(IScript script, string method)
        {
            int t = script.Top();
            // A nil body argument is treated the same as an absent one, so options can still be
            // passed after an explicit nil.
            bool hasBody = t >= 3 && !script.IsNoneOrNil(3);
            int options = t >= 4 ? 4 : 0;
            int reqIdx = PushClientRequest(script, method, 2, options, hasBody ? 3 : 0);
            return HttpSupport.SendWithOptions(script, reqIdx, options);
        }

        [MetaFunction("post")]
        public int Post(IScript script) => PostLike(script, "POST");

        [MetaFunction("put")]
        public int Put(IScript script) => PostLike(script, "PUT");

        [MetaFunction("patch")]
        public int Patch(IScript script) => PostLike(script, "PATCH");

        [MetaEvent("__index")]
        public override int Index(IScript script)
        {
            // CheckAny raises a script error when no key is given.
            var key = script.CheckAny(2).Get(2);
            if (key.IsString())
            {
                string name = key.AsString();
                // Plugin-registered methods and getters shadow plugin fields with the same name.
                if (CustomFunctions != null && CustomFunctions.TryGetValue(name, out var fn))
                {
                    script.PushFunction(fn);
                    return 1;
                }
                if (CustomGetters != null && CustomGetters.TryGetValue(name, out var getter))
                {
                    return getter(script);
                }
                // Field access hits the client's plugin fields table; absent keys return nil.
                script.GetUserValue(1, HttpSupport.ClientExtensionSlot);
                int t = script.Top();
                script.GetField(t, name);
                script.Remove(t);
                return 1;
            }

            // Non-string keys always read as nil rather than raising, unlike writes.
            script.PushNil();
            return 1;
        }

        [MetaEvent("__newindex")]
        public override int NewIndex(IScript script)
        {
            var key = script.CheckAny(2).Get(2);
            if (key.IsString())
            {
                string name = key.AsString();
                if (CustomSetters != null && CustomSetters.TryGetValue(name, out var setter))
                {
                    // Setters get first claim; only keys without a setter fall through to the
                    // plugin fields table.
                    return setter(script);
                }
                script.GetUserValue(1, HttpSupport.ClientExtensionSlot);
                int t = script.Top();
                script.PushStack(2);               // key
                script.PushStack(3);               // value
                script.SetTable(t);                // plugin-fields[key] = value
                script.Pop(1);                     // remove plugin-fields table
                return 0;
            }

            // Writing with a non-string key is a script error, while reading with one just returns
            // nil.
            return script.Error(Locales.SR.Err_UnsupportedKeyType);
        }

        [MetaEvent("__tostring")]
        public int ToStringMeta(IScript script)
        {
            var c = Self(script);
            // A client without a base URL prints as "http.client()".
            script.PushStringFormat("http.client({0})", c.BaseUrl ?? "");
            return 1;
        }
    }
}

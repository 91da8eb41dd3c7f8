/*
 * Exposes the .NET response fields and the user value slots filled by HttpSupport.PushResponse
 * (headers, originating request, tofile target) as read-only YScript properties, plus a json
 * method that decodes the in-memory body through the script's json module.
 */
namespace YScript.Modules.Http;

using YScript;
using YScript.Dotnet;
using YScript.Modules.Http.Locales;

public sealed class Response {
    public int Status { get; set; }
    public string? StatusText { get; set; }
    public string? Url { get; set; }
    public string? Body { get; set; }
}

public sealed class ResponseMetatable : TypedMetatable<Response> {
    [MetaProperty("status", MetaPropertyKind.Get)]
    public int GetStatus(IScript script) {
        script.PushInt(Self(script).Status);
        return 1;
    }

    [MetaProperty("statustext", MetaPropertyKind.Get)]
    public int GetStatusText(IScript script) {
        var text = Self(script).StatusText;
        if (text == null) script.PushNil(); else script.PushString(text);
        return 1;
    }

    /// <summary>
    /// True only for 2xx statuses; 200 and 299 count, while 199 and 300 do not.
    /// </summary>
    [MetaProperty("ok", MetaPropertyKind.Get)]
    public int GetOk(IScript script) {
        var status = Self(script).Status;
        script.PushBool(status >= 200 && status < 300);
        return 1;
    }

    [MetaProperty("url", MetaPropertyKind.Get)]
    public int GetUrl(IScript script) {
        var url = Self(script).Url;
        if (url == null) script.PushNil(); else script.PushString(url);
        return 1;
    }

    /// <summary>
    /// nil when the body was streamed to a file, and "" for an empty body.
    /// </summary>
    [MetaProperty("body", MetaPropertyKind.Get)]
    public int GetBody(IScript script) {
        var body = Self(script).Body;
        if (body == null) script.PushNil(); else script.PushString(body);
        return 1;
    }

    [MetaProperty("headers", MetaPropertyKind.Get)]
    public int GetHeaders(IScript script) {
        script.GetUserValue(1, HttpSupport.ResHeadersSlot);
        return 1;
    }

    [MetaProperty("request", MetaPropertyKind.Get)]
    public int GetRequest(IScript script) {
        script.GetUserValue(1, HttpSupport.ResRequestSlot);
        return 1;
    }

    /// <summary>
    /// nil unless the response was sent with a tofile target.
    /// </summary>
    [MetaProperty("file", MetaPropertyKind.Get)]
    public int GetFile(IScript script) {
        script.GetUserValue(1, HttpSupport.ResFileSlot);
        return 1;
    }

    /// <summary>
    /// Raises Err_NoJsonBody when the body was streamed to a file; otherwise json.decode result is
    /// returned.
    /// </summary>
    [MetaFunction("json")]
    public int Json(IScript script) {
        var body = Self(script).Body;
        if (body == null) {
            return script.Error(SR.Err_NoJsonBody);
        }
        HttpSupport.JsonDecodePush(script, body);
        return 1;
    }

    /// <summary>
    /// Renders as, for example, "response: 404 Not Found".
    /// </summary>
    [MetaEvent("__tostring")]
    public int ToStringMeta(IScript script) {
        var response = Self(script);
        script.PushStringFormat("response: {0} {1}", response.Status, response.StatusText);
        return 1;
    }
}

/*
 * Wraps one pooled HttpClient for the server's JSON API, where every endpoint shares the base URL
 * and is chosen by an a= query parameter. Url and Req build each request from the action name,
 * extra query text and an optional X-Auth header. ParseJson turns any reply without ok=true into
 * an ApiException that carries the server's err and reason. PostRaw and ParseOk handle binary
 * replies, and ErrorText maps these exceptions to Turkish messages for the user.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeRio.Net;

/// <summary>Sunucu HTTP istemcisi (api.php uç noktaları).</summary>
public sealed class Api
{
    readonly HttpClient _http;
    public string BaseUrl { get; }

    public Api(string baseUrl)
    {
        BaseUrl = baseUrl.Trim();
        // The 40-second Timeout covers every request, including the host_wait long poll, and
        // surfaces as TaskCanceledException.
        _http = new HttpClient(new HttpClientHandler
        {
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                | System.Net.DecompressionMethods.Deflate,
        })
        { Timeout = TimeSpan.FromSeconds(40) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CybeRio/1.0");
    }

    /// <summary>
    /// Appends the action with ?, or with &amp; when BaseUrl already has a query, and adds qs raw
    /// without encoding. Example: base X and action register give X?a=register; base X?k=1 with qs
    /// id=5 gives X?k=1&amp;a=register&amp;id=5.
    /// </summary>
    string Url(string a, string? qs) =>
        $"{BaseUrl}{(BaseUrl.Contains('?') ? '&' : '?')}a={a}{(string.IsNullOrEmpty(qs) ? "" : "&" + qs)}";

    HttpRequestMessage Req(HttpMethod m, string a, string? qs, string? auth)
    {
        var r = new HttpRequestMessage(m, Url(a, qs));
        if (auth != null) r.Headers.TryAddWithoutValidation("X-Auth", auth);
        return r;
    }

    static async Task<JsonNode> ParseJson(HttpResponseMessage res, CancellationToken ct)
    {
        var txt = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? j;
        // The body is parsed whatever the HTTP status, so an error reply that still holds JSON
        // reports its own err code. Unparsable text or a JSON null becomes badresponse with the
        // status code.
        try { j = JsonNode.Parse(txt); }
        catch { throw new ApiException("badresponse", (int)res.StatusCode); }
        if (j == null) throw new ApiException("badresponse", (int)res.StatusCode);
        // A missing or false ok counts as failure, and a missing err falls back to the code
        // "error".
        if (j["ok"]?.GetValue<bool>() != true)
            throw new ApiException(j["err"]?.GetValue<string>() ?? "error",
                (int)res.StatusCode, j["reason"]?.GetValue<string>());
        return j;
    }

    public async Task<JsonNode> PostJson(string a, object body, string? auth = null,
        string? qs = null, CancellationToken ct = default)
    {
        using var r = Req(HttpMethod.Post, a, qs, auth);
        r.Content = new StringContent(JsonSerializer.Serialize(body),
            Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(r, ct).ConfigureAwait(false);
        return await ParseJson(res, ct).ConfigureAwait(false);
    }

    public async Task<JsonNode> GetJson(string a, string? qs = null,
        string? auth = null, CancellationToken ct = default)
    {
        using var r = Req(HttpMethod.Get, a, qs, auth);
        using var res = await _http.SendAsync(r, ct).ConfigureAwait(false);
        return await ParseJson(res, ct).ConfigureAwait(false);
    }

    public async Task<byte[]> PostRaw(string a, string qs, byte[] body,
        string auth, CancellationToken ct = default)
    {
        using var r = Req(HttpMethod.Post, a, qs, auth);
        r.Content = new ByteArrayContent(body);
        r.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        using var res = await _http.SendAsync(r, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // On a failing status the body should be a JSON error, so ParseJson throws the
            // server's code. If that body says ok=true, the next line throws badresponse instead.
            await ParseJson(res, ct).ConfigureAwait(false);   // err-X fırlatır
            throw new ApiException("badresponse", (int)res.StatusCode);
        }
        // On success the bytes are returned undecoded; ParseOk can check a JSON part of them.
        return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same checks as ParseJson to UTF-8 JSON already in memory. With no response at
    /// hand, exceptions report status 200.
    /// </summary>
    public static JsonNode ParseOk(ReadOnlySpan<byte> utf8)
    {
        JsonNode? j;
        try { j = JsonNode.Parse(utf8); }
        catch { throw new ApiException("badresponse", 200); }
        if (j == null) throw new ApiException("badresponse", 200);
        if (j["ok"]?.GetValue<bool>() != true)
            throw new ApiException(j["err"]?.GetValue<string>() ?? "error", 200,
                j["reason"]?.GetValue<string>());
        return j;
    }

    /// <summary>Hataları Türkçe insan metnine çevir.</summary>
    public static string ErrorText(Exception ex) => ex switch
    {
        ApiException a => a.Code switch
        {
            "password" => "Şifre hatalı.",
            "locked" => "Çok fazla hatalı deneme. 10 dakika sonra tekrar deneyin.",
            "notfound" => "Bu ID ile kayıtlı cihaz yok.",
            "offline" => "Uzak cihaz şu an çevrimdışı.",
            "busy" => "Uzak cihazda başka bir oturum açık.",
            _ when a.Reason == "rejected" => "Bağlantı isteği reddedildi.",
            "server" => "Sunucu hatası.",
            _ => "Sunucu yanıtı: " + a.Code,
        },
        System.Net.Http.HttpRequestException => "Sunucuya ulaşılamıyor.",
        TaskCanceledException => "Sunucu zaman aşımı.",
        _ => ex.Message,
    };
}

/*
 * The part of a session that both sides share. Its loop posts the outbox batch (with an optional
 * screen frame) to the server's sess action, reads the peer's messages from the reply and routes
 * them: file messages to Files, chat and clipboard to their events, the rest to the side's own
 * OnMessage. Stop tells the server; a closed/410 reply or 15 seconds of failures end it too, and
 * Ended is raised once with the reason (who ended it: host or viewer, or lost, timeout).
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CybeRio.Net;

namespace CybeRio.Core;

public abstract class Session
{
    readonly Api _api;
    readonly string _sid, _tok;
    readonly CancellationTokenSource _cts = new();
    int _ended;
    internal readonly Outbox Out = new();

    public FileTransfer Files { get; }
    public event Action<string>? ChatReceived, ClipboardReceived, Ended;

    protected Session(Api api, string sid, string tok)
    {
        _api = api; _sid = sid; _tok = tok;
        Files = new FileTransfer(Out);
    }

    /// <summary>Bu tarafın Stop ile bitirdiği oturumun nedeni ("host" / "viewer").</summary>
    protected abstract string StopReason { get; }

    public void Start() => _ = Task.Run(Loop);
    public void Stop() => End(StopReason, true);

    public void SendChat(string text) => Send("chat", new { text });
    public void SendClipboard(string text) => Send("clip", new { text });
    internal void Send(string t, object p) => Out.Enqueue(t, JsonSerializer.Serialize(p));

    void End(string reason, bool tell)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        _cts.Cancel();
        Files.AbortAll();
        if (tell) _api.PostJson("sess_end", new { sid = _sid }, _tok).ContinueWith(t => t.Exception);
        Ended?.Invoke(reason);
    }

    /// <summary>Bir gidiş-dönüş; yapılacak iş kaldıysa true (beklemeden tekrar).</summary>
    protected abstract Task<bool> Step(CancellationToken ct);
    protected abstract void OnMessage(string t, JsonNode p);

    async Task Loop()
    {
        var ct = _cts.Token;
        DateTime? failing = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                bool more = await Step(ct);
                failing = null;
                if (!more) await Task.Delay(30, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (ApiException ex) when (ex.IsClosed) { End(ex.Reason ?? "closed", false); }
            catch (Exception)
            {
                failing ??= DateTime.UtcNow;
                if (DateTime.UtcNow - failing > TimeSpan.FromSeconds(15)) End("lost", false);
                else try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>
    /// Posts the batch with the frame info f and its bytes, routes the peer's messages and returns
    /// the reply's JSON with the reply and the offset of its frame bytes.
    /// </summary>
    protected async Task<(JsonNode J, byte[] Body, int At)> Post(object? f, byte[]? frame, CancellationToken ct)
    {
        byte[] res = await _api.PostRaw("sess", "sid=" + _sid,
            Outbox.BuildBody(new { m = Out.Take(), f }, frame, frame?.Length ?? 0), _tok, ct);
        Out.Commit();
        int n = BitConverter.ToInt32(res, 0);
        JsonNode j = Api.ParseOk(res.AsSpan(4, n));
        foreach (JsonNode? m in j["m"]!.AsArray())
        {
            string t = m!["t"]!.GetValue<string>(), p = m["p"]!.GetValue<string>();
            try
            {
                if (Files.Handle(t, p)) continue;
                JsonNode pj = JsonNode.Parse(p)!;
                if (t == "chat") ChatReceived?.Invoke(pj["text"]!.GetValue<string>());
                else if (t == "clip") ClipboardReceived?.Invoke(pj["text"]!.GetValue<string>());
                else OnMessage(t, pj);
            }
            catch (Exception) { /* bozuk ileti: oturum sürsün */ }
        }
        return (j, res, 4 + n);
    }
}

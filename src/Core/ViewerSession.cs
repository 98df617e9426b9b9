/*
 * The viewer's side of a session: draws each frame the host sent into the remote-screen bitmap,
 * sends the viewer's requests (quality, refresh, input from RemoteCanvas) and measures the frame
 * rate, the bandwidth and, with ping/pong every two seconds, the round trip.
 */
using System.Text.Json.Nodes;
using CybeRio.Net;

namespace CybeRio.Core;

public sealed class ViewerSession : Session
{
    int _frames, _bytes, _statAt = Environment.TickCount, _pingAt = Environment.TickCount - 2000;

    public int RemoteId { get; }
    /// <summary>Uzak ekranın kopyası; çizerken ve okurken FrameLock tutulur.</summary>
    public Bitmap? Screen { get; private set; }
    public object FrameLock { get; } = new();
    public int FrameW { get; private set; }
    public int FrameH { get; private set; }
    public int Fps { get; private set; }
    public int KBps { get; private set; }
    public int RttMs { get; private set; } = -1;

    public event Action<int, int>? FrameResized;
    public event Action<Rectangle>? FrameUpdated;

    protected override string StopReason => "viewer";

    public ViewerSession(Api api, int remoteId, string sid, string vtok) : base(api, sid, vtok) => RemoteId = remoteId;

    /// <summary>0 hız, 1 dengeli, 2 kalite.</summary>
    public void SetQuality(int q) => Send("q", new { v = q });
    public void RequestRefresh() => Send("r", new { });

    public static string ReasonText(string reason) => reason switch
    {
        "host" => "Oturumu ekranını paylaşan taraf sonlandırdı.",
        "viewer" => "Oturumu bağlanan taraf sonlandırdı.",
        "lost" => "Sunucuyla bağlantı koptu.",
        "timeout" => "Karşı taraftan yanıt gelmedi; oturum zaman aşımına uğradı.",
        _ => "Oturum sona erdi.",
    };

    protected override async Task<bool> Step(CancellationToken ct)
    {
        if (Environment.TickCount - _pingAt >= 2000) { _pingAt = Environment.TickCount; Send("ping", new { t = _pingAt }); }
        var (j, res, at) = await Post(null, null, ct);
        JsonNode? f = j["f"];
        if (f != null) Draw(f, res, at);
        _bytes += res.Length;
        if (Environment.TickCount - _statAt >= 1000)
        {
            Fps = _frames; KBps = _bytes / 1024;
            _frames = _bytes = 0; _statAt = Environment.TickCount;
        }
        return f != null || (j["q"]?.GetValue<int>() ?? 0) > 0 || Out.Pending > 0;
    }

    void Draw(JsonNode f, byte[] res, int at)
    {
        int sw = f["sw"]!.GetValue<int>(), sh = f["sh"]!.GetValue<int>();
        Rectangle r = new(f["x"]!.GetValue<int>(), f["y"]!.GetValue<int>(), f["w"]!.GetValue<int>(), f["h"]!.GetValue<int>());
        using Image img = Image.FromStream(new MemoryStream(res, at, res.Length - at));
        bool resized = sw != FrameW || sh != FrameH;
        lock (FrameLock)
        {
            if (resized) { Screen?.Dispose(); Screen = new Bitmap(sw, sh); FrameW = sw; FrameH = sh; }
            using Graphics g = Graphics.FromImage(Screen!);
            g.DrawImage(img, r);
        }
        _frames++;
        if (resized) FrameResized?.Invoke(sw, sh);
        FrameUpdated?.Invoke(r);
    }

    protected override void OnMessage(string t, JsonNode p)
    {
        if (t == "pong") RttMs = Environment.TickCount - p["t"]!.GetValue<int>();
    }
}

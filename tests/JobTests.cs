using System.Text.Json.Nodes;
using CybeRio.Core;
using CybeRio.Net;

namespace CybeRio.Tests;

/// <summary>The program's jobs, host and viewer in one process, through the stand-in relay.</summary>
public sealed class JobTests(Relay relay) : IClassFixture<Relay>
{
    // MainForm.Connect makes this call.
    Task<JsonNode> Connect(int id, string pass) =>
        new Api(relay.Url).PostJson("connect", new { id, pass, name = "Ofis" });

    static async Task<string> Error(Task t)
    {
        try { await t; } catch (Exception ex) { return Api.ErrorText(ex); }
        return "";
    }

    [Fact]
    public async Task Host_registers_and_shows_a_nine_digit_id_and_password()
    {
        var (a, cfg) = await relay.OnlineHost();
        Assert.InRange(cfg.DeviceId, 100_000_000, 999_999_999);
        Assert.Matches("^[a-z2-9]{6}$", a.Password);
        Assert.True(a.Online);
        a.Stop();
    }

    [Fact]
    public async Task Connect_rejects_unknown_ids_and_wrong_passwords_then_locks()
    {
        var (a, cfg) = await relay.OnlineHost();
        Assert.Equal("Bu ID ile kayıtlı cihaz yok.", await Error(Connect(111_111_111, "x")));
        for (int i = 0; i < 4; i++) Assert.Equal("Şifre hatalı.", await Error(Connect(cfg.DeviceId, "yanlis")));
        Assert.StartsWith("Çok fazla hatalı deneme", await Error(Connect(cfg.DeviceId, "yanlis")));
        Assert.StartsWith("Çok fazla hatalı deneme", await Error(Connect(cfg.DeviceId, a.Password)));
        a.Stop();
    }

    [Fact]
    public async Task A_refused_request_reads_as_rejected()
    {
        var (a, cfg) = await relay.OnlineHost(confirm: true);
        string? asked = null;
        a.ConnectionRequested += (_, viewer) => { asked = viewer; return Task.FromResult(false); };
        Assert.Equal("Bağlantı isteği reddedildi.", await Error(Connect(cfg.DeviceId, a.Password)));
        Assert.Equal("Ofis", asked);
        a.Stop();
    }

    async Task<(HostAgent A, HostSession H, ViewerSession V, TaskCompletionSource<string> HostEnded)> Open()
    {
        var (a, cfg) = await relay.OnlineHost();
        TaskCompletionSource<HostSession> started = new();
        TaskCompletionSource<string> ended = new();
        a.SessionStarted += s => started.TrySetResult(s);
        a.SessionEnded += r => ended.TrySetResult(r);
        JsonNode r = await Connect(cfg.DeviceId, a.Password);
        Assert.Equal("Ev", r["name"]!.GetValue<string>());
        ViewerSession v = new(new Api(relay.Url), cfg.DeviceId, r["sid"]!.GetValue<string>(), r["vtok"]!.GetValue<string>());
        v.Start();
        return (a, await Relay.Within(started.Task), v, ended);
    }

    [Fact]
    public async Task A_session_streams_the_screen_relays_chat_clipboard_and_files_and_ends_with_a_reason()
    {
        var (a, h, v, hostEnded) = await Open();
        TaskCompletionSource<Size> resized = new();
        TaskCompletionSource<string> chat = new(), clip = new(), file = new(), viewerEnded = new();
        v.FrameResized += (w, ht) => resized.TrySetResult(new Size(w, ht));
        h.ChatReceived += t => chat.TrySetResult(t);
        v.ClipboardReceived += t => clip.TrySetResult(t);
        h.Files.Finished += (_, _, inc, path) => { if (inc) file.TrySetResult(path!); };
        v.Ended += r => viewerEnded.TrySetResult(r);
        string oldPass = a.Password;

        Assert.Equal(Screen.PrimaryScreen!.Bounds.Size, await Relay.Within(resized.Task));
        Assert.Equal("Uzak cihazda başka bir oturum açık.", await Error(Connect(v.RemoteId, oldPass)));
        v.SendChat("merhaba");
        h.SendClipboard("pano");
        string src = Path.GetTempFileName();
        File.WriteAllBytes(src, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        await v.Files.SendAsync(src);
        Assert.Equal("merhaba", await Relay.Within(chat.Task));
        Assert.Equal("pano", await Relay.Within(clip.Task));
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(await Relay.Within(file.Task)));

        TaskCompletionSource<bool> renewed = new();
        a.IdentityChanged += () => renewed.TrySetResult(true);
        v.Stop();
        Assert.Equal("viewer", await Relay.Within(viewerEnded.Task));
        Assert.Equal("viewer", await Relay.Within(hostEnded.Task, 15));
        await Relay.Within(renewed.Task);
        Assert.NotEqual(oldPass, a.Password);
        a.Stop();
    }

    [Fact]
    public async Task Viewer_input_moves_the_host_pointer_and_a_host_stop_ends_the_viewer()
    {
        var (a, h, v, _) = await Open();
        TaskCompletionSource<string> viewerEnded = new();
        v.Ended += r => viewerEnded.TrySetResult(r);
        v.Send("mm", new { x = 37, y = 21 });
        for (int i = 0; i < 50 && Cursor.Position != new Point(37, 21); i++) await Task.Delay(100);
        Assert.Equal(new Point(37, 21), Cursor.Position);

        h.Stop();
        string reason = await Relay.Within(viewerEnded.Task);
        Assert.Equal("Oturumu ekranını paylaşan taraf sonlandırdı.", ViewerSession.ReasonText(reason));
        a.Stop();
    }
}

/*
 * Each fact drives one component in memory without starting the relay. Queued messages are read
 * back through the outbox's Take and Commit, never sent.
 */
using System.Text;
using System.Text.Json.Nodes;
using CybeRio.Core;
using CybeRio.Net;
using CybeRio.Ui;

namespace CybeRio.Tests;

/// <summary>The rules the jobs rest on: batching and framing, reply checks, frame diffs, keys, recents.</summary>
public sealed class RuleTests
{
    [Fact]
    public void Outbox_repeats_a_batch_until_commit_and_caps_its_payload()
    {
        Outbox o = new();
        // Two 300,000-character payloads exceed one batch's cap, so Take returns only the first
        // message, and the same list instance until Commit.
        o.Enqueue("a", new string('x', 300_000));
        o.Enqueue("b", new string('y', 300_000));
        List<object> first = o.Take();
        Assert.Single(first);
        Assert.Same(first, o.Take());
        o.Commit();
        Assert.Single(o.Take());
        o.Commit();
        Assert.Empty(o.Take());
    }

    [Fact]
    public void Body_frames_json_and_bytes_and_ParseOk_reads_errors()
    {
        byte[] body = Outbox.BuildBody(new { ok = true, n = 1 }, [9, 8, 7, 6], 3);
        // The first four bytes hold the JSON length n. Only 3 of the 4 raw bytes are appended, so
        // the total is 4 + n + 3.
        int n = BitConverter.ToInt32(body, 0);
        Assert.Equal(4 + n + 3, body.Length);
        Assert.Equal(1, Api.ParseOk(body.AsSpan(4, n))["n"]!.GetValue<int>());
        Assert.Equal(new byte[] { 9, 8, 7 }, body.Skip(4 + n));

        // An error reply with err "closed" sets IsClosed and carries its reason field.
        var e = Assert.Throws<ApiException>(() => Api.ParseOk(Encoding.UTF8.GetBytes("{\"ok\":false,\"err\":\"closed\",\"reason\":\"host\"}")));
        Assert.True(e.IsClosed);
        Assert.Equal("host", e.Reason);
        // A body that is not JSON is reported with code "badresponse".
        Assert.Equal("badresponse", Assert.Throws<ApiException>(() => Api.ParseOk(Encoding.UTF8.GetBytes("<html>"))).Code);
        Assert.Equal("Bağlantı isteği reddedildi.", Api.ErrorText(new ApiException("denied", 403, "rejected")));
        Assert.Equal("Sunucu yanıtı: x", Api.ErrorText(new ApiException("x", 500)));
    }

    [Fact]
    public void Changed_bounds_the_pixels_that_differ()
    {
        using Bitmap a = new(40, 30), b = new(40, 30);
        Assert.True(HostSession.Changed(a, b).IsEmpty);
        b.SetPixel(5, 7, Color.Red);
        b.SetPixel(20, 12, Color.Blue);
        // Right and bottom are exclusive: pixels at x 5 and 20 and y 7 and 12 give the bounds
        // 5..21 by 7..13.
        Assert.Equal(Rectangle.FromLTRB(5, 7, 21, 13), HostSession.Changed(a, b));
    }

    /// <summary>
    /// Each queued message is serialized, its "p" string parsed again, and the key code k and down
    /// flag d are rendered as a name plus "+" or "-".
    /// </summary>
    static List<string> Keys(ViewerSession s) =>
        s.Out.Take().Select(m => JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(m))!)
            .Select(m => JsonNode.Parse(m["p"]!.GetValue<string>())!)
            .Select(p => $"{(System.Windows.Forms.Keys)p["k"]!.GetValue<int>()}{(p["d"]!.GetValue<bool>() ? "+" : "-")}").ToList();

    [Fact]
    public void SendCombo_presses_in_order_releases_in_reverse_and_ViewOnly_sends_nothing()
    {
        ViewerSession s = new(new Api("http://127.0.0.1:9/api.php"), 1, "s", "t");
        using RemoteCanvas c = new();
        c.Attach(s);
        c.SendCombo([System.Windows.Forms.Keys.Control, System.Windows.Forms.Keys.Alt, System.Windows.Forms.Keys.Delete]);
        Assert.Equal(["ControlKey+", "Menu+", "Delete+", "Delete-", "Menu-", "ControlKey-"], Keys(s));
        // Committing empties the outbox, so the view-only check sees only messages queued after
        // this point.
        s.Out.Commit();
        c.ViewOnly = true;
        c.SendCombo([System.Windows.Forms.Keys.LWin]);
        Assert.Empty(Keys(s));
    }

    [Fact]
    public void Recent_list_keeps_six_newest_without_repeats()
    {
        AppConfig cfg = new();
        for (int id = 1; id <= 8; id++) cfg.AddRecent(id, "pc" + id);
        cfg.AddRecent(5, "yeni");
        // Ids 1 to 8 leave 8 to 3. Re-adding 5 moves it to the front and keeps six entries.
        Assert.Equal([5, 8, 7, 6, 4, 3], cfg.Recent.Select(r => r.Id));
        Assert.Equal("012 345 678", AppConfig.FormatId(12_345_678));
    }
}

namespace CybeRio.Ui;

/// <summary>
/// Panoyu iki taraf arasında eşitler. Döngüyü kırmak için uzaktan gelen metin
/// bir sonraki yoklamada yeniden gönderilmez (son değer saklanır).
/// </summary>
internal sealed class ClipboardSync : IDisposable
{
    public bool Enabled { get; set; } = true;
    private readonly Action<string> _send;
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 700 };
    private string _last = "";

    public ClipboardSync(Action<string> send)
    {
        _send = send;
        try { _last = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { }
        _t.Tick += (_, _) => Poll();
        _t.Start();
    }

    private void Poll()
    {
        if (!Enabled) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            string cur = Clipboard.GetText();
            if (cur == _last || cur.Length > 200_000) return;
            _last = cur;
            _send(cur);
        }
        catch { /* pano kullanımda olabilir */ }
    }

    public void Apply(string text)
    {
        if (!Enabled) return;
        _last = text;
        try { Clipboard.SetText(text); } catch { }
    }

    public void Dispose()
    {
        _t.Stop();
        _t.Dispose();
    }
}

namespace CybeRio.Ui;

/// <summary>İzin sorma penceresi.</summary>
internal sealed class ConfirmForm : DialogBase
{
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 1000 };
    private readonly Button _reject;
    private int _left = 30;

    public ConfirmForm(string viewer) : base("Bağlantı isteği", 420, 220)
    {
        TopMost = true; StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
        Label h = Theme.Lbl("Uzaktan bağlantı isteği", 13f, FontStyle.Bold);
        Label m = Theme.Lbl((string.IsNullOrWhiteSpace(viewer) ? "Bir kullanıcı" : "\"" + viewer + "\"")
            + " bu bilgisayarı görüntülemek ve kontrol etmek istiyor. İzin verirseniz ekranınızı görebilir,"
            + " fare ve klavyeyi kullanabilir.", 9.5f, FontStyle.Regular, Theme.Muted);
        m.MaximumSize = new Size(370, 0); m.Margin = new Padding(0, 8, 0, 0);
        Body.Controls.Add(h); Body.Controls.Add(m);

        AddButton("İzin Ver", true, DialogResult.OK);
        _reject = AddButton($"Reddet ({_left})", false, DialogResult.Cancel);
        CancelButton = _reject;
        _t.Tick += (_, _) => { _left--; _reject.Text = $"Reddet ({_left})"; if (_left <= 0) { _t.Stop(); DialogResult = DialogResult.Cancel; } };
        Shown += (_, _) => { _t.Start(); Activate(); System.Media.SystemSounds.Asterisk.Play(); };
        FormClosed += (_, _) => _t.Dispose();
    }
}

namespace CybeRio.Ui;

/// <summary>Ortak renkler, yazı tipleri ve düğme/etiket üreticileri.</summary>
internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(242, 244, 247);
    public static readonly Color Card = Color.White;
    public static readonly Color Header = Color.FromArgb(22, 32, 48);
    public static readonly Color Primary = Color.FromArgb(0, 103, 192);
    public static readonly Color Text = Color.FromArgb(28, 32, 38);
    public static readonly Color Muted = Color.FromArgb(105, 115, 130);
    public static readonly Color Success = Color.FromArgb(16, 137, 62);
    public static readonly Color Danger = Color.FromArgb(196, 43, 28);

    public static Font F(float size = 9.5f, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public static Button Btn(string text, bool primary, bool danger = false)
    {
        Button b = new() { Text = text, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = F(9.5f, FontStyle.Bold),
                           BackColor = danger ? Danger : primary ? Primary : Card, ForeColor = danger || primary ? Color.White : Text };
        b.FlatAppearance.BorderSize = danger || primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 214);
        return b;
    }

    public static Label Lbl(string text, float size, FontStyle style, Color? color = null) =>
        new() { Text = text, AutoSize = true, Font = F(size, style), ForeColor = color ?? Text, BackColor = Color.Transparent };

    /// <summary>Okunaklı boyut: 512 B, 1.5 KB, 3.2 MB…</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes; int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : $"{v:0.#} {units[i]}";
    }
}

/// <summary>Küçük yuvarlak durum işareti.</summary>
internal sealed class Dot : Control
{
    public Color DotColor { get; set; } = Theme.Muted;

    public Dot()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent; Size = new Size(10, 10);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using SolidBrush b = new(DotColor);
        e.Graphics.FillEllipse(b, 0, 0, Width - 1, Height - 1);
    }
}

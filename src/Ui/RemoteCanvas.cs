using CybeRio.Core;

namespace CybeRio.Ui;

/// <summary>
/// Uzak ekranı çizer (sığdırarak ya da gerçek boyutta) ve üzerindeki fare ile klavyeyi uzak
/// ekran koordinatlarında girdi iletisine çevirir.
/// </summary>
internal sealed class RemoteCanvas : Control
{
    private ViewerSession? _s;
    private readonly HashSet<Keys> _held = [];
    private string _overlay = "";

    public bool Fit { get; set; } = true;
    public bool ViewOnly { get; set; }
    public string Overlay { get => _overlay; set { _overlay = value; Invalidate(); } }

    public RemoteCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(22, 26, 33); TabStop = true;
    }

    public void Attach(ViewerSession s) => _s = s;

    /// <summary>Uzak ekranın kontrol üzerinde çizildiği alan.</summary>
    private Rectangle View()
    {
        if (_s == null || _s.FrameW == 0) return Rectangle.Empty;
        if (!Fit) return new Rectangle(0, 0, _s.FrameW, _s.FrameH);
        double k = Math.Min((double)ClientSize.Width / _s.FrameW, (double)ClientSize.Height / _s.FrameH);
        int w = (int)(_s.FrameW * k), h = (int)(_s.FrameH * k);
        return new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
    }

    public void InvalidateRemote(Rectangle r)
    {
        Rectangle v = View();
        if (v.IsEmpty) return;
        double kx = (double)v.Width / _s!.FrameW, ky = (double)v.Height / _s.FrameH;
        Invalidate(Rectangle.FromLTRB(v.X + (int)(r.Left * kx) - 1, v.Y + (int)(r.Top * ky) - 1,
                                      v.X + (int)Math.Ceiling(r.Right * kx) + 1, v.Y + (int)Math.Ceiling(r.Bottom * ky) + 1));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Rectangle v = View();
        if (!v.IsEmpty)
            lock (_s!.FrameLock)
                if (_s.Screen != null) e.Graphics.DrawImage(_s.Screen, v);
        if (_overlay.Length == 0) return;
        if (!v.IsEmpty) { using SolidBrush dim = new(Color.FromArgb(170, 0, 0, 0)); e.Graphics.FillRectangle(dim, ClientRectangle); }
        TextRenderer.DrawText(e.Graphics, _overlay, Theme.F(12), ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    /// <summary>Kontrol noktasını uzak ekrana çevirir; dışarıdaki nokta kenara kısılır.</summary>
    private Point? ToRemote(Point p)
    {
        Rectangle v = View();
        if (v.IsEmpty) return null;
        return new Point(Math.Clamp((p.X - v.X) * _s!.FrameW / v.Width, 0, _s.FrameW - 1),
                         Math.Clamp((p.Y - v.Y) * _s.FrameH / v.Height, 0, _s.FrameH - 1));
    }

    private bool Live => _s != null && !ViewOnly;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Live && ToRemote(e.Location) is Point p) _s!.Send("mm", new { x = p.X, y = p.Y });
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); MouseButton(e, true); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); MouseButton(e, false); }

    private void MouseButton(MouseEventArgs e, bool down)
    {
        int b = e.Button switch { MouseButtons.Left => 0, MouseButtons.Right => 1, MouseButtons.Middle => 2, _ => -1 };
        if (Live && b >= 0 && ToRemote(e.Location) is Point p) _s!.Send("mb", new { x = p.X, y = p.Y, b, d = down });
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Live) _s!.Send("mw", new { d = e.Delta });
    }

    protected override bool IsInputKey(Keys keyData) => true;
    protected override void OnKeyDown(KeyEventArgs e) { Key(e.KeyCode, true); e.Handled = e.SuppressKeyPress = true; }
    protected override void OnKeyUp(KeyEventArgs e) { Key(e.KeyCode, false); e.Handled = true; }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); ReleaseKeys(); }

    /// <summary>Tuşu uzak tarafa iletir; değiştirici bayraklar (Alt, Control, Shift) tuş koduna çevrilir.</summary>
    private void Key(Keys k, bool down)
    {
        k = k switch { Keys.Alt => Keys.Menu, Keys.Control => Keys.ControlKey, Keys.Shift => Keys.ShiftKey, _ => k };
        if (_s == null || (down && ViewOnly) || (!down && !_held.Contains(k))) return;
        if (down) _held.Add(k); else _held.Remove(k);
        _s.Send("k", new { k = (int)k, d = down });
    }

    /// <summary>Tuşlara sırayla basar, ters sırayla bırakır.</summary>
    public void SendCombo(Keys[] keys)
    {
        foreach (Keys k in keys) Key(k, true);
        foreach (Keys k in Enumerable.Reverse(keys)) Key(k, false);
    }

    public void ReleaseKeys()
    {
        foreach (Keys k in _held.ToArray()) Key(k, false);
    }
}

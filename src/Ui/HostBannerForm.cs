namespace CybeRio.Ui;

using CybeRio.Core;

/// <summary>
/// Oturum sırasında en üstte duran şerit; ekran yakalamadan gizlenir.
/// </summary>
internal sealed class HostBannerForm : Form
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    private readonly HostSession _s;
    private readonly Label _status;
    private readonly Form _chatForm;
    private readonly ClipboardSync _clip;
    private Point _drag;
    private readonly ChatPanel _chat = new() { Dock = DockStyle.Fill };

    internal static Button BarButton(string t, bool danger = false)
    {
        Button b = Theme.Btn(t, false, danger); b.Height = 30; b.AutoSize = true; b.Margin = new Padding(4, 0, 0, 0);
        if (!danger)
        {
            b.BackColor = Color.FromArgb(35, 50, 72); b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 70, 100);
        }
        return b;
    }

    public HostBannerForm(HostSession s)
    {
        _s = s;
        FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual; BackColor = Theme.Header; Font = Theme.F(9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(560, 46); Padding = new Padding(12, 7, 8, 7);

        Dot d = new() { DotColor = Theme.Danger, Margin = new Padding(0, 11, 8, 0) };
        string who = string.IsNullOrWhiteSpace(s.ViewerName) ? "uzak kullanıcı" : s.ViewerName;
        Label title = Theme.Lbl("Uzaktan bağlı: " + who, 9.5f, FontStyle.Bold, Color.White);
        title.Margin = new Padding(0, 7, 12, 0);
        _status = Theme.Lbl("", 8.5f, FontStyle.Regular, Color.FromArgb(170, 185, 205));
        _status.Margin = new Padding(0, 9, 8, 0);
        Button bChat = BarButton("Sohbet"), bFile = BarButton("Dosya gönder"), bStop = BarButton("Durdur", true);

        FlowLayoutPanel flow = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent };
        flow.Controls.AddRange(new Control[] { d, title, _status, bChat, bFile, bStop });
        Controls.Add(flow);
        foreach (Control c in new Control[] { this, flow, title, _status }) { c.MouseDown += (_, e) => _drag = e.Location; c.MouseMove += OnBarMouseMove; }

        _chatForm = new Form
        {
            Text = "Sohbet — HS Uzak Masaüstü", Size = new Size(360, 460), TopMost = true,
            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            FormBorderStyle = FormBorderStyle.SizableToolWindow, BackColor = Theme.Card
        };
        _chatForm.Controls.Add(_chat);
        _chatForm.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _chatForm.Hide(); } };
        _chatForm.HandleCreated += (_, _) => Native.SetWindowDisplayAffinity(_chatForm.Handle, WDA_EXCLUDEFROMCAPTURE);

        _chat.Send += t => _s.SendChat(t);
        bChat.Click += (_, _) => ShowChat();
        bFile.Click += (_, _) => PickAndSend();
        bStop.Click += (_, _) => _s.Stop();

        _clip = new ClipboardSync(t => _s.SendClipboard(t));
        _s.ChatReceived += t => Ui(() => { _chat.Incoming(t); ShowChat(); });
        _s.ClipboardReceived += t => Ui(() => _clip.Apply(t));
        _s.Files.Progress += (_, name, done, total, inc) =>
            Ui(() => _status.Text = $"{(inc ? "↓" : "↑")} {name} %{(total > 0 ? done * 100 / total : 100)}");
        _s.Files.Finished += (_, name, inc, path) =>
            Ui(() => { _status.Text = path == null ? "Aktarım başarısız: " + name : inc ? "Alındı: " + name : "Gönderildi: " + name;
                       if (inc && path != null) _chat.Info("Dosya alındı: " + path); });
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Native.SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE); }
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle wa = Screen.PrimaryScreen!.WorkingArea;
        Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen p = new(Theme.Danger, 2);
        e.Graphics.DrawRectangle(p, 1, 1, Width - 2, Height - 2);
    }

    private void OnBarMouseMove(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
            Location = new Point(Location.X + e.X - _drag.X, Location.Y + e.Y - _drag.Y);
    }

    private void ShowChat()
    {
        if (!_chatForm.Visible)
        {
            _chatForm.Location = new Point(Right - _chatForm.Width, Bottom + 6);
            _chatForm.Show(this);
        }
        _chatForm.Activate();
        _chat.FocusInput();
    }

    private void PickAndSend()
    {
        using OpenFileDialog d = new() { Title = "Karşı tarafa gönderilecek dosyalar", Multiselect = true };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _ = SendFiles(d.FileNames);
    }

    private async Task SendFiles(string[] files)
    {
        foreach (string f in files) await _s.Files.SendAsync(f);
    }

    // Form yok edilirken çağrılırsa InvokeRequired/BeginInvoke istisna fırlatabilir.
    private void Ui(Action a) { if (IsDisposed) return; try { if (InvokeRequired) BeginInvoke(a); else a(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _clip.Dispose(); _chatForm.Dispose();
        base.OnFormClosed(e);
    }
}

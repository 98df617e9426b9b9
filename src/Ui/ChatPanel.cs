namespace CybeRio.Ui;

/// <summary>Sohbet paneli.</summary>
internal sealed class ChatPanel : UserControl
{
    private readonly RichTextBox _log = new();
    private readonly TextBox _input = new();
    private readonly Button _send = Theme.Btn("Gönder", true);
    public event Action<string>? Send;

    public ChatPanel()
    {
        BackColor = Theme.Card;
        Padding = new Padding(10);

        Label head = Theme.Lbl("Sohbet", 10.5f, FontStyle.Bold); head.Dock = DockStyle.Top;
        head.Padding = new Padding(0, 0, 0, 8);

        _log.Dock = DockStyle.Fill; _log.ReadOnly = true; _log.BorderStyle = BorderStyle.None;
        _log.BackColor = Theme.Bg; _log.Font = Theme.F(9.5f); _log.DetectUrls = true;

        Panel bar = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(0, 8, 0, 0) };
        _input.Dock = DockStyle.Fill; _input.Font = Theme.F(10);
        new ToolTip().SetToolTip(_input, "Mesaj yazın…");
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSend(); } };
        _send.Dock = DockStyle.Right; _send.Width = 78;
        _send.Click += (_, _) => DoSend();
        bar.Controls.Add(_input);
        bar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6 });
        bar.Controls.Add(_send);

        Controls.Add(_log);
        Controls.Add(bar);
        Controls.Add(head);
    }

    private void DoSend()
    {
        string text = _input.Text.Trim();
        if (text.Length == 0) return;
        _input.Clear();
        Append("Siz", text, Theme.Primary);
        Send?.Invoke(text);
    }

    public void Append(string who, string text, Color color)
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = color; _log.SelectionFont = Theme.F(9, FontStyle.Bold);
        _log.AppendText($"{who}  {DateTime.Now:HH:mm}\n");
        _log.SelectionColor = Theme.Text; _log.SelectionFont = Theme.F(9.5f);
        _log.AppendText(text + "\n\n");
        _log.ScrollToCaret();
    }

    public void Incoming(string text) => Append("Karşı taraf", text, Theme.Success);

    public void Info(string text)
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Theme.Muted; _log.SelectionFont = Theme.F(8.5f, FontStyle.Italic);
        _log.AppendText(text + "\n\n");
        _log.ScrollToCaret();
    }

    public void FocusInput() => _input.Focus();
}

namespace CybeRio.Ui;

internal abstract class DialogBase : Form
{
    protected readonly FlowLayoutPanel Body;
    protected readonly FlowLayoutPanel Buttons;

    protected DialogBase(string title, int w, int h)
    {
        Body = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                       WrapContents = false, Padding = new Padding(24, 20, 24, 10), AutoSize = false };
        Buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                          Height = 62, Padding = new Padding(18, 12, 18, 12), BackColor = Theme.Bg };
        Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        BackColor = Theme.Card; Font = Theme.F(9.5f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(w, h);
        Controls.Add(Body); Controls.Add(Buttons);
    }

    protected Button AddButton(string text, bool primary, DialogResult result)
    {
        var b = Theme.Btn(text, primary); b.Width = 120; b.Margin = new Padding(8, 0, 0, 0);
        b.DialogResult = result; Buttons.Controls.Add(b);
        return b;
    }

    protected TextBox AddField(string label, string value = "", bool password = false)
    {
        Label l = Theme.Lbl(label, 9f, FontStyle.Bold, Theme.Muted);
        l.Margin = new Padding(0, 6, 0, 4);
        TextBox t = new() { Text = value, Width = ClientSize.Width - 48, Font = Theme.F(11), UseSystemPasswordChar = password };
        Body.Controls.Add(l); Body.Controls.Add(t);
        return t;
    }
}

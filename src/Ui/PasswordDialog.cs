namespace CybeRio.Ui;

internal sealed class PasswordDialog : DialogBase
{
    private readonly TextBox _pw;
    public string Password => _pw.Text.Trim();

    public PasswordDialog(string idText) : base("Uzak cihaz şifresi", 380, 210)
    {
        Label info = Theme.Lbl(idText + " ID'li cihazın ekranında görünen şifreyi girin.",
                               9.5f, FontStyle.Regular, Theme.Muted);
        info.MaximumSize = new Size(330, 0);
        Body.Controls.Add(info);
        _pw = AddField("ŞİFRE", "", true);
        var ok = AddButton("Bağlan", true, DialogResult.OK);
        AddButton("Vazgeç", false, DialogResult.Cancel);
        AcceptButton = ok;
        _pw.TextChanged += (_, _) => ok.Enabled = Password.Length >= 4;
        ok.Enabled = false;
    }
}

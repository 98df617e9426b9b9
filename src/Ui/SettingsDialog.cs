using CybeRio.Net;

namespace CybeRio.Ui;

internal sealed class SettingsDialog : DialogBase
{
    private readonly TextBox _url;
    private readonly TextBox _name;
    private readonly Label _test;

    public string ServerUrl => _url.Text.Trim();
    public string DisplayName => _name.Text.Trim();

    public SettingsDialog(AppConfig cfg) : base("Ayarlar", 460, 300)
    {
        _url = AddField("SUNUCU ADRESİ (api.php)", cfg.ServerUrl);
        _name = AddField("GÖRÜNEN AD", cfg.DisplayName);
        _test = Theme.Lbl("", 9f, FontStyle.Regular, Theme.Muted);
        _test.Margin = new Padding(0, 10, 0, 0);
        Body.Controls.Add(_test);

        var save = AddButton("Kaydet", true, DialogResult.OK);
        AddButton("Vazgeç", false, DialogResult.Cancel);
        Control testBtn = AddButton("Sunucuyu Test Et", false, DialogResult.None);
        testBtn.Width = 150;
        testBtn.Click += async (_, _) =>
        {
            _test.ForeColor = Theme.Muted; _test.Text = "Test ediliyor…";
            try
            {
                await new Api(ServerUrl).GetJson("ping");
                _test.ForeColor = Theme.Success; _test.Text = "Sunucu yanıt veriyor.";
            }
            catch (Exception ex)
            {
                _test.ForeColor = Theme.Danger; _test.Text = Api.ErrorText(ex);
            }
        };
        AcceptButton = save;
        save.Click += (_, e) =>
        {
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out Uri? u) || (u.Scheme != "https" && u.Scheme != "http"))
            {
                _test.ForeColor = Theme.Danger; _test.Text = "Geçerli bir adres girin."; DialogResult = DialogResult.None;
            }
        };
    }
}

using CybeRio.Ui;

namespace CybeRio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using Mutex single = new(true, @"Local\CybeRio.SingleInstance", out bool first);
        if (!first)
        {
            MessageBox.Show("HS Uzak Masaüstü zaten çalışıyor. Sistem tepsisindeki simgeye çift tıklayın.",
                            "HS Uzak Masaüstü", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.Message, "Beklenmeyen hata", MessageBoxButtons.OK, MessageBoxIcon.Error);

        Application.Run(new MainForm());
    }
}

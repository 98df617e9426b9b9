namespace CybeRio;

/// <summary>Yeni SDK'ların ürettiği başlangıç ayarı; net48'de proje kendisi tutar.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

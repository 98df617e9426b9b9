using System.Text.Json;
using Microsoft.Win32;

namespace CybeRio;

/// <summary>
/// Yerel ayarlar.
/// </summary>
public sealed class AppConfig
{
    public int DeviceId { get; set; } = 0;
    public string ServerUrl { get; set; } = "https://server.example/uzak/api.php";
    public string DeviceSecret { get; set; } = "";
    public bool RequireConfirm { get; set; } = true;
    public string DisplayName { get; set; } = Environment.MachineName;
    public List<RecentEntry> Recent { get; set; } = [];

    public int Quality { get; set; } = 1;

    public bool ClipboardSync { get; set; } = true;

    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static string MachineGuid()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string g && g.Length > 0) return "mg-" + g;
        }
        catch { }
        return "mn-" + Environment.MachineName + "-" + Environment.UserName + "-host";
    }

    // Okunaklı olsun diye 9 hane 3-3-3.
    public static string FormatId(int id)
    {
        string s = id.ToString("D9");
        return $"{s[..3]} {s.Substring(3, 3)} {s[6..]}";
    }

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeRio");

    private static string FilePath => Path.Combine(Dir, "config.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* bozuk dosya: varsayılanlarla devam */ }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opt));
            File.Move(tmp, FilePath, true);
        }
        catch { /* yazılamıyorsa yok say */ }
    }

    public void AddRecent(int id, string name)
    {
        Recent.RemoveAll(r => r.Id == id);
        Recent.Insert(0, new RecentEntry { Id = id, Name = name, At = DateTime.Now });
        if (Recent.Count > 6) Recent.RemoveRange(6, Recent.Count - 6);
        Save();
    }

    public sealed class RecentEntry
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public DateTime At { get; set; }
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CybeRio;
using CybeRio.Core;

namespace CybeRio.Tests;

/// <summary>Starts stubs/relay_server.py on a free port for the tests that go through the server.</summary>
public sealed class Relay : IDisposable
{
    readonly Process _p;
    public string Url { get; }

    public Relay()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "relay_server.py"))) dir = Path.GetDirectoryName(dir)!;
        TcpListener l = new(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        _p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "relay_server.py")}\" --port {port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _p.StandardOutput.ReadLine();   // "relay stand-in on …" once it listens
        Url = $"http://127.0.0.1:{port}/api.php";
    }

    /// <summary>A host agent that has registered and is waiting for requests.</summary>
    public async Task<(HostAgent Agent, AppConfig Cfg)> OnlineHost(bool confirm = false)
    {
        AppConfig cfg = new() { ServerUrl = Url, RequireConfirm = confirm, DisplayName = "Ev" };
        HostAgent a = new(cfg);
        TaskCompletionSource<bool> ready = new();
        a.StatusChanged += (on, _) => { if (on) ready.TrySetResult(true); };
        a.Start();
        await Within(ready.Task);
        await Task.Delay(300);   // host_wait is polling
        return (a, cfg);
    }

    public static async Task<T> Within<T>(Task<T> t, int seconds = 10)
    {
        if (await Task.WhenAny(t, Task.Delay(seconds * 1000)) != t) throw new TimeoutException();
        return await t;
    }

    public void Dispose() { try { _p.Kill(); } catch { } }
}

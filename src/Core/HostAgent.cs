/*
 * Runs the host's background loop. It registers the device when it has no id or secret, announces
 * the password and settings with host_hello, long-polls host_wait for a request, optionally asks
 * the UI to approve, answers, and then runs a HostSession until it ends. After each accepted
 * session the password is replaced and announced again. Password, Online, Session and the events
 * are shared with the UI, and most of the events are raised from the loop's thread-pool task.
 */
using CybeRio.Net;

namespace CybeRio.Core;

/// <summary>
/// Cihaz kimliği + kalıcı bağlantı döngüsü: kayıt, çevrimiçi (nabız), erişim
/// isteği → izinli HostSession, oturumdan sonra şifre yenilemesi.
/// </summary>
public sealed class HostAgent
{
    readonly AppConfig _cfg;
    Api _api;
    CancellationTokenSource? _cts;

    public string Password { get; private set; } = "";
    public bool Online { get; private set; }
    public HostSession? Session { get; private set; }
    public Api Api => _api;

    /// <summary>ID veya şifre değişti — arayüz kendini tazelesin.</summary>
    public event Action? IdentityChanged;
    public event Action<bool, string>? StatusChanged;
    /// <summary>İstek geldi; true olunca oturum başlar (arayüz izin sorar).</summary>
    public event Func<string, string, Task<bool>>? ConnectionRequested;
    public event Action<HostSession>? SessionStarted;
    public event Action<string>? SessionEnded;   // neden

    public HostAgent(AppConfig cfg)
    {
        _cfg = cfg;
        _api = new Api(cfg.ServerUrl);
        Password = NewPassword();
    }

    /// <summary>
    /// Cancels the running loop, rebuilds the client from the current ServerUrl and starts a new
    /// loop with a fresh token.
    /// </summary>
    public void Restart()
    {
        _cts?.Cancel();
        _api = new Api(_cfg.ServerUrl);
        Start();
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => Loop(ct));
    }

    public void Stop() => _cts?.Cancel();

    public async Task RegeneratePasswordAsync()
    {
        Password = NewPassword();
        IdentityChanged?.Invoke();
        // The new password is announced at once with no token. Failures are ignored because the
        // loop sends the password again after any connection error.
        try { await HelloAsync(CancellationToken.None); } catch { }
    }

    /// <summary>Güncel ayarları sunucuya bildirir; hata yutulur.</summary>
    public async Task ApplySettingsAsync()
    {
        try { await HelloAsync(CancellationToken.None); } catch { }
    }

    async Task HelloAsync(CancellationToken ct)
        => await _api.PostJson("host_hello",
            new { pass = Password, confirm = _cfg.RequireConfirm, name = _cfg.DisplayName },
            DevAuth, null, ct);

    /// <summary>
    /// Sent as the X-Auth header in the form id:secret.
    /// </summary>
    string DevAuth => _cfg.DeviceId + ":" + _cfg.DeviceSecret;

    async Task Loop(CancellationToken ct)
    {
        // delay is the backoff for unexpected errors; needHello means the server may not yet have
        // the current password or settings.
        int delay = 1000;
        bool needHello = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // 1) kayıt
                if (_cfg.DeviceId == 0 || string.IsNullOrEmpty(_cfg.DeviceSecret))
                {
                    var r = await _api.PostJson("register",
                        new { guid = AppConfig.MachineGuid(), name = _cfg.DisplayName }, null, null, ct);
                    _cfg.DeviceId = r["id"]!.GetValue<int>();
                    _cfg.DeviceSecret = r["secret"]!.GetValue<string>();
                    _cfg.Save();
                    IdentityChanged?.Invoke();    // yeni ID burada atandı — arayüzü tazele
                    needHello = true;    // YENİ kayda SON PAROLAYI taşı
                }
                // 2) cihaz özellikleri + şifre bildirimi
                if (needHello)
                {
                    await HelloAsync(ct);
                    needHello = false;
                }
                SetStatus(true, "Bağlantıya hazır");
                delay = 1000;
                // 3) gelen isteği bekle (uzun-yoklama)
                var j = await _api.GetJson("host_wait", null, DevAuth, ct);
                var req = j["req"];
                // An answer without req means no request came in, so the loop pauses 1.5 seconds
                // and polls again.
                if (req == null) { await Task.Delay(1500, ct); continue; }
                var sid = req["sid"]!.GetValue<string>();
                var viewer = req["viewer"]?.GetValue<string>() ?? "";
                // When RequireConfirm is off or no handler is subscribed, the request is accepted
                // without asking.
                bool accept = true;
                if (_cfg.RequireConfirm && ConnectionRequested != null)
                    accept = await ConnectionRequested(sid, viewer);
                var ans = await _api.PostJson("host_answer", new { sid, accept }, DevAuth, null, ct);
                // A rejected request keeps the same password and goes back to waiting.
                if (!accept) continue;
                var s = new HostSession(_api, sid, ans["htok"]!.GetValue<string>(), viewer);
                // The session's end reason arrives through this source. Asynchronous continuations
                // keep the rest of the loop off the thread that raises Ended.
                var endedTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                s.Ended += r => endedTcs.TrySetResult(r);
                Session = s;
                SetStatus(true, "Oturum açık: " + (viewer == "" ? "uzak kullanıcı" : viewer));
                s.Start();
                SessionStarted?.Invoke(s);
                // If the loop is cancelled during a session, the session is stopped, and the loop
                // still waits for its end reason.
                using (ct.Register(() => s.Stop()))
                {
                    var reason = await endedTcs.Task;
                    Session = null;
                    SessionEnded?.Invoke(reason);
                }
                // Oturumdan sonra şifreyi değiştir.
                Password = NewPassword();
                IdentityChanged?.Invoke();
                // The new password reaches the server on the next pass.
                needHello = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (ApiException ex) when (ex.Code == "gone") { /* yoklama zaman aşımı — direkt yeniden dene */ }
            catch (ApiException ex) when (ex.Code == "auth")
            {
                // Rejected credentials are cleared, so the next pass registers again with no
                // delay.
                _cfg.DeviceId = 0; _cfg.DeviceSecret = ""; _cfg.Save();
                needHello = true;             // önce yeniden kaydol
            }
            catch (Exception ex)
            {
                SetStatus(false, Api.ErrorText(ex));
                needHello = true;              // bağlantı koptu — güncel parola tekrar gitsin
                // The backoff doubles after each failure up to a cap: 1, 2, 4, 8, then 15 seconds.
                // Reaching the ready state resets it to one second, and a cancel during the wait
                // ends the loop.
                try { await Task.Delay(delay, ct); } catch { break; }
                delay = Math.Min(delay * 2, 15000);
            }
        }
    }

    void SetStatus(bool online, string text)
    {
        Online = online;
        StatusChanged?.Invoke(online, text);
    }

    static string NewPassword()
    {
        // Each password is six characters from a 31-symbol alphabet without i, l, o, 0 and 1,
        // drawn with the cryptographic generator. That gives 31^6 = 887,503,681 possible
        // passwords.
        const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        Span<char> s = stackalloc char[6];
        for (int i = 0; i < s.Length; i++)
            s[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(s.ToArray());
    }
}

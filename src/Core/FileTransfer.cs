/*
 * Sends and receives files as messages on the session outbox. The sender announces a file with fs,
 * pushes base64 chunks as fc with at most Window of them unacknowledged, waits for every fa and
 * closes with fe; on a failure inside its try block it sends fx instead. Handle plays the
 * receiving role: it writes chunks to a .part file, acknowledges each one, renames the file on fe
 * and deletes it on fx. Both sides key their state by a 12-character file id, and the last bool of
 * Progress is true when receiving.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using CybeRio.Net;

namespace CybeRio.Core;

/// <summary>
/// Oturum üzerinden parça parça, onaylı dosya aktarımı
/// ("fs/fc/fa/fe/fx" iletileri).
/// </summary>
public sealed class FileTransfer
{
    /// <summary>
    /// Each chunk is 192 KiB before base64 encoding, which grows it by about a third.
    /// </summary>
    const int ChunkSize = 192 * 1024, Window = 4;
    readonly Outbox _out;

    public event Action<string /*fid*/, string /*ad*/, long /*halen*/, long /*toplam*/, bool /*alım*/>? Progress;
    public event Action<string, string, bool /*alım*/, string? /*kaydedildi*/>? Finished;

    /// <summary>Varsayılan indirme klasörü.</summary>
    public static string ReceiveDir
    {
        get
        {
            var d = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), "Downloads", "HS Uzak Masaüstü");
            // CreateDirectory does nothing when the folder exists, so each read of this property
            // also makes sure the folder is there.
            System.IO.Directory.CreateDirectory(d);
            return d;
        }
    }

    sealed class Outgoing
    {
        public required string Name;
        public required long Size;
        public volatile bool Cancelled;
        /// <summary>
        /// Highest chunk number acknowledged so far, where -1 means none. AckSignal is released
        /// once per ack or cancel, which wakes the sender so it checks again.
        /// </summary>
        public int Acked = -1;
        public readonly SemaphoreSlim AckSignal = new(0);
    }
    sealed class Incoming
    {
        public required string Name;
        public required long Size;
        public required string Path;
        public required System.IO.FileStream Stream;   // .part — bitince yeniden adlandırılır
        public long Done;
    }
    readonly ConcurrentDictionary<string, Outgoing> _outgoing = new();
    readonly ConcurrentDictionary<string, Incoming> _incoming = new();

    public FileTransfer(Outbox outbox) { _out = outbox; }

    /// <summary>Herhangi bir yönde süren aktarım var mı.</summary>
    public bool Busy => !_outgoing.IsEmpty || !_incoming.IsEmpty;

    /// <summary>Dosyayı parçalar halinde gönderir; en fazla Window kadar
    /// onaylanmamış parça bekletilir.</summary>
    public async Task SendAsync(string path, CancellationToken ct = default)
    {
        var fi = new FileInfo(path);
        // The receiver keys its state by these first 12 hex digits of a new GUID.
        var fid = Guid.NewGuid().ToString("N")[..12];
        var o = new Outgoing { Name = fi.Name, Size = fi.Length };
        _outgoing[fid] = o;
        try
        {
            _out.Enqueue("fs", JsonSerializer.Serialize(new { fid, name = fi.Name, size = fi.Length }));
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, ChunkSize, true);
            var buf = new byte[ChunkSize];
            int n = 0; long sent = 0;
            while (true)
            {
                // With Acked at -1, chunks 0 to 3 go out; at n=4 the test gives 5 > 4 and the
                // sender waits. An ack for chunk k allows sending up to chunk k+4. Sixty silent
                // seconds throw TimeoutException, which leads to fx.
                while (n - o.Acked > Window)                 // pencere dolunca bekle
                {
                    if (!await o.AckSignal.WaitAsync(TimeSpan.FromSeconds(60), ct)) throw new TimeoutException();
                    if (o.Cancelled) throw new OperationCanceledException();
                }
                var count = await fs.ReadAsync(buf.AsMemory(), ct);
                if (count <= 0) break;
                _out.Enqueue("fc", JsonSerializer.Serialize(
                    new { fid, n, d = Convert.ToBase64String(buf, 0, count) }));
                n++; sent += count;
                Progress?.Invoke(fid, o.Name, sent, o.Size, false);
            }
            // Chunks are numbered 0 to n-1, so fe goes out only after the last one is
            // acknowledged. An empty file has n=0 and skips this wait.
            while (o.Acked < n - 1)                          // hepsi onaylanana kadar bekle
            {
                if (!await o.AckSignal.WaitAsync(TimeSpan.FromSeconds(60), ct)) throw new TimeoutException();
                if (o.Cancelled) throw new OperationCanceledException();
            }
            _out.Enqueue("fe", JsonSerializer.Serialize(new { fid }));
            Finished?.Invoke(fid, o.Name, false, path);
        }
        catch
        {
            // A cancel, a timeout or a read error tells the peer with fx and reports Finished with
            // a null path.
            _out.Enqueue("fx", JsonSerializer.Serialize(new { fid }));
            Finished?.Invoke(fid, o.Name, false, null);
        }
        finally
        {
            // Removing the entry in every case lets Busy turn false and makes later fa or fx
            // messages for this id do nothing.
            _outgoing.TryRemove(fid, out _);
        }
    }

    /// <summary>Aktarım iletisini işler; ileti aktarıma ait değilse false döner.</summary>
    public bool Handle(string t, string p)
    {
        if (t != "fs" && t != "fc" && t != "fa" && t != "fe" && t != "fx") return false;
        var j = JsonNode.Parse(p)!;
        var fid = j["fid"]!.GetValue<string>();
        switch (t)
        {
            case "fs":
            {
                var name = SafeName(j["name"]!.GetValue<string>());
                // The sender's name is cut to a bare file name and made unique in ReceiveDir. Data
                // goes to name.part, which is opened without sharing.
                var dest = Unique(System.IO.Path.Combine(ReceiveDir, name));
                var fs = new System.IO.FileStream(dest + ".part", System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None);
                _incoming[fid] = new Incoming { Name = name,
                    Size = j["size"]!.GetValue<long>(), Path = dest, Stream = fs };
                Progress?.Invoke(fid, name, 0, _incoming[fid].Size, true);
                break;
            }
            case "fc":
                if (!_incoming.TryGetValue(fid, out var im)) break;
                var data = Convert.FromBase64String(j["d"]!.GetValue<string>());
                im.Stream.Write(data);                        // alt akış içinde sırayla gelir
                im.Done += data.Length;
                // Echoes the chunk number as fa so the sender's window moves on. Chunks for an
                // unknown id are dropped without an ack.
                _out.Enqueue("fa", JsonSerializer.Serialize(new { fid, n = j["n"]!.GetValue<int>() }));
                Progress?.Invoke(fid, im.Name, im.Done, im.Size, true);
                break;
            case "fa":
                if (_outgoing.TryGetValue(fid, out var oo))
                { oo.Acked = Math.Max(oo.Acked, j["n"]!.GetValue<int>()); oo.AckSignal.Release(); }
                break;
            case "fe":
                if (_incoming.TryRemove(fid, out var io))
                {
                    io.Stream.Dispose();
                    // Overwriting is allowed because Unique checked the final name when fs
                    // arrived.
                    System.IO.File.Move(io.Path + ".part", io.Path, true);
                    Finished?.Invoke(fid, io.Name, true, io.Path);
                }
                break;
            case "fx":
                // An fx can refer to either direction. It discards a partial download; for an
                // upload it sets the cancel flag and releases the semaphore, so the waiting sender
                // wakes, throws and sends its own fx.
                if (_incoming.TryRemove(fid, out var ix))
                {
                    ix.Stream.Dispose();
                    try { System.IO.File.Delete(ix.Path + ".part"); } catch { }
                    Finished?.Invoke(fid, ix.Name, true, null);
                }
                if (_outgoing.TryGetValue(fid, out var ot))
                {
                    ot.Cancelled = true; ot.AckSignal.Release();
                }
                break;
        }
        return true;
    }

    public void AbortAll()
    {
        // Partial downloads are closed and deleted. Uploads are only flagged and woken, and their
        // own SendAsync removes them from _outgoing.
        foreach (var (_, v) in _incoming) { v.Stream.Dispose();
            try { System.IO.File.Delete(v.Path + ".part"); } catch { } }
        _incoming.Clear();
        foreach (var (_, v) in _outgoing) { v.Cancelled = true; v.AckSignal.Release(); }
    }

    static string SafeName(string n)
    {
        n = System.IO.Path.GetFileName(n);   // hem /'yi hem Windows'un \'unu (\..\foo) ayıklıyor
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars()) n = n.Replace(bad, '_');
        // A blank result falls back to "dosya".
        return string.IsNullOrWhiteSpace(n) ? "dosya" : n;
    }
    static string Unique(string path)
    {
        // Example: if report.pdf (or its .part, still being received) exists, it tries
        // report (2).pdf, then report (3).pdf and so on, and returns the first free name.
        static bool Taken(string p) => System.IO.File.Exists(p) || System.IO.File.Exists(p + ".part");
        if (!Taken(path)) return path;
        var dir = System.IO.Path.GetDirectoryName(path)!;
        var baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        var ext = System.IO.Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = System.IO.Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!Taken(candidate)) return candidate;
        }
    }
}

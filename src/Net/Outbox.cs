/*
 * Queues outgoing session messages as type and JSON-text pairs and hands them out in batches that
 * stay pending until confirmed. Because a batch stays pending, a failed send can be retried with
 * the same batch. BuildBody frames a JSON part with an optional binary payload into one body.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace CybeRio.Net;

/// <summary>
/// Oturum kanalı için giden ileti kutusu. Gönderilen parti Commit edilene
/// kadar Take her çağrıldığında aynı parti yeniden verilir.
/// </summary>
public sealed class Outbox
{
    readonly ConcurrentQueue<(string T, string P)> _q = new();   // json (çerçeve-öncesi)
    List<object>? _inflight;                                     // gönderilmiş ama onaylanmamış parti
    const int MaxBatchBytes = 600_000;                           // bir partideki yük sınırı

    public int Pending => _q.Count + (_inflight?.Count ?? 0);

    public void Enqueue(string t, string p) => _q.Enqueue((t, p));

    /// <summary>Sonraki gönderim partisi; Commit edilinceye kadar aynı
    /// liste döner.</summary>
    public List<object> Take()
    {
        // Until Commit clears it, the same batch is returned again, so a retry neither loses nor
        // reorders messages.
        if (_inflight != null) return _inflight;
        var list = new List<object>();
        int bytes = 0;
        // Takes up to 200 messages, and the first one always goes in, so an oversized message
        // cannot stall the queue. Each message counts as its length plus 16: two 300,000-character
        // payloads give 300,016, then 600,016 > 600,000, so the batch holds one.
        while (list.Count < 200 && _q.TryPeek(out var m) &&
               (list.Count == 0 || bytes + m.P.Length <= MaxBatchBytes))
        {
            _q.TryDequeue(out _);
            list.Add(new { t = m.T, p = m.P });
            bytes += m.P.Length + 16;
        }
        _inflight = list;
        return list;
    }

    public void Commit() => _inflight = null;

    /// <summary>4-bayt uzunluk --> JSON --> ikili yük gövdesi.</summary>
    public static byte[] BuildBody(object json, byte[]? frame, int frameLen)
    {
        var j = JsonSerializer.SerializeToUtf8Bytes(json);
        // The layout is a 4-byte little-endian JSON length, then the JSON, then the first frameLen
        // bytes of frame. Example: 10 JSON bytes and frameLen 100 give a 114-byte body.
        var body = new byte[4 + j.Length + (frame != null ? frameLen : 0)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(body, j.Length);
        j.CopyTo(body, 4);
        if (frame != null) System.Buffer.BlockCopy(frame, 0, body, 4 + j.Length, frameLen);
        return body;
    }
}

/*
 * The host's side of a session: captures the primary screen, sends the rectangle that changed as
 * a JPEG at the quality the viewer asked for (a full frame first and on refresh), and applies the
 * viewer's mouse and keyboard input through Native. A new frame goes out only when the server holds
 * none for the viewer (q = 0), so a slow viewer slows the capture instead of filling a queue.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using CybeRio.Net;

namespace CybeRio.Core;

public sealed class HostSession : Session
{
    static readonly long[] JpegQuality = [35, 60, 85];   // hız, dengeli, kalite
    static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    volatile int _quality = 1;
    volatile bool _refresh = true;
    int _queued;
    Bitmap? _prev;

    public string ViewerName { get; }
    protected override string StopReason => "host";

    public HostSession(Api api, string sid, string htok, string viewer) : base(api, sid, htok) => ViewerName = viewer;

    protected override async Task<bool> Step(CancellationToken ct)
    {
        var (f, jpeg) = _queued == 0 ? Capture() : (null, null);
        try { _queued = (await Post(f, jpeg, ct)).J["q"]?.GetValue<int>() ?? 0; }
        catch { if (jpeg != null) _refresh = true; throw; }
        return jpeg != null || Out.Pending > 0;
    }

    (object?, byte[]?) Capture()
    {
        Rectangle sb = Screen.PrimaryScreen!.Bounds;
        Bitmap cur = new(sb.Width, sb.Height, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(cur)) g.CopyFromScreen(sb.Location, Point.Empty, sb.Size);
        Rectangle r = _refresh || _prev == null || _prev.Size != cur.Size ? new Rectangle(Point.Empty, cur.Size) : Changed(_prev, cur);
        _refresh = false;
        _prev?.Dispose(); _prev = cur;
        if (r.IsEmpty) return (null, null);
        using Bitmap part = cur.Clone(r, PixelFormat.Format24bppRgb);
        using MemoryStream ms = new();
        using EncoderParameters ep = new(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality[_quality]);
        part.Save(ms, Jpeg, ep);
        return (new { x = r.X, y = r.Y, w = r.Width, h = r.Height, sw = cur.Width, sh = cur.Height }, ms.ToArray());
    }

    /// <summary>İki karenin farklı piksellerini kapsayan dikdörtgen; fark yoksa boş.</summary>
    internal static Rectangle Changed(Bitmap a, Bitmap b)
    {
        Rectangle all = new(Point.Empty, a.Size);
        BitmapData da = a.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        BitmapData db = b.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int w = a.Width, x0 = w, y0 = -1, x1 = -1, y1 = -1;
            int[] ra = new int[w], rb = new int[w];
            for (int y = 0; y < a.Height; y++)
            {
                Marshal.Copy(da.Scan0 + y * da.Stride, ra, 0, w);
                Marshal.Copy(db.Scan0 + y * db.Stride, rb, 0, w);
                for (int x = 0; x < w; x++)
                {
                    if (ra[x] == rb[x]) continue;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    if (y0 < 0) y0 = y;
                    y1 = y;
                }
            }
            return x1 < 0 ? Rectangle.Empty : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        }
        finally { a.UnlockBits(da); b.UnlockBits(db); }
    }

    protected override void OnMessage(string t, JsonNode p)
    {
        Rectangle sb = Screen.PrimaryScreen!.Bounds;
        switch (t)
        {
            case "q": _quality = Math.Clamp(p["v"]!.GetValue<int>(), 0, 2); _refresh = true; break;
            case "r": _refresh = true; break;
            case "ping": Send("pong", p); break;
            case "mm": Native.SetCursorPos(sb.X + p["x"]!.GetValue<int>(), sb.Y + p["y"]!.GetValue<int>()); break;
            case "mb":
                // b: 0 sol, 1 sağ, 2 orta.
                uint[] flags = p["d"]!.GetValue<bool>()
                    ? [Native.MOUSEEVENTF_LEFTDOWN, Native.MOUSEEVENTF_RIGHTDOWN, Native.MOUSEEVENTF_MIDDLEDOWN]
                    : [Native.MOUSEEVENTF_LEFTUP, Native.MOUSEEVENTF_RIGHTUP, Native.MOUSEEVENTF_MIDDLEUP];
                Native.SetCursorPos(sb.X + p["x"]!.GetValue<int>(), sb.Y + p["y"]!.GetValue<int>());
                Native.mouse_event(flags[p["b"]!.GetValue<int>()], 0, 0, 0, UIntPtr.Zero);
                break;
            case "mw": Native.mouse_event(Native.MOUSEEVENTF_WHEEL, 0, 0, p["d"]!.GetValue<int>(), UIntPtr.Zero); break;
            case "k": Native.keybd_event((byte)p["k"]!.GetValue<int>(), 0, p["d"]!.GetValue<bool>() ? 0 : Native.KEYEVENTF_KEYUP, UIntPtr.Zero); break;
        }
    }
}

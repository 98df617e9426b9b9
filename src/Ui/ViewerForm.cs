/*
 * Hosts one remote viewing session. The constructor builds the toolbar, status bar, canvas host
 * and a hidden chat panel, wires the toolbar actions to the session and the saved config, and
 * subscribes to session events. Every session event handler goes through Ui, so it touches
 * controls only on the form's thread. OnShown applies the stored quality and then starts the
 * session, so the session runs only once the form is shown. When the session ends, OnEnded freezes
 * the view and toolbar. Closing stops the session, and OnFormClosed disposes the timer and the
 * clipboard watcher.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using CybeRio.Core;

namespace CybeRio.Ui
{
    internal sealed class ViewerForm : Form
    {
        readonly ViewerSession _s;
        readonly AppConfig _cfg;
        readonly RemoteCanvas _canvas;
        readonly Panel _host;
        readonly ChatPanel _chat;
        readonly ToolStrip _bar;
        readonly StatusStrip _st;
        readonly ToolStripStatusLabel _state, _fps, _rate, _ping, _xfer;
        readonly ToolStripProgressBar _prog;
        readonly ToolStripButton _fitBtn, _clipBtn, _chatBtn;
        readonly ClipboardSync _clip;
        /// <summary>
        /// Fires once a second while the session is live to refresh the frame-rate, bandwidth and
        /// latency labels. OnEnded stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer _stats = new() { Interval = 1000 };
        /// <summary>
        /// _gotFrame tells the first frame apart from later ones. _ended is set once by OnEnded and
        /// then blocks drops, further sends and the close prompt.
        /// </summary>
        bool _gotFrame, _ended;
        /// <summary>
        /// Counts chat messages that arrived while the panel was hidden. It is reset when the panel
        /// is opened.
        /// </summary>
        int _unread;

        public ViewerForm(ViewerSession s, AppConfig cfg, string remoteLabel)
        {
            _s = s; _cfg = cfg;
            Text = $"{remoteLabel} — HS Uzak Masaüstü";
            Font = Theme.F();
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Theme.Bg;
            KeyPreview = false;
            AllowDrop = true;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Caps the window at 1366x860 but keeps a 40 px margin inside the working area. For
            // example, a 1280x720 area gives 1240x680.
            Size = new Size(Math.Min(1366, wa.Width - 40), Math.Min(860, wa.Height - 40));
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 420);

            // Araç çubuğu
            _bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4), BackColor = Theme.Card,
                                   RenderMode = ToolStripRenderMode.Professional, Font = Theme.F() };
            _fitBtn = new ToolStripButton("Ekrana sığdır") { CheckOnClick = true, Checked = true, ToolTipText = "Sığdır / gerçek boyut" };
            _fitBtn.CheckedChanged += (_, _) => SetFit(_fitBtn.Checked);

            var qbox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, ToolTipText = "Görüntü kalitesi / hız" };
            qbox.Items.AddRange(new object[] { "Hız öncelikli", "Dengeli", "Kalite öncelikli" });
            // Clamps the stored index into the three entries, so a saved 5 selects the last one
            // instead of throwing.
            qbox.SelectedIndex = Math.Clamp(cfg.Quality, 0, 2);
            qbox.SelectedIndexChanged += (_, _) => { _cfg.Quality = qbox.SelectedIndex; _cfg.Save(); _s.SetQuality(qbox.SelectedIndex); };

            var refresh = new ToolStripButton("Yenile") { ToolTipText = "Tüm ekranı yeniden iste" };
            refresh.Click += (_, _) => _s.RequestRefresh();

            var keys = new ToolStripDropDownButton("Özel tuşlar");
            // Each menu entry sends its key array to the canvas as one combo and returns focus to
            // the canvas, so further typing goes to the remote side.
            void Key(string t, Keys[] k) => keys.DropDownItems.Add(t, null, (_, _) => { _canvas.SendCombo(k); _canvas.Focus(); });
            Key("Windows tuşu", new[] { Keys.LWin });
            Key("Alt + Tab", new[] { Keys.Alt, Keys.Tab });
            Key("Win + D (masaüstü)", new[] { Keys.LWin, Keys.D });
            Key("Win + R (çalıştır)", new[] { Keys.LWin, Keys.R });
            Key("Win + E (gezgin)", new[] { Keys.LWin, Keys.E });
            Key("Ctrl + Shift + Esc (görev yöneticisi)", new[] { Keys.Control, Keys.Shift, Keys.Escape });
            Key("Alt + F4", new[] { Keys.Alt, Keys.F4 });
            Key("Print Screen", new[] { Keys.PrintScreen });

            _clipBtn = new ToolStripButton("Pano eşitleme") { CheckOnClick = true, Checked = cfg.ClipboardSync,
                ToolTipText = "Kopyala/yapıştır metni iki tarafta eşitlenir" };
            var fileBtn = new ToolStripButton("Dosya gönder");
            fileBtn.Click += (_, _) => PickAndSend();
            _chatBtn = new ToolStripButton("Sohbet") { CheckOnClick = true };
            // Opening the panel clears the unread counter and the "(n)" suffix on the button.
            // Hiding it leaves the counter at zero until new messages arrive.
            _chatBtn.CheckedChanged += (_, _) => { _chat.Visible = _chatBtn.Checked; if (_chat.Visible) { _unread = 0; _chatBtn.Text = "Sohbet"; _chat.FocusInput(); } };
            var disc = new ToolStripButton("Bağlantıyı kes")
            {
                Alignment = ToolStripItemAlignment.Right,
                ForeColor = Theme.Danger, Font = Theme.F(9.5f, FontStyle.Bold)
            };
            disc.Click += (_, _) => Close();

            _bar.Items.AddRange(new ToolStripItem[] {
                _fitBtn, qbox, refresh, new ToolStripSeparator(), keys, new ToolStripSeparator(),
                _clipBtn, fileBtn, _chatBtn, disc });

            // Durum çubuğu
            _st = new StatusStrip { BackColor = Theme.Card, SizingGrip = true };
            _state = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _fps = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left, Padding = new Padding(6, 0, 6, 0) };
            _rate = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left, Padding = new Padding(6, 0, 6, 0) };
            _ping = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left, Padding = new Padding(6, 0, 6, 0) };
            _xfer = new ToolStripStatusLabel();
            _prog = new ToolStripProgressBar { Visible = false, Width = 140 };
            _st.Items.AddRange(new ToolStripItem[] { _state, _xfer, _prog, _fps, _rate, _ping });

            // Ana alan
            _host = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 26, 33) };
            _canvas = new RemoteCanvas { Dock = DockStyle.Fill };
            _host.Controls.Add(_canvas);
            _chat = new ChatPanel { Dock = DockStyle.Right, Width = 310, Visible = false };
            Controls.Add(_host);
            Controls.Add(_chat);
            Controls.Add(_bar);
            Controls.Add(_st);

            _canvas.Attach(s);
            _canvas.Overlay = "Uzak ekran bekleniyor…";
            _state.Text = $"Bağlı: {AppConfig.FormatId(s.RemoteId)}";

            // Pano
            _clip = new ClipboardSync(t => _s.SendClipboard(t)) { Enabled = cfg.ClipboardSync };
            _clipBtn.CheckedChanged += (_, _) => { _clip.Enabled = _clipBtn.Checked; _cfg.ClipboardSync = _clipBtn.Checked; _cfg.Save(); };

            _chat.Send += t => _s.SendChat(t);

            // Oturum olayları
            _s.FrameResized += (w, h) => Ui(() => { if (!_fitBtn.Checked) _canvas.Size = new Size(w, h); _canvas.Invalidate(); });
            _s.FrameUpdated += r => Ui(() =>
            {
                // The first frame removes the waiting overlay, repaints everything and takes
                // focus. Later frames repaint only the changed rectangle.
                if (!_gotFrame) { _gotFrame = true; _canvas.Overlay = ""; _canvas.Invalidate(); _canvas.Focus(); }
                else _canvas.InvalidateRemote(r);
            });
            _s.ChatReceived += t => Ui(() =>
            {
                _chat.Incoming(t);
                if (!_chat.Visible) { _unread++; _chatBtn.Text = $"Sohbet ({_unread})"; System.Media.SystemSounds.Asterisk.Play(); }
            });
            _s.ClipboardReceived += t => Ui(() => _clip.Apply(t));
            _s.Files.Progress += (_, name, done, total, inc) => Ui(() =>
            {
                _prog.Visible = true;
                // Shows the percent done, capped at 100. For example, 50 of 200 gives 25. An
                // unknown or zero total shows as full.
                _prog.Value = total > 0 ? (int)Math.Min(100, done * 100 / total) : 100;
                _xfer.Text = $"{(inc ? "Alınıyor" : "Gönderiliyor")}: {name} ({Theme.Size(done)} / {Theme.Size(total)})";
            });
            _s.Files.Finished += (_, name, inc, path) => Ui(() =>
            {
                _prog.Visible = false;
                _xfer.Text = path == null ? $"Aktarım başarısız: {name}" : (inc ? $"Alındı: {name}" : $"Gönderildi: {name}");
                // A null path means the transfer failed. Only successful incoming files are also
                // noted in the chat.
                if (inc && path != null) _chat.Info($"Dosya alındı: {path}");
            });
            _s.Ended += reason => Ui(() => OnEnded(reason));

            // A negative round-trip time means no measurement yet and is shown as a dash.
            _stats.Tick += (_, _) => { _fps.Text = $"{_s.Fps} kare/sn"; _rate.Text = $"{_s.KBps} KB/sn"; _ping.Text = _s.RttMs < 0 ? "gecikme —" : $"gecikme {_s.RttMs} ms"; };
            _stats.Start();

            // Dosya sürükle-bırak
            DragEnter += (_, e) => e.Effect = !_ended && e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) _ = SendFiles(files); };
            _canvas.AllowDrop = true;
            // The canvas covers the form, so its drag events are forwarded to the form's own
            // handlers through OnDragEnter and OnDragDrop. Without this, drops onto the remote
            // screen would be ignored.
            _canvas.DragEnter += (_, e) => OnDragEnter(e);
            _canvas.DragDrop += (_, e) => OnDragDrop(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The quality is set before Start. Index 1 skips the call and leaves the session's
            // starting setting as it is.
            if (_cfg.Quality != 1) _s.SetQuality(_cfg.Quality);
            _s.Start();
        }

        void SetFit(bool fit)
        {
            _canvas.Fit = fit;
            _fitBtn.Text = fit ? "Ekrana sığdır" : "Gerçek boyut";
            if (fit) { _host.AutoScroll = false; _canvas.Dock = DockStyle.Fill; }
            else
            {
                // In real-size mode the canvas is undocked at the top-left corner, sized to the
                // frame and scrolled by the host. If no frame size is known yet, FrameResized sets
                // the size later.
                _canvas.Dock = DockStyle.None;
                _canvas.Location = Point.Empty;
                if (_s.FrameW > 0) _canvas.Size = new Size(_s.FrameW, _s.FrameH);
                _host.AutoScroll = true;
            }
            _canvas.Invalidate();
            _canvas.Focus();
        }

        void PickAndSend()
        {
            using var dlg = new OpenFileDialog { Multiselect = true, Title = "Uzak bilgisayara gönderilecek dosyalar" };
            if (dlg.ShowDialog(this) == DialogResult.OK) _ = SendFiles(dlg.FileNames);
        }

        async Task SendFiles(string[] files)
        {
            // Paths that are not existing files, such as dropped folders, are skipped. Files are
            // sent one after another, each awaited before the next.
            foreach (var f in files.Where(File.Exists))
            {
                // Stops the queue once the session has ended. A file already being sent is not
                // interrupted here.
                if (_ended) break;
                await _s.Files.SendAsync(f);
            }
        }

        void OnEnded(string reason)
        {
            // Keeps the shutdown steps to a single run even if Ended is raised more than once.
            if (_ended) return;
            _ended = true;
            _canvas.ViewOnly = true;
            _canvas.ReleaseKeys();
            _canvas.Overlay = ViewerSession.ReasonText(reason) + "\n\nPencereyi kapatabilirsiniz.";
            _canvas.Invalidate();
            _state.Text = "Bağlantı kapandı";
            // Only the right-aligned disconnect button stays enabled, so the window can still be
            // closed.
            foreach (ToolStripItem it in _bar.Items)
                if (it.Alignment != ToolStripItemAlignment.Right) it.Enabled = false;
            _stats.Stop();
            _fps.Text = _rate.Text = _ping.Text = "";
        }

        void Ui(Action a)
        {
            // BeginInvoke needs a window handle, so events raised before the handle exists or
            // after disposal are dropped. The catches cover the form closing between this check
            // and the post.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The prompt appears only while a transfer is running on a live session. Any answer
            // but Yes cancels the close and keeps the session.
            if (!_ended && _s.Files.Busy &&
                MessageBox.Show(this, "Devam eden dosya aktarımı var. Bağlantı kesilsin mi?",
                    "HS Uzak Masaüstü", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            { e.Cancel = true; return; }
            // Keys still held on the canvas are released before the session stops.
            _canvas.ReleaseKeys();
            _s.Stop();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _stats.Dispose();
            _clip.Dispose();
            base.OnFormClosed(e);
        }
    }
}

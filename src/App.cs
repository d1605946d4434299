/*
 * Runs a tray-resident screen annotator: a global hotkey received by the hidden Hub window calls
 * Toggle, which moves between Hidden, Draw (overlay takes input, toolbar shown) and Look (drawing
 * stays visible but clicks pass through). Down, Move, Up, Wheel and Key are the pointer and key
 * entry points; they grow an in-progress Ink in cur and commit it to Board, and each change ends
 * in Redraw, which repaints the whole overlay through ov.Draw. Settings live in the conf
 * dictionary, loaded once from a text file and rewritten by Keep and Save. The fadeT timer prunes
 * fading inks and stops once none remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BelmeNia {
  /// <summary>アプリ本体 ― トレイ常駐・ホットキー・オーバーレイ・ツールバーをつなぐ</summary>
  class App : ApplicationContext {
    /// <summary>
    /// Palette order matters: Key maps digit keys 1 to 7 onto these seven entries by index, and
    /// index 0 is the default pen color.
    /// </summary>
    public static readonly Color[] COLORS = new Color[] {
      Color.FromArgb(230, 40, 40), Color.FromArgb(245, 158, 11), Color.FromArgb(250, 220, 30),
      Color.FromArgb(34, 160, 70), Color.FromArgb(30, 110, 230), Color.FromArgb(20, 20, 20), Color.White,
    };
    /// <summary>
    /// Fallback order for Hotkey when the preferred combination cannot be registered; index 0 is
    /// the first-run default.
    /// </summary>
    public static readonly string[] HOTKEYS = { "Ctrl+Alt+P", "Ctrl+Shift+F9", "Ctrl+Alt+D", "Ctrl+Shift+Space" };
    /// <summary>
    /// Per-user autostart key read by IsAuto and written by SetAuto.
    /// </summary>
    const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

    class Hub : Form {     // ホットキーだけを受ける見えないフォーム
      /// <summary>
      /// Set to Toggle in the constructor, so each registered hotkey press switches mode.
      /// </summary>
      public Action Hot;
      protected override void WndProc(ref Message m) {
        if (m.Msg == 0x0312 && Hot != null) Hot();        // WM_HOTKEY
        base.WndProc(ref m);
      }
    }

    public enum Mode { Hidden, Draw, Look }

    public readonly Board Board = new Board();
    public Tool Tool = Tool.Pen;
    public Color Color = COLORS[0];
    public float Width = 4f;
    public bool Fade = false;
    public double Life = 3.0;
    /// <summary>
    /// Background fill chosen by Key (W and K toggle 1 and 2) and painted first in Redraw; it is
    /// not saved to the config.
    /// </summary>
    public int BoardKind = 0;                 // 0=なし 1=ホワイトボード 2=黒板
    public Mode State = Mode.Hidden;

    readonly NotifyIcon tray;
    readonly Hub hub = new Hub();
    readonly Overlay ov;
    readonly Toolbar bar;
    readonly System.Windows.Forms.Timer fadeT = new System.Windows.Forms.Timer { Interval = 33 };
    readonly string confPath;
    Dictionary<string, string> conf;
    string hotkey;
    /// <summary>
    /// Shapes hold exactly two points, start and moving end; Pen and Marker strokes grow one point
    /// at a time.
    /// </summary>
    Ink cur;                                  // 描いている途中の線
    PointF mouse;
    bool erasing;
    readonly bool demo;
    string lastSaved;

    public App(bool demoMode) {
      demo = demoMode;
      var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
      Directory.CreateDirectory(appDir);
      confPath = Path.Combine(appDir, "screen-pen.txt");
      // A missing file parses from an empty string, so every value below falls back to its
      // default; Width is clamped to 1..40 and Life to 1..30 seconds.
      conf = Logic.ParseConf(File.Exists(confPath) ? File.ReadAllText(confPath) : "");
      Width = Logic.F(conf, "width", 4f, 1f, 40f);
      Color = Logic.C(conf, "color", COLORS[0]);
      Fade  = conf.ContainsKey("fade") && conf["fade"] == "1";
      Life  = Logic.F(conf, "life", 3f, 1f, 30f);

      ov = new Overlay(this);
      bar = new Toolbar(this);
      // Owning the toolbar by the overlay keeps it stacked above the full-screen overlay.
      bar.Owner = ov;
      fadeT.Tick += (s, e) => {
        // When pruning removes inks and leaves nothing while in Look mode, the overlay is hidden
        // so the screen returns to normal.
        if (Board.Prune(DateTime.Now, Life) > 0 && Board.Count == 0 && State == Mode.Look) { Hide(); return; }
        // At 33 ms per tick (about 30 repaints a second) the timer only runs while some ink is
        // still fading.
        if (!Board.AnyFading) fadeT.Stop();
        Redraw();
      };
      hub.CreateControl();
      // Reading Handle forces the window to be created, since RegisterHotKey needs a real handle
      // to deliver messages to.
      _ = hub.Handle;   // 作っておく
      hub.Hot = Toggle;

      tray = new NotifyIcon {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
        Text = "ネコペン",
        Visible = true,
      };
      tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
      BuildMenu();
      // A saved hotkey is tried alone, and a failure is reported; with no saved hotkey every entry
      // of HOTKEYS is tried in turn. This must run after tray exists, because Hotkey writes
      // tray.Text and may show a balloon.
      Hotkey(conf.ContainsKey("hotkey") ? conf["hotkey"] : HOTKEYS[0], !conf.ContainsKey("hotkey"));

      // The seen flag makes the usage balloon appear only on the first run that can save the
      // config.
      if (!conf.ContainsKey("seen")) {
        conf["seen"] = "1"; Save();
        tray.ShowBalloonTip(6000, "ネコペン", hotkey.Replace("+", " + ") + " で画面に書けます。もう一度押すと元の操作に戻ります（Esc で全部消して終わる）", ToolTipIcon.Info);
      }
      if (demo) Demo();
      Trim();
    }

    // --- スクリーンショット用の見本を並べる（ふだんは動かない）---
    void Demo() {
      var wa = Screen.PrimaryScreen.WorkingArea;
      // Samples are placed relative to the primary screen's working area, starting 20% across and
      // 25% down.
      float x = wa.X + wa.Width * 0.20f, y = wa.Y + wa.Height * 0.25f;
      Ink Ln(Tool t, Color col, float w, params PointF[] pts) {
        var k = new Ink { Tool = t, Color = col, Width = w }; k.Pts.AddRange(pts); return k;
      }
      var s = new Ink { Tool = Tool.Pen, Color = COLORS[0], Width = 5 };
      for (int i = 0; i <= 40; i++) s.Pts.Add(new PointF(x + i * 9, y + (float)Math.Sin(i / 4.0) * 30));
      Board.Add(s);
      Board.Add(Ln(Tool.Marker, COLORS[2], 6, new PointF(x, y + 90), new PointF(x + 360, y + 90)));
      Board.Add(Ln(Tool.Arrow, COLORS[4], 5, new PointF(x + 520, y + 220), new PointF(x + 380, y + 110)));
      Board.Add(Ln(Tool.Rect, COLORS[3], 4, new PointF(x - 20, y + 150), new PointF(x + 330, y + 260)));
      Board.Add(new Ink { Tool = Tool.Number, Color = COLORS[1], Width = 4, Num = 1, Pts = { new PointF(x - 40, y - 40) } });
      Board.Add(new Ink { Tool = Tool.Number, Color = COLORS[1], Width = 4, Num = 2, Pts = { new PointF(x - 40, y + 205) } });
      Board.Add(new Ink { Tool = Tool.Text, Color = COLORS[0], Width = 4, Text = "ここを押す！", Pts = { new PointF(x + 540, y + 210) } });
      Enter();
    }

    // --- 状態の切り替え ---
    public void Toggle() {
      if (State == Mode.Draw) {
        // Draw with ink leaves the drawing visible in Look mode; Look and Hidden both go back to
        // Draw.
        if (Board.Count > 0) Look(); else Hide();   // 何にも書いていないならそのまま消す
      } else Enter();
    }
    public void Enter() {
      State = Mode.Draw;
      ov.ClickThrough(false);
      if (!ov.Visible) ov.Show();
      bar.Place(); bar.Show(); bar.Sync();
      Redraw();
      // Activation and focus are requested three ways so the overlay gets keyboard input right
      // after a hotkey press from another app.
      ov.Activate(); SetForegroundWindow(ov.Handle); ov.Focus();
    }
    public void Look() {
      State = Mode.Look;
      // Only the overlay's click-through flag changes, so the ink stays on screen while the
      // desktop under it can be used again.
      bar.Hide(); ov.ClickThrough(true);
      Redraw(); Trim();
    }
    public void Hide() {
      // Dropping cur discards a stroke left unfinished, so it does not reappear on the next Enter.
      State = Mode.Hidden; bar.Hide(); ov.Hide(); cur = null;
      fadeT.Stop(); Trim();
    }
    public void ClearAndHide() { Board.Clear(); BoardKind = 0; Hide(); }

    public void Redraw() {
      if (State == Mode.Hidden) return;
      ov.Draw(g => {
        var a = ov.Area;
        // Order of painting: background, spotlight dimming, committed inks, the in-progress ink,
        // then the eraser circle on top.
        if (BoardKind > 0) using (var b = new SolidBrush(Render.Board(BoardKind))) g.FillRectangle(b, a);
        else if (State == Mode.Draw)
          using (var b = new SolidBrush(Color.FromArgb(1, 0, 0, 0))) g.FillRectangle(b, a);
        // ほとんど見えない色
        if (State == Mode.Draw && Tool == Tool.Spot) Spot(g, a);
        // Committed inks are drawn with the current time and Life so fading inks render at their
        // age-based strength.
        Render.Inks(g, Board.Items, DateTime.Now, Life);
        if (cur != null) Render.One(g, cur, 1f);
        if (State == Mode.Draw && Tool == Tool.Eraser) {
          float r = EraserR;
          using (var pen = new Pen(Color.FromArgb(200, 120, 120, 120), 1.5f))
            g.DrawEllipse(pen, mouse.X - r, mouse.Y - r, r * 2, r * 2);
        }
      });
    }
    /// <summary>
    /// Radius grows with the pen width: width 4 gives 8 + 8 = 16 pixels.
    /// </summary>
    float EraserR => 8f + Width * 2f;

    void Spot(Graphics g, Rectangle a) {
      // Spotlight radius for width 4 is 90 + 48 = 138 pixels.
      float r = 90f + Width * 12f;
      using (var path = new GraphicsPath()) {
        path.AddRectangle(a);
        path.AddEllipse(mouse.X - r, mouse.Y - r, r * 2, r * 2);
        // With Alternate fill, the area inside both the rectangle and the circle is covered twice
        // and stays unfilled, so everything except the circle around the mouse is dimmed.
        path.FillMode = FillMode.Alternate;
        using (var b = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillPath(b, path);
      }
    }

    // --- マウス ---
    public void Down(MouseButtons b, PointF p) {
      mouse = p;
      // Right click undoes the last ink with any tool, before the left-button tool handling below.
      if (b == MouseButtons.Right) { Undo(); return; }
      if (b != MouseButtons.Left) return;
      switch (Tool) {
        case Tool.Eraser: erasing = true; if (Board.Erase(p, EraserR) > 0) Redraw(); break;
        case Tool.Spot: break;                       // 追いかけるだけ
        // Number marks are committed at once with the next number from Board, so they never pass
        // through cur.
        case Tool.Number: Add(new Ink { Tool = Tool.Number, Color = Color, Width = Width, Num = Board.NextNumber(), Pts = { p }, Fade = Fade }); break;
        case Tool.Text: TextAt(p); break;
        default:
          cur = new Ink { Tool = Tool, Color = Color, Width = Width, Fade = Fade };
          cur.Pts.Add(p);
          if (Tool != Tool.Pen && Tool != Tool.Marker) cur.Pts.Add(p);   // 図形は始点と終点の2点
          Redraw();
          break;
      }
    }
    public void Move(PointF p) {
      mouse = p;
      // While the left button is held with the eraser, every move erases under the cursor.
      if (erasing) { Board.Erase(p, EraserR); Redraw(); return; }
      // With nothing in progress, only tools that draw a cursor-following circle need a repaint.
      if (cur == null) { if (Tool == Tool.Spot || Tool == Tool.Eraser) Redraw(); return; }
      bool shift = (Control.ModifierKeys & Keys.Shift) != 0;
      if (cur.Tool == Tool.Pen || cur.Tool == Tool.Marker) {
        if (shift) {                                 // まっすぐ
          while (cur.Pts.Count > 1) cur.Pts.RemoveAt(cur.Pts.Count - 1);
          cur.Pts.Add(Logic.Snap(cur.A, p));
        } else if (Logic.Far(cur.B, p, 1.5f)) cur.Pts.Add(p);
      } else {
        var q = p;
        if (shift) {
          if (cur.Tool == Tool.Rect || cur.Tool == Tool.Ellipse) {     // 正方形/正円
            float m = Math.Max(Math.Abs(p.X - cur.A.X), Math.Abs(p.Y - cur.A.Y));
            // Example: start (100,100) and mouse (130,80) give m = 30 and end (130,70). If the
            // mouse shares the start's x or y, Math.Sign returns 0 and that side of the shape
            // collapses.
            q = new PointF(cur.A.X + Math.Sign(p.X - cur.A.X) * m, cur.A.Y + Math.Sign(p.Y - cur.A.Y) * m);
          } else q = Logic.Snap(cur.A, p);           // 矢印・直線はまっすぐ
        }
        // Shapes only replace their end point; the start stays where the button went down.
        cur.Pts[cur.Pts.Count - 1] = q;
      }
      Redraw();
    }
    public void Up(MouseButtons b, PointF p) {
      // Ending an erase drag commits nothing, since erasing works directly on Board.
      if (erasing) { erasing = false; return; }
      if (cur == null) return;
      var k = cur; cur = null;
      // A shape whose ends are under 4 pixels apart is thrown away, and the repaint clears its
      // preview; Pen and Marker strokes are kept even as a single point.
      if (k.Tool != Tool.Pen && k.Tool != Tool.Marker && Logic.Dist(k.A, k.B) < 4) { Redraw(); return; }
      Add(k);
    }
    public void Wheel(int delta) {
      // Each wheel notch or plus/minus key steps the width by 1 within 1..40, so width 40 plus a
      // step stays 40.
      Width = Math.Max(1, Math.Min(40, Width + (delta > 0 ? 1 : -1)));
      bar.Sync(); Keep();
      if (Tool == Tool.Eraser || Tool == Tool.Spot) Redraw();
    }
    /// <summary>
    /// Born is stamped at commit time so fading is measured from when the ink was finished, and the
    /// timer is started only for inks that fade.
    /// </summary>
    void Add(Ink k) { k.Born = DateTime.Now; Board.Add(k); if (k.Fade) fadeT.Start(); Redraw(); }

    void TextAt(PointF p) {
      var input = new TextInput(Point.Round(p), Color, FontSize());
      // Color, fade and font size are captured now, because the user may change tools or
      // settings before the text box is finished. Width is read again when Done runs.
      var col = Color; var fade = Fade; var fs = FontSize();
      input.Done = s => {
        // Blank or whitespace-only text adds nothing; the overlay is reactivated afterwards so
        // tool keys reach it again.
        if (!string.IsNullOrWhiteSpace(s)) Add(new Ink { Tool = Tool.Text, Color = col, Width = Width, Text = s, FontSize = fs, Pts = { p }, Fade = fade });
        if (State == Mode.Draw) { ov.Activate(); ov.Focus(); }
      };
      input.Show(ov); input.Activate(); input.Box.Focus();
    }
    /// <summary>
    /// Text size follows the pen width: width 4 gives 18 + 12 = 30.
    /// </summary>
    float FontSize() => 18 + Width * 3;

    public void Undo() { if (Board.Undo()) Redraw(); }
    public bool Key(Keys k) {
      var code = k & Keys.KeyCode;
      bool ctrl = (k & Keys.Control) != 0;
      // Ctrl+Z and Ctrl+S are handled here; any other Ctrl combination returns false so
      // plain-letter tool keys are not triggered by it.
      if (ctrl && code == Keys.Z) { Undo(); return true; }
      if (ctrl && code == Keys.S) { SaveShot(); return true; }
      if (ctrl) return false;
      switch (code) {
        // Escape clears everything, including the board background, and hides the overlay.
        case Keys.Escape: ClearAndHide(); return true;
        case Keys.P: SetTool(Tool.Pen); return true;
        case Keys.H: SetTool(Tool.Marker); return true;
        case Keys.A: SetTool(Tool.Arrow); return true;
        case Keys.L: SetTool(Tool.Line); return true;
        case Keys.R: SetTool(Tool.Rect); return true;
        case Keys.O: SetTool(Tool.Ellipse); return true;
        case Keys.T: SetTool(Tool.Text); return true;
        case Keys.N: SetTool(Tool.Number); return true;
        case Keys.X: SetTool(Tool.Eraser); return true;
        case Keys.S: SetTool(Tool.Spot); return true;
        case Keys.E: Board.Clear(); Redraw(); return true;
        case Keys.F: SetFade(!Fade); return true;
        case Keys.W: SetBoard(BoardKind == 1 ? 0 : 1); return true;
        case Keys.K: SetBoard(BoardKind == 2 ? 0 : 2); return true;
        case Keys.Oemplus: case Keys.Add: Wheel(1); return true;
        case Keys.OemMinus: case Keys.Subtract: Wheel(-1); return true;
      }
      // D1..D7 are consecutive key codes, so D3 minus D1 gives 2 and selects COLORS[2].
      if (code >= Keys.D1 && code <= Keys.D7) { SetColor(COLORS[code - Keys.D1]); return true; }
      return false;
    }

    /// <summary>
    /// The cursor shape follows the tool: default for spotlight, I-beam for text, hand for eraser,
    /// crosshair for the rest.
    /// </summary>
    public void SetTool(Tool t) { Tool = t; ov.Cursor = t == Tool.Spot ? Cursors.Default : t == Tool.Text ? Cursors.IBeam : t == Tool.Eraser ? Cursors.Hand : Cursors.Cross; bar.Sync(); Redraw(); }
    /// <summary>
    /// Choosing a color while the eraser or spotlight is active switches to the pen so the new
    /// color applies to what is drawn next.
    /// </summary>
    public void SetColor(Color c) { Color = c; if (Tool == Tool.Eraser || Tool == Tool.Spot) SetTool(Tool.Pen); bar.Sync(); Keep(); }
    public void SetWidth(float w) { Width = w; bar.Sync(); Keep(); }
    public void SetFade(bool on) { Fade = on; bar.Sync(); Keep(); }
    public void SetBoard(int k) { BoardKind = k; bar.Sync(); Redraw(); }

    // --- 画像として保存（クリップボードにも入る）---
    public void SaveShot() {
      // Hiding the toolbar, pumping messages and waiting 60 ms lets it disappear from the screen
      // before pixels are copied, so it is left out of the image.
      bool was = bar.Visible; bar.Hide(); Application.DoEvents(); System.Threading.Thread.Sleep(60);
      try {
        var area = ov.Area;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ネコペン");
        Directory.CreateDirectory(dir);
        // The name is the current time to the second, so two saves within one second write to the
        // same path.
        var path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
        using (var bmp = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          // CaptureBlt includes layered windows, which the overlay needs to appear in the copied
          // image. Mono accepts only SourceCopy, and X11 has no layered windows for CaptureBlt to
          // take in, so it gets SourceCopy alone.
          using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(area.X, area.Y, 0, 0, area.Size, Type.GetType("Mono.Runtime") != null ? CopyPixelOperation.SourceCopy : CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
          bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
          Clipboard.SetImage(bmp);
        }
        tray.ShowBalloonTip(3000, "ネコペン", "保存しました（クリップボードにも入れました）\n" + path, ToolTipIcon.Info);
        lastSaved = path;
      } catch (Exception e) {
        tray.ShowBalloonTip(4000, "ネコペン", "保存できませんでした: " + e.Message, ToolTipIcon.Error);
      }
      // The toolbar returns only if it was shown before and the app is still in Draw mode.
      if (was && State == Mode.Draw) { bar.Show(); ov.Activate(); }
    }

    // --- タスクトレイのメニュー ---
    void BuildMenu() {
      var m = new ContextMenuStrip();
      m.Items.Add("✏ 書く", null, (s, e) => Enter());
      var hk = new ToolStripMenuItem("ホットキー");
      // Tag holds the raw hotkey string so the Opening handler can mark the active one.
      foreach (var h in HOTKEYS) { hk.DropDownItems.Add(new ToolStripMenuItem(h.Replace("+", " + "), null, (s, e) => Hotkey(h, false)) { Tag = h }); }
      m.Items.Add(hk);
      var fade = new ToolStripMenuItem("消えるインクの時間");
      // Choosing a duration sets Life directly and saves it with Keep; Tag holds the seconds for
      // the check marks.
      foreach (int sec in new[] { 2, 3, 5, 10 }) { fade.DropDownItems.Add(new ToolStripMenuItem(sec + " 秒", null, (s, e) => { Life = sec; Keep(); }) { Tag = sec }); }
      m.Items.Add(fade);
      var auto = new ToolStripMenuItem("Windows の起動時に開く", null, (s, e) => SetAuto(!IsAuto()));
      m.Items.Add(auto);
      m.Items.Add("保存した画像のフォルダ", null, (s, e) => { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ネコペン"); Directory.CreateDirectory(d); System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\""); });
      m.Items.Add("使い方（ネコツールズ）", null, (s, e) => { try { System.Diagnostics.Process.Start("https://support.example/screen-pen/"); } catch (Exception) { } });
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add("終わる", null, (s, e) => Quit());
      m.Opening += (s, e) => {
        foreach (ToolStripMenuItem it in hk.DropDownItems) it.Checked = (string)it.Tag == hotkey;
        // Life is truncated to an int for matching, so a Life of 7 checks no item.
        foreach (ToolStripMenuItem it in fade.DropDownItems) it.Checked = (int)it.Tag == (int)Life;
        auto.Checked = IsAuto();
      };
      tray.ContextMenuStrip = m;
    }

    void Hotkey(string want, bool tryOthers) {
      // The current registration is dropped first, because one id, 1, is used for every hotkey.
      UnregisterHotKey(hub.Handle, 1);
      var list = new List<string>(); list.Add(want);
      if (tryOthers) list.AddRange(HOTKEYS.Where(h => h != want));
      uint mods; Keys key;
      foreach (var h in list) {
        if (!Logic.ParseHotkey(h, out mods, out key)) continue;
        if (RegisterHotKey(hub.Handle, 1, mods | Logic.MOD_NOREPEAT, (uint)key)) {
          // The balloon appears only when a hotkey was already set and a different fallback won,
          // so the first-run fallback is silent.
          if (hotkey != null && h != want) tray.ShowBalloonTip(5000, "ネコペン", want + " はほかのアプリが使っているので " + h + " にしました", ToolTipIcon.Info);
          hotkey = h; conf["hotkey"] = h; Save();
          tray.Text = "ネコペン（" + h + "）";
          return;
        }
      }
      if (!tryOthers) {
        tray.ShowBalloonTip(5000, "ネコペン", want + " はほかのアプリが使っています。別のキーを選んでください", ToolTipIcon.Warning);
        // The old hotkey was unregistered above, so it is re-registered, with fallbacks, to leave
        // a working hotkey after a failed change.
        if (hotkey != null) Hotkey(hotkey, true);
      } else { hotkey = want; tray.Text = "ネコペン（トレイのネコを押して書く）"; }
    }

    bool IsAuto() {
      // Autostart counts as on when the named value exists under the Run key, whatever its
      // contents.
      using (var k = Registry.CurrentUser.OpenSubKey(RUN)) return k != null && k.GetValue("SolsavikScreenPen") != null;
    }
    void SetAuto(bool on) {
      // Demo mode never touches the registry.
      if (demo) return;
      using (var k = Registry.CurrentUser.CreateSubKey(RUN)) {
        // The path is quoted so a folder name containing spaces still starts the program.
        if (on) k.SetValue("SolsavikScreenPen", "\"" + Application.ExecutablePath + "\"");
        else k.DeleteValue("SolsavikScreenPen", false);
      }
    }
    void Keep() {
      // Invariant culture keeps a decimal point in the file whatever the user's locale uses.
      conf["width"] = Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
      conf["color"] = Logic.Hex(Color);
      conf["fade"] = Fade ? "1" : "0";
      conf["life"] = Life.ToString(System.Globalization.CultureInfo.InvariantCulture);
      Save();
    }
    /// <summary>
    /// Demo mode never writes the config, and write errors are ignored, so settings may simply not
    /// persist.
    /// </summary>
    void Save() { if (demo) return; try { File.WriteAllText(confPath, Logic.FormatConf(conf)); } catch (Exception) { } }
    /// <summary>
    /// The hotkey is released and the tray icon hidden before disposing it; ExitThread then ends
    /// the application's message loop.
    /// </summary>
    public void Quit() { UnregisterHotKey(hub.Handle, 1); tray.Visible = false; tray.Dispose(); ExitThread(); }

    /// <summary>使っていない線・画像を捨てて、メモリ（物理メモリ）も返す</summary>
    public static void Trim() {
      // Collecting garbage first and then passing -1 for both sizes asks Windows to trim the
      // process working set; any failure is ignored.
      try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
      catch (Exception) { }
    }
  }
}

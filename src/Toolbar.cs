/*
 * A borderless, topmost toolbar: one row of buttons for tool, colour, width, fading ink, board
 * background and actions. Each button only calls into App, and Sync then repaints the highlights
 * from App's current state, so Sync must be called after any change. The window is created as a
 * non-activating tool window and asked to be left out of screen captures, so clicking it keeps
 * focus on the other program. Place centres it on the primary screen once. Dragging the grip label
 * moves it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BelmeNia
{
    /// <summary>
    /// 小さなツールバー。書く物・色・太さ・消す・画面を残す。
    /// タッチでも狙うのでボタンは大きめにしている。
    ///
    /// キャプチャされない（DisplayAffinity）：画面の保存に写らない。
    /// アクティブにならない（WS_EX_NOACTIVATE）：Word の選択を消さない。
    /// </summary>
    internal class Toolbar : Form
    {
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);

        private readonly App app;
        /// <summary>
        /// The row auto-sizes without wrapping, so the form, which also auto-sizes, grows sideways
        /// as buttons are added.
        /// </summary>
        private readonly FlowLayoutPanel row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Padding = new Padding(4),
            BackColor = OFF,
        };
        /// <summary>
        /// Buttons are kept per group so Sync can find them. Colour and width buttons store their
        /// value in Tag for that comparison.
        /// </summary>
        private readonly Dictionary<Tool, Button> tools = new Dictionary<Tool, Button>();
        private readonly List<Button> colors = new List<Button>();
        private readonly List<Button> widths = new List<Button>();
        private Button fade, white, black;
        /// <summary>
        /// The grip position at mouse-down. Because the grip moves with the form, e.X − grab.X is
        /// the drag distance since the press.
        /// </summary>
        private Point grab;
        /// <summary>
        /// Set by the first Place so later calls keep a position the user dragged to.
        /// </summary>
        private bool placed;
        private readonly ToolTip tip = new ToolTip();

        public Toolbar(App a)
        {
            app = a;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual; // 置き場所は自分で決める（下を参照）
            KeyPreview = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(120, 72, 30);
            Padding = new Padding(2);
            Font = new Font("Yu Gothic UI", 10);

            // つかみ（🐾）：ドラッグで動かす。
            var grip = new Label { Text = "🐾", Width = 26, Height = 34,
                                   TextAlign = ContentAlignment.MiddleCenter,
                                   Cursor = Cursors.SizeAll, Margin = new Padding(0, 0, 2, 0) };
            grip.MouseDown += (s, e) => grab = e.Location;
            // Moving only while the left button is held means plain hovering does nothing.
            grip.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left)
                Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y); };
            row.Controls.Add(grip);

            T(Tool.Pen, "✏", "ペン (P)");
            T(Tool.Marker, "🖍", "蛍光ペン (H)");
            T(Tool.Arrow, "➚", "矢印 (A)");
            T(Tool.Line, "／", "直線 (L)");
            T(Tool.Rect, "▭", "四角 (R)");
            T(Tool.Ellipse, "◯", "丸 (O)");
            T(Tool.Text, "あ", "文字 (T)");
            T(Tool.Number, "①", "番号 (N)");
            T(Tool.Eraser, "⌫", "消しゴム (X)・右クリックで1つ戻す");
            T(Tool.Spot, "🔦", "スポットライト (S)");
            Gap();
            for (int i = 0; i < App.COLORS.Length; i++)
            {
                // A fresh local in each iteration, so each button's lambda gets its own colour
                // rather than the last one.
                var c = App.COLORS[i];
                var b = B("", "色 (" + (i + 1) + ")", () => app.SetColor(c));
                b.BackColor = c;
                b.Width = 22;
                b.Tag = c;
                colors.Add(b);
            }
            Gap();
            // The three widths 2, 4 and 8 get the labels 細, 中 and 太. Sync highlights them by exact
            // float equality with app.Width.
            foreach (float w in new[] { 2f, 4f, 8f })
            {
                var b = B(w == 2 ? "細" : w == 4 ? "中" : "太", "太さ（ホイールでも）", () => app.SetWidth(w));
                b.Tag = w;
                widths.Add(b);
            }
            Gap();
            fade = B("消", "消えるインク (F)：数秒で消える", () => app.SetFade(!app.Fade));
            // Clicking the active board kind (1 white, 2 black) sets it back to 0. Clicking the
            // other kind switches to it.
            white = B("白", "白板 (W)", () => app.SetBoard(app.BoardKind == 1 ? 0 : 1));
            black = B("黒", "黒板 (K)", () => app.SetBoard(app.BoardKind == 2 ? 0 : 2));
            B("↶", "元に戻す (Ctrl+Z)", app.Undo);
            // Redraw must follow Clear or the old ink would stay visible.
            B("🗑", "全部消す (E)", () => { app.Board.Clear(); app.Redraw(); });
            B("📷", "画面ごと保存・コピー (Ctrl+S)", app.SaveShot);
            B("👁", "書いた物を残してパソコンを触る（ホットキーでも）", app.Look);
            B("✕", "全部消して閉じる (Esc)", app.ClearAndHide);

            Controls.Add(row);
            // ボタンにフォーカスがあってもキーが効くよう、KeyPreview でフォームが先に受ける。
            KeyDown += (s, e) => { if (app.Key(e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; } };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // TOOLWINDOW keeps the window out of the taskbar and Alt+Tab. NOACTIVATE stops
                // clicks from taking focus.
                cp.ExStyle |= 0x00000080 /* TOOLWINDOW */ | 0x08000000 /* NOACTIVATE */;
                return cp;
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any exception from this call is ignored, so the toolbar still appears, just without
            // capture exclusion.
            try { SetWindowDisplayAffinity(Handle, 0x00000011); } catch (Exception) { } // EXCLUDEFROMCAPTURE
        }

        /// <summary>
        /// T records the button in tools so Sync can highlight the current tool.
        /// </summary>
        private void T(Tool t, string icon, string tip) { tools[t] = B(icon, tip, () => app.SetTool(t)); }

        private void Gap() { row.Controls.Add(new Panel { Width = 1, Height = 30, BackColor = Color.FromArgb(220, 200, 170), Margin = new Padding(4, 2, 4, 0) }); }

        /// <summary>
        /// B builds a 34×34 flat button and appends it to row, so the order of calls is the order
        /// on screen. TabStop is off so keys reach the form instead of cycling focus.
        /// </summary>
        private Button B(string text, string help, Action act)
        {
            var b = new Button
            {
                Text = text, Width = 34, Height = 34, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(1), BackColor = OFF, TabStop = false,
                Font = new Font("Segoe UI Emoji", 11),
            };
            // かな・漢字1文字は Yu Gothic UI の太字で出す
            if (text.Length == 1 && text[0] > 0x3000 && text[0] < 0xA000)
                b.Font = new Font("Yu Gothic UI", 11, FontStyle.Bold);
            b.FlatAppearance.BorderColor = Color.FromArgb(220, 200, 170);
            b.Click += (s, e) => act();
            tip.SetToolTip(b, help);
            row.Controls.Add(b);
            return b;
        }

        /// <summary>主画面の上中央。一度置いて画面内にあればそのまま。</summary>
        public void Place()
        {
            // Returns early when already placed and the bounds still touch some screen's working
            // area. Otherwise, such as after a monitor is removed, it re-centres.
            if (placed && Screen.AllScreens.Length > 0 && Array.Exists(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(Bounds))) return;
            var wa = Screen.PrimaryScreen.WorkingArea;
            var sz = PreferredSize;
            // For example, with a 1920-wide working area and an 800-wide bar, X = 560 and Y is 8
            // below the top.
            Location = new Point(wa.X + (wa.Width - sz.Width) / 2, wa.Y + 8);
            placed = true;
        }

        public void Sync()
        {
            foreach (var kv in tools) kv.Value.BackColor = kv.Key == app.Tool ? ON : OFF;
            foreach (var b in colors)
            {
                // Comparing ToArgb values matches colours by value regardless of how each Color
                // was created.
                bool on = ((Color)b.Tag).ToArgb() == app.Color.ToArgb();
                b.FlatAppearance.BorderSize = on ? 3 : 1;
                b.FlatAppearance.BorderColor = on ? Color.FromArgb(120, 72, 30) : Color.FromArgb(220, 200, 170);
            }
            // A width set to any value other than 2, 4 or 8 leaves no width button highlighted.
            foreach (var b in widths) b.BackColor = (float)b.Tag == app.Width ? ON : OFF;
            fade.BackColor = app.Fade ? ON : OFF;
            white.BackColor = app.BoardKind == 1 ? ON : OFF;
            black.BackColor = app.BoardKind == 2 ? ON : OFF;
        }

        /// <summary>
        /// These are static, so they are set before any instance exists, including the row
        /// initializer that reads OFF.
        /// </summary>
        private static readonly Color ON = Color.FromArgb(245, 158, 11);
        private static readonly Color OFF = Color.FromArgb(255, 250, 240);
    }
}

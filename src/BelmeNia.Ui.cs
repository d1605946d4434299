/*
 * Shows a borderless, topmost, layered window that covers the whole virtual screen and shows
 * drawings with per-pixel transparency. Overlay draws into a 32-bit premultiplied bitmap whose
 * pixels live in a DIB section held by a memory DC, then hands that DC to UpdateLayeredWindow.
 * Mouse and key events are moved back into absolute screen coordinates and passed to App, and a
 * display change rebuilds the buffer and asks App to redraw. TextInput is a small topmost box that
 * grows as the user types and reports its text once through Done.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelmeNia
{
    // ---------------- 透明オーバーレイ（全画面1枚、UpdateLayeredWindow で描く） ----------------
    class Overlay : Form
    {
        readonly App app;
        /// <summary>
        /// memDC holds the DIB section, and old keeps the object it replaced so Free can put it
        /// back before deleting.
        /// </summary>
        IntPtr memDC;
        IntPtr dib;
        IntPtr old;
        /// <summary>
        /// Wraps the DIB's own pixel memory, so drawing here changes what UpdateLayeredWindow reads
        /// from memDC; it must be disposed before the DIB is deleted.
        /// </summary>
        Bitmap canvas;
        /// <summary>
        /// Virtual-screen rectangle; X and Y are negative when a monitor sits left of or above the
        /// primary one.
        /// </summary>
        public Rectangle Area;

        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref POINT pd, ref SIZE ps, IntPtr src, ref POINT pp, int key, ref BLEND b, int f);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")]
        static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr dc, ref BMI bmi, uint usage, out IntPtr bits, IntPtr sec, uint off);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr h, int i, int v);

        struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }
        struct SIZE { public int W, H; public SIZE(int w, int h) { W = w; H = h; } }
        /// <summary>
        /// Pack 1 keeps this at the four bytes of BLENDFUNCTION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLEND { public byte Op, Flags, Alpha, Format; }
        /// <summary>
        /// Same layout as BITMAPINFOHEADER, whose size is 40 bytes.
        /// </summary>
        struct BMI
        {
            public int Size, W, H; public short Planes, Bits; public int Comp, ImgSize, XP, YP, Used, Imp;
        }

        public Overlay(App a)
        {
            app = a;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Text = "ネコペン";
            Cursor = Cursors.Cross;
            Area = SystemInformation.VirtualScreen;
            Bounds = Area;
            Alloc();
            // The new buffer starts empty, so app.Redraw is needed after Alloc; the IsDisposed
            // check stops work on a closed form, because the static event still holds this
            // handler.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += delegate
            {
                if (IsDisposed) { return; }
                Area = SystemInformation.VirtualScreen;
                Bounds = Area;
                Alloc();
                app.Redraw();
            };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Layered enables per-pixel alpha through UpdateLayeredWindow; tool window keeps
                // it out of the taskbar and Alt+Tab.
                cp.ExStyle |= 0x00080000 | 0x00000080; // WS_EX_LAYERED | WS_EX_TOOLWINDOW
                return cp;
            }
        }

        void Alloc()
        {
            Free();
            // A negative height makes the DIB top-down, so row 0 is the top row, as Bitmap
            // expects.
            var bi = new BMI { Size = 40, W = Area.Width, H = -Area.Height, Planes = 1, Bits = 32 };
            memDC = CreateCompatibleDC(IntPtr.Zero);
            IntPtr bits;
            dib = CreateDIBSection(memDC, ref bi, 0, out bits, IntPtr.Zero, 0);
            old = SelectObject(memDC, dib);
            // Stride is 4 bytes per pixel, for example 7680 for a width of 1920; PArgb matches the
            // premultiplied alpha that per-pixel blending reads.
            canvas = new Bitmap(Area.Width, Area.Height, Area.Width * 4, PixelFormat.Format32bppPArgb, bits);
        }

        void Free()
        {
            if (canvas != null) { canvas.Dispose(); }
            canvas = null;
            if (memDC != IntPtr.Zero)
            {
                // Restoring old first frees the DIB from the DC so it can be deleted; zeroing
                // memDC makes a second call skip this block.
                SelectObject(memDC, old);
                DeleteObject(dib);
                DeleteDC(memDC);
                memDC = IntPtr.Zero;
            }
        }

        protected override void Dispose(bool d) { Free(); base.Dispose(d); }

        public void ClickThrough(bool on)
        {
            // -20 is GWL_EXSTYLE and 0x20 is WS_EX_TRANSPARENT; with it set, clicks pass through
            // to the windows below.
            int s = GetWindowLong(Handle, -20);
            SetWindowLong(Handle, -20, on ? (s | 0x20) : (s & ~0x20));
        }

        public void Draw(Action<Graphics> draw)
        {
            if (canvas == null) { return; }
            using (var g = Graphics.FromImage(canvas))
            {
                // Clearing in SourceCopy writes fully transparent pixels; SourceOver is set back
                // so the callback's shapes blend over each other.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                // The callback draws in screen coordinates; for Area.X = -1920 the point (-1920,
                // 0) lands on column 0.
                g.TranslateTransform(-Area.X, -Area.Y);
                draw(g);
            }
            var pd = new POINT(Area.X, Area.Y);
            var ps = new SIZE(Area.Width, Area.Height);
            var pp = new POINT(0, 0);
            // Format 1 with flag 2 (ULW_ALPHA) blends with each pixel's alpha, and Alpha 255
            // leaves it unscaled.
            var bl = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
            UpdateLayeredWindow(Handle, IntPtr.Zero, ref pd, ref ps, memDC, ref pp, 0, ref bl, 2);
        }

        public Bitmap Snapshot()
        {
            return (Bitmap)canvas.Clone();
        }

        // ----- マウス・キー -----
        protected override void OnMouseDown(MouseEventArgs e) { app.Down(e.Button, Screen(e.Location)); }
        protected override void OnMouseMove(MouseEventArgs e) { app.Move(Screen(e.Location)); }
        protected override void OnMouseUp(MouseEventArgs e) { app.Up(e.Button, Screen(e.Location)); }
        protected override void OnMouseWheel(MouseEventArgs e) { app.Wheel(e.Delta); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A true result from app.Key marks the key as used, so it goes no further.
            if (app.Key(e.KeyData)) { e.Handled = true; e.SuppressKeyPress = true; }
        }
        // クライアント座標（仮想画面左上原点）→ 絶対画面座標に戻す
        PointF Screen(Point p) { return new PointF(p.X + Area.X, p.Y + Area.Y); }
    }

    // ---------------- テキスト入力（編集中だけ前面に出る小窓） ----------------
    class TextInput : Form
    {
        public TextBox Box;
        public Action<string> Done;
        /// <summary>
        /// Enter, Escape and Deactivate can all reach Finish, so this flag allows only the first
        /// one through.
        /// </summary>
        bool done;

        public TextInput(Point at, Color c, float size)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(255, 0xF5, 0x9E, 0x0B);
            Padding = new Padding(2);
            Box = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, AcceptsReturn = false };
            Box.Font = new Font("Yu Gothic UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
            // Very light ink would be hard to read on the text box, so it switches to black.
            Box.ForeColor = c.GetBrightness() > 0.85f ? Color.Black : c;
            Box.Dock = DockStyle.Fill;
            Controls.Add(Box);
            // Offset by the 2-pixel padding so the text starts at the point; size 24 gives 288 by
            // 42.
            Bounds = new Rectangle(at.X - 2, at.Y - 2, (int)(size * 12), (int)(size * 1.6f) + 4);
            Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Only Enter without Shift commits; Escape commits an empty string.
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Finish(Box.Text); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Finish(""); }
            };
            Box.TextChanged += delegate
            {
                // 行数と幅に合わせて大きくする
                var line = TextRenderer.MeasureText(Box.Text + "あ", Box.Font);
                int rows = Math.Max(1, Box.Lines.Length);
                Width = Math.Max(Width, line.Width + 20);
                Height = (int)(size * 1.45f * rows) + 8;
            };
            Deactivate += delegate { Finish(Box.Text); };
        }

        void Finish(string t)
        {
            if (done) { return; }
            done = true;
            // CRLF becomes LF and trailing whitespace is trimmed before Done is called.
            if (Done != null) { Done(t.Replace("\r\n", "\n").TrimEnd()); }
            Close();
        }
    }
}

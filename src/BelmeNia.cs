/*
 * Starts the program and paints annotation items. Main sets per-monitor DPI awareness and runs the
 * self test when asked; otherwise it uses a named mutex to allow one instance and then runs App,
 * with a demo flag. Render turns each Ink into GDI+ calls on the Graphics it is given, choosing
 * shapes by tool and applying fade alpha.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BelmeNia
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [STAThread]
        static int Main(string[] args)
        {
            // -4 is per-monitor-aware v2; the catch keeps a missing export or failure from
            // stopping startup.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            // The self test returns its own exit code and skips the single-instance check.
            if (args.Length >= 2 && args[0] == "--selftest") { return SelfTest.Run(args[1]); }
            using (var mutex = new System.Threading.Mutex(true, "FenmeVio.ScreenPen", out bool first))
            {
                // first is false when another process already owns the mutex, so this one only
                // shows a message and exits with 0.
                if (!first)
                {
                    MessageBox.Show("ネコペンはもう動いています（タスクトレイのネコ）", "ネコペン");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new App(args.Length >= 1 && args[0] == "--demo"));
            }
            return 0;
        }
    }

    // ---------------- 描画 ----------------
    public static class Render
    {
        public static Color Board(int kind)
        {
            if (kind == 1) { return Color.FromArgb(255, 255, 255, 255); }
            if (kind == 2) { return Color.FromArgb(255, 28, 40, 34); }
            // Kinds other than 1 and 2 give Color.Empty.
            return Color.Empty;
        }

        public static void Inks(Graphics g, IEnumerable<Ink> items, DateTime now, double life)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Items with Fade take their alpha from Logic.FadeAlpha, using birth time, now and
            // life; others are opaque.
            foreach (var k in items) { One(g, k, k.Fade ? Logic.FadeAlpha(k.Born, now, life) : 1f); }
        }

        public static void One(Graphics g, Ink k, float alpha)
        {
            if (k.Pts.Count == 0 || alpha <= 0) { return; }
            int a = (int)(255 * alpha);
            // Markers are capped at 105 of 255 and drawn four times as wide; alpha 0.5 gives 52.
            if (k.Tool == Tool.Marker) { a = (int)(105 * alpha); }
            var c = Color.FromArgb(a, k.Color);
            using (var pen = new Pen(c, k.Tool == Tool.Marker ? k.Width * 4f : k.Width)
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            })
            {
                switch (k.Tool)
                {
                    case Tool.Pen:
                    case Tool.Marker:
                        if (k.Tool == Tool.Marker) { pen.StartCap = LineCap.Flat; pen.EndCap = LineCap.Flat; }
                        // One point gives a dot as wide as the pen, two give a line, and more give
                        // a curve with tension 0.4.
                        if (k.Pts.Count == 1)
                        {
                            using (var b = new SolidBrush(c))
                            {
                                g.FillEllipse(b, k.A.X - pen.Width / 2, k.A.Y - pen.Width / 2, pen.Width, pen.Width);
                            }
                        }
                        else if (k.Pts.Count == 2) { g.DrawLine(pen, k.A, k.B); }
                        else { g.DrawCurve(pen, k.Pts.ToArray(), 0.4f); }
                        break;
                    case Tool.Line:
                        g.DrawLine(pen, k.A, k.B);
                        break;
                    case Tool.Arrow:
                        var head = Logic.ArrowHead(k.A, k.B, k.Width);
                        var back = new PointF((head[1].X + head[2].X) / 2f, (head[1].Y + head[2].Y) / 2f);
                        // The shaft ends at the middle of the head's base, and it is drawn only
                        // when the arrow is longer than the head; otherwise only the head shows.
                        if (Logic.Dist(k.A, k.B) > Logic.Dist(k.B, back)) { g.DrawLine(pen, k.A, back); }
                        using (var b = new SolidBrush(c)) { g.FillPolygon(b, head); }
                        break;
                    case Tool.Rect:
                        var r = Logic.Norm(k.A, k.B);
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                        break;
                    case Tool.Ellipse:
                        var e = Logic.Norm(k.A, k.B);
                        g.DrawEllipse(pen, e);
                        break;
                    case Tool.Number:
                        float rad = Logic.NumberRadius(k.Width);
                        using (var b = new SolidBrush(c)) { g.FillEllipse(b, k.A.X - rad, k.A.Y - rad, rad * 2, rad * 2); }
                        // The digit is 0.95 of the radius, and the rectangle is 1 pixel taller to
                        // center it.
                        using (var f = new Font("Segoe UI", rad * 0.95f, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var b = new SolidBrush(Color.FromArgb(a, Bright(k.Color) ? Color.Black : Color.White)))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            g.DrawString(k.Num.ToString(), f, b, new RectangleF(k.A.X - rad, k.A.Y - rad, rad * 2, rad * 2 + 1), sf);
                        }
                        break;
                    case Tool.Text:
                        using (var f = new Font("Yu Gothic UI", k.FontSize, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var b = new SolidBrush(c))
                        using (var sh = new SolidBrush(Color.FromArgb(a / 2, Bright(k.Color) ? Color.Black : Color.White)))
                        {
                            g.DrawString(k.Text, f, sh, k.A.X + 1.5f, k.A.Y + 1.5f);
                            g.DrawString(k.Text, f, b, k.A);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Luma with weights 0.299, 0.587 and 0.114 against 160; yellow (255, 255, 0) gives about
        /// 226, so it is bright.
        /// </summary>
        public static bool Bright(Color c) { return c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 160; }
    }
}

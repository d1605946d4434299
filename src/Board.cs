/*
 * Holds annotation marks (freehand strokes, shapes, text and numbered markers), each described by
 * an Ink's points, tool, width and age. Board keeps them in drawing order and records every Add,
 * Erase and Clear on one undo stack, so Undo can restore either direction. Logic supplies the
 * geometry that Erase relies on for hit-testing, plus the fade timing used by Board.Prune. It also
 * handles snapping, key=value settings text and hotkey strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BelmeNia
{
    /// <summary>
    /// One drawn mark; which fields matter depends on Tool: Pts holds the stroke or the two shape
    /// corners, Text and FontSize serve text, Num serves numbered markers, and Born with Fade
    /// drives timed disappearance.
    /// </summary>
    public class Ink
    {
        public Tool Tool;
        public Color Color;
        public float Width;
        public List<PointF> Pts = new List<PointF>();
        public string Text = "";
        public DateTime Born = DateTime.Now;
        public float FontSize = 28f;
        public int Num;
        public bool Fade;

        /// <summary>
        /// A and B are the first and last points and need at least one point in Pts.
        /// </summary>
        public PointF A { get { return Pts[0]; } }
        public PointF B { get { return Pts[Pts.Count - 1]; } }

        /// <summary>
        /// Returns the bounds used for hit-testing text and numbered markers, padded by half the
        /// stroke width plus 2 so the whole stroke lies inside.
        /// </summary>
        public RectangleF Box()
        {
            if (Pts.Count == 0) return RectangleF.Empty;
            float x1 = Pts.Min(p => p.X), y1 = Pts.Min(p => p.Y);
            float x2 = Pts.Max(p => p.X), y2 = Pts.Max(p => p.Y);
            if (Tool == Tool.Text)
            {
                // Text size is a rough estimate, a full FontSize per character. For "ab\ncde" at
                // 28 the width is max(20, 3*28)=84 and the height is 2*28*1.4=78.4.
                var lines = (Text ?? "").Split('\n');
                x2 = x1 + Math.Max(20f, lines.Max(l => l.Length) * FontSize);
                y2 = y1 + lines.Length * FontSize * 1.4f;
            }
            // A numbered marker is a circle centred on the smallest X and Y of its points, with
            // the same radius used to draw it.
            if (Tool == Tool.Number)
            {
                float r = Logic.NumberRadius(Width);
                return new RectangleF(x1 - r, y1 - r, r * 2, r * 2);
            }
            float pad = Width / 2f + 2f;
            return RectangleF.FromLTRB(x1 - pad, y1 - pad, x2 + pad, y2 + pad);
        }
    }

    /// <summary>笔迹栈，支持多级撤销</summary>
    public class Board
    {
        public readonly List<Ink> Items = new List<Ink>();
        /// <summary>
        /// Each entry is true for a single Add, holding its index and ink, or false for an Erase or
        /// Clear, holding every removed ink with its original index.
        /// </summary>
        private readonly Stack<KeyValuePair<bool, List<KeyValuePair<int, Ink>>>> undo =
            new Stack<KeyValuePair<bool, List<KeyValuePair<int, Ink>>>>();

        public int Count { get { return Items.Count; } }
        public bool CanUndo { get { return undo.Count > 0; } }

        public void Add(Ink k)
        {
            Items.Add(k);
            undo.Push(new KeyValuePair<bool, List<KeyValuePair<int, Ink>>>(true,
                new List<KeyValuePair<int, Ink>> { new KeyValuePair<int, Ink>(Items.Count - 1, k) }));
        }

        /// <summary>删除笔迹（橡皮/右键），返回删除数量；支持撤销</summary>
        public int Erase(PointF p, float r)
        {
            var removed = new List<KeyValuePair<int, Ink>>();
            // Walking backwards means each RemoveAt leaves the lower indices untouched, so every
            // recorded index is the ink's position before this erase.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Logic.Hit(Items[i], p, r))
                {
                    removed.Add(new KeyValuePair<int, Ink>(i, Items[i]));
                    Items.RemoveAt(i);
                }
            }
            if (removed.Count > 0)
                undo.Push(new KeyValuePair<bool, List<KeyValuePair<int, Ink>>>(false, removed));
            return removed.Count;
        }

        public void Clear()
        {
            if (Items.Count == 0) return;
            // The list is reversed to match Erase's descending order, although Undo sorts the
            // entries again anyway.
            var all = Items.Select((k, i) => new KeyValuePair<int, Ink>(i, k)).Reverse().ToList();
            Items.Clear();
            undo.Push(new KeyValuePair<bool, List<KeyValuePair<int, Ink>>>(false, all));
        }

        /// <summary>
        /// Undoing an Add removes the ink by reference. If that ink is already gone through Erase
        /// or Prune, the entry is dropped and the next one is tried, so a single call undoes
        /// exactly one effective step.
        /// </summary>
        public bool Undo()
        {
            while (undo.Count > 0)
            {
                var op = undo.Pop();
                if (op.Key)
                {
                    var it = op.Value[0].Value;
                    if (Items.Remove(it)) return true;
                    continue; // 已被擦除，跳过
                }
                // Reinserting in ascending index order rebuilds the old positions. From [a,b,c],
                // erasing a and c records (2,c),(0,a) and leaves [b]. Undo inserts a at 0 and then
                // c at 2, giving [a,b,c]. Math.Min clamps an index that is now past the end.
                foreach (var kv in op.Value.OrderBy(x => x.Key))
                {
                    kv.Value.Born = DateTime.Now; // 撤销的笔迹重新获得完整寿命
                    Items.Insert(Math.Min(kv.Key, Items.Count), kv.Value);
                }
                return true;
            }
            return false;
        }

        /// <summary>逐帧淡出：移除已消散的 Fade 笔迹</summary>
        public int Prune(DateTime now, double life)
        {
            // Only Fade inks whose alpha has reached zero are removed, and no undo entry is pushed
            // for them.
            return Items.RemoveAll(k => k.Fade && Logic.FadeAlpha(k.Born, now, life) <= 0f);
        }

        public bool AnyFading { get { return Items.Any(k => k.Fade); } }

        /// <summary>下一个序号（现存序号最大值 + 1）</summary>
        public int NextNumber()
        {
            // Numbering restarts at 1 on an empty board. With markers 1 and 3 the next is 4, and
            // once the highest marker is erased its number is handed out again.
            int max = Items.Where(k => k.Tool == Tool.Number).Select(k => k.Num).DefaultIfEmpty(0).Max();
            return max + 1;
        }
    }

    public static class Logic
    {
        public const uint MOD_ALT = 0x1, MOD_CTRL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

        public static float NumberRadius(float w) { return 14f + w * 1.5f; }

        /// <summary>淡出 Alpha：前半段不透明，后半段线性渐隐</summary>
        public static float FadeAlpha(DateTime born, DateTime now, double life)
        {
            // The fade takes the last half of the lifetime, capped at one second. With life=4 the
            // alpha is 1 up to 3s and 0.5 at 3.5s. With life=1 it is 0.5 at 0.75s.
            double age = (now - born).TotalSeconds;
            double fadeLen = Math.Min(1.0, life / 2.0);
            if (age <= life - fadeLen) return 1f;
            if (age >= life) return 0f;
            return (float)((life - age) / fadeLen);
        }

        public static float Dist(PointF a, PointF b) { float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }

        public static float SegDist(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            if (len2 < 1e-6f) return Dist(p, a);
            // t is the projection of p onto the segment, clamped to [0,1] so the closest point
            // stays on the segment. For a=(0,0), b=(10,0), p=(15,3), t=1 and the distance is about
            // 5.83.
            float t = Math.Max(0f, Math.Min(1f, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return Dist(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>把两点归一化为左上/右下矩形</summary>
        public static RectangleF Norm(PointF a, PointF b)
        {
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        public static bool Hit(Ink k, PointF p, float r)
        {
            if (k.Pts.Count == 0) return false;
            // The eraser radius is widened by half the stroke width, so an eraser touching the
            // edge of a thick line still hits it.
            float t = r + k.Width / 2f;
            switch (k.Tool)
            {
                case Tool.Pen:
                case Tool.Marker:
                    if (k.Pts.Count == 1) return Dist(p, k.A) <= t;
                    for (int i = 1; i < k.Pts.Count; i++)
                        if (SegDist(p, k.Pts[i - 1], k.Pts[i]) <= t) return true;
                    return false;
                case Tool.Arrow:
                case Tool.Line:
                    return SegDist(p, k.A, k.B) <= t;
                // Only the outline counts, so erasing inside a rectangle's interior does not
                // remove it.
                case Tool.Rect:
                {
                    var n = Norm(k.A, k.B);
                    var tl = new PointF(n.Left, n.Top);
                    var tr = new PointF(n.Right, n.Top);
                    var br = new PointF(n.Right, n.Bottom);
                    var bl = new PointF(n.Left, n.Bottom);
                    return SegDist(p, tl, tr) <= t || SegDist(p, tr, br) <= t ||
                           SegDist(p, br, bl) <= t || SegDist(p, bl, tl) <= t;
                }
                case Tool.Ellipse:
                {
                    var n = Norm(k.A, k.B);
                    // Both radii are held to at least 1 to avoid dividing by zero. The angle is
                    // taken in unit-circle space, giving an approximate nearest rim point rather
                    // than the exact one.
                    float rx = Math.Max(1f, n.Width / 2f), ry = Math.Max(1f, n.Height / 2f);
                    float ecx = n.X + rx, ecy = n.Y + ry;
                    double ang = Math.Atan2((p.Y - ecy) / ry, (p.X - ecx) / rx);
                    var onRim = new PointF(ecx + rx * (float)Math.Cos(ang), ecy + ry * (float)Math.Sin(ang));
                    return Dist(p, onRim) <= t;
                }
                // Text, numbered markers and any other tool fall back to the Box rectangle,
                // inflated by the eraser radius.
                default:
                {
                    var box = k.Box();
                    box.Inflate(r, r);
                    return box.Contains(p);
                }
            }
        }

        /// <summary>箭头头部三角形顶点（tip 为终点）</summary>
        public static PointF[] ArrowHead(PointF a, PointF b, float w)
        {
            // The head length grows with width but is never below 14, and d is held to 1 so a
            // zero-length arrow doesn't divide by zero.
            float len = Math.Max(14f, w * 4.5f);
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy); if (d < 1f) d = 1f;
            float ux = dx / d, uy = dy / d;
            float wx = b.X - ux * len, wy = b.Y - uy * len;
            // The wings sit len back from the tip, spread sideways by 0.55*len. For w=2, an arrow
            // from (0,0) to (100,0) gets (100,0), (86,7.7) and (86,-7.7).
            float span = len * 0.55f;
            return new[] { b, new PointF(wx - uy * span, wy + ux * span), new PointF(wx + uy * span, wy - ux * span) };
        }

        /// <summary>按住 Shift 时把 b 投影到最近的 8 方向</summary>
        public static PointF Snap(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            double ang = Math.Atan2(dy, dx);
            double step = Math.PI / 4;
            // The angle is rounded to a multiple of 45° while the length is kept. With dx=10 and
            // dy=3 (about 17°) the result is (a.X+10.44, a.Y).
            double snapped = Math.Round(ang / step) * step;
            double d = Math.Sqrt(dx * dx + dy * dy);
            return new PointF(a.X + (float)(Math.Cos(snapped) * d), a.Y + (float)(Math.Sin(snapped) * d));
        }

        /// <summary>两点足够远才追加（过滤近重复点）</summary>
        public static bool Far(PointF last, PointF p, float min) { return Dist(last, p) >= min; }

        /// <summary>解析 key=value 行格式，忽略 # 注释与空行</summary>
        public static Dictionary<string, string> ParseConf(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                // Trim also strips the '\r' of CRLF text. A line needs a key before its first '=';
                // later '=' signs stay in the value, and a repeated key keeps its last value.
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        /// <summary>序列化（键排序，保证文件稳定）</summary>
        public static string FormatConf(IDictionary<string, string> d)
        {
            // Keys are sorted ordinally and every line ends with CRLF, including the last, and
            // ParseConf reads this format back.
            return string.Join("\r\n", d.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value)) + "\r\n";
        }

        public static float F(IDictionary<string, string> d, string k, float def, float lo, float hi)
        {
            string v; float r;
            // A missing or unparsable value returns def without clamping. A parsed value goes
            // through the invariant culture, so "1.5" always means one and a half, and is then
            // clamped to [lo,hi].
            if (!d.TryGetValue(k, out v) || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return def;
            return Math.Max(lo, Math.Min(hi, r));
        }

        public static Color C(IDictionary<string, string> d, string k, Color def)
        {
            string v; int rgb;
            if (!d.TryGetValue(k, out v) || !v.StartsWith("#") || v.Length != 7 ||
                !int.TryParse(v.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                return def;
            // Only "#RRGGBB" is accepted. FromArgb(rgb) on a value no larger than 0xFFFFFF has
            // alpha 0, so alpha is reset to 255. Hex writes the same form back and drops alpha.
            return Color.FromArgb(255, Color.FromArgb(rgb));
        }

        public static string Hex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>
        /// 解析形如 "Ctrl+Shift+P" 的快捷键为 RegisterHotKey 所需的修饰键 + 虚拟键。
        /// 解析失败返回 false。
        /// </summary>
        public static bool ParseHotkey(string s, out uint mods, out Keys key)
        {
            mods = 0; key = Keys.None;
            if (string.IsNullOrWhiteSpace(s)) return false;
            foreach (var raw in s.Split('+'))
            {
                var part = raw.Trim();
                var up = part.ToUpperInvariant();
                Keys k;
                if (up == "CTRL" || up == "CONTROL") mods |= MOD_CTRL;
                else if (up == "ALT") mods |= MOD_ALT;
                else if (up == "SHIFT") mods |= MOD_SHIFT;
                else if (up == "WIN") mods |= MOD_WIN;
                else if (up.Length == 1 && char.IsDigit(up[0])) key = (Keys)up[0];
                else if (Enum.TryParse<Keys>(part, true, out k)) key = k;
                else return false;
            }
            // A hotkey needs at least one modifier and a key; when several keys are given, the
            // last one wins.
            return key != Keys.None && mods != 0;
        }

        /// <summary>快捷键显示：单键保持原样，多键写为 "Ctrl + Shift + P"</summary>
        public static string HotkeyText(string s)
        {
            // Each '+' gets spaces around it, so "Ctrl+Shift+P" becomes "Ctrl + Shift + P".
            return (s ?? "").Replace("+", " + ");
        }
    }
}

/*
 * Runs smoke checks on the drawing logic, the board's undo history, and config and hotkey parsing.
 * It then draws a sample annotated slide straight into a bitmap and saves it as a PNG, without
 * capturing the screen. Every check goes through the ok lambda, which prints OK or NG and keeps
 * the counts. Checks on the same Board build on one another, so their order matters: each Undo
 * assertion depends on the Add, Erase and Clear calls made before it. The run ends with a summary
 * line and returns 0 when nothing failed, or 1 otherwise.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace BelmeNia
{
    /// <summary>
    /// スモークテスト。
    /// 画面を取らないで絵だけ PNG に出す。紙がない環境で絵を見るため。
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// dir receives the PNG and is created if missing. The returned 0 or 1 can be used directly
        /// as a process exit code.
        /// </summary>
        public static int Run(string dir)
        {
            var sw = Stopwatch.StartNew();
            int ng = 0, n = 0;
            // ok counts every check in n and every failure in ng. Both are captured variables, so
            // the summary line at the end sees the totals.
            Action<bool, string> ok = (pass, w) =>
            {
                n++;
                Console.WriteLine((pass ? "OK " : "NG ") + w);
                if (!pass) ng++;
            };
            Func<float, float, PointF> pt = (x, y) => new PointF(x, y);

            // 時間で消えるインク：薄くなって外れる ---------------------------
            var t0 = new DateTime(2026, 1, 1);
            // With a 3-second life, alpha is still 1 at 1s, about 0.5 at 2.5s and exactly 0 at 3s.
            ok(Logic.FadeAlpha(t0, t0.AddSeconds(1), 3) == 1, "fade 始めは濃い");
            ok(Math.Abs(Logic.FadeAlpha(t0, t0.AddSeconds(2.5), 3) - 0.5f) < 0.01f, "fade 最後の1秒で半分");
            ok(Logic.FadeAlpha(t0, t0.AddSeconds(3), 3) == 0, "fade 消える");
            // With a 1-second life, the check expects full alpha at 0.25s and near zero by 1.5s,
            // so the short-life curve is tested separately from the 3-second one.
            ok(Math.Abs(Logic.FadeAlpha(t0, t0.AddSeconds(1.5), 1)) < 0.01f &&
               Logic.FadeAlpha(t0, t0.AddSeconds(0.25), 1) == 1, "fade 短い時は半分の時間で薄く");

            // あたり判定 ----------------------------------------------------
            var hp = new Ink { Tool = Tool.Pen, Width = 4, Pts = { pt(0,0), pt(100,0), pt(100,100) } };
            // (50,5) is 5 units from the first segment while the tolerance is 4, so the test
            // expects the stroke width to widen the hit zone too.
            ok(Logic.Hit(hp, pt(50, 5), 4), "ペン 線の近く");
            ok(!Logic.Hit(hp, pt(50, 30), 4), "ペン 遠い");
            // (104,60) is 4 units from the vertical segment x=100, which proves every segment is
            // tested, not only the first.
            ok(Logic.Hit(hp, pt(104, 60), 4), "ペン 2本目の線");

            // 四角は「ふち」だけ。中は当たらない（消えて欲しいのはふちの線）
            var rc = new Ink { Tool = Tool.Rect, Width = 2, Pts = { pt(100, 100), pt(0, 0) } }; // 逆向きでも同じ
            // The corners are given bottom-right first. (0,50) lies on the left edge and must hit,
            // while the centre (50,50) is 50 from every edge and must miss.
            ok(Logic.Hit(rc, pt(0, 50), 3), "四角 ふち");
            ok(!Logic.Hit(rc, pt(50, 50), 3), "四角 中は当たらない");

            var el = new Ink { Tool = Tool.Ellipse, Width = 2, Pts = { pt(0, 0), pt(200, 100) } };
            // The bounding box is 200×100, so (100,1) sits just inside the top of the outline and
            // (199,50) just inside its right end.
            ok(Logic.Hit(el, pt(100, 1), 3) && Logic.Hit(el, pt(199, 50), 3), "丸 ふち");
            ok(!Logic.Hit(el, pt(100, 50), 3), "丸 中は当たらない");

            // 番号と文字は置いた1点から広げて置くので、その近くなら当たる
            var num = new Ink { Tool = Tool.Number, Width = 4, Num = 1, Pts = { pt(50, 50) } };
            // (60,60) is about 14 units from the anchor (50,50), so the drawn badge area around
            // the point counts as a hit, not just the point itself.
            ok(Logic.Hit(num, pt(60, 60), 2), "番号 中");
            var txt = new Ink { Tool = Tool.Text, Text = "ねこ\nいぬいぬ", FontSize = 20, Pts = { pt(0, 0) } };
            var box = txt.Box();
            // There are two lines at font size 20 and the longer line has four characters, so the
            // box must be at least 80 wide and 56 high. The actual box is printed for diagnosis.
            ok(box.Width >= 80 && box.Height >= 56, "文字 大きさ " + box);
            ok(Logic.Hit(txt, pt(70, 30), 1), "文字 中");

            var ar = new Ink { Tool = Tool.Arrow, Width = 4, Pts = { pt(0, 0), pt(100, 0) } };
            ok(Logic.Hit(ar, pt(50, 3), 2), "矢印");
            // 矢じりの先は線の終わり、両はしは対称
            var hd = Logic.ArrowHead(pt(0, 0), pt(100, 0), 4);
            // ArrowHead returns three points: the tip at the end point, then two wings behind it
            // (X < 100) mirrored across the shaft, so their Y values sum to about 0.
            ok(hd[0] == pt(100, 0) && hd[1].X < 100 && Math.Abs(hd[1].Y + hd[2].Y) < 0.01, "矢印の先 対称");
            var hd0 = Logic.ArrowHead(pt(0, 0), pt(0, 0), 4); // 長さ0でも角度が NaN にならない
            ok(!float.IsNaN(hd0[1].X), "矢印 長さ0でも壊れない");

            // Shift で真っすぐ・きれいな角度に
            var s1 = Logic.Snap(pt(0, 0), pt(100, 8));
            // (100,8) snaps to horizontal while keeping its length: √(100²+8²) ≈ 100.32, hence the
            // expected X near 100.3.
            ok(Math.Abs(s1.Y) < 0.01 && Math.Abs(s1.X - 100.3f) < 0.5, "Shift 水平");
            var s2 = Logic.Snap(pt(0, 0), pt(50, 46));
            ok(Math.Abs(s2.X - s2.Y) < 0.01, "Shift 45度");
            // From (10,10) to (12,-90) the offset is dx 2, dy −100, so it snaps vertical and X
            // stays at 10.
            var s3 = Logic.Snap(pt(10, 10), pt(12, -90));
            ok(Math.Abs(s3.X - 10) < 0.01, "Shift 垂直");

            // マウスを上下左右逆に引いても同じ四角 ---------------------------
            ok(Logic.Norm(pt(10, 0), pt(0, 20)) == new RectangleF(0, 0, 10, 20), "Norm");

            // 板の動き ------------------------------------------------------
            var board = new Board();
            var a = new Ink { Tool = Tool.Line, Width = 2, Pts = { pt(0, 0), pt(100, 0) } };
            var b = new Ink { Tool = Tool.Line, Width = 2, Pts = { pt(0, 50), pt(100, 50) } };
            board.Add(a);
            board.Add(b);
            ok(board.Count == 2, "足す");
            // Erase returns how many inks it removed. Only b lies on y=50, so a stays at index 0.
            ok(board.Erase(pt(50, 50), 3) == 1 && board.Count == 1 && board.Items[0] == a, "消しゴム 1本");
            // (50,25) is 25 units from both lines. The Undo after it still restores b, so a miss
            // leaves nothing in the undo history.
            ok(board.Erase(pt(50, 25), 3) == 0, "消しゴム 空振り");
            ok(board.Undo() && board.Count == 2 && board.Items[1] == b, "消しゴムを戻す 元の場所");
            board.Clear();
            ok(board.Count == 0, "全部消す");
            // One Undo of Clear restores both inks in their old order.
            ok(board.Undo() && board.Count == 2 && board.Items[0] == a && board.Items[1] == b, "全部消すを戻す 順番どおり");
            // What remains in the history is the two Adds, undone one at a time. Undo returns
            // false once the history is empty.
            ok(board.Undo() && board.Count == 1 && board.Undo() && board.Count == 0 && !board.Undo(), "足したのを戻す");

            // 番号は1から、消したら1に戻る ---------------------------------
            board.Add(new Ink { Tool = Tool.Number, Num = 1, Pts = { pt(0, 0) } });
            board.Add(new Ink { Tool = Tool.Number, Num = 2, Pts = { pt(0, 0) } });
            // After numbers 1 and 2, the next number is 3.
            ok(board.NextNumber() == 3, "番号 続き");
            board.Clear();
            // Numbering restarts at 1 after Clear, even though Clear itself can be undone.
            ok(board.NextNumber() == 1, "番号 消したら1から");

            // 時間が経ったら外す -------------------------------------------
            var tb = new Board();
            var fading = new Ink { Tool = Tool.Line, Fade = true, Born = t0, Pts = { pt(0, 0), pt(9, 9) } };
            var keep = new Ink { Tool = Tool.Line, Born = t0, Pts = { pt(0, 0), pt(9, 9) } };
            tb.Add(keep);
            tb.Add(fading);
            ok(tb.AnyFading, "消えるインクあり");
            // At 5s with a 3-second life, only the fading ink is removed. Prune returns 1, and
            // AnyFading turns false.
            ok(tb.Prune(t0.AddSeconds(5), 3) == 1 && tb.Count == 1 && !tb.AnyFading, "消えた物を外す");
            // Pruned ink is not an undo step: Undo takes back the Add of keep, so Count drops to
            // 0.
            ok(tb.Undo() && tb.Count == 0, "消えた物は戻すで飛ばす");

            // 設定読み込み：合わない物は無視して動く ------------------------
            var c1 = Logic.ParseConf("# コメント\nwidth = 6\ncolor=#1E6EE6\nhotkey=Ctrl+Alt+P\nbad\n=x\n");
            ok(c1.Count == 3 && c1["hotkey"] == "Ctrl+Alt+P", "設定 読む");
            // F reads a number with a default of 4, clamped to 1–40. A missing key gives the
            // default.
            ok(Logic.F(c1, "width", 4, 1, 40) == 6 && Logic.F(c1, "none", 4, 1, 40) == 4, "設定 数");
            // 999 is above the range, so it is clamped to 40.
            ok(Logic.F(Logic.ParseConf("width=999"), "width", 4, 1, 40) == 40, "設定 上限");
            ok(Logic.C(c1, "color", Color.Red).ToArgb() == Color.FromArgb(0x1E, 0x6E, 0xE6).ToArgb(), "設定 色");
            // "blue" is not in #RRGGBB form, so the default Red comes back.
            ok(Logic.C(Logic.ParseConf("color=blue"), "color", Color.Red) == Color.Red, "設定 色が変なら既定");
            ok(Logic.Hex(Color.FromArgb(0xF5, 0x9E, 0x0B)) == "#F59E0B", "Hex");
            // FormatConf output parses back into the same three entries.
            ok(Logic.ParseConf(Logic.FormatConf(c1)).Count == 3, "設定 書いて読む");

            // キー割り当て：大文字小文字・区切りの空白 ----------------
            uint mods; Keys key;
            ok(Logic.ParseHotkey("Ctrl+Alt+P", out mods, out key) && mods == (Logic.MOD_CTRL | Logic.MOD_ALT) && key == Keys.P, "Ctrl+Alt+P");
            ok(Logic.ParseHotkey("Ctrl+Shift+F9", out mods, out key) && key == Keys.F9 && mods == (Logic.MOD_CTRL | Logic.MOD_SHIFT), "F9");
            // Case and spaces around "+" are ignored.
            ok(Logic.ParseHotkey("ctrl + shift + space", out mods, out key) && key == Keys.Space, "space 小文字");
            // The digit "1" maps to Keys.D1, not to a numpad key.
            ok(Logic.ParseHotkey("Win+Alt+1", out mods, out key) && key == Keys.D1, "数字");
            ok(!Logic.ParseHotkey("P", out mods, out key), "修飾なしはだめ");
            ok(!Logic.ParseHotkey("Ctrl+Foo", out mods, out key), "変なキーはだめ");
            // Every hotkey candidate offered by App must parse, so a bad entry in that list fails
            // here.
            foreach (var h in App.HOTKEYS) ok(Logic.ParseHotkey(h, out mods, out key), "候補 " + h);

            // 絵（紙なし環境でも確認できるよう、画面を取らずに描く） ---------
            Directory.CreateDirectory(dir);
            // The name is fixed, so each run overwrites the previous image.
            string shot = Path.Combine(dir, "screen-pen-demo.png");
            using (var bmp = new Bitmap(900, 520, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(232, 238, 246)); // 「資料」に見立てた背景
                using (var head = new SolidBrush(Color.FromArgb(70, 90, 120)))
                    g.FillRectangle(head, 0, 0, 900, 40);
                using (var ft = new Font("Yu Gothic UI", 15))
                using (var fc = new SolidBrush(Color.FromArgb(60, 60, 60)))
                {
                    g.DrawString("売上の推移（2026年）", ft, fc, 60, 70);
                    for (int i = 0; i < 6; i++) // 棒グラフ
                    using (var bar = new SolidBrush(Color.FromArgb(120, 150, 200)))
                        g.FillRectangle(bar, 80 + i * 70, 400 - i * 40, 44, 60 + i * 40);
                }
                // 「説明用の絵」に見立てる：丸で囲む・矢印・番号・付せん
                var ink = new Board();
                // The Pen stroke is built from 31 points: X runs 90→450, Y climbs 370→160, with a
                // sine wiggle of ±6.
                var circle = new Ink { Tool = Tool.Pen, Color = App.COLORS[0], Width = 5 };
                for (int i = 0; i <= 30; i++)
                    circle.Pts.Add(pt(90 + i * 12, 370 - i * 7 + (float)Math.Sin(i / 2.0) * 6));
                ink.Add(circle);
                ink.Add(new Ink { Tool = Tool.Marker, Color = App.COLORS[2], Width = 6, Pts = { pt(55, 82), pt(290, 82) } });
                ink.Add(new Ink { Tool = Tool.Ellipse, Color = App.COLORS[3], Width = 4, Pts = { pt(410, 120), pt(500, 230) } });
                ink.Add(new Ink { Tool = Tool.Arrow, Color = App.COLORS[4], Width = 5, Pts = { pt(700, 300), pt(520, 190) } });
                ink.Add(new Ink { Tool = Tool.Rect, Color = App.COLORS[1], Width = 4, Pts = { pt(600, 330), pt(860, 470) } });
                ink.Add(new Ink { Tool = Tool.Number, Color = App.COLORS[1], Width = 4, Num = 1, Pts = { pt(40, 380) } });
                ink.Add(new Ink { Tool = Tool.Number, Color = App.COLORS[1], Width = 4, Num = 2, Pts = { pt(395, 120) } });
                ink.Add(new Ink { Tool = Tool.Text, Color = App.COLORS[0], Width = 4, FontSize = 30,
                                  Text = "ここが伸びた！\n来月も続ける", Pts = { pt(620, 350) } });
                // No ink here sets Fade, so the time and life passed in do not change what is
                // drawn.
                Render.Inks(g, ink.Items, DateTime.Now, 3);
                bmp.Save(shot, ImageFormat.Png);
                // (700,300) is the arrow's start point. The background red channel there is 232,
                // so R < 100 shows the arrow colour was drawn over it.
                ok(bmp.GetPixel(700, 300).R < 100, "絵 矢印の色");
            }
            // A size over 5000 bytes is the check that the saved PNG actually holds a drawing.
            ok(File.Exists(shot) && new FileInfo(shot).Length > 5000, "PNG " + shot);

            Console.WriteLine((ng == 0 ? "OK " : "NG ") + n + " 件中 失敗 " + ng + "（" + sw.ElapsedMilliseconds + "ms）");
            return ng == 0 ? 0 : 1;
        }
    }
}

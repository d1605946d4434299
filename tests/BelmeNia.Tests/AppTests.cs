/*
 * Exercises a whole App the way its users reach it: tests call its public methods for tool keys,
 * mouse drags, wheel and toggle, and read its private tray, toolbar and overlay fields by
 * reflection to click menu items and buttons. Every test runs inside With, which empties the test
 * home folder, builds an App, hands it to the test body and always ends it. Settings persist in a
 * text file, Ctrl+S pictures land in a Pictures subfolder, and autostart is a value under the
 * per-user Run registry key. All three are checked directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BelmeNia.Tests
{
    /// <summary>Each job through App as Program.Main makes it, calling what the overlay, toolbar, tray and hotkey call.</summary>
    public class AppTests
    {
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Settings file the App writes at start and on each change. A later App with fresh set to
        /// false reads it back.
        /// </summary>
        static readonly string ConfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "screen-pen.txt");
        /// <summary>
        /// Folder for Ctrl+S pictures. The save test uses Single, so it must hold exactly one PNG
        /// after one save.
        /// </summary>
        static readonly string Pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ネコペン");
        /// <summary>
        /// Back colour of the toolbar button for the tool currently in use.
        /// </summary>
        static readonly Color ON = Color.FromArgb(245, 158, 11);
        /// <summary>
        /// Per-user Run key where the tray's autostart item adds or removes the value
        /// SolsavikScreenPen.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Runs body on a new App (on an empty home when fresh) and always ends that App.</summary>
        static void With(Action<App> body, bool fresh = true, bool demo = false)
        {
            // The home is cleared only when it is the throw-away one that test.runsettings gives.
            Assert.EndsWith("belmenia-tests-home", Home);
            // With fresh set to false the home is kept, so a second App sees what the first one
            // saved.
            if (fresh && Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
            var app = new App(demo);
            bool ended = false;
            // Tracks whether the body already ended the App, for example through the tray's quit
            // item, so the finally block does not call Quit a second time.
            app.ThreadExit += (s, e) => ended = true;
            try { body(app); }
            finally { app.Hide(); if (!ended) app.Quit(); }
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null, so the
        /// call throws instead of returning a value.
        /// </summary>
        static T Field<T>(App app, string name) => (T)typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);

        static ToolStripMenuItem Menu(App app, string item, string sub = null)
        {
            // Single fails the test if no item, or more than one item, carries that text.
            var it = Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item);
            return sub == null ? it : it.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == sub);
        }

        /// <summary>
        /// The toolbar's buttons sit in its first child control. The predicate must match exactly
        /// one of them.
        /// </summary>
        static Button Button(App app, Func<Button, bool> which) => Field<Toolbar>(app, "bar").Controls[0].Controls.OfType<Button>().Single(which);

        /// <summary>
        /// xy is a flat list of x,y pairs: the first pair presses, every later pair moves, and the
        /// last pair is also where the button is released. Drag(app, 100, 100, 200, 150) gives
        /// Down(100,100), Move(200,150), Up(200,150). A single pair skips the loop and gives a
        /// click in place.
        /// </summary>
        static void Drag(App app, params float[] xy)
        {
            app.Down(MouseButtons.Left, new PointF(xy[0], xy[1]));
            for (int i = 2; i < xy.Length; i += 2) app.Move(new PointF(xy[i], xy[i + 1]));
            app.Up(MouseButtons.Left, new PointF(xy[xy.Length - 2], xy[xy.Length - 1]));
        }

        /// <summary>
        /// Runs the message loop for the given number of seconds so timer-driven work, such as
        /// fading ink, gets a chance to run.
        /// </summary>
        static void Pump(double seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        [Fact]
        public void StartWritesSettingsAndTheNextStartReadsThem()
        {
            With(app =>
            {
                // On a first start the file holds exactly the default hotkey and the seen flag,
                // with CRLF line ends.
                Assert.Equal("hotkey=Ctrl+Alt+P\r\nseen=1\r\n", File.ReadAllText(ConfPath));
                app.SetWidth(8);
                app.SetColor(App.COLORS[4]);
                app.SetFade(true);
                // The ink lifetime is picked from the tray submenu, and the next start must read
                // it back as 5.0.
                Menu(app, "消えるインクの時間", "5 秒").PerformClick();
            });
            With(app =>
            {
                Assert.Equal(8f, app.Width);
                Assert.Equal(App.COLORS[4].ToArgb(), app.Color.ToArgb());
                Assert.True(app.Fade);
                Assert.Equal(5.0, app.Life);
            }, fresh: false);
        }

        [Fact]
        public void ToggleGoesFromHiddenToDrawToLookAndBack()
        {
            With(app =>
            {
                var bar = Field<Toolbar>(app, "bar");
                app.Toggle();
                Assert.Equal(App.Mode.Draw, app.State);
                app.Toggle();
                // The first press opens Draw.
                Assert.Equal(App.Mode.Hidden, app.State);   // nothing drawn: hides

                app.Toggle();
                Drag(app, 100, 100, 200, 150);
                // With one stroke on the board, toggling goes to Look: the ink stays and the
                // toolbar hides. The next toggle brings Draw and the toolbar back.
                app.Toggle();
                Assert.Equal(App.Mode.Look, app.State);
                Assert.Equal(1, app.Board.Count);
                Assert.False(bar.Visible);
                app.Toggle();
                Assert.Equal(App.Mode.Draw, app.State);
                Assert.True(bar.Visible);
            });
        }

        [Fact]
        public void MouseDrawsDropsShortShapesAndRightClickUndoes()
        {
            With(app =>
            {
                app.Toggle();
                Drag(app, 100, 100, 100.5f, 100.5f, 150, 120, 200, 100);   // a move under 1.5 px adds no point
                // (100.5,100.5) is about 0.7 px from the start, so it is dropped. The end point is
                // both the last Move and the Up point, yet it is stored only once.
                Assert.Equal(new[] { new PointF(100, 100), new PointF(150, 120), new PointF(200, 100) }, app.Board.Items[0].Pts);
                Drag(app, 300, 300);                                        // a pen click is a dot
                Assert.Equal(2, app.Board.Count);

                // R picks Tool.Rect, as the key test confirms.
                app.Key(Keys.R);
                Drag(app, 400, 400, 402, 402);                              // shorter than 4 px
                Assert.Equal(2, app.Board.Count);
                Drag(app, 400, 400, 450, 380, 500, 460);
                // A rectangle keeps only its press and release corners. The middle point (450,380)
                // is dropped.
                Assert.Equal(new[] { new PointF(400, 400), new PointF(500, 460) }, app.Board.Items[2].Pts);

                // A right press removes the newest item, which is the rectangle.
                app.Down(MouseButtons.Right, new PointF(10, 10));
                Assert.Equal(2, app.Board.Count);
            });
        }

        [Fact]
        public void NumbersCountUpAndStartAgainAfterClear()
        {
            With(app =>
            {
                app.Toggle();
                app.Key(Keys.N);
                // Each click with the N tool adds an item whose Num counts up from 1. After E
                // empties the board, counting restarts at 1.
                for (int i = 0; i < 3; i++) Drag(app, 100 + i * 50, 100);
                Assert.Equal(new[] { 1, 2, 3 }, app.Board.Items.Select(k => k.Num));
                app.Key(Keys.E);
                Assert.Equal(0, app.Board.Count);
                Drag(app, 100, 100);
                Assert.Equal(1, app.Board.Items[0].Num);
            });
        }

        [Fact]
        public void TextNoteBecomesTextInkAtTheClick()
        {
            // OnKeyDown is protected on Control, so it is invoked by reflection to send Enter to
            // the note's text box.
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            With(app =>
            {
                var ov = Field<Overlay>(app, "ov");
                app.Toggle();
                app.Key(Keys.T);
                Drag(app, 120, 140);
                // A click with the text tool opens a TextInput owned by the overlay. Last takes
                // the newest one.
                var note = ov.OwnedForms.OfType<TextInput>().Last();
                app.SetColor(App.COLORS[3]);          // the note keeps the colour it was opened with
                note.Box.Text = "ねこ";
                onKeyDown.Invoke(note.Box, new object[] { new KeyEventArgs(Keys.Return) });
                var k = app.Board.Items.Single();
                Assert.Equal(Tool.Text, k.Tool);
                Assert.Equal("ねこ", k.Text);
                Assert.Equal(new PointF(120, 140), k.A);
                // COLORS[0] is the colour in use on a fresh start when the note opened.
                Assert.Equal(App.COLORS[0].ToArgb(), k.Color.ToArgb());

                app.Key(Keys.T);
                Drag(app, 300, 300);
                note = ov.OwnedForms.OfType<TextInput>().Last();
                // Text that is only spaces adds no item, so the count stays at 1.
                note.Box.Text = "  ";
                onKeyDown.Invoke(note.Box, new object[] { new KeyEventArgs(Keys.Return) });
                Assert.Equal(1, app.Board.Count);
            });
        }

        [Fact]
        public void EraserRemovesAStrokeAndCtrlZBringsItBack()
        {
            With(app =>
            {
                app.Toggle();
                Drag(app, 100, 300, 300, 300);
                var stroke = app.Board.Items[0];
                app.Key(Keys.X);
                // The eraser drags vertically across the horizontal stroke at (200,300) and
                // removes it.
                Drag(app, 200, 250, 200, 300, 200, 350);
                Assert.Equal(0, app.Board.Count);
                Assert.True(app.Key(Keys.Control | Keys.Z));
                // Undo restores the very same object, not a copy.
                Assert.Same(stroke, app.Board.Items.Single());
            });
        }

        [Fact]
        public void KeysPickToolsColoursFadeBoardsAndWidth()
        {
            With(app =>
            {
                app.Toggle();
                // Each letter's position in this string is the Tool value it selects, P giving 0
                // through S giving 9. The cast works because the Keys letter codes equal the
                // uppercase character codes.
                var keys = "PHALROTNXS";
                for (int i = 0; i < keys.Length; i++)
                {
                    Assert.True(app.Key((Keys)keys[i]));
                    Assert.Equal((Tool)i, app.Tool);
                }
                // D1 to D7 pick COLORS[0] to COLORS[6], and each is reported as handled.
                for (int i = 0; i < 7; i++)
                {
                    Assert.True(app.Key(Keys.D1 + i));
                    Assert.Equal(App.COLORS[i].ToArgb(), app.Color.ToArgb());
                }
                Assert.Equal(Tool.Pen, app.Tool);      // a colour after the spotlight goes back to the pen
                app.Key(Keys.F);
                Assert.True(app.Fade);
                app.Key(Keys.W);
                // W sets board kind 1 and K sets board kind 2.
                Assert.Equal(1, app.BoardKind);
                app.Key(Keys.K);
                Assert.Equal(2, app.BoardKind);
                // From the fresh default, one plus raises the width to 5 and two minuses bring it
                // to 3.
                app.Key(Keys.Oemplus);
                Assert.Equal(5f, app.Width);
                app.Key(Keys.OemMinus);
                app.Key(Keys.OemMinus);
                Assert.Equal(3f, app.Width);

                app.Key(Keys.R);
                // Ctrl+P is not handled and leaves the tool unchanged, so a modifier keeps a
                // letter from acting as a tool key.
                Assert.False(app.Key(Keys.Control | Keys.P));
                Assert.Equal(Tool.Rect, app.Tool);

                Drag(app, 100, 100, 200, 200);
                // Escape clears the board, resets the board kind to 0 and hides, all in one key.
                Assert.True(app.Key(Keys.Escape));
                Assert.Equal(0, app.Board.Count);
                Assert.Equal(0, app.BoardKind);
                Assert.Equal(App.Mode.Hidden, app.State);
            });
        }

        [Fact]
        public void WheelStepsOneANotchWithinOneToForty()
        {
            With(app =>
            {
                // From the fresh default, a delta of three notches gives width 5, the same value
                // one plus key gives in the key test.
                app.Wheel(360);
                Assert.Equal(5f, app.Width);
                app.Wheel(-120);
                Assert.Equal(4f, app.Width);
                app.SetWidth(40);
                app.Wheel(120);
                // The width is clamped at 40 at the top and at 1 at the bottom.
                Assert.Equal(40f, app.Width);
                app.SetWidth(1);
                app.Wheel(-120);
                Assert.Equal(1f, app.Width);
            });
        }

        [Fact]
        public void FadingInkGoesAwayAndHidesTheOverlayInLookMode()
        {
            With(app =>
            {
                // A one-second lifetime lets Pump(2) outlast the ink. Once the last fading item
                // goes in Look mode, the overlay hides itself.
                app.Life = 1;
                app.SetFade(true);
                app.Toggle();
                Drag(app, 100, 100, 200, 200);
                app.Toggle();
                Assert.Equal(App.Mode.Look, app.State);
                Pump(2);
                Assert.Equal(0, app.Board.Count);
                Assert.Equal(App.Mode.Hidden, app.State);
            });
        }

        [Fact]
        public void SpotlightDarkensAwayFromTheMouseAndTheWhiteBoardIsWhite()
        {
            With(app =>
            {
                var ov = Field<Overlay>(app, "ov");
                app.Toggle();
                app.Key(Keys.S);
                var area = ov.Area;
                // The pointer is placed at Area's origin plus (600,400), and the snapshot is read
                // at (600,400).
                app.Move(new PointF(area.X + 600, area.Y + 400));
                using (var shot = ov.Snapshot())
                {
                    Assert.True(shot.GetPixel(600, 400).A < 10);
                    // Near the pointer the shade is almost transparent. Away from it the shade is
                    // black at alpha 170.
                    Assert.Equal(Color.FromArgb(170, 0, 0, 0), shot.GetPixel(100, 100));
                }
                app.Key(Keys.W);
                // Board kind 1 paints white even at the spotlight position.
                using (var shot = ov.Snapshot())
                    Assert.Equal(Color.White.ToArgb(), shot.GetPixel(600, 400).ToArgb());
            });
        }

        [Fact]
        public void CtrlSSavesTheScreenWithTheInkAsPng()
        {
            With(app =>
            {
                app.Toggle();
                app.Key(Keys.D1);
                // A width of 8 makes the line thick enough that the saved picture's pixel at
                // (200,300) is exactly the ink colour.
                app.SetWidth(8);
                Drag(app, 100, 300, 300, 300);
                Assert.True(app.Key(Keys.Control | Keys.S));
                var png = Directory.GetFiles(Pictures, "*.png").Single();
                using (var bmp = new Bitmap(png))
                    Assert.Equal(App.COLORS[0].ToArgb(), bmp.GetPixel(200, 300).ToArgb());
            });
        }

        [Fact]
        public void ToolbarButtonsWorkAsTheirKeysAndSyncMarksTheTool()
        {
            With(app =>
            {
                app.Toggle();
                Button(app, b => b.Text == "▭").PerformClick();
                Assert.Equal(Tool.Rect, app.Tool);
                Assert.Equal(ON, Button(app, b => b.Text == "▭").BackColor);
                Assert.NotEqual(ON, Button(app, b => b.Text == "✏").BackColor);
                app.Key(Keys.O);
                Assert.Equal(ON, Button(app, b => b.Text == "◯").BackColor);

                // Colour buttons carry their Color in Tag. The other buttons are found by their
                // glyph text.
                Button(app, b => b.Tag is Color c && c == App.COLORS[4]).PerformClick();
                Assert.Equal(App.COLORS[4], app.Color);
                Button(app, b => b.Text == "太").PerformClick();
                Assert.Equal(8f, app.Width);
                Button(app, b => b.Text == "消").PerformClick();
                Assert.True(app.Fade);
                Button(app, b => b.Text == "白").PerformClick();
                Assert.Equal(1, app.BoardKind);
                Drag(app, 100, 100, 200, 200);
                // The undo button removes the one drawn item. The close button then hides the
                // overlay.
                Button(app, b => b.Text == "↶").PerformClick();
                Assert.Equal(0, app.Board.Count);
                Button(app, b => b.Text == "✕").PerformClick();
                Assert.Equal(App.Mode.Hidden, app.State);
            });
        }

        [Fact]
        public void TrayMenuSetsHotkeyAutostartAndEnds()
        {
            With(app =>
            {
                // Choosing a hotkey rewrites the settings file and the tray tooltip text.
                Menu(app, "ホットキー", "Ctrl + Shift + F9").PerformClick();
                Assert.Contains("hotkey=Ctrl+Shift+F9", File.ReadAllText(ConfPath));
                Assert.Equal("ネコペン（Ctrl+Shift+F9）", Field<NotifyIcon>(app, "tray").Text);

                // The autostart item toggles: the first click adds the Run value and the second
                // click removes it.
                Menu(app, "Windows の起動時に開く").PerformClick();
                using (var k = Registry.CurrentUser.OpenSubKey(RUN)) Assert.NotNull(k.GetValue("SolsavikScreenPen"));
                Menu(app, "Windows の起動時に開く").PerformClick();
                using (var k = Registry.CurrentUser.OpenSubKey(RUN)) Assert.Null(k.GetValue("SolsavikScreenPen"));

                bool ended = false;
                // This handler shows that the quit item really ended the App. With's own flag also
                // turns true, so the finally block skips Quit.
                app.ThreadExit += (s, e) => ended = true;
                Menu(app, "終わる").PerformClick();
                Assert.True(ended);
            });
        }

        [Fact]
        public void DemoShowsSevenInksAndWritesNoSettings()
        {
            With(app =>
            {
                // A demo App starts in Draw with seven items on the board.
                Assert.Equal(App.Mode.Draw, app.State);
                Assert.Equal(7, app.Board.Count);
                Menu(app, "Windows の起動時に開く").PerformClick();   // demo mode leaves the Run key alone
                Assert.False(File.Exists(ConfPath));
                // The Run key may not exist in the test profile, so a null key also counts as no
                // value.
                using (var k = Registry.CurrentUser.OpenSubKey(RUN)) Assert.True(k == null || k.GetValue("SolsavikScreenPen") == null);
            }, demo: true);
        }
    }
}

/*
 * One test for each job in shared/JOBS.md, each through Form1 as Program.Main builds it, then the
 * rules those jobs rest on. Private members are reached by reflection and controls through their
 * own events. Each test runs in a fresh temporary working directory, where MusicEQ.json goes.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace MusicEQ.Tests
{
    /// <summary>
    /// Each test gets its own instance of this class: the constructor makes a fresh working
    /// directory and Dispose closes every window the test opened and removes that directory.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Every field and method reached by name is a non-public instance member. Protected
        /// members such as OnScroll and OnMouseDown also count, because they are non-public.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly string startDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A random name under the temp path, so a MusicEQ.json left by one test is never read by
        /// the next.
        /// </summary>
        readonly string workDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<Form1> forms = new List<Form1>();

        /// <summary>
        /// Runs once, before the first test, so every window is built with the same application
        /// setup that Program.Main applies.
        /// </summary>
        static Form1Tests()
        {
            // The type and its Initialize method are looked up by name and invoked statically,
            // with no instance and no arguments.
            typeof(Form1).Assembly.GetType("MusicEQ.ApplicationConfiguration").GetMethod("Initialize").Invoke(null, null);
        }

        public Form1Tests()
        {
            Directory.CreateDirectory(workDirectory);
            // Everything that writes MusicEQ.json relative to the current directory now writes
            // here.
            Directory.SetCurrentDirectory(workDirectory);
        }

        public void Dispose()
        {
            foreach (var form in forms)
                form.Close();
            // Clearing the variable makes the next capture play silence unless that test sets a
            // file again.
            Environment.SetEnvironmentVariable("LOOPBACK_WAV", null);
            // The working directory is moved back before the delete, so the folder being deleted
            // is no longer in use.
            Directory.SetCurrentDirectory(startDirectory);
            Directory.Delete(workDirectory, true);
        }

        /// <summary>
        /// Builds and shows the window as Program.Main does, so Form1_Load has run.
        /// </summary>
        Form1 Start()
        {
            var form = new Form1();
            // Recorded so Dispose can close the window even when an assertion fails part way
            // through.
            forms.Add(form);
            form.Show();
            // Gives Load and the first paint time to finish before the test inspects the window.
            Pump(50);
            return form;
        }

        /// <summary>
        /// Processes window messages for the given time, in 10 ms steps. Work posted to the UI
        /// thread therefore runs while the test waits, because nothing else runs the message loop.
        /// </summary>
        static void Pump(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// For reference types the returned object is the form's own instance. For example, the
        /// spectrumData array read here keeps showing later updates.
        /// </summary>
        static T Get<T>(Form1 form, string name) => (T)typeof(Form1).GetField(name, Private).GetValue(form);

        /// <summary>
        /// The method is looked up on the runtime type of the target, so it finds protected
        /// handlers on the control classes as well as private ones on Form1.
        /// </summary>
        static object Raise(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, Private).Invoke(target, args);

        static void Scroll(Form1 form, int value)
        {
            var trackBar = Get<TrackBar>(form, "trackBar1");
            // Setting Value alone does not raise Scroll, so OnScroll is invoked directly to act as
            // a user drag.
            trackBar.Value = value;
            Raise(trackBar, "OnScroll", EventArgs.Empty);
        }

        static void Mouse(Control control, string method, int x, int y) =>
            Raise(control, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

        [Fact]
        public void Start_ShowsMinimumBarsLabelsBoostAndGreenAnalyze()
        {
            var form = Start();

            Assert.Equal("Music EQ", form.Text);
            Assert.Equal("Boost : 2.0x", Get<Label>(form, "label1").Text);
            Assert.Equal("Analyze", Get<Button>(form, "btnPlay").Text);
            Assert.Equal(Color.Green, Get<Button>(form, "btnPlay").BackColor);

            var picture = Get<PictureBox>(form, "pictureBox1");
            var image = (Bitmap)picture.Image;
            // With 31 bands, each bar gets an equal slice of the width. For example, 620 pixels
            // gives 20-pixel slices, and the bar middles sit at 10, 30 and so on.
            int barWidth = picture.Width / 31;
            // The bottom 22 pixels are left for labels, and bars grow upward from this row.
            int graphBottom = picture.Height - 22;
            for (int i = 0; i < 31; i++)
            {
                int middle = i * barWidth + barWidth / 2;
                // Even at zero level a bar shows a minimum height: the pixel just above the
                // baseline is lit, while the one three pixels up stays black.
                Assert.NotEqual(Color.Black.ToArgb(), image.GetPixel(middle, graphBottom - 1).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(middle, graphBottom - 3).ToArgb());
                bool label = false;
                // Each slice is scanned from one pixel inside each edge and from two pixels below
                // the graph, so only label text counts.
                for (int x = i * barWidth + 1; x < (i + 1) * barWidth - 1; x++)
                    for (int y = graphBottom + 2; y < picture.Height; y++)
                        label |= image.GetPixel(x, y).ToArgb() != Color.Black.ToArgb();
                Assert.True(label, $"band {i} has no label");
            }
        }

        [Fact]
        public void Analyze_RaisesTheBandOfALoopbackTone_AndStopEndsCapture()
        {
            var wav = Path.Combine(workDirectory, "tone.wav");
            var tone = new SignalGenerator(48000, 2) { Frequency = 1000, Gain = 0.5 };
            WaveFileWriter.CreateWaveFile16(wav, tone.Take(TimeSpan.FromSeconds(1)));
            Environment.SetEnvironmentVariable("LOOPBACK_WAV", wav);
            var form = Start();
            var button = Get<Button>(form, "btnPlay");

            button.PerformClick();
            Pump(1500);

            // The title carries the device name, which comes from the file name, and the capture
            // rate.
            Assert.Equal("MusicEQ - Loopback stand-in (tone.wav) [ 48000Hz ]", form.Text);
            Assert.Equal("Stop", button.Text);
            Assert.Equal(Color.DarkRed, button.BackColor);
            var levels = Get<float[]>(form, "spectrumData");
            // Index 17 is the band that holds 1 kHz. Bands 5 and 29 lie well below and above it,
            // and the tone must be at least ten times stronger there than in either.
            Assert.True(levels[17] > 160, $"1k band at {levels[17]}");
            Assert.True(levels[17] > 10 * levels[5] && levels[17] > 10 * levels[29], string.Join(" ", levels));

            button.PerformClick();
            // A snapshot of the live array; if capture or decay kept running after Stop, the live
            // array would drift away from it during the wait.
            var stopped = (float[])levels.Clone();
            Pump(300);

            Assert.Equal("Analyze", button.Text);
            Assert.Equal(Color.Green, button.BackColor);
            Assert.Equal("MusicEQ", form.Text);
            Assert.Equal(stopped, levels);
        }

        [Fact]
        public void Boost_FollowsTheTrackBar_WithZeroMeaningHalf()
        {
            var form = Start();

            Scroll(form, 7);
            Assert.Equal(7f, Get<float>(form, "userBoost"));
            Assert.Equal("Boost : 7.0x", Get<Label>(form, "label1").Text);

            Scroll(form, 0);
            // A track bar value of 0 maps to a boost of 0.5 rather than zero, while other values
            // are used as they are.
            Assert.Equal(0.5f, Get<float>(form, "userBoost"));
            Assert.Equal("Boost : 0.5x", Get<Label>(form, "label1").Text);
        }

        [Fact]
        public void TopMost_TogglesWithItsCheckMarkInStep()
        {
            var form = Start();
            var item = Get<ToolStripMenuItem>(form, "toolStripMenuItemTopMost");

            item.PerformClick();
            Assert.True(form.TopMost);
            Assert.True(item.Checked);

            item.PerformClick();
            Assert.False(form.TopMost);
            Assert.False(item.Checked);

            // Opening the menu brings the check mark in step with the window.
            form.TopMost = true;
            var opening = new CancelEventArgs();
            // The handler is called with a null sender; only the event arguments matter for these
            // checks.
            Raise(form, "contextMenuStrip1_Opening", null, opening);
            // Outside overlay mode the menu is allowed to open.
            Assert.False(opening.Cancel);
            Assert.True(item.Checked);
        }

        [Fact]
        public void Overlay_HidesTheControlsAndMenu_MovesByDrag_AndEscapeLeavesIt()
        {
            var form = Start();
            var picture = Get<PictureBox>(form, "pictureBox1");
            var handle = Get<Button>(form, "button1");
            int left = form.Left, top = form.Top;

            // Outside overlay mode a drag does not move the window.
            Mouse(picture, "OnMouseDown", 10, 10);
            // This is a 20 by 15 pixel drag, which must not move the window while the window has
            // its normal border.
            Mouse(picture, "OnMouseMove", 30, 25);
            Assert.Equal(left, form.Left);

            Get<ToolStripMenuItem>(form, "toolStripMenuItemOverlayMode").PerformClick();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // With black as the transparency key, black background pixels become see-through in
            // overlay mode.
            Assert.Equal(Color.Black, form.TransparencyKey);
            Assert.True(handle.Visible);
            Assert.False(Get<Button>(form, "btnPlay").Visible || Get<TrackBar>(form, "trackBar1").Visible || Get<Label>(form, "label1").Visible);
            var opening = new CancelEventArgs();
            Raise(form, "contextMenuStrip1_Opening", null, opening);
            // In overlay mode the context menu is refused.
            Assert.True(opening.Cancel);

            Mouse(picture, "OnMouseDown", 10, 10);
            Mouse(picture, "OnMouseMove", 30, 25);
            // In overlay mode the same drag moves the window by the mouse offset: 30 − 10 = 20
            // across and 25 − 10 = 15 down.
            Assert.Equal(left + 20, form.Left);
            Assert.Equal(top + 15, form.Top);

            // Escape leaves overlay mode and restores the border, the normal controls and the
            // menu.
            Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(FormBorderStyle.FixedDialog, form.FormBorderStyle);
            Assert.Equal(Color.Empty, form.TransparencyKey);
            Assert.False(handle.Visible);
            Assert.True(Get<Button>(form, "btnPlay").Visible && Get<TrackBar>(form, "trackBar1").Visible && Get<Label>(form, "label1").Visible);
        }

        [Fact]
        public void OverlayHandle_ClickLeavesOverlay_DragMovesTheWindowAndStays()
        {
            var form = Start();
            var handle = Get<Button>(form, "button1");
            // The assertions below expect the handle to be shown after this key press, and a later
            // click to restore the FixedDialog border.
            Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            int left = form.Left;

            Mouse(handle, "OnMouseDown", 5, 5);
            // The real cursor and the event coordinates both move 20 pixels right. The window
            // should therefore follow by 20, whichever of the two the handle reads.
            Cursor.Position = new Point(Cursor.Position.X + 20, Cursor.Position.Y);
            Mouse(handle, "OnMouseMove", 25, 5);
            Mouse(handle, "OnMouseUp", 25, 5);
            Assert.Equal(left + 20, form.Left);
            // Releasing after a drag does not count as a click, so the handle stays shown.
            Assert.True(handle.Visible);

            Mouse(handle, "OnMouseDown", 5, 5);
            // A press and release at the same point counts as a click, which ends overlay mode.
            Mouse(handle, "OnMouseUp", 5, 5);
            Assert.False(handle.Visible);
            Assert.Equal(FormBorderStyle.FixedDialog, form.FormBorderStyle);
        }

        [Fact]
        public void VersionAndExit_AreAppendedToTheMenu_AndExitClosesTheWindow()
        {
            var form = Start();
            var items = Get<ContextMenuStrip>(form, "contextMenuStrip1").Items;

            // Six items are expected: two ahead of the first separator, then the version submenu,
            // a second separator and the exit item.
            Assert.Equal(6, items.Count);
            Assert.IsType<ToolStripSeparator>(items[2]);
            Assert.Equal("バージョン", items[3].Text);
            var version = ((ToolStripMenuItem)items[3]).DropDownItems[0];
            Assert.Equal("1001.10", version.Text);
            // The version entry is shown only for reading and cannot be clicked.
            Assert.False(version.Enabled);
            Assert.IsType<ToolStripSeparator>(items[4]);
            Assert.Equal("終了", items[5].Text);

            items[5].PerformClick();
            Assert.True(form.IsDisposed);
            // Exiting writes the settings file, which lands in the test's working directory.
            Assert.True(File.Exists("MusicEQ.json"));
        }

        [Fact]
        public void Settings_AreSavedOnClose_AndRestoredAtTheNextStart()
        {
            var form = Start();
            form.Left = 150;
            form.Top = 120;
            Get<ToolStripMenuItem>(form, "toolStripMenuItemTopMost").PerformClick();
            Scroll(form, 7);
            // Starting analysis before closing is what makes AnalyzeFlg true in the saved file.
            // With no file set, the capture plays silence.
            Get<Button>(form, "btnPlay").PerformClick();
            Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            form.Close();

            var saved = JsonDocument.Parse(File.ReadAllText("MusicEQ.json")).RootElement;
            Assert.Equal(150, saved.GetProperty("WindowX").GetInt32());
            Assert.Equal(120, saved.GetProperty("WindowY").GetInt32());
            // The saved size is the window's own fixed size, which the test does not change.
            Assert.Equal(822, saved.GetProperty("WindowWidth").GetInt32());
            Assert.Equal(223, saved.GetProperty("WindowHeight").GetInt32());
            Assert.True(saved.GetProperty("TopMost").GetBoolean());
            Assert.True(saved.GetProperty("OverlayMode").GetBoolean());
            Assert.Equal(7, saved.GetProperty("BoostValue").GetInt32());
            Assert.True(saved.GetProperty("AnalyzeFlg").GetBoolean());

            form = Start();
            Assert.Equal(150, form.Left);
            Assert.Equal(120, form.Top);
            Assert.True(form.TopMost);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal("Boost : 7.0x", Get<Label>(form, "label1").Text);
            Assert.Equal(7f, Get<float>(form, "userBoost"));
            // The saved flag restarts analysis at once, so the button already offers Stop.
            Assert.Equal("Stop", Get<Button>(form, "btnPlay").Text);
        }

        [Fact]
        public void Settings_ClampTheSavedBoost_AndZeroMeansHalf()
        {
            File.WriteAllText("MusicEQ.json", "{\"BoostValue\": 99}");
            var form = Start();
            // An out-of-range saved boost is clamped to the track bar's range: 99 becomes 13, and
            // −4 becomes 0.
            Assert.Equal(13, Get<TrackBar>(form, "trackBar1").Value);
            Assert.Equal(13f, Get<float>(form, "userBoost"));

            File.WriteAllText("MusicEQ.json", "{\"BoostValue\": -4}");
            form = Start();
            Assert.Equal(0, Get<TrackBar>(form, "trackBar1").Value);
            Assert.Equal("Boost : 0.5x", Get<Label>(form, "label1").Text);
        }

        [Fact]
        public void Settings_CorruptFileLeavesTheDefaults()
        {
            // The JSON is cut off mid-property, so parsing fails. Every setting, including the
            // ones before the failure, keeps its default.
            File.WriteAllText("MusicEQ.json", "{ \"WindowX\": ");
            var form = Start();

            Assert.Equal(new Point(100, 100), form.Location);
            Assert.False(form.TopMost);
            Assert.Equal(FormBorderStyle.FixedDialog, form.FormBorderStyle);
            Assert.Equal("Boost : 2.0x", Get<Label>(form, "label1").Text);
            Assert.Equal("Analyze", Get<Button>(form, "btnPlay").Text);
            Assert.Equal("Music EQ", form.Text);
        }

        [Fact]
        public void Capture_FoldsStereoFramesToMono_AndTransformsEachFullWindow()
        {
            var form = Start();
            // The fed samples are built at 48000 Hz, so the band mapping is given that rate
            // directly, since no capture has run to supply one.
            typeof(Form1).GetField("sampleRate", Private).SetValue(form, 48000);
            // Opposite channels cancel once folded, and a trailing partial frame is skipped.
            var buffer = new byte[8192 * 8 + 4];
            for (int n = 0; n < 8192; n++)
            {
                float left = (float)Math.Sin(2 * Math.PI * 1000 * n / 48000);
                // The right channel is the negated left channel, so folding each frame to mono
                // gives zero.
                Buffer.BlockCopy(new[] { left, -left }, 0, buffer, n * 8, 8);
            }

            Raise(form, "Capture_DataAvailable", null, new WaveInEventArgs(buffer, buffer.Length));

            // A full 8192-sample window is transformed and then the window moves on by 1024
            // samples, which leaves 8192 − 1024 = 7168 samples held.
            Assert.Equal(8192 - 1024, Get<int>(form, "fftPos"));
            // The folded signal is zero, so every band reads exactly zero.
            Assert.All(Get<float[]>(form, "spectrumData"), level => Assert.Equal(0f, level));

            // A steady tone reads the same in the first window and in each later one, which is
            // built partly from shifted samples.
            form = Start();
            typeof(Form1).GetField("sampleRate", Private).SetValue(form, 48000);
            var levels = Get<float[]>(form, "spectrumData");
            // Kept across Feed calls, so the sine continues without a phase jump from one block to
            // the next.
            int sample = 0;
            void Feed(int count)
            {
                var tone = new byte[count * 8];
                for (int n = 0; n < count; n++, sample++)
                {
                    float value = 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * sample / 48000);
                    Buffer.BlockCopy(new[] { value, value }, 0, tone, n * 8, 8);
                }
                Raise(form, "Capture_DataAvailable", null, new WaveInEventArgs(tone, tone.Length));
            }
            Feed(8192);
            float first = levels[17];
            for (int window = 0; window < 8; window++)
            {
                // Clearing first shows that each 1024-frame block triggers a fresh transform that
                // writes band 17 again.
                Array.Clear(levels, 0, levels.Length);
                Feed(1024);
                // Every shifted window must read within ±1 of the first. A steady tone gives the
                // same level whatever the window's position.
                Assert.InRange(levels[17], first - 1, first + 1);
            }
        }

        [Fact]
        public void Bands_RiseAtOnceAndFallGraduallyToZero()
        {
            var form = Start();
            typeof(Form1).GetField("sampleRate", Private).SetValue(form, 48000);
            var levels = Get<float[]>(form, "spectrumData");
            var tone = new NAudio.Dsp.Complex[8192];
            tone[171].X = 0.01f; // 171 * 48000 / 8192 is about 1002 Hz, in the 1k band
            var silence = new NAudio.Dsp.Complex[8192];

            Raise(form, "ProcessFFT", (object)tone);
            float peak = levels[17];
            Assert.True(peak > 10, $"1k band at {peak}");
            // The bin just below 1 kHz lands only in band 17, so the neighbouring band 16 stays at
            // zero.
            Assert.Equal(0f, levels[16]);

            Raise(form, "ProcessFFT", (object)silence);
            // One silent frame scales the level by 0.9 and then subtracts 1.5. For example, a peak
            // of 20 falls to 16.5.
            Assert.Equal(peak * 0.9f - 1.5f, levels[17], 3);

            Raise(form, "ProcessFFT", (object)tone);
            // A louder input replaces the decayed level straight away, with no rise time.
            Assert.Equal(peak, levels[17]);

            // The decay step reaches zero well within 100 frames. The loop stops early once the
            // level is zero.
            for (int frame = 0; frame < 100 && levels[17] > 0; frame++)
                Raise(form, "ProcessFFT", (object)silence);
            // The level settles at exactly zero and never goes below it.
            Assert.Equal(0f, levels[17]);
        }
    }
}

/*
 * Captures whatever the default playback device is playing, folds it to mono and turns it into 31
 * band levels drawn as gradient bars. Audio arrives on the capture thread in
 * Capture_DataAvailable, which feeds AddSample. Each full 8192-sample window is transformed and
 * reduced by ProcessFFT into spectrumData, and DrawSpectrum is then queued onto the UI thread to
 * paint that shared array. The closing flag stops both the capture callback and queued redraws
 * once shutdown starts. Window mode, top-most state, boost and whether analysis was running are
 * saved to JSON on close and restored in the constructor, which may start capture before the form
 * is shown.
 */
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace MusicEQ
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shown with PROGRAM_REV as a disabled version entry in the context menu, as 1001.10.
        /// </summary>
        const int PROGRAM_VER = 1001;
        const int PROGRAM_REV = 10;
        /// <summary>
        /// A relative path, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        const string SettingsFile = "MusicEQ.json";

        WasapiLoopbackCapture capture;
        MMDevice device;

        /// <summary>
        /// Samples per transform window. At 48000 Hz each bin is 48000 / 8192, about 5.86 Hz wide,
        /// which is what gives the lowest bands any bins at all.
        /// </summary>
        const int FftSize = 8192;
        const int FftBits = 13; // FftSize = 2^FftBits
        /// <summary>
        /// New samples between transforms: after each FFT the newest 7168 samples are kept, so at
        /// 48000 Hz a fresh spectrum comes about 47 times per second.
        /// </summary>
        const int OverlapSize = 1024;

        /// <summary>
        /// Bar height in pixels per band, written by ProcessFFT on the capture thread and read by
        /// DrawSpectrum on the UI thread.
        /// </summary>
        readonly float[] spectrumData = new float[31];
        /// <summary>
        /// Text under each bar; it must keep the same length and order as eqFreqs and spectrumData.
        /// </summary>
        readonly string[] freqLabels = {
            "20","25","31","40","50","63","80","100","125","160",
            "200","250","315","400","500","630","800","1k","1.2","1.6",
            "2k","2.5","3.1","4k","5k","6.3","8k","10k","12k","16k","20k"
        };
        /// <summary>
        /// Band centres in Hz. Each band collects the bins from 0.8 to 1.25 times its centre.
        /// </summary>
        readonly float[] eqFreqs = {
            20f, 25f, 31.5f, 40f, 50f, 63f, 80f, 100f, 125f, 160f,
            200f, 250f, 315f, 400f, 500f, 630f, 800f, 1000f, 1250f, 1600f,
            2000f, 2500f, 3150f, 4000f, 5000f, 6300f, 8000f, 10000f, 12500f, 16000f, 20000f
        };

        /// <summary>
        /// Rolling window of raw samples; fftPos is the next slot to fill.
        /// </summary>
        readonly Complex[] fftBuffer = new Complex[FftSize];
        int fftPos = 0;
        int sampleRate = 0;

        Bitmap spectrumBitmap;
        /// <summary>
        /// Multiplier taken from the track bar, where a track bar value of 0 is stored as 0.5.
        /// </summary>
        float userBoost = 2f;
        Point dragStart;

        bool dragging = false;
        bool moved = false;

        /// <summary>
        /// Fixed size that is also written to the settings file, whatever the window's current
        /// size.
        /// </summary>
        int WindowSizeW = 800 + 22;
        int WindowSizeH = 200 + 23;

        bool AnalyzeMode;
        bool overlayMode;
        bool TopMostMode;
        /// <summary>
        /// Set once shutdown starts, and checked by the capture callback and the queued redraw so
        /// neither touches the form after teardown.
        /// </summary>
        bool closing;

        public Form1() 
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.TopMostMode = false;
            this.KeyPreview = true;
            this.KeyDown += Form1_KeyDown;

            this.MouseDown += Form1_MouseDown;
            this.MouseMove += Form1_MouseMove;

            pictureBox1.MouseDown += Form1_MouseDown;
            pictureBox1.MouseMove += Form1_MouseMove;
            button1.Visible = false;
            pictureBox1.ContextMenuStrip = contextMenuStrip1;
            this.ContextMenuStrip = contextMenuStrip1;

            // Defaults for when no settings file exists; LoadSettings runs afterwards, so saved
            // values override them.
            this.StartPosition = FormStartPosition.Manual;
            this.Left = 100;
            this.Top = 100;
            this.Width = WindowSizeW;
            this.Height = WindowSizeH;
            LoadSettings();

            // Paints minimum-height bars and labels, so the window is not blank before any audio
            // arrives.
            DrawSpectrum();
        }

        private void btnPlay_Click(object sender, EventArgs e)
        {
            AnalyzeOnOff();
        }

        private void AnalyzeOnOff()
        {
            // Any previous capture is stopped and released in both branches, so turning analysis
            // off ends capture and turning it on always builds a fresh one.
            capture?.StopRecording();
            capture?.Dispose();

            device?.Dispose();
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            if (!AnalyzeMode)
            {
                AnalyzeMode = true;
                btnPlay.Text = "Stop";
                btnPlay.BackColor = Color.DarkRed;
                capture = new WasapiLoopbackCapture();
                capture.DataAvailable += Capture_DataAvailable;
                // The capture format sets the rate that ProcessFFT uses to map each bin index to a
                // frequency.
                sampleRate = capture.WaveFormat.SampleRate;
                this.Text = $"MusicEQ - {device.FriendlyName} [ {sampleRate}Hz ]";

                capture.StartRecording();
            }
            else
            {
                AnalyzeMode = false;
                btnPlay.Text = "Analyze";
                btnPlay.BackColor = Color.Green;
                this.Text = "MusicEQ";
            }
        }

        private void Capture_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (closing)
                return;

            // Samples are read as 32-bit floats, and with more than two channels only the first
            // two are averaged. For example, stereo frames are 8 bytes, so a 3528-byte buffer
            // gives 441 mono samples.
            int channels = capture?.WaveFormat.Channels ?? 2;
            int bytesPerSample = 4; // float
            int frameSize = channels * bytesPerSample;

            // The bound stops at the last complete frame, so a trailing partial frame is skipped.
            for (int index = 0; index <= e.BytesRecorded - frameSize; index += frameSize)
            {
                float mono;

                if (channels == 1)
                {
                    mono = BitConverter.ToSingle(e.Buffer, index);
                }
                else
                {
                    float left  = BitConverter.ToSingle(e.Buffer, index);
                    float right = BitConverter.ToSingle(e.Buffer, index + bytesPerSample);

                    mono = (left + right) * 0.5f;
                }

                AddSample(mono);
            }
        }

        private void AddSample(float value)
        {
            fftBuffer[fftPos].X = value;
            fftBuffer[fftPos].Y = 0;
            fftPos++;

            if (fftPos >= FftSize)
            {
                // The transform works in place, so it runs on a copy, and the rolling buffer keeps
                // its raw samples for the overlap shift. The Hamming weight goes on the copy, by
                // each sample's place in the window.
                Complex[] copy = new Complex[FftSize];
                fftBuffer.CopyTo(copy, 0);
                for (int n = 0; n < FftSize; n++)
                    copy[n].X *= (float)FastFourierTransform.HammingWindow(n, FftSize);

                FastFourierTransform.FFT(true, FftBits, copy);
                ProcessFFT(copy);
                // The handle check skips redraws while capture started from the constructor runs
                // before the window exists.
                if (!closing && IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (closing || IsDisposed) return;
                        if (pictureBox1.Width <= 0 || pictureBox1.Height <= 0) return;
                        DrawSpectrum();
                    }));
                }

                // Drops the oldest 1024 samples and slides the rest to the front. Writing resumes
                // at 7168, so the next transform fires after 1024 more samples.
                Array.Copy(fftBuffer, OverlapSize, fftBuffer, 0, FftSize - OverlapSize);
                fftPos = FftSize - OverlapSize;
            }
        }

        private void ProcessFFT(Complex[] fftResult)
        {
            // For each band the mean power of its bins becomes an RMS value. At 48000 Hz the 20 Hz
            // band spans 16 to 25 Hz and picks bins 3 and 4, at about 17.6 and 23.4 Hz.
            for (int i = 0; i < eqFreqs.Length; i++)
            {
                float center = eqFreqs[i];
                float low = center * 0.8f;
                float high = center * 1.25f;
                float power = 0;
                int count = 0;

                // Only the first half of the bins is used, covering 0 up to half the sample rate.
                for (int n = 0; n < fftResult.Length / 2; n++)
                {
                    float freq = n * sampleRate / (float)FftSize;
                    if (freq < low || freq >= high) continue;

                    float re = fftResult[n].X;
                    float im = fftResult[n].Y;
                    float mag = (float)Math.Sqrt(re * re + im * im);

                    power += mag * mag;
                    count++;
                }

                // A band with no bins in range keeps its previous value.
                if (count > 0)
                {
                    float rms = (float)Math.Sqrt(power / count);
                    float scale = 2f;
                    float value = rms * 12000f * scale * userBoost;
                    // Bars jump up at once but fall gradually: 100 becomes 100 × 0.9 − 1.5 = 88.5
                    // on the next frame, and anything under 3 snaps to zero.
                    if (value > spectrumData[i])
                        spectrumData[i] = value;
                    else
                    {
                        spectrumData[i] *= 0.9f;
                        spectrumData[i] -= 1.5f;
                        if (spectrumData[i] < 3f)
                            spectrumData[i] = 0f;
                    }
                }
            }
        }

        private void DrawSpectrum()
        {
            // Skips painting when the picture box has no area.
            if (pictureBox1.Width <= 0 || pictureBox1.Height <= 0) return;

            // The bitmap is reused across frames and rebuilt only when the picture box size
            // changes.
            if (spectrumBitmap == null || spectrumBitmap.Width != pictureBox1.Width || spectrumBitmap.Height != pictureBox1.Height)
            {
                spectrumBitmap?.Dispose();
                spectrumBitmap = new Bitmap(pictureBox1.Width, pictureBox1.Height);
            }

            using (Graphics g = Graphics.FromImage(spectrumBitmap))
            {
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.Clear(Color.Black);

                int count = spectrumData.Length;
                // With the designer width of 806, each band gets 26 pixels, drawn as a 22-pixel
                // bar inset 2 pixels on each side, with its label centred 13 pixels in.
                int barWidth = pictureBox1.Width / count;
                int labelHeight = 22;
                // The bottom 22 pixels are kept for labels, so at 182 pixels high the bars can
                // reach 160.
                int graphBottom = pictureBox1.Height - labelHeight;

                for (int i = 0; i < count; i++)
                {
                    // Bars are at least 2 pixels so silent bands still show, and are capped so
                    // they never cover the labels.
                    int height = Math.Max(2, (int)spectrumData[i]);
                    if (height > graphBottom)
                        height = graphBottom;
                    Rectangle rect = new Rectangle(
                        i * barWidth + 2,
                        graphBottom - height,
                        barWidth - 4,
                        height
                    );

                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        using (LinearGradientBrush brush = new LinearGradientBrush(
                            rect,
                            Color.Red,
                            Color.Lime,
                            LinearGradientMode.Vertical
                        ))
                        {
                            // Red at the top, yellow 40 percent down and green at the bottom,
                            // stretched over each bar's own height.
                            ColorBlend blend = new ColorBlend
                            {
                                Colors = new Color[]
                            {
                                Color.Red,
                                Color.Yellow,
                                Color.Lime
                            },
                                Positions = new float[]
                            {
                                0f,
                                0.4f,
                                1f
                            }
                            };

                            brush.InterpolationColors = blend;
                            g.FillRectangle(brush, rect);
                        }
                    }

                    // ラベル
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center })
                    {
                        g.DrawString(
                            freqLabels[i],
                            this.Font,
                            Brushes.White,
                            i * barWidth + barWidth / 2,
                            graphBottom + 2,
                            sf
                        );
                    }
                }

                // Reassigning the same bitmap makes the picture box repaint it.
                pictureBox1.Image = spectrumBitmap;
            }
        }

        /// <summary>
        /// Runs the shutdown steps once; a repeated call only passes through to the base class.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (closing)
            {
                base.OnFormClosing(e);
                return;
            }
            closing = true;

            // Settings are saved before capture stops, so AnalyzeFlg records whether analysis was
            // running at close.
            SaveSettings();
            capture?.StopRecording();
            capture?.Dispose();
            capture = null;
            spectrumBitmap?.Dispose();
            spectrumBitmap = null;

            base.OnFormClosing(e);
        }

        #region イベント処理
        //--------------------------------------------------
        // プライベートメソッド
        //--------------------------------------------------

        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview lets the form see Escape even when a child control has focus.
            if (e.KeyCode == Keys.Escape)
            {
                SetOverlayMode(!overlayMode);
            }
        }
        
        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            userBoost = trackBar1.Value;
            // The track bar runs from 0 to 13, and 0 is mapped to 0.5 so the lowest setting still
            // draws bars.
            if (userBoost == 0) userBoost = 0.5f;
            label1.Text = $"Boost : {userBoost:0.0}x";
        }

        /// <summary>
        /// Runs after the constructor, so the track bar and label show the boost restored by
        /// LoadSettings, with 0.5 truncating to position 0. It then appends a separator, a disabled
        /// version entry, another separator and an exit entry below the designer's two menu items.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // メニューにバージョンリスト追加
            trackBar1.Value = (int)userBoost;
            label1.Text = $"Boost : {userBoost:0.0}x";

            // 補足情報として、バージョン情報を追加しておく
            var versionMenuItem = new ToolStripMenuItem("バージョン");
            var versionDetailMenuItem = new ToolStripMenuItem(string.Format("{0}.{1}", PROGRAM_VER, PROGRAM_REV));
            versionDetailMenuItem.Enabled = false;
            versionMenuItem.DropDownItems.Add(versionDetailMenuItem);

            // 終了メニューの作成
            var exitMenuItem = new ToolStripMenuItem("終了");
            exitMenuItem.Click += ExitMenu_Click;

            // 終了メニューとバージョンメニューの間にセパレーターを挿入
            contextMenuStrip1.Items.Add(new ToolStripSeparator());
            contextMenuStrip1.Items.Add(versionMenuItem);
            contextMenuStrip1.Items.Add(new ToolStripSeparator());
            contextMenuStrip1.Items.Add(exitMenuItem);

        }

        private void ExitMenu_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) dragStart = e.Location;
        }

        /// <summary>
        /// dragStart holds client coordinates. Moving the window shifts client coordinates with it,
        /// so adding the offset on each move keeps the grabbed point under the cursor.
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if (overlayMode && e.Button == MouseButtons.Left)
            {
                this.Left += e.X - dragStart.X;
                this.Top += e.Y - dragStart.Y;
            }
        }

        /// <summary>
        /// button1 is the small handle that shows only in overlay mode: a drag moves the window,
        /// and a click without movement leaves overlay mode.
        /// </summary>
        private void button1_MouseDown(object sender, MouseEventArgs e)
        {
            if (!overlayMode) return;

            dragging = true;
            moved = false;

            // マウス座標元（絶対座標）
            dragStart = Cursor.Position;
        }

        private void button1_MouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;

            Point now = Cursor.Position;

            int dx = now.X - dragStart.X;
            int dy = now.Y - dragStart.Y;

            // 軽い遊び（μクリック防止）
            if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3)
            {
                moved = true;
                this.Left += dx;
                this.Top += dy;

                // Later moves are measured from the last applied position, so the window trails
                // the cursor by at most 3 pixels.
                dragStart = now;
            }
        }

        private void button1_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;

            if (!moved)
            {
                // クリック扱いにして解除
                SetOverlayMode(false);
            }
        }

        /// <summary>
        /// Both branches reapply TopMostMode, and the controls that overlay mode hides are shown
        /// again on the way out.
        /// </summary>
        private void SetOverlayMode(bool enable)
        {
            overlayMode = enable;

            if (enable)
            {
                FormBorderStyle = FormBorderStyle.None;
                BackColor = Color.Black;
                // Black becomes see-through, so the black bitmap and form background vanish and
                // only the bars, labels and handle stay visible.
                TransparencyKey = Color.Black;
                TopMost = TopMostMode;

                button1.Visible = true;

                // 各コントロールの非表示
                btnPlay.Visible = false;
                trackBar1.Visible = false;
                label1.Visible = false;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.FixedDialog;
                TransparencyKey = Color.Empty;
                BackColor = SystemColors.Control;
                TopMost = TopMostMode;

                button1.Visible = false;

                // 各コントロールの表示
                btnPlay.Visible = true;
                trackBar1.Visible = true;
                label1.Visible = true;
            }
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // 透過モード中はメニューを開かない
            if (overlayMode)
            {
                e.Cancel = true;
                return;
            }
            // Syncs the check mark with the window's actual state before the menu shows.
            toolStripMenuItemTopMost.Checked = this.TopMost;
        }

        private void toolStripMenuItemTopMost_Click(object sender, EventArgs e)
        {
            this.TopMost = !this.TopMost;
            // TopMostMode remembers the choice so that SetOverlayMode can reapply it.
            TopMostMode = this.TopMost;
            toolStripMenuItemTopMost.Checked = this.TopMost;
        }

        private void toolStripMenuItemOverlayMode_Click(object sender, EventArgs e)
        {
            SetOverlayMode(true);
        }

        /// <summary>
        /// The size written is always the fixed 822 by 223. Any write error is swallowed, so a
        /// failed save loses only the settings.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var settings = new AppSettings
                {
                    WindowX = this.Left,
                    WindowY = this.Top,
                    WindowWidth = WindowSizeW,
                    WindowHeight = WindowSizeH,
                    TopMost = this.TopMost,
                    OverlayMode = this.overlayMode,
                    BoostValue = this.trackBar1.Value,
                    AnalyzeFlg = AnalyzeMode
                };

                var json = JsonSerializer.Serialize(
                    settings,
                    new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(SettingsFile, json);
            }
            catch
            {
                // 保存失敗は無視
            }
        }
        /// <summary>
        /// Called from the constructor. A read or parse error leaves the defaults, but values
        /// already applied before the error stay.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsFile))
                    return;

                var json = File.ReadAllText(SettingsFile);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);

                if (settings == null)
                    return;

                // ウインドウ状態
                this.Left = settings.WindowX;
                this.Top = settings.WindowY;
                this.Width = settings.WindowWidth; 
                this.Height = settings.WindowHeight;

                // 表示モード
                this.TopMost = settings.TopMost;
                this.TopMostMode = settings.TopMost;

                // overlay状態復元（見た目も一緒に）
                this.overlayMode = settings.OverlayMode;
                // Also applied when false, which restores the normal border and controls.
                SetOverlayMode(overlayMode);

                // 感度
                trackBar1.Value = Math.Min(Math.Max(
                    settings.BoostValue,
                    trackBar1.Minimum),
                    trackBar1.Maximum
                );
                // The boost follows the clamped track bar value, so a saved value outside 0 to 13
                // is limited, and 0 again maps to 0.5.
                userBoost = trackBar1.Value;
                if (userBoost == 0) userBoost = 0.5f;

                // Set to the opposite of the saved flag because AnalyzeOnOff flips it, so analysis
                // ends up running only if it was running at close.
                AnalyzeMode = !settings.AnalyzeFlg;
                AnalyzeOnOff();
            }
            catch
            {
                // 読み込み失敗は無視（初回・破損対策）
            }
        }
        /// <summary>
        /// Shape of the JSON settings file; its property names become the JSON keys.
        /// </summary>
        public class AppSettings
        {
            public int WindowX { get; set; }
            public int WindowY { get; set; }

            public int WindowWidth { get; set; }
            public int WindowHeight { get; set; }

            public bool TopMost { get; set; }
            public bool OverlayMode { get; set; }

            public int BoostValue { get; set; }

            public bool AnalyzeFlg { get; set; }
        }
        #endregion
    }

}

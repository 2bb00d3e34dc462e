namespace MusicEQ
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            btnPlay = new Button();
            pictureBox1 = new PictureBox();
            trackBar1 = new TrackBar();
            label1 = new Label();
            button1 = new Button();
            contextMenuStrip1 = new ContextMenuStrip(components);
            toolStripMenuItemTopMost = new ToolStripMenuItem();
            toolStripMenuItemOverlayMode = new ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)trackBar1).BeginInit();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // btnPlay
            // 
            btnPlay.BackColor = Color.Green;
            btnPlay.ForeColor = SystemColors.ButtonFace;
            btnPlay.Location = new Point(735, 11);
            btnPlay.Margin = new Padding(3, 2, 3, 2);
            btnPlay.Name = "btnPlay";
            btnPlay.Size = new Size(61, 34);
            btnPlay.TabIndex = 0;
            btnPlay.Text = "Analyze";
            btnPlay.UseVisualStyleBackColor = false;
            btnPlay.Click += btnPlay_Click;
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = Color.Black;
            pictureBox1.Dock = DockStyle.Fill;
            pictureBox1.Location = new Point(0, 0);
            pictureBox1.Margin = new Padding(3, 2, 3, 2);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(806, 182);
            pictureBox1.TabIndex = 1;
            pictureBox1.TabStop = false;
            // 
            // trackBar1
            // 
            trackBar1.BackColor = Color.Black;
            trackBar1.Location = new Point(608, 6);
            trackBar1.Margin = new Padding(3, 2, 3, 2);
            trackBar1.Maximum = 13;
            trackBar1.Name = "trackBar1";
            trackBar1.Size = new Size(122, 50);
            trackBar1.TabIndex = 3;
            trackBar1.Value = 2;
            trackBar1.Scroll += trackBar1_Scroll;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.Black;
            label1.ForeColor = Color.White;
            label1.Location = new Point(631, 33);
            label1.Name = "label1";
            label1.Size = new Size(48, 17);
            label1.TabIndex = 4;
            label1.Text = "Boost :";
            // 
            // button1
            // 
            button1.BackColor = Color.FromArgb(255, 128, 255);
            button1.Location = new Point(782, 137);
            button1.Margin = new Padding(3, 2, 3, 2);
            button1.Name = "button1";
            button1.Size = new Size(23, 12);
            button1.TabIndex = 5;
            button1.UseVisualStyleBackColor = false;
            button1.MouseDown += button1_MouseDown;
            button1.MouseMove += button1_MouseMove;
            button1.MouseUp += button1_MouseUp;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.ImageScalingSize = new Size(18, 18);
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { toolStripMenuItemTopMost, toolStripMenuItemOverlayMode });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(193, 72);
            contextMenuStrip1.Opening += contextMenuStrip1_Opening;
            // 
            // toolStripMenuItemTopMost
            // 
            toolStripMenuItemTopMost.Name = "toolStripMenuItemTopMost";
            toolStripMenuItemTopMost.Size = new Size(192, 22);
            toolStripMenuItemTopMost.Text = "最前面";
            toolStripMenuItemTopMost.Click += toolStripMenuItemTopMost_Click;
            // 
            // toolStripMenuItemOverlayMode
            // 
            toolStripMenuItemOverlayMode.Name = "toolStripMenuItemOverlayMode";
            toolStripMenuItemOverlayMode.Size = new Size(192, 22);
            toolStripMenuItemOverlayMode.Text = "透過モード";
            toolStripMenuItemOverlayMode.Click += toolStripMenuItemOverlayMode_Click;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(806, 182);
            Controls.Add(button1);
            Controls.Add(label1);
            Controls.Add(trackBar1);
            Controls.Add(btnPlay);
            Controls.Add(pictureBox1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 2, 3, 2);
            MaximizeBox = false;
            Name = "Form1";
            Text = "Music EQ";
            Load += Form1_Load;
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize)trackBar1).EndInit();
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Button btnPlay;
        private Button button1;
        private PictureBox pictureBox1;
        private TrackBar trackBar1;
        private Label label1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem toolStripMenuItemTopMost;
        private ToolStripMenuItem toolStripMenuItemOverlayMode;
    }
}

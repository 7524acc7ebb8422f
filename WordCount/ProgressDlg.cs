/*
 * Shows counting progress with a Stop button. The Progressor passes each reported string through
 * OnReport to the second label, while the caller sets the bar, the first label and the file name
 * directly. Stop only raises the Progressor's NeedStop flag and switches to a marquee "stopping"
 * state, so the counting code has to poll that flag. Closing the form resets the button, the bar
 * style and the flag, so the same instance can run again.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using WordCount.Tools;

namespace WordCount
{
    public class ProgressDlg : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label progText1;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.Label progText2;

        private System.ComponentModel.IContainer components;

        public Progressor<string> progressor;

        private System.Action<string> handler;
        private System.Windows.Forms.Label filename;
        public ProgressDlg()
        {
            // OnReport writes into progText2, which exists only after InitializeComponent, so
            // nothing should report before the constructor finishes.
            progressor = new Progressor<string>(new Action<string>(OnReport));

            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected void OnReport(string value)
        {
            ProgressText2 = value;
        }

        public int ProgressValue
        {
            get { return progressBar.Value; }
            set
            {
                // ProgressBar.Value throws outside Minimum..Maximum, so set progressMaxValue
                // before assigning values near the top.
                progressBar.Value = value;
            }
        }

        public string ProgressText1
        {
            get { return progText1.Text; }
            set
            {
                progText1.Text = value;
            }
        }
        public string ProgressText2
        {
            get { return progText2.Text; }
            set
            {
                progText2.Text = value;
            }
        }
        public int progressMaxValue
        {
            get { return progressBar.Maximum; }
            set
            {
                progressBar.Maximum = value;
            }
        }
        /// <summary>
        /// Reads and writes the flag on the shared Progressor, so this dialog and anyone holding
        /// progressor see the same value.
        /// </summary>
        public bool needStop
        {
            get { return progressor.NeedStop; }
            set
            {
                progressor.NeedStop = value;
            }
        }
        public string FileName
        {
            get { return filename.Text; }
            set
            {
                filename.Text = value;
            }
        }
        private void ProgressDlg_Load(object sender, EventArgs e)
        {

        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            progressor.NeedStop = true;
            // The marquee shows activity with no position while the stop is pending. Disabling the
            // button keeps the stop request to a single press.
            progressBar.Style = ProgressBarStyle.Marquee;
            stopButton.Enabled = false;
            stopButton.Text = progText1.Text = "正在停止...";
        }

        private void progressBar2_Click(object sender, EventArgs e)
        {

        }

        private void filename_Click(object sender, EventArgs e)
        {

        }

        private void ProgressDlg_FormClosed(object sender, FormClosedEventArgs e)
        {
            progressBar.Style = ProgressBarStyle.Continuous;
            stopButton.Enabled = true;
            stopButton.Text = progText1.Text = "停止";
            // Clearing the flag lets a reused dialog start the next run without stopping at once.
            needStop = false;
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressDlg));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.progText1 = new System.Windows.Forms.Label();
            this.stopButton = new System.Windows.Forms.Button();
            this.progText2 = new System.Windows.Forms.Label();
            this.filename = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(64, 51);
            this.progressBar.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(264, 8);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 0;
            // 
            // progText1
            // 
            this.progText1.Location = new System.Drawing.Point(67, 14);
            this.progText1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.progText1.Name = "progText1";
            this.progText1.Size = new System.Drawing.Size(100, 16);
            this.progText1.TabIndex = 1;
            // 
            // stopButton
            // 
            this.stopButton.Location = new System.Drawing.Point(174, 64);
            this.stopButton.Margin = new System.Windows.Forms.Padding(2);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(56, 31);
            this.stopButton.TabIndex = 2;
            this.stopButton.Text = "停止";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // progText2
            // 
            this.progText2.Location = new System.Drawing.Point(67, 33);
            this.progText2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.progText2.Name = "progText2";
            this.progText2.Size = new System.Drawing.Size(262, 16);
            this.progText2.TabIndex = 4;
            // 
            // filename
            // 
            this.filename.Location = new System.Drawing.Point(172, 14);
            this.filename.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.filename.Name = "filename";
            this.filename.Size = new System.Drawing.Size(157, 16);
            this.filename.TabIndex = 5;
            this.filename.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.filename.Click += new System.EventHandler(this.filename_Click);
            // 
            // ProgressDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(394, 106);
            this.ControlBox = false;
            this.Controls.Add(this.filename);
            this.Controls.Add(this.progText2);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.progText1);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "ProgressDlg";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "统计中...";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ProgressDlg_FormClosed);
            this.Load += new System.EventHandler(this.ProgressDlg_Load);
            this.ResumeLayout(false);
        }
    }
}

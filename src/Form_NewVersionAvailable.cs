/*
 * Shows a borderless, topmost window with the product name, version and changelog, and on Download
 * runs a BackgroundWorker that clears old update files, calls Downloader and then Extractor, and,
 * if LiveCompiler.CompileUpdateHelper returns true, starts Updater.exe and exits the process. The
 * worker reports to the UI through ReportProgress, using negative percentage codes to choose which
 * label or progress-bar change to make. Close cancels a running worker instead of closing the
 * form. After a cancel or a failed compile, the Download button is put back so the user can retry.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using AutoUpdateHelper.Properties;
using System.ComponentModel;
using System.Media;

namespace AutoUpdateHelper
{
    public class Form_NewVersionAvailable : Form
    {
        /// <summary>
        /// Null until the first Download click, which is why button_Close_Click checks it before
        /// use.
        /// </summary>
        private BackgroundWorker bWorker;
        private IContainer components;
        private PictureBox pictureBox_Promotion;
        private Button button_Close;
        private Panel panel_Main;
        private RichTextBox richTextBox_ChangeLog;
        private Label label_ProductNameVersion;
        private Panel panel_Buttom;
        private Button button_Download;
        private Label label_Changelog;
        private Label label_DownloadInfo;
        private Label label_StepInfo;
        private PictureBox pictureBox_Logo;

        public Form_NewVersionAvailable()
        {
            this.InitializeComponent();
            this.label_ProductNameVersion.Text = AutoUpdateHelper.ProductNameVersion;
            this.richTextBox_ChangeLog.Text = AutoUpdateHelper.Changelog;
            this.MouseDown += FormDrag.ctrl_MouseDown;
            this.panel_Main.MouseDown += FormDrag.ctrl_MouseDown;
            this.pictureBox_Promotion.MouseDown += FormDrag.ctrl_MouseDown;
            this.label_ProductNameVersion.MouseDown += FormDrag.ctrl_MouseDown;
            this.label_DownloadInfo.MouseDown += FormDrag.ctrl_MouseDown;
            this.label_StepInfo.MouseDown += FormDrag.ctrl_MouseDown;
            this.pictureBox_Logo.MouseDown += FormDrag.ctrl_MouseDown;
        }

        private void button_Download_Click(object sender, EventArgs e)
        {
            // The progress bar takes the Download button's place in the bottom panel; the
            // completion handler swaps them back on cancel or failure.
            this.panel_Buttom.Controls.Remove(this.button_Download);
            var pBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Value = 0,
                Maximum = 100
            };
            this.panel_Buttom.Controls.Add(pBar);
            pBar.BringToFront();

            this.bWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            // Runs off the UI thread, and the paths are relative to the current directory.
            // Clearing TempUpdate and Updater.exe first means a later step never finds files left
            // by an earlier attempt.
            this.bWorker.DoWork += (sen, eve) =>
            {
                this.bWorker.ReportProgress(-2, "Deleting Previous Update Files . . .");
                if (Directory.Exists("TempUpdate"))
                {
                    Directory.Delete("TempUpdate", true);
                }
                Directory.CreateDirectory("TempUpdate");
                if (File.Exists("Updater.exe"))
                {
                    File.Delete("Updater.exe");
                }
                this.bWorker.ReportProgress(-2, "Downloading . . .");

                Downloader.DownloadUpdateFile(this.bWorker);
                // Cancellation is checked only after the download call returns. Setting eve.Cancel
                // makes RunWorkerCompleted see Cancelled rather than running the compile step.
                if (this.bWorker.CancellationPending)
                {
                    eve.Cancel = true;
                    return;
                }
                // A code of -1 with an int resets the bar to 0 of 100 before extraction starts
                // reporting.
                this.bWorker.ReportProgress(-1, 100);
                this.bWorker.ReportProgress(-2, "Extracting . . .");
                Extractor.ExtractUpdateFile(this.bWorker);
                if (this.bWorker.CancellationPending)
                {
                    eve.Cancel = true;
                }
            };
            // Runs on the UI thread. With a non-null state: -3 sets the step label, -2 sets the
            // download label, and -1 resets the bar with the int as Maximum. Any other code sets
            // the step label and also the bar value if it is in range. A -1 with null state adds
            // one to the bar. For example, ReportProgress(-1, 250) followed by 250 null reports
            // fills the bar.
            this.bWorker.ProgressChanged += (sen, eve) =>
            {
                if (eve.UserState != null)
                {
                    if (eve.ProgressPercentage == -3)
                    {
                        this.label_StepInfo.Text = (string)eve.UserState;
                    }
                    else if (eve.ProgressPercentage == -2)
                    {
                        this.label_DownloadInfo.Text = (string)eve.UserState;
                    }
                    else if (eve.ProgressPercentage == -1)
                    {
                        pBar.Value = 0;
                        pBar.Maximum = (int)eve.UserState;
                    }
                    else
                    {
                        this.label_StepInfo.Text = (string)eve.UserState;
                        // Setting Value outside Minimum..Maximum would throw, so out-of-range
                        // percentages only update the text.
                        if (eve.ProgressPercentage > -1 &&
                            eve.ProgressPercentage <= pBar.Maximum)
                        {
                            pBar.Value = eve.ProgressPercentage;
                        }
                    }
                }
                else if (eve.ProgressPercentage == -1)
                {
                    // Caps the bar at Maximum when more ticks arrive than were announced.
                    if (pBar.Value + 1 <= pBar.Maximum)
                    {
                        pBar.Increment(1);
                    }
                }
            };
            this.bWorker.RunWorkerCompleted += (sen, eve) =>
            {
                this.label_StepInfo.Text = "[ . . . . . . . . . . ]";
                if (eve.Error != null)
                {
                    // Flattens line breaks so a message "a\r\nb" shows as "a. b".
                    MessageBox.Show(eve.Error.Message.Replace("\r", string.Empty).Replace("\n", ". "),
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The worker is no longer busy here, so the click goes through
                    // button_Close_Click and closes the form.
                    this.button_Close.PerformClick();
                    return;
                }
                if (eve.Cancelled)
                {
                    this.label_DownloadInfo.Text = "! Operation Aborted !";
                    this.panel_Buttom.Controls.Remove(pBar);
                    pBar.Dispose();
                    this.panel_Buttom.Controls.Add(this.button_Download);
                    this.button_Download.BringToFront();
                    return;
                }
                // On success, Environment.Exit ends the process right away, so this form never
                // returns to the retry state.
                if (LiveCompiler.CompileUpdateHelper())
                {
                    Process.Start("Updater.exe");
                    Environment.Exit(0);
                }
                else
                {
                    this.label_DownloadInfo.Text = "! Operation Error !";
                    this.panel_Buttom.Controls.Remove(pBar);
                    pBar.Dispose();
                    this.panel_Buttom.Controls.Add(this.button_Download);
                    this.button_Download.BringToFront();
                    return;
                }
            };
            this.bWorker.RunWorkerAsync();
        }

        private void button_Close_Click(object sender, EventArgs e)
        {
            // While the worker runs, Close only requests cancellation and the form stays open. A
            // later click, after completion, closes it.
            if (this.bWorker != null && this.bWorker.IsBusy)
            {
                this.bWorker.CancelAsync();
                return;
            }
            this.Close();
        }

        private void button_Close_MouseEnter(object sender, EventArgs e)
        {
            ((Button)sender).Image = Resources.close_hover;
        }

        private void button_Close_MouseLeave(object sender, EventArgs e)
        {
            ((Button)sender).Image = Resources.close;
        }

        private void Form_NewVersionAvailable_Shown(object sender, EventArgs e)
        {
            using (var player = new SoundPlayer(Resources.notify))
            {
                player.Play();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out panel_Main holding every control. panel_Buttom is docked at the bottom, with
        /// two top-docked labels above the Download button, which fills the rest of the panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel_Main = new Panel();
            this.pictureBox_Logo = new PictureBox();
            this.label_Changelog = new Label();
            this.richTextBox_ChangeLog = new RichTextBox();
            this.label_ProductNameVersion = new Label();
            this.panel_Buttom = new Panel();
            this.button_Download = new Button();
            this.label_StepInfo = new Label();
            this.label_DownloadInfo = new Label();
            this.pictureBox_Promotion = new PictureBox();
            this.button_Close = new Button();
            this.panel_Main.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Logo)).BeginInit();
            this.panel_Buttom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Promotion)).BeginInit();
            this.SuspendLayout();
            /*
             * Form_NewVersionAvailable.panel_Main
             */
            this.panel_Main.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.panel_Main.Controls.Add(this.pictureBox_Logo);
            this.panel_Main.Controls.Add(this.label_Changelog);
            this.panel_Main.Controls.Add(this.richTextBox_ChangeLog);
            this.panel_Main.Controls.Add(this.label_ProductNameVersion);
            this.panel_Main.Controls.Add(this.panel_Buttom);
            this.panel_Main.Controls.Add(this.pictureBox_Promotion);
            this.panel_Main.Controls.Add(this.button_Close);
            this.panel_Main.Location = new System.Drawing.Point(9, 9);
            this.panel_Main.Margin = new Padding(0);
            this.panel_Main.Name = "panel_Main";
            this.panel_Main.Size = new System.Drawing.Size(558, 263);
            this.panel_Main.TabIndex = 2;
            /*
             * Form_NewVersionAvailable.pictureBox_Logo
             */
            this.pictureBox_Logo.Image = Resources.LantaVan3;
            this.pictureBox_Logo.Location = new System.Drawing.Point(3, 232);
            this.pictureBox_Logo.Name = "pictureBox_Logo";
            this.pictureBox_Logo.Size = new System.Drawing.Size(171, 28);
            this.pictureBox_Logo.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Logo.TabIndex = 6;
            this.pictureBox_Logo.TabStop = false;
            /*
             * Form_NewVersionAvailable.label_Changelog
             */
            this.label_Changelog.AutoSize = true;
            this.label_Changelog.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            this.label_Changelog.ForeColor = System.Drawing.SystemColors.Control;
            this.label_Changelog.Location = new System.Drawing.Point(186, 38);
            this.label_Changelog.Name = "label_Changelog";
            this.label_Changelog.Size = new System.Drawing.Size(67, 13);
            this.label_Changelog.TabIndex = 5;
            this.label_Changelog.Text = "Changelog:";
            /*
             * Form_NewVersionAvailable.richTextBox_ChangeLog
             */
            this.richTextBox_ChangeLog.BackColor = System.Drawing.Color.DimGray;
            this.richTextBox_ChangeLog.BorderStyle = BorderStyle.None;
            this.richTextBox_ChangeLog.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.richTextBox_ChangeLog.ForeColor = System.Drawing.SystemColors.Control;
            this.richTextBox_ChangeLog.Location = new System.Drawing.Point(189, 54);
            this.richTextBox_ChangeLog.Name = "richTextBox_ChangeLog";
            this.richTextBox_ChangeLog.ReadOnly = true;
            this.richTextBox_ChangeLog.Size = new System.Drawing.Size(359, 134);
            this.richTextBox_ChangeLog.TabIndex = 4;
            this.richTextBox_ChangeLog.Text = "";
            this.richTextBox_ChangeLog.WordWrap = false;
            /*
             * Form_NewVersionAvailable.label_ProductNameVersion
             */
            this.label_ProductNameVersion.AutoSize = true;
            this.label_ProductNameVersion.BackColor = System.Drawing.Color.Transparent;
            this.label_ProductNameVersion.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
            this.label_ProductNameVersion.ForeColor = System.Drawing.Color.Goldenrod;
            this.label_ProductNameVersion.Location = new System.Drawing.Point(186, 11);
            this.label_ProductNameVersion.Name = "label_ProductNameVersion";
            this.label_ProductNameVersion.Size = new System.Drawing.Size(0, 21);
            this.label_ProductNameVersion.TabIndex = 3;
            /*
             * Form_NewVersionAvailable.panel_Buttom
             */
            this.panel_Buttom.Controls.Add(this.button_Download);
            this.panel_Buttom.Controls.Add(this.label_StepInfo);
            this.panel_Buttom.Controls.Add(this.label_DownloadInfo);
            this.panel_Buttom.Dock = DockStyle.Bottom;
            this.panel_Buttom.Location = new System.Drawing.Point(180, 194);
            this.panel_Buttom.Name = "panel_Buttom";
            this.panel_Buttom.Size = new System.Drawing.Size(378, 69);
            this.panel_Buttom.TabIndex = 2;
            /*
             * Form_NewVersionAvailable.button_Download
             */
            this.button_Download.Dock = DockStyle.Fill;
            this.button_Download.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            this.button_Download.Location = new System.Drawing.Point(0, 30);
            this.button_Download.Name = "button_Download";
            this.button_Download.Size = new System.Drawing.Size(378, 39);
            this.button_Download.TabIndex = 0;
            this.button_Download.Text = "Download !";
            this.button_Download.UseVisualStyleBackColor = true;
            this.button_Download.Click += new System.EventHandler(this.button_Download_Click);
            /*
             * Form_NewVersionAvailable.label_StepInfo
             */
            this.label_StepInfo.Dock = DockStyle.Top;
            this.label_StepInfo.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            this.label_StepInfo.ForeColor = System.Drawing.SystemColors.Control;
            this.label_StepInfo.Location = new System.Drawing.Point(0, 15);
            this.label_StepInfo.Name = "label_StepInfo";
            this.label_StepInfo.Size = new System.Drawing.Size(378, 15);
            this.label_StepInfo.TabIndex = 7;
            this.label_StepInfo.Text = "[ . . . . . . . . . . ]";
            this.label_StepInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            /*
             * Form_NewVersionAvailable.label_DownloadInfo
             */
            this.label_DownloadInfo.Dock = DockStyle.Top;
            this.label_DownloadInfo.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
            this.label_DownloadInfo.ForeColor = System.Drawing.SystemColors.Control;
            this.label_DownloadInfo.Location = new System.Drawing.Point(0, 0);
            this.label_DownloadInfo.Name = "label_DownloadInfo";
            this.label_DownloadInfo.Size = new System.Drawing.Size(378, 15);
            this.label_DownloadInfo.TabIndex = 6;
            this.label_DownloadInfo.Text = "* Existing customized files will be overwritten";
            this.label_DownloadInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            /*
             * Form_NewVersionAvailable.pictureBox_Promotion
             */
            this.pictureBox_Promotion.Dock = DockStyle.Left;
            this.pictureBox_Promotion.Image = Resources.promotion_new;
            this.pictureBox_Promotion.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_Promotion.Name = "pictureBox_Promotion";
            this.pictureBox_Promotion.Size = new System.Drawing.Size(180, 263);
            this.pictureBox_Promotion.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Promotion.TabIndex = 0;
            this.pictureBox_Promotion.TabStop = false;
            /*
             * Form_NewVersionAvailable.button_Close
             */
            this.button_Close.BackColor = System.Drawing.Color.Transparent;
            this.button_Close.FlatAppearance.BorderSize = 0;
            this.button_Close.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.button_Close.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.button_Close.FlatStyle = FlatStyle.Flat;
            this.button_Close.Image = Resources.close;
            this.button_Close.Location = new System.Drawing.Point(517, 9);
            this.button_Close.Name = "button_Close";
            this.button_Close.Size = new System.Drawing.Size(31, 31);
            this.button_Close.TabIndex = 1;
            this.button_Close.UseVisualStyleBackColor = false;
            this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
            this.button_Close.MouseEnter += new System.EventHandler(this.button_Close_MouseEnter);
            this.button_Close.MouseLeave += new System.EventHandler(this.button_Close_MouseLeave);
            /*
             * Form_NewVersionAvailable
             */
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DimGray;
            this.ClientSize = new System.Drawing.Size(576, 281);
            this.Controls.Add(this.panel_Main);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_NewVersionAvailable";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.Form_NewVersionAvailable_Shown);
            this.panel_Main.ResumeLayout(false);
            this.panel_Main.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Logo)).EndInit();
            this.panel_Buttom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Promotion)).EndInit();
            this.ResumeLayout(false);
        }
    }
}

/*
 * Lets the user pick a BMP file, preview it and send its bytes to the device with the provider's
 * LoadLogoN, using a background worker. Choosing a valid picture enables the write button. A click
 * disables it, starts the worker and shows a marquee bar. The worker reads the file from the
 * picture box's ImageLocation and reports the device's answer. The completion handler hides the
 * bar, re-enables the button if a picture is still set, and reports any unhandled worker error.
 * Configuration loading matches the other device tabs, using the "LogoN" command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class LogoNTabPage : TabPage
    {
        private String deviceID = "1";

        private PictureBox LogoPictureBox;
        private ToolStripButton toolStripButtonUpdateSybedor;
        /// <summary>
        /// Shown only while an upload runs. Marquee style animates on its own, so Minimum, Maximum
        /// and Step have no visible effect.
        /// </summary>
        private ProgressBar bar;

        private SybedorCommand Command;

        public LogoNTabPage()
            : base()
        {
            LoadConfig();
            InitializeTabPage();
        }

        private void LoadConfig()
        {
            try
            {
                Configuration config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                deviceID = config.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException e)
            {
                throw e;
            }

            Command = new SybedorCommand(deviceID);
            // The tab is disabled when this device does not enable the "LogoN" command.
            this.Enabled = Command.CommandEnabled("LogoN");
        }

        private void InitializeTabPage()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            TableLayoutPanel tableLayoutPanelLogo = new TableLayoutPanel();
            tableLayoutPanelLogo.ColumnCount = 2;
            tableLayoutPanelLogo.Dock = DockStyle.Fill;

            LogoPictureBox = new PictureBox();
            LogoPictureBox.Dock = DockStyle.Fill;
            LogoPictureBox.AutoSize = true;

            tableLayoutPanelLogo.Controls.Add(LogoPictureBox);

            ToolStrip toolStripLogo = new ToolStrip();

            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            toolStripButtonUpdateSybedor = new ToolStripButton();

            toolStripLogo.SuspendLayout();

            this.bar = new ProgressBar();
            this.bar.Minimum = 0;
            this.bar.Maximum = 100;
            this.bar.Dock = DockStyle.Bottom;
            this.bar.Step = 10;
            // Marquee style needs no progress updates from the worker.
            this.bar.Style = ProgressBarStyle.Marquee;
            this.bar.Hide();

            this.Controls.Add(tableLayoutPanelLogo);
            this.Controls.Add(toolStripLogo);
            this.Controls.Add(this.bar);

            this.Dock = DockStyle.Fill;
            this.Name = "tabPageLogo";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.Logo");
            this.UseVisualStyleBackColor = true;

            toolStripLogo.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor, toolStripButtonUpdateSybedor });
            toolStripLogo.AutoSize = true;
            toolStripLogo.TabIndex = 5;
            // 
            // toolStripButtonLoadSybedor
            // 
            toolStripButtonLoadSybedor.Image = ((Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadLogo");
            toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            // 
            // toolStripButtonUpdateSybedor
            // 
            this.toolStripButtonUpdateSybedor.Image = ((Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            this.toolStripButtonUpdateSybedor.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonUpdateSybedor.Text = Localization.Instance.Localize("Button.WriteLogo");
            this.toolStripButtonUpdateSybedor.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);
            // Writing stays off until a picture has been loaded successfully.
            this.toolStripButtonUpdateSybedor.Enabled = false;

            toolStripLogo.ResumeLayout(false);
            toolStripLogo.PerformLayout();
        }

        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "BMP file (*.bmp)|*.bmp";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Load also sets ImageLocation, which the worker later uses to read the file's
                    // bytes.
                    LogoPictureBox.Load(openFileDialog.FileName);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException)
                {
                    ErrorMessage.Write("Picture is not valid.");
                    return;
                }
                // Reached only when the picture loaded without error.
                toolStripButtonUpdateSybedor.Enabled = true;
            }
        }

        private void toolStripButtonUpdateItems_Click(object sender, EventArgs e)
        {
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += bw_DoWork;
            backgroundWorker.RunWorkerCompleted += bw_RunWorkerCompleted;
            // The button is disabled before the worker starts so that a second upload cannot begin
            // while one is running.
            toolStripButtonUpdateSybedor.Enabled = false;
            backgroundWorker.RunWorkerAsync();

            this.bar.Show();
        }

        /// <summary>
        /// Runs on a worker thread. The bytes sent are the file as it is on disk at upload time,
        /// read from ImageLocation, not the displayed bitmap.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            FileStream fs = File.OpenRead(LogoPictureBox.ImageLocation);
            Byte[] picture = new Byte[fs.Length];
            fs.Read(picture, 0, (int)fs.Length);
            fs.Close();
            SybedorProvider upload = new SybedorProvider(deviceID);
            upload.Mode = CommunicationMode.Tcp;
            try
            {
                // LoadLogoN reports the device's answer as a bool. True shows a success message
                // and false an error.
                if (upload.LoadLogoN(picture))
                    MessageBox.Show("Logo was successfully loaded.");
                else
                    ErrorMessage.Write("Device did not take the logo.");
            }
            catch (ApplicationException ex)
            {
                // Communication failures are reported here. Any other exception leaves DoWork and
                // arrives in the completion handler as e.Error.
                ErrorMessage.Write(ex);
            }
            finally
            {
                // The provider is disposed whether the upload succeeded, was refused or threw.
                upload.Dispose();
            }
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.bar.Hide();
            // Re-enabled only if a picture path is still set, so clearing the logo during an
            // upload keeps writing disabled.
            toolStripButtonUpdateSybedor.Enabled = !String.IsNullOrEmpty(LogoPictureBox.ImageLocation);
            if (e.Error != null)
            {
                ErrorMessage.Write(e.Error);
            }
        }

        /// <summary>
        /// Rereads the device ID and reapplies Enabled for "LogoN". The loaded picture is kept.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }

        public void ClearPreloadedLogo()
        {
            // An empty path removes the picture, and writing is disabled until another file is
            // loaded.
            LogoPictureBox.ImageLocation = "";
            toolStripButtonUpdateSybedor.Enabled = false;
        }
    }
}

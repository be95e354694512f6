/*
 * Lets the user pick a BMP file, preview it next to a help label, and send its bytes to the device
 * with the provider's LoadLogo. Loading a valid picture enables the write button. A click reads
 * the file at the picture box's ImageLocation and uploads it on the UI thread, blocking the form
 * until the provider returns. The device ID and the tab's Enabled state come from Communic.cfg
 * beside the executable, checked against the "Logo" command.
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
    class LogoTabPage : TabPage
    {
        /// <summary>
        /// Device identifier replaced by LoadConfig. Each upload builds its provider from it.
        /// </summary>
        private String deviceID = "1";

        private PictureBox LogoPictureBox;
        private ToolStripButton toolStripButtonUpdateSybedor;

        private SybedorCommand Command;

        public LogoTabPage()
            : base()
        {
            LoadConfig();
            InitializeTabPage();
        }

        private void LoadConfig()
        {
            try
            {
                // The configuration path is the executable's path with its module file name
                // replaced by Communic.cfg.
                Configuration config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                deviceID = config.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException e)
            {
                throw e;
            }

            Command = new SybedorCommand(deviceID);
            // The tab is disabled when this device does not enable the "Logo" command.
            // ReloadConfig repeats the check.
            this.Enabled = Command.CommandEnabled("Logo");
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

            Label helpLabel = new Label();
            helpLabel.Dock = DockStyle.Right;
            helpLabel.Margin = new System.Windows.Forms.Padding(20);
            helpLabel.Width = 300;
            helpLabel.ForeColor = Color.Red;
            // The help text is looked up by key and shows the fallback sentence if the key is
            // missing from the localization file.
            helpLabel.Text = Localization.Instance.Localize("LogoHelp");

            tableLayoutPanelLogo.Controls.Add(LogoPictureBox);
            tableLayoutPanelLogo.Controls.Add(helpLabel);

            ToolStrip toolStripLogo = new ToolStrip();

            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            toolStripButtonUpdateSybedor = new ToolStripButton();

            toolStripLogo.SuspendLayout();

            this.Controls.Add(tableLayoutPanelLogo);
            this.Controls.Add(toolStripLogo);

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
                    // Load sets ImageLocation, which the upload handler reads the bytes from.
                    LogoPictureBox.Load(openFileDialog.FileName);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException)
                {
                    ErrorMessage.Write("Picture is not valid.");
                    return;
                }
                toolStripButtonUpdateSybedor.Enabled = true;
            }
        }

        /// <summary>
        /// Runs synchronously, so the form does not respond until the provider call returns.
        /// </summary>
        private void toolStripButtonUpdateItems_Click(object sender, EventArgs e)
        {
            // The bytes sent are the file as it is on disk when the button is clicked, not the
            // displayed bitmap.
            FileStream fs = File.OpenRead(LogoPictureBox.ImageLocation);
            Byte[] picture = new Byte[fs.Length];
            fs.Read(picture, 0, (int)fs.Length);
            fs.Close();
            SybedorProvider upload = new SybedorProvider(deviceID);
            upload.Mode = CommunicationMode.Tcp;
            try
            {
                // No result is checked, so the success message appears whenever LoadLogo returns
                // without an ApplicationException.
                upload.LoadLogo(picture);
                MessageBox.Show("Logo was successfully loaded.");
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
            }
            finally
            {
                // The provider is disposed on success and on failure.
                upload.Dispose();
            }
        }

        /// <summary>
        /// Rereads the device ID and reapplies Enabled. The picture is left as it is.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }

        public void ClearPreloadedLogo()
        {
            // Clearing the path removes the picture, and writing stays disabled until another file
            // is loaded.
            LogoPictureBox.ImageLocation = "";
            toolStripButtonUpdateSybedor.Enabled = false;
        }
    }
}

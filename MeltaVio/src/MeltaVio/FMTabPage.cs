/*
 * Shows the device's FM journal as hexadecimal bytes on a tab, and lets the user read it from the
 * device, open it from a text file or save it. The raw text is kept in RawFM and the RichTextBox
 * shows only its hex form, so saving writes the raw text, not the hex. LoadConfig must run before
 * InitializeTabPage and before any load, because it sets deviceID and Command and decides whether
 * the tab is enabled. NeedToSave tracks device data that has not been saved, and SaveWarning
 * offers a save when the tab is left or the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class FMTabPage : TabPage
    {
        /// <summary>
        /// Save and print start disabled, and they are enabled and disabled together based on
        /// whether a non-empty journal is loaded.
        /// </summary>
        private ToolStripButton toolStripButtonSaveSybedor;
        private ToolStripButton toolStripButtonPrintSybedor;
        /// <summary>
        /// Read-only, so the user cannot edit the shown bytes; the code replaces or appends its
        /// text.
        /// </summary>
        private RichTextBox JournalFMLabel;

        private SybedorCommand Command;
        /// <summary>
        /// Set only after a non-empty journal comes from the device, and cleared by a successful
        /// save or by ClearLoadedJournal; data opened from a file is already on disk, so opening
        /// leaves this false.
        /// </summary>
        private bool NeedToSave;

        private string deviceID = "1";
        /// <summary>
        /// Text exactly as read from the device or file; this, not the hex display, is what gets
        /// written on save.
        /// </summary>
        private string RawFM = "";

        public FMTabPage()
            : base()
        {
            this.LoadConfig();
            this.InitializeTabPage();
        }

        /// <summary>
        /// Reads the active device ID from Communic.cfg, found by putting that name in place of the
        /// executable's file name in its full path. It then builds the command object for that
        /// device and enables the tab only if the device supports the JournalFM command. An
        /// ApplicationException from the configuration is passed on, so Command is not built and
        /// construction fails.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                Belrovik.Sybedor.Communication.Configuration conf = new Belrovik.Sybedor.Communication.Configuration(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Replace(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                this.deviceID = conf.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException ex)
            {
                throw ex;
            }
            this.Command = new SybedorCommand(this.deviceID);
            this.Enabled = this.Command.CommandEnabled("JournalFM");
        }

        private void InitializeTabPage()
        {
            // Images come from MainForm's resources, so these resource keys must exist there.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            TableLayoutPanel layout = new TableLayoutPanel () { ColumnCount = 2, Dock = DockStyle.Fill };
            this.JournalFMLabel = new RichTextBox() { Dock = DockStyle.Fill, ReadOnly = true, Width = 450 };
            // A fixed-pitch font keeps the space-separated hex pairs in even columns; the size
            // comes from the default font, so only the face changes.
            this.JournalFMLabel.Font = new Font("Courier New", this.JournalFMLabel.Font.SizeInPoints);
            Label helpLabel = new Label() { Dock = DockStyle.Right, Margin = new Padding(20), Width = 300, ForeColor = Color.Red };
            helpLabel.Text = Localization.Instance.Localize("JournalFMHelp");
            layout.Controls.Add(this.JournalFMLabel);
            layout.Controls.Add(helpLabel);


            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new System.Windows.Forms.ToolStripButton();
            ToolStripButton toolStripButtonOpenSybedor = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSaveSybedor = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSaveSybedor.Enabled = false;
            this.toolStripButtonPrintSybedor = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonPrintSybedor.Enabled = false;
            // Layout of the strip is suspended while its items are set up and resumed once at the
            // end.
            toolStrip.SuspendLayout();

            this.Controls.Add(layout);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageJournalFM";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.JournalFM");
            this.UseVisualStyleBackColor = true;

            // toolStrip
            toolStrip.AutoSize = true;
            toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripButtonLoadSybedor, toolStripButtonOpenSybedor, this.toolStripButtonSaveSybedor, this.toolStripButtonPrintSybedor });
            toolStrip.TabIndex = 5;
            // toolStripButtonLoadSybedor
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadFM");
            toolStripButtonLoadSybedor.Click += new EventHandler(this.toolStripButtonLoadItems_Click);
            // toolStripButtonOpenSybedor
            toolStripButtonOpenSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonOpenSybedor.ImageTransparentColor = Color.Magenta;
            toolStripButtonOpenSybedor.Text = Localization.Instance.Localize("Button.FMOpenFromFile");
            toolStripButtonOpenSybedor.Click += new EventHandler(this.toolStripButtonOpenItems_Click);
            // toolStripButtonSaveSybedor
            this.toolStripButtonSaveSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            this.toolStripButtonSaveSybedor.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonSaveSybedor.Text = Localization.Instance.Localize("Button.FMSaveToFile");
            this.toolStripButtonSaveSybedor.Click += new EventHandler(this.toolStripButtonSaveItems_Click);

            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            // Leaving the tab triggers the prompt for unsaved data.
            this.Leave += new EventHandler(this.JournalFMTabPage_Leave);
        }

        # region ToolStrip Controls

        /// <summary>
        /// Reads the journal in text mode by calling LoadJournal again and again until it returns
        /// an empty string, and shows each chunk as hex as it arrives. The joined text replaces
        /// RawFM only after the loop. If an ApplicationException occurs partway through, the
        /// display keeps the partial hex, while RawFM, the buttons and NeedToSave keep their
        /// earlier values. The provider is disposed and the cursor restored on both paths.
        /// </summary>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            // Removing the handler before adding it keeps a single FormClosing subscription
            // however many times the journal is loaded, so the warning appears once per close.
            FindForm().FormClosing -= ActiveForm_FormClosing;
            FindForm().FormClosing += ActiveForm_FormClosing;
            this.Cursor = Cursors.WaitCursor;
            SybedorProvider dp = new SybedorProvider(deviceID);
            dp.Mode = CommunicationMode.Text;
            this.JournalFMLabel.Text = "";
            // Raises the priority of the calling thread, which is the UI thread running the whole
            // read loop.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            try
            {
                string line = "";
                StringBuilder sb = new StringBuilder();
                bool reading = true;
                while (reading)
                {
                    line = dp.LoadJournal();
                    if (line.Length > 0)
                    {
                        sb.Append(line);
                        // Example: a chunk "AB" appears as "41 42 "; the extra space separates it
                        // from the next chunk's pairs.
                        this.JournalFMLabel.AppendText(this.FormatToHexa(line) + " ");
                    }
                    else
                    {
                        reading = false;
                    }
                }
                // An empty read disables save and print and clears NeedToSave, though RawFM keeps
                // the previously loaded journal.
                if (sb.Length > 0)
                {
                    RawFM = sb.ToString();
                    this.toolStripButtonSaveSybedor.Enabled = true;
                    this.toolStripButtonPrintSybedor.Enabled = true;
                    this.NeedToSave = true;
                }
                else
                {
                    this.toolStripButtonSaveSybedor.Enabled = false;
                    this.toolStripButtonPrintSybedor.Enabled = false;
                    this.NeedToSave = false;
                }
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
                dp.Dispose();
                this.Cursor = Cursors.Default;
                return;
            }
            dp.Dispose();
            this.Cursor = Cursors.Default;
        }
        
        /// <summary>
        /// Reads a .txt file as UTF-8 into RawFM and shows its hex form, without marking it as
        /// needing a save. If the read fails, the error is reported and nothing changes, because
        /// ReadAllText fails before any field is assigned.
        /// </summary>
        private void toolStripButtonOpenItems_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.AddExtension = true;
            openFileDialog.Filter = "FM file (*.txt)|*.txt";
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    this.RawFM = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                    this.JournalFMLabel.Text = this.FormatToHexa(this.RawFM);
                    this.NeedToSave = false;
                    // The hex text is empty exactly when the file's text was empty, so this check
                    // enables save and print only for a file with content.
                    if (this.JournalFMLabel.Text.Length > 0)
                    {
                        this.toolStripButtonSaveSybedor.Enabled = true;
                        this.toolStripButtonPrintSybedor.Enabled = true;
                    }
                    else
                    {
                        this.toolStripButtonSaveSybedor.Enabled = false;
                        this.toolStripButtonPrintSybedor.Enabled = false;
                    }
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(ex);
                }
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and writes each byte as two uppercase hex digits, separated by
        /// single spaces, with no trailing space. Example: "Aé" gives the bytes 41, C3 and A9, so
        /// the result is "41 C3 A9"; an empty string gives an empty result.
        /// </summary>
        private string FormatToHexa(string data)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(data))
            {
                builder.Append(String.Format("{0:X2}", b) + " ");
            }
            return builder.ToString().Trim();
        }

        private void toolStripButtonSaveItems_Click(object sender, EventArgs e)
        {
            this.SaveJournalFM();
        }
        
        # endregion
        private void JournalFMTabPage_Leave(object sender, EventArgs e)
        {
            this.SaveWarning();
        }

        private void ActiveForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.SaveWarning();
        }

        /// <summary>
        /// Asks only while NeedToSave is set. Answering No, or cancelling the save dialog, keeps
        /// the flag, so the question comes back on the next leave or close. The close still goes
        /// ahead either way, since the event's Cancel is never set.
        /// </summary>
        private void SaveWarning()
        {
            if (NeedToSave)
            {
                if (MessageBox.Show(Localization.Instance.Localize("Journal.WarningMessage"), Localization.Instance.Localize("Journal.WarningTitle"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    this.SaveJournalFM();
                }
            }
        }

        /// <summary>
        /// Writes RawFM as UTF-8, the same encoding the open button reads with, so a saved file
        /// reopens to the same hex display. NeedToSave clears only after a successful write; a
        /// failed write is reported and the flag stays set.
        /// </summary>
        private void SaveJournalFM()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "FM file (*.txt)|*.txt";
            saveFileDialog.RestoreDirectory = true;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, this.RawFM, Encoding.UTF8);
                    this.NeedToSave = false;
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(ex);
                }
            }
        }

        /// <summary>
        /// Re-reads the device ID and command set; the next device load uses the new deviceID, and
        /// the loaded journal stays on screen.
        /// </summary>
        public void ReloadConfig()
        {
            this.LoadConfig();
        }

        /// <summary>
        /// Drops the journal and resets the buttons and NeedToSave, so no save prompt follows.
        /// </summary>
        public void ClearLoadedJournal()
        {
            this.JournalFMLabel.Text = "";
            this.RawFM = "";
            this.toolStripButtonSaveSybedor.Enabled = false;
            this.toolStripButtonPrintSybedor.Enabled = false;
            this.NeedToSave = false;
        }
    }
}

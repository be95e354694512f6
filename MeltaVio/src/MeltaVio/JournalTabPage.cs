/*
 * Shows a device's journal as text and lets the user keep it as a file or print it. The load
 * button calls the provider's LoadJournal over TCP again and again, appending each chunk to a
 * read-only monospaced box until an empty chunk arrives. Open and Save move the box's text to and
 * from UTF-8 .txt files. The NeedToSave flag ties these together: it is set only by a non-empty
 * device load, and a save prompt appears when the tab is left or the active form closes. Printing
 * copies the text into PrintLines, and PrintPage then walks it with LineNumber and PageNumber,
 * which carry over between pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class JournalTabPage : TabPage
    {
        /// <summary>
        /// Device identifier used until LoadConfig reads the active one from the configuration
        /// file. Every provider and command object on this page is built from it.
        /// </summary>
        private String deviceID = "1";

        /// <summary>
        /// Kept as a field because loading, opening and clearing switch it on or off: it is enabled
        /// only while the box holds text.
        /// </summary>
        private ToolStripButton toolStripButtonSaveSybedor;
        private ToolStripButton toolStripButtonPrintSybedor;
        /// <summary>
        /// Read-only box whose Text is the single source for saving and printing.
        /// </summary>
        private RichTextBox JournalLabel;
        private SybedorCommand Command;
        /// <summary>
        /// True only after a non-empty journal came from the device and has not been written to a
        /// file. Opening a file, a successful save or ClearLoadedJournal clears it.
        /// </summary>
        private bool NeedToSave;
        /// <summary>
        /// Lines captured when Print is clicked. PrintPage reads them page after page.
        /// </summary>
        private String[] PrintLines;
        /// <summary>
        /// Index of the next line to draw. It survives between PrintPage calls and goes back to 0
        /// after the last page, so the next render starts at the top.
        /// </summary>
        private Int32 LineNumber;
        /// <summary>
        /// Page counter shown in the footer. It is incremented once per page and reset together
        /// with LineNumber.
        /// </summary>
        private Int32 PageNumber;
        private PrintDocument JournalPrintDocument;
        private PrintPreviewDialog JournalPrintPreviewDialog;
        private PrintDialog JournalPrintDialog;

        public JournalTabPage()
            : base()
        {
            // LoadConfig runs first because it sets deviceID and the tab's Enabled state before
            // the controls are built.
            LoadConfig();
            InitializeTabPage();
        }

        private void LoadConfig()
        {
            try
            {
                // Looks for Communic.cfg beside the executable by replacing the module file name
                // in the executable's full path, so C:\App\MeltaVio.exe becomes
                // C:\App\Communic.cfg.
                Configuration config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                deviceID = config.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException e)
            {
                // Configuration errors reach the caller, so the constructor or ReloadConfig fails
                // rather than keeping the default ID.
                throw e;
            }

            Command = new SybedorCommand(deviceID);
            // The whole tab is disabled when the command set for this device does not enable
            // "Journal". ReloadConfig repeats this check after a device change.
            this.Enabled = Command.CommandEnabled("Journal");
        }

        private void InitializeTabPage()
        {
            // Images come from MainForm's resources, so the keys used below must exist there.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            TableLayoutPanel tableLayoutPanelJournal = new TableLayoutPanel();
            tableLayoutPanelJournal.ColumnCount = 2;
            tableLayoutPanelJournal.Dock = DockStyle.Fill;

            JournalLabel = new RichTextBox();
            JournalLabel.Dock = DockStyle.Fill;
            JournalLabel.ReadOnly = true;
            JournalLabel.Width = 450;
            // A fixed-width face keeps the journal's columns aligned. The printout uses the same
            // face.
            JournalLabel.Font = new Font("Courier New", JournalLabel.Font.SizeInPoints);
            Label helpLabel = new Label();
            helpLabel.Dock = DockStyle.Right;
            helpLabel.Margin = new System.Windows.Forms.Padding(20);
            helpLabel.Width = 300;
            helpLabel.ForeColor = Color.Red;
            helpLabel.Text = Localization.Instance.Localize("JournalHelp");

            tableLayoutPanelJournal.Controls.Add(JournalLabel);
            tableLayoutPanelJournal.Controls.Add(helpLabel);

            ToolStrip toolStripJournal = new ToolStrip();

            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            ToolStripButton toolStripButtonOpen = new ToolStripButton();
            toolStripButtonSaveSybedor = new ToolStripButton();
            // Save and print stay off until a journal is loaded or opened.
            toolStripButtonSaveSybedor.Enabled = false;
            toolStripButtonPrintSybedor = new ToolStripButton();
            toolStripButtonPrintSybedor.Enabled = false;

            toolStripJournal.SuspendLayout();

            JournalPrintDocument = new PrintDocument();
            JournalPrintPreviewDialog = new PrintPreviewDialog();

            JournalPrintDialog = new PrintDialog();

            // The preview dialog raises this event once per page until HasMorePages is false.
            JournalPrintDocument.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);

            JournalPrintPreviewDialog.AutoScrollMargin = new System.Drawing.Size(0, 0);
            JournalPrintPreviewDialog.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            JournalPrintPreviewDialog.ClientSize = new System.Drawing.Size(600, 500);
            JournalPrintPreviewDialog.Enabled = true;
            JournalPrintPreviewDialog.Icon = ((System.Drawing.Icon)(resources.GetObject("JournalPrintPreviewDialog.Icon")));
            JournalPrintPreviewDialog.Name = "JournalPrintPreviewDialog";
            JournalPrintPreviewDialog.Visible = false;

            this.Controls.Add(tableLayoutPanelJournal);
            this.Controls.Add(toolStripJournal);

            this.Dock = DockStyle.Fill;
            this.Name = "tabPageJournal";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.Journal");
            this.UseVisualStyleBackColor = true;

            toolStripJournal.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor, toolStripButtonOpen, toolStripButtonSaveSybedor, toolStripButtonPrintSybedor });
            toolStripJournal.AutoSize = true;
            toolStripJournal.TabIndex = 5;
            // 
            // toolStripButtonLoadSybedor
            // 
            toolStripButtonLoadSybedor.Image = ((Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadJournal");
            toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            // 
            // toolStripButtonOpen
            // 
            toolStripButtonOpen.Image = ((Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonOpen.ImageTransparentColor = Color.Magenta;
            toolStripButtonOpen.Text = Localization.Instance.Localize("Button.JournalOpenFromFile");
            toolStripButtonOpen.Click += new EventHandler(this.toolStripButtonOpenItems_Click);
            // 
            // toolStripButtonSaveSybedor
            // 
            this.toolStripButtonSaveSybedor.Image = ((Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            this.toolStripButtonSaveSybedor.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonSaveSybedor.Text = Localization.Instance.Localize("Button.JournalSaveToFile");
            this.toolStripButtonSaveSybedor.Click += new System.EventHandler(this.toolStripButtonSaveItems_Click);
            // 
            // toolStripButtonPrintSybedor
            // 
            this.toolStripButtonPrintSybedor.Image = ((Image)(resources.GetObject("toolStripButtonPrintSybedor.Image")));
            this.toolStripButtonPrintSybedor.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonPrintSybedor.Text = Localization.Instance.Localize("Button.JournalPrint");
            this.toolStripButtonPrintSybedor.Click += new System.EventHandler(this.toolStripButtonPrintItems_Click);

            // Layout is applied once, after every item on the strip is configured.
            toolStripJournal.ResumeLayout(false);
            toolStripJournal.PerformLayout();

            // Leaving the tab gives the user a chance to save unsaved device data.
            this.Leave += new System.EventHandler(this.JournalTabPage_Leave);
        }

        /// <summary>
        /// Load journal from fiscal memory.
        /// </summary>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            // Removing before adding leaves exactly one closing handler on the active form,
            // however many times Load is clicked. The handler is attached on the first load, not
            // in the constructor.
            Form.ActiveForm.FormClosing -= new FormClosingEventHandler(ActiveForm_FormClosing);
            Form.ActiveForm.FormClosing += new FormClosingEventHandler(ActiveForm_FormClosing);

            this.Cursor = Cursors.WaitCursor;

            SybedorProvider provider = new SybedorProvider(deviceID);
            provider.Mode = CommunicationMode.Tcp;
            // Cleared first so that the new journal replaces the old one rather than being
            // appended to it.
            JournalLabel.Text = "";
            // The read loop runs synchronously on the calling thread, whose priority is raised
            // here.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            try
            {
                String line = "";

                bool moreData = true;
                // Each non-empty return is appended and the first empty one stops the loop. For
                // example, returns "A\n", "B\n" and "" give the text "A\nB\n" after three calls.
                while (moreData)
                {
                    line = provider.LoadJournal();
                    if (line.Length > 0)
                    {
                        JournalLabel.AppendText(line);
                    }
                    else
                    {
                        moreData = false;
                    }
                }

                // Text from the device marks the journal as unsaved and allows save and print. An
                // empty result turns both off and clears the flag.
                if (JournalLabel.Text.Length > 0)
                {
                    toolStripButtonSaveSybedor.Enabled = true;
                    toolStripButtonPrintSybedor.Enabled = true;
                    NeedToSave = true;
                }
                else
                {
                    toolStripButtonSaveSybedor.Enabled = false;
                    toolStripButtonPrintSybedor.Enabled = false;
                    NeedToSave = false;
                }
            }
            catch (ApplicationException ex)
            {
                // On failure the box keeps any chunks appended before the exception and the
                // buttons keep their previous state. Exception types other than
                // ApplicationException are not caught here.
                ErrorMessage.Write(ex);
                provider.Dispose();
                this.Cursor = Cursors.Default;
                return;
            }

            // On the normal path the provider is disposed here and the cursor restored. The catch
            // block above does the same before returning.
            provider.Dispose();
            this.Cursor = Cursors.Default;
        }

        private void toolStripButtonOpenItems_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.AddExtension = true;
            // Only .txt files are offered, and they are read as UTF-8, the same encoding
            // SaveJournal writes.
            openFileDialog.Filter = "Journal file (*.txt)|*.txt";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    JournalLabel.Text = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                    // A journal opened from a file already exists on disk, so it is not marked
                    // unsaved.
                    NeedToSave = false;
                    if (JournalLabel.Text.Length > 0)
                    {
                        toolStripButtonSaveSybedor.Enabled = true;
                        toolStripButtonPrintSybedor.Enabled = true;
                    }
                    else
                    {
                        toolStripButtonSaveSybedor.Enabled = false;
                        toolStripButtonPrintSybedor.Enabled = false;
                    }
                }
                catch (Exception ex)
                {
                    // A failed read leaves the box's previous text and the button states
                    // unchanged.
                    ErrorMessage.Write(ex);
                }
            }
        }

        private void toolStripButtonSaveItems_Click(object sender, EventArgs e)
        {
            SaveJournal();
        }

        private void JournalTabPage_Leave(object sender, EventArgs e)
        {
            SaveWarning();
        }

        private void ActiveForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWarning();
        }

        /// <summary>
        /// Prompts only when NeedToSave is set. Yes opens the save dialog. No keeps the flag, so
        /// the next leave or close asks again. The prompt never cancels the form's closing.
        /// </summary>
        private void SaveWarning()
        {
            if (NeedToSave)
            {
                if (MessageBox.Show(Localization.Instance.Localize("Journal.WarningMessage"), Localization.Instance.Localize("Journal.WarningTitle"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    SaveJournal();
                }
            }
        }

        /// <summary>
        /// Writes the box's text as UTF-8 to the chosen file. NeedToSave is cleared only when the
        /// write succeeds, so cancelling or a write error keeps the prompt active.
        /// </summary>
        private void SaveJournal()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();

            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "Journal file (*.txt)|*.txt";
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, JournalLabel.Text, Encoding.UTF8);
                    NeedToSave = false;
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(ex);
                }
            }
        }

        private void toolStripButtonPrintItems_Click(object sender, EventArgs e)
        {
            // Splits on '\n'. Text ending in a newline yields a final empty entry that prints as a
            // blank line: "a\nb\n" gives three entries.
            PrintLines = JournalLabel.Text.Split(char.Parse("\n"));
            JournalPrintPreviewDialog.Document = JournalPrintDocument;
            JournalPrintPreviewDialog.ShowDialog();
        }

        /// <summary>
        /// Fills one page with up to two columns of linesPerPage lines, the second 330 units right
        /// of the left margin. It then draws a rule and a page-number footer in the bottom two line
        /// heights of the margin area.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            Font PrintFont = new Font("Courier New", 8);
            StringFormat PrintFormat = new StringFormat();
            Single yPos = 0;
            Single leftMargin = 0;
            Single topMargin = 0;
            int count = 0;
            float linesPerPage;

            leftMargin = e.MarginBounds.Left;
            topMargin = e.MarginBounds.Top;

            PageNumber++;

            // Three line heights are reserved for the footer. linesPerPage is a float, so a
            // fractional result allows one extra line: 1000 / 12 - 3 = 80.33, and count runs 0 to
            // 80, giving 81 lines per column.
            linesPerPage = e.MarginBounds.Height / PrintFont.GetHeight(e.Graphics) - 3;

            while ((count < linesPerPage) && (LineNumber < PrintLines.Length))
            {
                yPos = topMargin + (count * PrintFont.GetHeight(e.Graphics));

                e.Graphics.DrawString(PrintLines[LineNumber].ToString(), PrintFont, Brushes.Black, leftMargin, yPos, PrintFormat);

                count++;
                LineNumber++;
            }

            // The second column is drawn only when lines remain after the first, and count
            // restarts so it begins at the top margin.
            if (LineNumber < PrintLines.Length)
            {
                count = 0;

                while ((count < linesPerPage) && (LineNumber < PrintLines.Length))
                {
                    yPos = topMargin + (count * PrintFont.GetHeight(e.Graphics));

                    e.Graphics.DrawString(PrintLines[LineNumber].ToString(), PrintFont, Brushes.Black, leftMargin + 330, yPos, PrintFormat);

                    count++;
                    LineNumber++;
                }
            }

            // The rule sits two line heights above the bottom of the margin area and spans its
            // full width. The footer text fills the last line height.
            e.Graphics.DrawLine(Pens.Black, leftMargin, topMargin + e.MarginBounds.Height - (2 * PrintFont.GetHeight(e.Graphics)), leftMargin + e.MarginBounds.Width, topMargin + e.MarginBounds.Height - 2 * PrintFont.GetHeight(e.Graphics));
            e.Graphics.DrawString("strana " + PageNumber, PrintFont, Brushes.Black, leftMargin, topMargin + e.MarginBounds.Height - PrintFont.GetHeight(e.Graphics));

            if (LineNumber < PrintLines.Length)
            {
                e.HasMorePages = true;
            }
            else
            {
                e.HasMorePages = false;
                PageNumber = 0;
                LineNumber = 0;
            }
            // The font and format are created and disposed on every page rather than kept between
            // pages.
            PrintFormat.Dispose();
            PrintFont.Dispose();
        }

        /// <summary>
        /// Rereads the device ID and reapplies Enabled. The loaded text, the buttons and NeedToSave
        /// are left as they are.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }

        /// <summary>
        /// Dropping the text also clears NeedToSave, so no save prompt follows.
        /// </summary>
        public void ClearLoadedJournal()
        {
            JournalLabel.Text = "";
            toolStripButtonSaveSybedor.Enabled = false;
            toolStripButtonPrintSybedor.Enabled = false;
            NeedToSave = false;
        }
    }
}

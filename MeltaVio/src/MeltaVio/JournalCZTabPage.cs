/*
 * A tab page that reads a journal from the active device, shows it as text, and can save it,
 * reopen it from an .els file, or turn it into parsed form. Loading and parsing run on
 * BackgroundWorker threads. All writes to the text box go through SetJournalLabel, and the
 * UI-thread completion handlers update the buttons and state. The fields RawType, RawJournal and
 * NeedToSave connect these steps. Loading or opening enables Save and Parse. A successful parse
 * switches saving to .elt. If the loaded journal is still unsaved, saving after a parse also
 * writes the raw text next to the parsed file as .els.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
	internal class JournalCZTabPage : TabPage
	{
		private CheckBox DeleteCheckBox;
		private ToolStripButton toolStripButtonSaveSybedor;
		private ToolStripButton toolStripButtonParse;
		
		private RichTextBox JournalLabel;
		private ProgressBar bar;
		
		/// <summary>
		/// Built in LoadConfig for the configured device. It decides whether the page is enabled
		/// and is handed to the parser.
		/// </summary>
		private SybedorCommand Command;
		
		/// <summary>
		/// Set only when a device load produced text. Saving, opening a file and ClearLoadedJournal
		/// reset it.
		/// </summary>
		private bool NeedToSave;
		
		string deviceID = "1";
		
		/// <summary>
		/// A copy of the journal text taken when a device load completes. SaveJournal writes it as
		/// .els once the visible text has been parsed.
		/// </summary>
		string RawJournal = "";
		bool RawType = true; // true == .els
		
		public JournalCZTabPage()
		{
			LoadConfig();
			InitializeTabPage();
		}
		
		private void LoadConfig()
		{
			try
			{
				// The config path is built by swapping the executable's file name for
				// "Communic.cfg". For example, C:\App\MeltaVio.exe becomes C:\App\Communic.cfg.
				Configuration conf = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName,
				                                                                                               "Communic.cfg"));
				
				deviceID = conf.GetSetting("Devices/@ActiveDeviceID");
			}
			catch (ApplicationException err)
			{
				// A configuration failure is rethrown, so it reaches the constructor's or
				// ReloadConfig's caller before Command is rebuilt.
				throw err;
			}
			
			Command = new SybedorCommand(deviceID);
			// The whole tab is disabled when the device does not allow the "JournalCZ" command.
			this.Enabled = Command.CommandEnabled("JournalCZ");
		}
		
		private void InitializeTabPage()
		{
			// Icons come from MainForm's resources.
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
			
			JournalLabel = new RichTextBox();
			JournalLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			JournalLabel.ReadOnly = true;
			JournalLabel.Width = 650;
			JournalLabel.Font = new Font("Courier New", JournalLabel.Font.SizeInPoints);
			this.Controls.Add(JournalLabel);
			
			ToolStrip toolStrip = new ToolStrip();
			ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
			ToolStripButton toolStripButtonOpen = new ToolStripButton();
			
			DeleteCheckBox = new CheckBox();
			DeleteCheckBox.Text = Localization.Instance.Localize("Button.DeleteJournal");
			DeleteCheckBox.BackColor = Color.Transparent;
			DeleteCheckBox.TextAlign = ContentAlignment.MiddleLeft;
			
			ToolStripControlHost toolStripCheckBoxFreeMemory = new ToolStripControlHost(DeleteCheckBox);
			toolStripCheckBoxFreeMemory.Padding = new Padding(3, 0, 0, 0);
			
			ToolStripSeparator toolStripSeparator3 = new ToolStripSeparator();
			
			toolStripButtonSaveSybedor = new ToolStripButton();
			// Save and Parse stay disabled until a journal has been loaded or opened.
			toolStripButtonSaveSybedor.Enabled = false;
			
			ToolStripSeparator toolStripSeparator4 = new ToolStripSeparator();
			
			toolStripButtonParse = new ToolStripButton();
			toolStripButtonParse.Enabled = false;
			
			toolStrip.SuspendLayout();
			//
			// tabProgressBarRemote
			//
			bar = new ProgressBar();
			bar.Minimum = 0;
			bar.Maximum = 100;
			bar.Dock = System.Windows.Forms.DockStyle.Bottom;
			bar.Step = 10;
			// In Marquee style the bar animates continuously, so Minimum, Maximum and Step do not
			// drive what is shown.
			bar.Style = ProgressBarStyle.Marquee;
			bar.Hide();
			this.Controls.Add(bar);
			//
			// toolStripSybedor
			//
			this.Controls.Add(toolStrip);
			//
			// this
			//
			this.Dock = System.Windows.Forms.DockStyle.Fill;
			this.Name = "tabPageJournalCZ";
			this.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.TabIndex = 0;
			this.Text = Localization.Instance.Localize("TabPage.Journal");
			this.UseVisualStyleBackColor = true;
			//
			// toolStrip
			//
			toolStrip.Items.AddRange(new ToolStripItem[] {
			                         	toolStripButtonLoadSybedor,
			                         	toolStripCheckBoxFreeMemory,
			                         	toolStripSeparator3,
			                         	toolStripButtonOpen,
			                         	toolStripButtonSaveSybedor,
			                         	toolStripSeparator4,
			                         	toolStripButtonParse});
			toolStrip.AutoSize = true;
			toolStrip.TabIndex = 5;
			//
			// toolStripButtonLoadItems
			//
			toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
			toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadJournal");
			toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
			//
			// toolStripButtonOpen
			//
			toolStripButtonOpen.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
			toolStripButtonOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonOpen.Text = Localization.Instance.Localize("Button.JournalOpenFromFile");
			toolStripButtonOpen.Click += new System.EventHandler(this.toolStripButtonOpenItems_Click);
			//
			// toolStripButtonSaveItems
			//
			toolStripButtonSaveSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
			toolStripButtonSaveSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonSaveSybedor.Text = Localization.Instance.Localize("Button.JournalSaveToFile");
			toolStripButtonSaveSybedor.Click += new System.EventHandler(this.toolStripButtonSaveItems_Click);
			//
			// toolStripButtonParse
			//
			toolStripButtonParse.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
			toolStripButtonParse.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonParse.Text = Localization.Instance.Localize("Button.JournalParse");
			toolStripButtonParse.Click += new System.EventHandler(this.toolStripButtonParse_Click);

			toolStrip.ResumeLayout(false);
			toolStrip.PerformLayout();
			
			// Leaving the tab triggers the unsaved-journal prompt.
			this.Leave += new EventHandler(JournalTabPage_Leave);
		}
		
		void toolStripButtonLoadItems_Click(object sender, EventArgs e)
		{
			// Removing the handler first means repeated loads register it only once on the form
			// that is active at click time.
			Form.ActiveForm.FormClosing -= new FormClosingEventHandler(ActiveForm_FormClosing);
			Form.ActiveForm.FormClosing += new FormClosingEventHandler(ActiveForm_FormClosing);
			
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(bw_DoWork);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
			bw.RunWorkerAsync();
			bar.Show();
		}
		
		void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			// A new provider is created for each load and disposed in finally, even when reading
			// fails.
			SybedorProvider provider = new SybedorProvider(deviceID);
			
			provider.Mode = CommunicationMode.Remote;
			
			// The text box is cleared through SetJournalLabel because this code runs on the worker
			// thread.
			SetJournalLabel("", false);
			
			try
			{
				string journal = "";
				bool cont = true;
				
				int count = 1;
				// Pages are requested from number 1 upward, and the loop stops at the first empty
				// one. If pages 1 and 2 contain text and page 3 is empty, there are three calls
				// and two pages appended, each ending in CRLF.
				while(cont){
					journal = provider.LoadJournalCZ(count);
					count++;
					
					if (journal.Length > 0) {
						SetJournalLabel(journal + "\r\n", true);
					} else {
						cont = false;
					}
				}
				
				// Deletion on the device happens only after every page has been read without an
				// ApplicationException.
				if (DeleteCheckBox.Checked) {
					provider.WriteItem("DeleteJournalCZ", -1, "");
				}
			} catch (ApplicationException err) {
				ErrorMessage.Write(err);
			} finally {
				provider.Dispose();
			}
		}
		
		delegate void SetJournalLabelCallback(string text, bool add);
		
		/// <summary>
		/// When called from a worker thread, it re-invokes itself synchronously on the UI thread.
		/// It appends when add is true and otherwise replaces the text.
		/// </summary>
		private void SetJournalLabel(string text, bool add)
		{
			if (this.InvokeRequired) {
				SetJournalLabelCallback d = new SetJournalLabelCallback(SetJournalLabel);
				this.Invoke(d, new object[] { text, add});
			} else {
				if (add) {
					JournalLabel.Text += text;
				} else {
					JournalLabel.Text = text;
				}
			}
		}

		
		/// <summary>
		/// Runs on the UI thread. Non-empty text is marked as unsaved raw journal and copied into
		/// RawJournal. Empty text disables Save and Parse.
		/// </summary>
		void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			
			if (JournalLabel.Text.Length > 0) {
				toolStripButtonSaveSybedor.Enabled = true;
				this.NeedToSave = true;
				
				toolStripButtonParse.Enabled = true;
				
				RawType = true;
				
				RawJournal = JournalLabel.Text;
				
			} else {
				toolStripButtonSaveSybedor.Enabled = false;
				this.NeedToSave = false;
				
				toolStripButtonParse.Enabled = false;
			}
			
			bar.Hide();
		}
		
		/// <summary>
		/// Opens an .els file as UTF-8. NeedToSave is cleared because the text already exists on
		/// disk.
		/// </summary>
		void toolStripButtonOpenItems_Click(object sender, EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			
			ofd.AddExtension = true;
			ofd.Filter = "Journal file (*.els)|*.els" ;
			ofd.RestoreDirectory = true;
			
			if (ofd.ShowDialog() == DialogResult.OK) {
				try {
					JournalLabel.Text = File.ReadAllText(ofd.FileName,
					                                     Encoding.UTF8);
					
					NeedToSave = false;
					
					if (JournalLabel.Text.Length > 0) {
						toolStripButtonSaveSybedor.Enabled = true;
						toolStripButtonParse.Enabled = true;
						
						RawType = true;
					} else {
						toolStripButtonSaveSybedor.Enabled = false;
						toolStripButtonParse.Enabled = false;
					}
					
				} catch (Exception error) {
					ErrorMessage.Write(error);
				}
			}
		}
		
		void toolStripButtonSaveItems_Click(object sender, EventArgs e)
		{
			SaveJournal();
		}
		
		void JournalTabPage_Leave(object sender, EventArgs e)
		{
			SaveWarning();
		}
		
		void ActiveForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			SaveWarning();
		}
		
		/// <summary>
		/// Asks only when there is unsaved device data. The answer never cancels the tab change or
		/// the form closing.
		/// </summary>
		private void SaveWarning()
		{
			if (NeedToSave) {
				if (MessageBox.Show(Localization.Instance.Localize("Journal.WarningMessage"),
				                    Localization.Instance.Localize("Journal.WarningTitle"),
				                    MessageBoxButtons.YesNo) == DialogResult.Yes) {
					SaveJournal();
				}
			}
		}
		
		private void SaveJournal()
		{
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.AddExtension = true;
			// The file filter follows the form of the visible text: raw .els or parsed .elt.
			if (RawType) {
				sfd.Filter = "Journal file (*.els)|*.els" ;
			} else {
				sfd.Filter = "Journal file (*.elt)|*.elt" ;
			}
			sfd.RestoreDirectory = true;
			
			if (sfd.ShowDialog() == DialogResult.OK) {
				try {
					// After parsing an unsaved device load, the raw text is also saved. For
					// example, choosing report.elt writes report.els with the raw journal and
					// report.elt with the parsed text.
					if (!RawType && NeedToSave) {
						File.WriteAllText(Path.ChangeExtension(sfd.FileName, "els"),
						                  RawJournal,
						                  Encoding.UTF8);
					}
					
					File.WriteAllText(sfd.FileName,
					                  JournalLabel.Text,
					                  Encoding.UTF8);
					
					// NeedToSave is cleared only after both writes succeed. Cancelling the dialog
					// or a write error leaves it set.
					NeedToSave = false;
				} catch (Exception error) {
					ErrorMessage.Write(error);
				}
			}
		}
		
		void toolStripButtonParse_Click(object sender, EventArgs e)
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(bw_Parse);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_ParseCompleted);
			// The current text is passed as the worker argument, so the worker does not read the
			// control from its thread.
			bw.RunWorkerAsync(JournalLabel.Text);
			bar.Show();
		}
		
		void bw_Parse(object sender, DoWorkEventArgs e)
		{
			JournalParser journalParser = new JournalParser();
			// Replaces the displayed journal with the parser's output.
			SetJournalLabel(journalParser.Parse((string)(e.Argument),Command), false);
		}
		
		void bw_ParseCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Only a successful parse disables Parse and switches RawType, so the next save uses
			// .elt.
			if (e.Error != null) {
				ErrorMessage.Write(e.Error);
			} else {
				toolStripButtonParse.Enabled = false;
				RawType = false;
			}
			
			bar.Hide();
		}
		
		/// <summary>
		/// Re-reads the device ID, rebuilds Command and re-evaluates whether the tab is enabled.
		/// </summary>
		public void ReloadConfig()
		{
			LoadConfig();
		}
		
		/// <summary>
		/// Returns the buttons and flags to their state before any journal was loaded.
		/// </summary>
		public void ClearLoadedJournal()
		{
			JournalLabel.Text = "";
			toolStripButtonSaveSybedor.Enabled = false;
			toolStripButtonParse.Enabled = false;
			RawType = true;
			NeedToSave = false;
		}
	}
}

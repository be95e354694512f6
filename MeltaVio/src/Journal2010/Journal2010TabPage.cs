/*
 * Runs a Windows Forms tab that gathers electronic journal text from a cash register device, from
 * a separate reader device, or from files, then shows, saves, checksums and synchronizes it. Each
 * long operation runs on its own BackgroundWorker with a cancellable progress bar, and the button
 * handlers start them through StartBackgroundWorker. Every load path adds text to the shared
 * RawJournal buffer, with carriage returns removed, and may also append raw or decoded text to the
 * RichTextBox through SetJournalLabel, which marshals to the UI thread. RawJournal feeds saving
 * and the CRC check. NeedToSave makes the tab offer a save when the user leaves it or closes the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belrovik.Sybedor.Communication; using System.Diagnostics; using System.Threading; using System.IO; using System.ComponentModel;
using System.Windows.Forms; using System.Drawing; using System.Xml;

namespace MeltaVio
{
    internal class Journal2010TabPage : TabPage
    {
        #region GraphicItems

        private CheckBox DeleteCheckBox;
        private CheckBox DisplayCheckBox;
        private CheckBox OnlyTextCheckBox;
        private ToolStripButton toolStripButtonDReaderRead;
        private ToolStripButton toolStripButtonDReaderArchiveLoad;
        private ToolStripButton toolStripButtonSaveSybedor;
        private ToolStripButton toolStripButtonCheckCRC;
        private ToolStripButton toolStripButtonSynchronization;
        private RichTextBox JournalLabel;
        #endregion

        /// <summary>
        /// Built in LoadConfig for the active device ID. It supplies the text encoding for every
        /// file read and write, decoding of journal data, and the permission check that sets
        /// Enabled.
        /// </summary>
        private SybedorCommand Command;
        /// <summary>
        /// Accumulated journal text with carriage returns stripped. ClearLoadedJournal and
        /// JournalOpen replace it with a new builder rather than clearing it. SaveJournal and the
        /// CRC check read from it.
        /// </summary>
        private StringBuilder RawJournal = new StringBuilder();
        /// <summary>
        /// Set only by JournalLoadCompleted, when a device load left data, and cleared by a
        /// successful save or by opening a file. SaveWarning prompts only while it is true.
        /// </summary>
        private Boolean NeedToSave = false;

        /// <summary>
        /// Holds only the most recently started worker. StartBackgroundWorker overwrites it, and
        /// the DoWork methods poll its CancellationPending, so operations must run one at a time.
        /// </summary>
        private BackgroundWorker communicationBackgroundWorker;
        private ItemLoadBar CommunicationBar;
        /// <summary>
        /// Running total of the amounts passed to ReportProgress. It is reset to zero when each
        /// worker starts and pushed to the load bar as ItemIndex.
        /// </summary>
        private Int32 progress = 0;

        /// <summary>
        /// Overwritten by LoadConfig in the constructor before any provider is created from it.
        /// </summary>
        private String deviceID = "1";

        /// <summary>
        /// LoadConfig runs first because it sets Enabled and builds Command. InitializeTabPage only
        /// builds controls.
        /// </summary>
        public Journal2010TabPage()
        {
            LoadConfig();

            InitializeTabPage();
        }

        #region InitializeTabPage

        /// <summary>
        /// Reads the active device ID from a config file in the executable's folder. The folder is
        /// found by replacing the module name in the full module path, so "C:\App\app.exe" becomes
        /// "C:\App\Communic.cfg". It then rebuilds Command and enables the whole tab only if the
        /// "Journal2010" command is allowed for that device. An ApplicationException from the
        /// config is rethrown, which leaves Command unbuilt.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                Configuration Config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                deviceID = Config.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException ex)
            {
                throw ex;
            }

            Command = new SybedorCommand(deviceID);
            Enabled = Command.CommandEnabled("Journal2010");
        }

        /// <summary>
        /// Builds the text view and a single toolbar. The RichTextBox is added before the
        /// ToolStrip, which docks to the top by default. Docking is laid out from the last-added
        /// control backwards, so the toolbar takes its strip first and the Fill text box gets the
        /// rest.
        /// </summary>
        private void InitializeTabPage()
        {
            // Button images come from MainForm's resources, so those resource names must exist
            // there.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

            JournalLabel = new RichTextBox();
            this.JournalLabel.Dock = DockStyle.Fill;
            this.JournalLabel.ReadOnly = true;
            this.JournalLabel.Width = 650;
            this.JournalLabel.Font = new Font("Courier New", this.JournalLabel.Font.SizeInPoints);
            this.Controls.Add(JournalLabel);


            ToolStrip toolStripJournals = new ToolStrip();
            ToolStripLabel toolStripLabelECR = new ToolStripLabel();
            toolStripLabelECR.Text = Localization.Instance.Localize("Button.ECRTitle");
            toolStripLabelECR.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(238)));
            #region toolStripButtonLoadItems

            ToolStripButton toolStripButtonLoadItems = new ToolStripButton();
            ToolStripButton toolStripButtonOpenItems = new ToolStripButton();
            DeleteCheckBox = new CheckBox();
            DeleteCheckBox.Text = Localization.Instance.Localize("Button.DeleteJournal");
            DeleteCheckBox.BackColor = Color.Transparent;
            DeleteCheckBox.TextAlign = ContentAlignment.MiddleLeft;
            ToolStripControlHost toolStripControlDeleteCheckBox = new ToolStripControlHost(DeleteCheckBox);
            toolStripControlDeleteCheckBox.Padding = new Padding(3,0,0,0);
            ToolStripSeparator toolStripSeparatorDLoad = new ToolStripSeparator();
            DisplayCheckBox = new CheckBox();
            DisplayCheckBox.Text = Localization.Instance.Localize("Button.DisplayOnScreen");
            DisplayCheckBox.BackColor = Color.Transparent;
            DisplayCheckBox.TextAlign = ContentAlignment.MiddleLeft;
            ToolStripControlHost toolStripControlDisplayCheckBox = new ToolStripControlHost(DisplayCheckBox);
            toolStripControlDisplayCheckBox.Padding = new Padding(3, 0, 0, 0);
            DisplayCheckBox.CheckedChanged +=new EventHandler(DisplayCheckBox_CheckedChanged);
            OnlyTextCheckBox = new CheckBox();
            OnlyTextCheckBox.Text = Localization.Instance.Localize("Button.OnlyTextPart");
            OnlyTextCheckBox.BackColor = Color.Transparent;
            OnlyTextCheckBox.TextAlign = ContentAlignment.MiddleLeft;
            // OnlyTextCheckBox starts checked and disabled. It only becomes editable while
            // DisplayCheckBox is checked, as handled in DisplayCheckBox_CheckedChanged.
            OnlyTextCheckBox.Checked = true;
            OnlyTextCheckBox.Enabled = false;
            ToolStripControlHost toolStripControlOnlyTextLoadCheckBox = new ToolStripControlHost(OnlyTextCheckBox);
            toolStripControlOnlyTextLoadCheckBox.Padding = new Padding(3, 0, 0, 0);
            ToolStripSeparator toolStripSeparatorDReader = new ToolStripSeparator();

            ToolStripLabel toolStripLabelDReader = new ToolStripLabel();
            toolStripLabelDReader.Text = Localization.Instance.Localize("Button.DReaderTitle");
            toolStripLabelDReader.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(238)));

            #region toolStripButtonDReaderRead
            toolStripButtonDReaderRead = new ToolStripButton();
            toolStripButtonDReaderRead.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonDReaderRead.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonDReaderRead.Text = Localization.Instance.Localize("Button.DReaderRead");
            toolStripButtonDReaderRead.Click += new EventHandler(toolStripButtonDReaderRead_Click);
            #endregion
            #region toolStripButtonDReaderArchiveLoad
            toolStripButtonDReaderArchiveLoad = new ToolStripButton();
            toolStripButtonDReaderArchiveLoad.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonDReaderArchiveLoad.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonDReaderArchiveLoad.Text = Localization.Instance.Localize("Button.DReaderArchiveLoad");
            toolStripButtonDReaderArchiveLoad.Click += new System.EventHandler(toolStripButtonDReaderArchiveLoad_Click);
            #endregion
            #region toolStripButtonDReaderInfo
            ToolStripButton toolStripButtonDReaderInfo = new ToolStripButton();
            toolStripButtonDReaderInfo.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonDReaderInfo.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonDReaderInfo.Text = Localization.Instance.Localize("Button.DReaderInfo");
            toolStripButtonDReaderInfo.Click +=new System.EventHandler(toolStripButtonDReaderInfo_Click);
            #endregion
            ToolStripSeparator toolStripSeparatorDOpen = new ToolStripSeparator();

            #region toolStripButtonLoadItems
            toolStripButtonLoadItems.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadItems.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadItems.Text = Localization.Instance.Localize("Button.LoadJournal");
            toolStripButtonLoadItems.Click += new System.EventHandler(toolStripButtonLoadItems_Click);
            #endregion
            #region toolStripButtonOpenItems
            toolStripButtonOpenItems.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonOpenItems.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonOpenItems.Text = Localization.Instance.Localize("Button.JournalOpenFromFile");
            toolStripButtonOpenItems.Click += new System.EventHandler(toolStripButtonOpenItems_Click);
            #endregion
            #region toolStripButtonSaveSybedor
            toolStripButtonSaveSybedor = new ToolStripButton();
            toolStripButtonSaveSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonSaveSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonSaveSybedor.Text = Localization.Instance.Localize("Button.JournalSaveToFile");
            toolStripButtonSaveSybedor.Click += new System.EventHandler(toolStripButtonSaveItems_Click);
            // Save and CRC stay disabled until a finished worker leaves RawJournal non-empty, as
            // set in CommunicationBackgroundWorkerCompleted.
            toolStripButtonSaveSybedor.Enabled = false;
            #endregion
            ToolStripSeparator toolStripSeparatorDSave = new ToolStripSeparator();
            #region toolStripButtonCheckCRC
            toolStripButtonCheckCRC = new ToolStripButton();
            toolStripButtonCheckCRC.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonCheckCRC.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonCheckCRC.Text = Localization.Instance.Localize("Button.CheckCRC");
            toolStripButtonCheckCRC.Click += new System.EventHandler(toolStripButtonCheckCRC_Click);
            toolStripButtonCheckCRC.Enabled = false;
            #endregion
            #region toolStripButtonSynchronization
            toolStripButtonSynchronization = new ToolStripButton();
            toolStripButtonSynchronization.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonSynchronization.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonSynchronization.Text = Localization.Instance.Localize("Button.Synchronization");
            toolStripButtonSynchronization.Click += new System.EventHandler(toolStripButtonSynchronization_Click);
            #endregion
            #endregion

            toolStripJournals.SuspendLayout();
            // 
            // tabPageJournal2010
            // 
            this.Controls.Add(toolStripJournals);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageJournal2010";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.Journal");
            this.UseVisualStyleBackColor = true;

            #region toolStripJournals
            // 
            // toolStripJournals
            // 
            toolStripJournals.Items.AddRange(new ToolStripItem[] { toolStripLabelECR,
                toolStripButtonLoadItems, toolStripControlDeleteCheckBox ,
                toolStripSeparatorDReader , toolStripLabelDReader,
                toolStripButtonDReaderRead, toolStripButtonDReaderArchiveLoad, toolStripButtonDReaderInfo,
                toolStripSeparatorDLoad, toolStripControlDisplayCheckBox,
                toolStripControlOnlyTextLoadCheckBox,
                toolStripSeparatorDOpen, toolStripButtonOpenItems,
                toolStripButtonSaveSybedor, toolStripSeparatorDSave,
                toolStripButtonCheckCRC, toolStripButtonSynchronization });
            toolStripJournals.AutoSize = true;
            toolStripJournals.TabIndex = 5;
            #endregion
            toolStripJournals.ResumeLayout(false);
            toolStripJournals.PerformLayout();
            // Leaving the tab offers to save unsaved device data through SaveWarning.
            this.Leave += new System.EventHandler(JournalTabPage_Leave);
        }

        #endregion

        #region toolStripButtonLoadItems
        #region Display checkboxes

        /// <summary>
        /// The "only text" option matters only when display is on, so it is enabled exactly when
        /// display is checked.
        /// </summary>
        private void DisplayCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            OnlyTextCheckBox.Enabled = DisplayCheckBox.Checked;
        }

        #endregion
        /// <summary>
        /// The handler is removed before it is added so that repeated loads keep exactly one
        /// FormClosing subscription and the save prompt appears only once.
        /// </summary>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            ClearLoadedJournal();

            FindForm().FormClosing -= new FormClosingEventHandler(ActiveForm_FormClosing);
            FindForm().FormClosing += new FormClosingEventHandler(ActiveForm_FormClosing);

            StartBackgroundWorker(new DoWorkEventHandler(JournalLoad), null, Localization.Instance.Localize("Loading"), new RunWorkerCompletedEventHandler(JournalLoadCompleted));
        }
        /// <summary>
        /// Runs on the worker thread. It first reads numbered CZ records from index 1 upward until
        /// the device returns an empty string. It then initializes the journal and reads chunks
        /// with LoadJournal until one comes back empty. Every piece is appended to
        /// journal/&lt;serial&gt;/journal.tmp and to RawJournal. Cancellation returns at the next
        /// check with whatever was gathered. Only ApplicationException is caught and reported, and
        /// the finally block disposes the provider in every case.
        /// </summary>
        private void JournalLoad(object sender, DoWorkEventArgs e)
        {
            SybedorProvider provider = new SybedorProvider(deviceID);
            provider.Mode = CommunicationMode.Default; Thread.CurrentThread.Priority = ThreadPriority.Highest;
            try
            {
                string deviceDir = Path.Combine("journal", provider.DeviceSerialNumber);
                if (!Directory.Exists(deviceDir)) { Directory.CreateDirectory(deviceDir); }
                string tempJournalFile = Path.Combine(deviceDir, "journal.tmp");
                // Removes a temp file left by an earlier run, because later steps only append to
                // this file.
                if (File.Exists(tempJournalFile)) { File.Delete(tempJournalFile); }

                String currentJournalData = "";

                Int32 itemCount = 1;
                while (true) // All CZ records.
                {
                    if (communicationBackgroundWorker.CancellationPending) { return; }

                    currentJournalData = provider.LoadJournalCZ(itemCount);
                    if (String.IsNullOrEmpty(currentJournalData)) { break; }

                    // CZ records get a line break added and are never decoded. They are displayed
                    // raw only when display is on and "only text" is off.
                    StoreAndDisplayJournalData(currentJournalData + "\n", tempJournalFile,
                        DisplayCheckBox.Checked && !OnlyTextCheckBox.Checked, false);
                    ++itemCount;
                }

                currentJournalData = "";

                provider.InitializeJournal2010();

                while (true)
                {
                    if (communicationBackgroundWorker.CancellationPending) { return; }

                    currentJournalData = provider.LoadJournal();
                    if (String.IsNullOrEmpty(currentJournalData)) { break; }

                    // Journal chunks are displayed decoded whenever display is on, with no extra
                    // line break.
                    StoreAndDisplayJournalData(currentJournalData, tempJournalFile,
                        DisplayCheckBox.Checked, true);
                }

                if (DeleteCheckBox.Checked)
                {
                    if (communicationBackgroundWorker.CancellationPending) { return; }

                    // The temp file is renamed to today's date with the next free numeric
                    // extension in the device folder, so earlier archives are not overwritten.
                    string finalJournalFile = Path.Combine(deviceDir, DateTime.Now.ToString("yyyyMMdd") + "." +
                        GetExtensionIndex(deviceDir).ToString());
                    File.Move(tempJournalFile, finalJournalFile);

                    String [] journalStatus = provider.ReadItemData("DeleteJournal2010Read13", 1).Split(';');
                    // The last ';'-separated field of the status item is read as hex and written
                    // back in decimal as the delete value. For example, a final field of "1A2B"
                    // becomes 6699. A non-hex field throws FormatException, which this method's
                    // catch does not handle.
                    Int64 EJLength = Int64.Parse(journalStatus[journalStatus.Length - 1], System.Globalization.NumberStyles.HexNumber);
                    provider.WriteItem("DeleteJournal2010", -1, EJLength.ToString());
                }
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
            }
            finally
            {
                provider.Dispose();
            }
        }

        /// <summary>
        /// NeedToSave is true whenever anything arrived, including partial data from a cancelled
        /// run.
        /// </summary>
        private void JournalLoadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            NeedToSave = RawJournal.Length > 0;
            CommunicationBackgroundWorkerCompleted();
        }
        /// <summary>
        /// Display uses the text as received, optionally decoded. The file, RawJournal and the
        /// progress count all use the text after carriage returns are removed.
        /// </summary>
        private void StoreAndDisplayJournalData(String currentJournalData, String tempJournalFile, Boolean display, Boolean decodeData)
        {
            if (display)
            {
                if (decodeData)
                {
                    SetJournalLabel(Command.DecodeData(currentJournalData));
                }
                else
                {
                    SetJournalLabel(currentJournalData);
                }
            }
            currentJournalData = currentJournalData.Replace("\r", "");
            File.AppendAllText(tempJournalFile, currentJournalData, Command.SybedorEncoding);
            RawJournal.Append(currentJournalData);

            communicationBackgroundWorker.ReportProgress(currentJournalData.Length);
        }
        /// <summary>
        /// Returns one more than the largest purely numeric file extension in the folder, or 1 if
        /// there is none. Extensions that do not parse, such as "tmp", are ignored. For files
        /// "a.1", "a.3" and "journal.tmp", the indexes are [1, 3], the maximum is 3, and the result
        /// is 4.
        /// </summary>
        private Int32 GetExtensionIndex(String deviceDir)
        {
            Int32 extensionIndex = 0;
            String[] existingJournals = Directory.GetFiles(deviceDir);
            if (existingJournals.Length > 0)
            {
                List<Int32> extensionIndexes = new List<Int32>();
                foreach (String journalFile in existingJournals)
                {
                    Int32 currentIndex = 0;
                    if (Int32.TryParse(Path.GetExtension(journalFile).TrimStart('.'), out currentIndex))
                    {
                        extensionIndexes.Add(currentIndex);
                    }
                }
                if (extensionIndexes.Count > 0)
                {
                    extensionIndexes.Sort();
                    extensionIndex = extensionIndexes[extensionIndexes.Count - 1];
                }
            }
            return ++extensionIndex;
        }
        private delegate void SetJournalLabelCallback(String text);
        /// <summary>
        /// Safe to call from a worker: off the UI thread it re-invokes itself synchronously through
        /// Invoke, so the worker waits until the text is appended. Text is always appended, never
        /// replaced.
        /// </summary>
        private void SetJournalLabel(String text)
        {
            if (this.InvokeRequired)
            {
                SetJournalLabelCallback d = new SetJournalLabelCallback(SetJournalLabel);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.JournalLabel.Text += text;
            }
        }
        private delegate String GetRawJournalCallback();
        /// <summary>
        /// Uses the same marshalling pattern, returning the buffer's text read on the UI thread.
        /// </summary>
        private String GetRawJournal()
        {
            if (this.InvokeRequired)
            {
                return this.Invoke(new GetRawJournalCallback(GetRawJournal)).ToString();
            }
            else
            {
                return RawJournal.ToString();
            }
        }
        #endregion

        #region toolStripButtonDReaderRead
        /// <summary>
        /// Collects the reader settings in a dialog and passes them to the worker as one ';'-joined
        /// string in the order Dir, SerialPort, StatementNumber, StatementDate. SybedorReaderLoad
        /// splits them back in that order, so no field may contain ';'.
        /// </summary>
        private void toolStripButtonDReaderRead_Click(object sender, EventArgs e)
        {
            DReaderInput inputDialog = new DReaderInput();
            if (inputDialog.ShowDialog() == DialogResult.OK)
            {
                if (!Directory.Exists("journal")) { Directory.CreateDirectory("journal"); }
                ClearLoadedJournal();
                FindForm().FormClosing -= new FormClosingEventHandler(ActiveForm_FormClosing);
                FindForm().FormClosing += new FormClosingEventHandler(ActiveForm_FormClosing);
                StartBackgroundWorker(new DoWorkEventHandler(SybedorReaderLoad),
                    inputDialog.Dir + ";" + inputDialog.SerialPort + ";" +
                    inputDialog.StatementNumber + ";" + inputDialog.StatementDate,
                    Localization.Instance.Localize("Loading"),
                    new RunWorkerCompletedEventHandler(SybedorReaderLoadCompleted));
            }
        }

        private void SybedorReaderLoad(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            // StatementNumber and StatementDate go through Convert, so a non-numeric number or an
            // unparsable date throws on the worker and reaches the completed handler as e.Error.
            String[] args = e.Argument.ToString().Split(';');
            String dir = args[0];
            String serialPort = args[1];
            Int32 stmNumber = Convert.ToInt32(args[2]);
            DateTime stmDate = Convert.ToDateTime(args[3]);

            // Chooses a non-existing archive name. If yyyyMMdd.dra is taken, it tries
            // yyyyMMdd_1.dra, then yyyyMMdd_2.dra, and so on until a free name is found.
            String filePath = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".dra");
            if (File.Exists(filePath))
            {
                int cnt = 1;
                while (true)
                {
                    filePath = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + "_" + cnt.ToString() + ".dra");
                    if (!File.Exists(filePath)) { break; }
                    cnt++;
                }
            }

            // The provider is built from Command's device number and type plus the chosen serial
            // port, not from deviceID.
            SybedorProvider reader = new SybedorProvider(Command.EcrNumber, Command.EcrType, serialPort, 38400);
            reader.Mode = CommunicationMode.Default;
            try
            {
                reader.SybedorReaderRead(stmNumber, stmDate, filePath, communicationBackgroundWorker);
                // The file path is returned only on completion without cancellation. A null Result
                // tells SybedorReaderLoadCompleted not to start parsing.
                if (communicationBackgroundWorker.CancellationPending == false)
                { e.Result = filePath; }
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// CommunicationBackgroundWorkerCompleted must run before the parse worker starts.
        /// StartBackgroundWorker replaces CommunicationBar, so in the reverse order the new bar
        /// would be closed and nulled at once. The parse step uses the default completion handler,
        /// which does not set NeedToSave.
        /// </summary>
        private void SybedorReaderLoadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CommunicationBackgroundWorkerCompleted();
            if (e.Error != null)
            {
                ErrorMessage.Write(e.Error);
            }
            else if (e.Result != null)
            {
                StartBackgroundWorker(new DoWorkEventHandler(SybedorReaderParseData), e.Result.ToString(),
                    Localization.Instance.Localize("Processing"));
            }
        }
        #endregion

        #region toolStripButtonDReaderArchiveLoad
        private void toolStripButtonDReaderArchiveLoad_Click(object sender, EventArgs e)
        {
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.Filter = "Archive file (*.dra)|*.dra";
            openDialog.RestoreDirectory = true;
            if (openDialog.ShowDialog() == DialogResult.OK)
            {
                if (!Directory.Exists("journal")) { Directory.CreateDirectory("journal"); }
                ClearLoadedJournal();
                FindForm().FormClosing -= new FormClosingEventHandler(ActiveForm_FormClosing);
                FindForm().FormClosing += new FormClosingEventHandler(ActiveForm_FormClosing);
                StartBackgroundWorker(new DoWorkEventHandler(SybedorReaderParseData), openDialog.FileName,
                    Localization.Instance.Localize("Processing"));
            }
        }

        /// <summary>
        /// Splits a reader archive into statements at each "SYBEDOR" separator. For each statement,
        /// the part before "&lt;&lt;&lt;BONBEGIN&gt;&gt;&gt;" is split at "65;" into items, and
        /// Command.GetData converts each item. Converted items plus the raw tail from the marker
        /// onward are appended to RawJournal and written to a new numbered file in
        /// journal/&lt;stamp&gt;. Each statement must contain the marker, because IndexOf returns
        /// -1 without it and Remove(-1) throws.
        /// </summary>
        private void SybedorReaderParseData(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            String fileData = File.ReadAllText(e.Argument.ToString(), Command.SybedorEncoding);
            foreach (String statement in fileData.Split(new String[] { "SYBEDOR" }, StringSplitOptions.RemoveEmptyEntries))
            {
                communicationBackgroundWorker.ReportProgress(statement.Length);

                Int32 endOfDataIndex = statement.IndexOf("<<<BONBEGIN>>>");
                Int32 itemCount = 1;
                StringBuilder shortStatement = new StringBuilder();

                String currentData = "";
                Boolean hasEmpty = false;
                String dateTimeStamp = "";

                foreach (String item in statement.Remove(endOfDataIndex).Split(new String[] { "65;" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Items shorter than four characters are skipped without advancing itemCount,
                    // but they mark the next real item to be prefixed with its index.
                    if (item.Length < 4) { hasEmpty = true; continue; }

                    if (communicationBackgroundWorker.CancellationPending) { return; }
                    communicationBackgroundWorker.ReportProgress(item.Length / 2);

                    String itemNBytes = item;
                    // For example, if an empty fragment precedes the first real item, itemCount is
                    // still 1, so that item is sent as "1;<item>". Item number 65 is always
                    // prefixed.
                    if (hasEmpty || itemCount == 65)
                    {
                        itemNBytes = itemCount.ToString() + ";" + itemNBytes;
                        hasEmpty = false;
                    }

                    currentData = Command.GetData("SybedorReaderJournalCZ", itemCount, 
                        Command.SybedorEncoding.GetBytes(itemNBytes)) ;
                    if (currentData.Length > 0)
                    {
                        shortStatement.Append(currentData + "\n");

                        // Only the first converted item starting with "13" sets the stamp, because
                        // a non-empty stamp blocks later ones. It needs at least 12 trailing hex
                        // characters, or Substring or Byte.Parse throws.
                        if (currentData.StartsWith("13") && String.IsNullOrEmpty(dateTimeStamp))
                        {   
                            List<Byte> dateTime = new List<Byte>();
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 12, 2), System.Globalization.NumberStyles.HexNumber));
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 10, 2), System.Globalization.NumberStyles.HexNumber));
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 8, 2), System.Globalization.NumberStyles.HexNumber));
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 6, 2), System.Globalization.NumberStyles.HexNumber));
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 4, 2), System.Globalization.NumberStyles.HexNumber));
                            dateTime.Add(Byte.Parse(currentData.Substring(currentData.Length - 2, 2), System.Globalization.NumberStyles.HexNumber));
                            // The six trailing hex byte pairs become ASCII characters. For
                            // example, trailing "303132333435" gives bytes 0x30 to 0x35 and the
                            // stamp "r012345", which names the output folder.
                            dateTimeStamp = "r" + Encoding.ASCII.GetString(dateTime.ToArray());
                        }
                    }
                    ++itemCount;
                }
                // The converted lines are shown as they are, not decoded, and only when display is
                // on and "only text" is off.
                if (DisplayCheckBox.Checked && !OnlyTextCheckBox.Checked)
                {
                    SetJournalLabel(shortStatement.ToString());
                }
                // The tail from the marker to the end of the statement is kept unchanged, added to
                // both the saved file and RawJournal, and decoded for display whenever display is
                // on.
                String shortEndOfData = statement.Substring(endOfDataIndex);

                communicationBackgroundWorker.ReportProgress(shortEndOfData.Length / 2);

                shortStatement.Append(shortEndOfData);
                RawJournal.Append(shortStatement.ToString().Replace("\r", ""));

                // Ошибка в файле.
                if (String.IsNullOrEmpty(dateTimeStamp)) { dateTimeStamp = "x000000"; }

                String deviceDir = Path.Combine("journal", dateTimeStamp);
                if (!Directory.Exists(deviceDir)) { Directory.CreateDirectory(deviceDir); }
                // The file name uses today's date with the next numeric extension from
                // GetExtensionIndex, so statements sharing a stamp get extensions .1, .2, and so
                // on.
                String filePath = Path.Combine(deviceDir, DateTime.Now.ToString("yyyyMMdd") + "." + GetExtensionIndex(deviceDir).ToString());
                File.WriteAllText(filePath, shortStatement.ToString(), Command.SybedorEncoding);

                if (DisplayCheckBox.Checked)
                {
                    SetJournalLabel(Command.DecodeData(shortEndOfData));
                }
            }
        }
        #endregion

        #region toolStripButtonDReaderInfo
        /// <summary>
        /// Runs synchronously on the UI thread. The reply must have at least three ';'-separated
        /// fields: statement count, card size and free size. The last two must be integers, or
        /// Convert throws before the message box is shown.
        /// </summary>
        private void toolStripButtonDReaderInfo_Click(object sender, EventArgs e)
        {
            SybedorProvider dp = new SybedorProvider(deviceID);
            dp.Mode = CommunicationMode.Default;
            try
            {
                string [] result = dp.SybedorReaderInfo().Split(';');
                MessageBox.Show(
                    Localization.Instance.Localize("DReaderInfo.StatementCount") + result[0] + "\r\n" + 
                    Localization.Instance.Localize("DReaderInfo.SDSize") + Common.FormatBytes(Convert.ToInt64(result[1])) + "\r\n" + 
                    Localization.Instance.Localize("DReaderInfo.SDFreeSize") + Common.FormatBytes(Convert.ToInt64(result[2])), 
                    Localization.Instance.Localize("DReaderInfo.Title"));
            }
            finally
            {
                dp.Dispose();
            }
        }
        #endregion

        #region toolStripButtonOpenItems
        private void toolStripButtonOpenItems_Click(object sender, EventArgs e)
        {
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.AddExtension = true;
            openDialog.Filter = "Journal file (*.*)|*.*";
            openDialog.RestoreDirectory = true;
            if (openDialog.ShowDialog() == DialogResult.OK)
            {
                ClearLoadedJournal();
                try
                {
                    StartBackgroundWorker(new DoWorkEventHandler(JournalOpen), openDialog.FileName,
                        Localization.Instance.Localize("LoadingFile"), new RunWorkerCompletedEventHandler(JournalOpenCompleted));
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(ex);
                }
            }
        }

        /// <summary>
        /// Replaces RawJournal with the file's lines, each ended by "\n". Because ReadAllLines
        /// drops line endings, CRLF files are normalized too. Each line is decoded and appended to
        /// the view, which costs one UI Invoke per line.
        /// </summary>
        private void JournalOpen(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            Int32 tempProgress = 0;
            RawJournal = new StringBuilder();
            string[] journalLines = File.ReadAllLines(e.Argument.ToString(), Command.SybedorEncoding);
            foreach (string journalLine in journalLines)
            {
                if (communicationBackgroundWorker.CancellationPending) { break; }

                tempProgress += journalLine.Length;
                // Progress is batched. For example, with 400-character lines, the third line
                // brings the total to 1200, so 1200 is reported and the counter resets. A
                // remainder under 1000 at the end is never reported.
                if (tempProgress > 1000) 
                { 
                    communicationBackgroundWorker.ReportProgress(tempProgress);
                    tempProgress = 0;
                }

                RawJournal.Append(journalLine + "\n");
                SetJournalLabel(Command.DecodeData(journalLine + "\n"));
            }
        }

        /// <summary>
        /// Content opened from a file is already saved, so NeedToSave is cleared even on error or
        /// cancel.
        /// </summary>
        private void JournalOpenCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            NeedToSave = false;
            CommunicationBackgroundWorkerCompleted();
            if (e.Error != null)
            {
                ErrorMessage.Write(e.Error);
            }
        }
        #endregion

        #region toolStripButtonSaveItems
        private void toolStripButtonSaveItems_Click(object sender, EventArgs e)
        {
            SaveJournal();
        }
        #endregion

        #region Save and clear methods
        private void JournalTabPage_Leave(object sender, EventArgs e)
        {  
           SaveWarning();
        }

        /// <summary>
        /// Only prompts and saves. FormClosingEventArgs.Cancel is not set, so the form still closes
        /// whatever the answer.
        /// </summary>
        private void ActiveForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWarning();
        }

        private void SaveWarning()
        {
            if ((NeedToSave) && (MessageBox.Show(Localization.Instance.Localize("Journal.WarningMessage"), Localization.Instance.Localize("Journal.WarningTitle"), MessageBoxButtons.YesNo) == DialogResult.Yes))
            {
                SaveJournal();
            }
        }

        /// <summary>
        /// Writes RawJournal in Command's encoding. NeedToSave is cleared only when a file was
        /// chosen and the write succeeded, so dismissing the dialog keeps the warning active.
        /// </summary>
        private void SaveJournal()
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.AddExtension = true;
            saveDialog.Filter = "Journal file (*.elt)|*.elt";
            saveDialog.RestoreDirectory = true;
            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(saveDialog.FileName, RawJournal.ToString(), Command.SybedorEncoding);
                    NeedToSave = false;
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(ex);
                }
            }
        }
        #endregion

        #region toolStripButtonCheckCRC
        /// <summary>
        /// Splits RawJournal at "\n", keeping empty entries, and lets CRC32.SelectJournalData pick
        /// the data using Command. It then encodes the result with the device encoding and shows
        /// the checksum string from CalculateCRC32.
        /// </summary>
        private void toolStripButtonCheckCRC_Click(object sender, EventArgs e)
        {
            CRC32 crcBuilder = new CRC32();
            String csvSelectedJournalData = crcBuilder.SelectJournalData(
                RawJournal.ToString().Split(new String[] { "\n" }, StringSplitOptions.None), Command);
            String csvCRC32 = crcBuilder.CalculateCRC32(Command.SybedorEncoding.GetBytes(csvSelectedJournalData));
            MessageBox.Show(csvCRC32);
        }
        #endregion

        #region Synchronization

        private void toolStripButtonSynchronization_Click(object sender, EventArgs e)
        {
            JournalDirInput dirDialog = new JournalDirInput();
            if (dirDialog.ShowDialog() == DialogResult.OK)
            {
                StartBackgroundWorker(new DoWorkEventHandler(SynchronizeJournals), dirDialog.Dir,
                    Localization.Instance.Localize("Processing"), new RunWorkerCompletedEventHandler(SynchronizeJournalsCompleted),
                    LoadBarType.Items);
            }
        }

        /// <summary>
        /// The dialog value "all" becomes the pattern "*", which matches every top-level folder
        /// under "journal". Any other value is used as the search pattern itself. Each folder
        /// reports one unit, matching the Items bar type. All exceptions are caught and reported
        /// here, so the completed handler always shows the done message.
        /// </summary>
        private void SynchronizeJournals(object sender, DoWorkEventArgs e)
        {
            try
            {
                JournalSynchronization journalSynchronization = new JournalSynchronization();
                String[] deviceDirs = Directory.GetDirectories("journal", e.Argument.ToString() == "all" ? "*" : e.Argument.ToString(), SearchOption.TopDirectoryOnly);
                foreach (String deviceDir in deviceDirs)
                {
                    if (communicationBackgroundWorker.CancellationPending) { break; }
                    communicationBackgroundWorker.ReportProgress(1);
                    journalSynchronization.Synchronize(deviceDir, Command);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage.Write(ex);
            }
        }

        private void SynchronizeJournalsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CommunicationBackgroundWorkerCompleted();

            MessageBox.Show(Localization.Instance.Localize("JournalSynchronizationDone"));
        }
        #endregion

        #region Aditional methods

        /// <summary>
        /// Re-reads the config so that a changed active device gets a new Command and a new Enabled
        /// state. The existing RawJournal is kept.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }

        /// <summary>
        /// Resets the view and buffer and disables Save and CRC. It does not touch NeedToSave.
        /// </summary>
        public void ClearLoadedJournal()
        {
            JournalLabel.Text = "";
            RawJournal = new StringBuilder();
            EnableButtons(false);
        }
        private void EnableButtons(Boolean enable)
        {
            toolStripButtonSaveSybedor.Enabled = enable;
            toolStripButtonCheckCRC.Enabled = enable;
        }
        #endregion

        #region Communication Background Worker

        /// <summary>
        /// Uses the generic completion handler, which only updates the buttons and closes the bar.
        /// </summary>
        private void StartBackgroundWorker(DoWorkEventHandler doWorkEventHandler, Object argument, String processText)
        {
            StartBackgroundWorker(doWorkEventHandler, argument, processText, this.communicationBackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Shows a new load bar centred from the form's size and location, then creates a new
        /// worker wired for progress and cancellation, and starts it with the given argument. Both
        /// fields are replaced, so an earlier worker's events still reach handlers that now read
        /// the new fields.
        /// </summary>
        private void StartBackgroundWorker(DoWorkEventHandler doWorkEventHandler, Object argument, String processText,
            RunWorkerCompletedEventHandler runWorkerCompletedEventHandler, LoadBarType loadBarType = LoadBarType.Bytes)
        {
            progress = 0;
            CommunicationBar = new ItemLoadBar(processText, this.FindForm().Size, this.FindForm().Location);
            CommunicationBar.BarType = loadBarType;
            CommunicationBar.Cancel += new System.EventHandler(CommunicationBar_Cancel);
            CommunicationBar.Show();

            communicationBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            communicationBackgroundWorker.DoWork += doWorkEventHandler;
            communicationBackgroundWorker.RunWorkerCompleted += runWorkerCompletedEventHandler;
            communicationBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(communicationBackgroundWorker_ProgressChanged);
            communicationBackgroundWorker.WorkerReportsProgress = true;
            communicationBackgroundWorker.WorkerSupportsCancellation = true;
            communicationBackgroundWorker.RunWorkerAsync(argument);
        }

        private void communicationBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries raw counts here, such as characters, half-lengths or one
            // per folder, not percentages. They are summed into the bar's ItemIndex.
            progress += e.ProgressPercentage;
            CommunicationBar.ItemIndex = progress;
        }

        private void communicationBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            CommunicationBackgroundWorkerCompleted();
        }
        /// <summary>
        /// Every completion path ends here. Buttons are enabled only if the buffer holds data, and
        /// the bar is closed and released.
        /// </summary>
        private void CommunicationBackgroundWorkerCompleted()
        {
            EnableButtons(RawJournal.Length > 0);
            CommunicationBar.Close();
            CommunicationBar = null;
        }

        private void CommunicationBar_Cancel(object sender, EventArgs e)
        {
            // Only sets CancellationPending. Each DoWork loop polls it and stops at its next
            // check, so a blocking device call finishes first.
            communicationBackgroundWorker.CancelAsync();
        }
        #endregion
    }
}

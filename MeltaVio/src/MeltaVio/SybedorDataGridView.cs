/*
 * Shows a device's items in a grid: one read-only index column, then one column per data field of
 * the read command, with types and defaults taken from the device configuration. LoadConfig reads
 * the active device and its type from a configuration file, and InitializeGrid builds the columns
 * from the read command. Loading, updating, exporting and importing each run on a worker thread
 * behind an ItemLoadBar progress window. The worker hands every grid, progress-bar or file step
 * back to the UI thread through Invoke, and finishes by closing the bar, raising
 * CommunicationThreadFinished and aborting itself. Each row is checked as a semicolon-joined
 * string, and failing rows and cells are coloured; Print draws the grid onto a Graphics.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    internal class SybedorDataGridView : DataGridView
    {
        /// <summary>
        /// Inclusive range of item indices used when readAll is false; both start at 1, so an
        /// unconfigured grid covers a single item.
        /// </summary>
        private int lowerIndex = 1;
        private int upperIndex = 1;
        private string readCommandID;
        private string writeCommandID;
        private string deleteCommandID;
        /// <summary>
        /// When true, SetDataGridRows adds no rows and the non-TRead load starts at index 1 and
        /// reads until the device reports the end or an error.
        /// </summary>
        private bool readAll;
        /// <summary>
        /// Placeholders until LoadConfig overwrites both values from the configuration file.
        /// </summary>
        private string deviceID = "1";
        private string ecrType = "0";
        /// <summary>
        /// Shared between ExportItems or ImportItems and the worker method they start, so it must
        /// be set before the thread runs.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Rebuilt on every LoadConfig for the current deviceID; supplies field definitions, row
        /// checks, the command-enabled flag and the file encoding.
        /// </summary>
        internal SybedorCommand Command;

        /// <summary>
        /// Worker state shared by one operation at a time: the flag is set by the progress bar's
        /// cancel button and polled once per item by the worker loops.
        /// </summary>
        private Thread CommunicationThread;
        private bool CancelCommunicationThread;
        private SybedorProvider SybedorCommunication;
        private delegate void CommunicationMethod();
        private ItemLoadBar CommunicationBar;

        /// <summary>
        /// Configuration is loaded here, but columns are only built by InitializeGrid or
        /// ReloadConfig(bool), after ReadCommandID has been set.
        /// </summary>
        public SybedorDataGridView()
        {
            LoadConfig();

            CellValidating += new DataGridViewCellValidatingEventHandler(SybedorDataGridView_CellValidating);
            DataError += new DataGridViewDataErrorEventHandler(SybedorDataGridView_DataError);
        }

        public void ReloadConfig()
        {
            ReloadConfig(false);
        }

        /// <summary>
        /// Re-reads the configuration so a changed active device gets a new Command before the
        /// columns are rebuilt from it.
        /// </summary>
        public void ReloadConfig(bool setDefaultRows)
        {
            LoadConfig();

            InitializeGrid(setDefaultRows);
        }

        private void LoadConfig()
        {
            try
            {
                // Swaps the module name in the executable's full path for "Communic.cfg", so the
                // file is read from the program's own folder.
                Configuration configuration = new Configuration(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Replace(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));

                deviceID = configuration.GetSetting("Devices/@ActiveDeviceID");
                // Selects the EcrType attribute of the Device element whose ID equals the active
                // device ID just read.
                ecrType = configuration.GetSetting("Devices/Device[@ID=\"" + deviceID + "\"]/@EcrType");
            }
            catch (ApplicationException ex)
            {
                // The exception leaves the method before Command is rebuilt, so a failed load
                // leaves the previous Command in place.
                throw ex;
            }

            Command = new SybedorCommand(deviceID);
        }

        /// <summary>
        /// These setters are write-only; the command IDs and the range must be set before
        /// InitializeGrid, LoadItems, UpdateItems or DeleteItems use them.
        /// </summary>
        public string ReadCommandID
        {
            set { this.readCommandID = value; }
        }

        public string WriteCommandID
        {
            set { this.writeCommandID = value; }
        }

        public string DeleteCommandID
        {
            set { this.deleteCommandID = value; }
        }

        public int LowerIndex
        {
            set { this.lowerIndex = value; }
        }

        public int UpperIndex
        {
            set { this.upperIndex = value; }
        }

        public bool ReadAll
        {
            set { this.readAll = value; }
        }

        public void InitializeGrid(bool setDefaultRows)
        {
            this.AllowUserToResizeColumns = true;
            this.AllowUserToResizeRows = false;
            this.AllowUserToAddRows = false;
            this.Dock = DockStyle.Fill;
            this.EditMode = DataGridViewEditMode.EditOnKeystroke;
            // filled by its dock: under Mono a grid also sized to its cells resizes itself at every paint, for ever
            this.AutoSize = false;
            this.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllHeaders;
            this.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            this.TabIndex = 0;
            this.ShowCellErrors = true;
            this.ShowRowErrors = true;

            // The whole grid is disabled when the device does not enable the read command.
            this.Enabled = Command.CommandEnabled(this.readCommandID);

            // Columns are rebuilt from scratch; column 0 holds the item index, so data field i
            // ends up in grid column i + 1.
            this.Columns.Clear();
            this.Columns.Add("Row", Localization.Instance.Localize("FirstColumnHeader"));
            this.Columns[0].ReadOnly = true;
            // Column tags hold "ValueType" for AddRow's text conversion and "DefaultValue" for
            // empty cells; column 0 has no default, so lookups for it give null.
            Hashtable rowTag = new Hashtable();
            rowTag.Add("ValueType", typeof(int));
            this.Columns[0].Tag = rowTag;

            List<DataField> dataFields = Command.GetDataFields(this.readCommandID);

            for (int i = 0; i < dataFields.Count; i++)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.Name = dataFields[i].ID;
                column.HeaderText = dataFields[i].Name;
                column.ToolTipText = dataFields[i].Description;
                column.HeaderCell.Style.WrapMode = DataGridViewTriState.False;
                column.Width = this.Columns[i].HeaderCell.PreferredSize.Width;
                column.ReadOnly = dataFields[i].ReadOnly;
                Hashtable tag = new Hashtable();
                tag.Add("ValueType", dataFields[i].ValueType);
                tag.Add("DefaultValue", dataFields[i].DefaultValue);
                column.Tag = tag;
                
                // A MaxLength of int.MinValue leaves the column's own input limit in place.
                if (dataFields[i].MaxLength > int.MinValue)
                    column.MaxInputLength = dataFields[i].MaxLength;

                this.Columns.Add(column);
            }

            // CurrentCulture is read-only, so a clone is changed: "." as the decimal separator and
            // no grouping, set on the calling thread so values like 12.5 show and parse the same
            // in every locale.
            CultureInfo programCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            programCulture.NumberFormat.NumberDecimalSeparator = ".";
            programCulture.NumberFormat.NumberGroupSeparator = "";
            Thread.CurrentThread.CurrentCulture = programCulture;

            if (setDefaultRows)
            {
                SetDataGridRows();
            }
        }

        private void SybedorDataGridView_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            try
            {
                // FormattedValue is the pending text of the edit, which the cell's Value does not
                // hold yet.
                ValidateRow(this.Rows[e.RowIndex], e.ColumnIndex, e.FormattedValue.ToString());
            }
            catch (ApplicationException ex)
            {
                // Reverts the edit and cancels the event, so focus stays in the cell.
                ErrorMessage.Write(ex);
                CancelEdit();
                e.Cancel = true;
            }
        }

        private void SybedorDataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.Cancel = false;
            // Keeps the grid from throwing when a cell value cannot be formatted or parsed.
            e.ThrowException = false;
        }

        private delegate void SetDataGridRowsCallback();
        /// <summary>
        /// Callable from any thread; it re-enters itself on the UI thread through Invoke.
        /// </summary>
        public void SetDataGridRows()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetDataGridRowsCallback(SetDataGridRows));
            }
            else
            {
                if (!this.readAll)
                {
                    // Appends to existing rows without clearing them; for example lowerIndex 3 and
                    // upperIndex 5 give three rows numbered 3, 4 and 5, each data cell filled with
                    // its column's DefaultValue.
                    int rowCount = ((upperIndex - lowerIndex) + 1);
                    for (int i = 0; i < rowCount; i++)
                    {
                        DataGridViewRow row = new DataGridViewRow();
                        row.CreateCells(this);

                        row.Cells[0].Value = i + lowerIndex;

                        for (int j = 1; j < this.Columns.Count; j++)
                        {
                            if (this.Columns[j].Tag != null)
                            {
                                row.Cells[j].Value = ((Hashtable)this.Columns[j].Tag)["DefaultValue"];
                            }
                        }

                        this.Rows.Add(row);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the project unsaved on every validation, even when the value did not change.
        /// </summary>
        public void ValidateRow(DataGridViewRow row, int columnIndex, string newValue)
        {
            GlobalProperties.Instance.ProjectSaved = false;

            string csvRow = "";

            // first column is not counted
            for (int j = 1; j < this.Columns.Count; j++)
            {
                if (j == columnIndex)
                {
                    // Uses the pending text for the edited column; for example cells "A", empty
                    // and pending "7" give "A;;7".
                    csvRow += newValue + ";";
                }
                else
                {
                    if (row.Cells[j].Value != null)
                    {
                        csvRow += row.Cells[j].Value.ToString() + ";";
                    }
                    else
                    {
                        csvRow += ";";
                    }
                }
            }

            // remove last ;
            csvRow = csvRow.Remove(csvRow.Length - 1);

            CheckRow(csvRow, row.Index);
        }

        private void CheckRow(string data, int rowIndex)
        {
            try
            {
                // On success the row's background turns white and every cell's colour and tooltip
                // are cleared.
                this.Command.CheckData(this.readCommandID, data);
                this.Rows[rowIndex].DefaultCellStyle.BackColor = Color.White;
                for (int i = 0; i < this.Rows[rowIndex].Cells.Count; i++)
                {
                    this.Rows[rowIndex].Cells[i].Style.BackColor = Color.Empty;
                    this.Rows[rowIndex].Cells[i].ToolTipText = "";
                }
            }
            catch (ApplicationException ex)
            {
                int columnIndex = -1;
                if (ex.Data["InfoData"] != null)
                    columnIndex = ((int)ex.Data["InfoData"]) + 1;
                if (columnIndex > -1)
                {
                    for (int j = 0; j < this.Rows[rowIndex].Cells.Count; j++)
                    {
                        this.Rows[rowIndex].Cells[j].Style.BackColor = Color.Empty;
                    }
                    this.Rows[rowIndex].Cells[columnIndex].ToolTipText = ex.Message;
                    this.Rows[rowIndex].DefaultCellStyle.BackColor = Color.Yellow;
                    this.Rows[rowIndex].Cells[columnIndex].Style.BackColor = Color.Red;
                }
                else
                {
                    // Without a field index the message goes on every cell's tooltip and the whole
                    // row turns yellow.
                    for (int i = 0; i < this.Rows[rowIndex].Cells.Count; i++)
                    {
                        this.Rows[rowIndex].Cells[i].ToolTipText = ex.Message;
                    }
                    this.Rows[rowIndex].DefaultCellStyle.BackColor = Color.Yellow;
                }
            }
        }

        public void LoadItems()
        {
            this.Focus();
            StartCommunicationThread(Localization.Instance.Localize("Loading"), new CommunicationMethod(LoadingItems));
        }

        /// <summary>
        /// Runs on the worker thread; every grid access goes through the Invoke-based helpers.
        /// </summary>
        private void LoadingItems()
        {
            ClearRows();

            try
            {
                this.SybedorCommunication = new SybedorProvider(deviceID);
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
                // No provider was created, so the cancel skips disposal; the abort ends the worker
                // here.
                CommunicationThreadCancel(false);
                return;
            }
            this.SybedorCommunication.Mode = CommunicationMode.DirectID;

            int i = 1;

            if (!this.readAll)
            {
                i = lowerIndex;
            }

            // TRead commands ignore the index range and walk the device's own indices, asking for
            // the item after the last one returned until the returned ItemIndex is 0 or less.
            if (this.readCommandID.Contains("TRead"))
            {
                int j = 0;
                bool next = true;
                int lastIndex = 1;
                while (next)
                {
                    // cancel thread
                    if (this.CancelCommunicationThread)
                        CommunicationThreadCancel();

                    try
                    {
                        CsvData csvData = this.SybedorCommunication.TReadItem(this.readCommandID, lastIndex);

                        if (csvData.Data.Length > 0)
                        {
                            // j counts earlier non-empty items, so lowerIndex tracks the first
                            // index: items 5, 6, 7 give 5 each time, while items 5 and 8 give 5
                            // then 7.
                            lowerIndex = csvData.ItemIndex - j;
                            j++;
                        }
                            
                        // Empty items only advance the progress bar and add no row.
                        AddRow(csvData, true);

                        if(csvData.ItemIndex > 0)
                            lastIndex = csvData.ItemIndex + 1;
                        else
                            next = false;
                    }
                    catch (ApplicationException ex)
                    {
                        ErrorMessage.Write(ex);
                        break;
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage.Write(ex);
                        break;
                    }
                }
            }
            else
            {
                while (true)
                {
                    // cancel thread
                    if (this.CancelCommunicationThread)
                        CommunicationThreadCancel();

                    // In range mode the loop stops after upperIndex; with readAll it runs until an
                    // end cause or an error.
                    if ((!this.readAll) && (i > upperIndex))
                    {
                        break;
                    }

                    try
                    {
                        AddRow(new CsvData(i, this.SybedorCommunication.ReadItemData(this.readCommandID, i)));
                    }
                    catch (ApplicationException ex)
                    {
                        if (ex.Data["Cause"] != null)
                        {
                            // An EndCode or DoneCode cause is the device's normal end of the list,
                            // so the loop stops without showing a message.
                            if ((ex.Data["Cause"].ToString() == "EndCode") || (ex.Data["Cause"].ToString() == "DoneCode"))
                                break;
                        }
                        ErrorMessage.Write(ex);
                        break;
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage.Write(ex);
                        break;
                    }

                    i++;
                }
            }

            // Disposes the provider, closes the bar and aborts the worker, so nothing runs after
            // this call.
            CommunicationThreadCancel();
        }

        private delegate void ClearRowsCallback();
        private void ClearRows()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ClearRowsCallback(ClearRows));
            }
            else
            {
                this.Rows.Clear();
            }
        }

        private bool AddRow(CsvData csvData)
        {
            return AddRow(csvData, false);
        }

        private delegate bool AddRowCallback(CsvData csvData, bool ignoreEmptyData);
        /// <summary>
        /// Invoke returns the bool boxed, hence Convert.ToBoolean; ImportingItems stops when this
        /// returns false.
        /// </summary>
        private bool AddRow(CsvData csvData, bool ignoreEmptyData)
        {
            if (this.InvokeRequired)
            {
                AddRowCallback d = new AddRowCallback(AddRow);
                return Convert.ToBoolean(this.Invoke(d, new object[] { csvData, ignoreEmptyData }));
            }
            else
            {
                try
                {
                    // The progress bar advances even for items that are skipped as empty.
                    this.CommunicationBar.ItemIndex = csvData.ItemIndex;
                    if(csvData.Data.Length > 0 || (!ignoreEmptyData))
                    {
                        CultureInfo programCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
                        programCulture.NumberFormat.NumberDecimalSeparator = ".";
                        programCulture.NumberFormat.NumberGroupSeparator = "";

                        DataGridViewRow row = new DataGridViewRow();
                        row.CreateCells(this);

                        // Field i goes into grid column i, column 0 included; fields beyond the
                        // last column are dropped.
                        for (int i = 0; i < csvData.CsvArray.Length; i++)
                        {
                            if (i >= row.Cells.Count)
                                break;
                            // Non-empty text is converted to the column's ValueType with "."
                            // decimals, so "12.50" becomes 12.50 in any locale; empty text falls
                            // back to DefaultValue when a tag exists.
                            if (csvData.CsvArray[i].Length > 0)
                                row.Cells[i].Value = Convert.ChangeType(csvData.CsvArray[i], (Type)((Hashtable)this.Columns[i].Tag)["ValueType"], programCulture);
                            else if (this.Columns[i].Tag != null)
                                row.Cells[i].Value = ((Hashtable)this.Columns[i].Tag)["DefaultValue"];
                        }

                        // The row is only added after every field converted; a failed conversion
                        // reaches the catch, shows the error and returns false with nothing added.
                        this.Rows.Add(row);
                        // Repaints straight away so each row appears while the worker keeps
                        // reading.
                        this.Update();

                        // Checks the raw data string as received, not a string rebuilt from the
                        // converted cells.
                        CheckRow(csvData.Data, row.Index);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ErrorMessage.Write(this, ex);
                    return false;
                }
            }
        }                   

        public void UpdateItems()
        {
            StartCommunicationThread(Localization.Instance.Localize("Updating"), new CommunicationMethod(UpdatingItems));
        }

        private void UpdatingItems()
        {
            try
            {
                this.SybedorCommunication = new SybedorProvider(deviceID);
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
                CommunicationThreadCancel(false);
                return;
            }
            this.SybedorCommunication.Mode = CommunicationMode.DirectID;

            DataGridViewRow[] rows = null;
            // Writes the selected rows, or every row when none is selected; copying into an array
            // fixes the list before the loop starts.
            if (this.SelectedRows.Count > 0)
            {
                rows = new DataGridViewRow[this.SelectedRows.Count];
                this.SelectedRows.CopyTo(rows, 0);
            }
            else
            {
                rows = new DataGridViewRow[this.Rows.Count];
                this.Rows.CopyTo(rows, 0);
            }
            int line = 0;
            foreach (DataGridViewRow row in rows)
            {
                // cancel thread
                if (this.CancelCommunicationThread)
                    CommunicationThreadCancel();

                if (!row.IsNewRow)
                {
                    try
                    {
                        // Column 0 holds the device index the row is written to.
                        line = Convert.ToInt32(row.Cells[0].Value);

                        if (!this.SybedorCommunication.WriteItem(this.writeCommandID, line, GetCsvData(line, row)))
                        {
                            // The message counts grid rows from 1, and the first failed write ends
                            // the whole update.
                            ErrorMessage.Write("Failed to update row " + (row.Index + 1).ToString());
                            break;
                        }
                    }
                    catch (ApplicationException ex)
                    {
                        ErrorMessage.Write(ex);
                        break;
                    }
                    catch (NullReferenceException)
                    {
                        break;
                    }
                }
            }

            CommunicationThreadCancel();
        }

        private delegate string GetCsvDataCallback(int line, DataGridViewRow row);
        /// <summary>
        /// Reads cells and moves the progress bar on the UI thread; Invoke's object result is
        /// turned back into a string.
        /// </summary>
        private string GetCsvData(int line, DataGridViewRow row)
        {
            if (this.InvokeRequired)
            {
                GetCsvDataCallback d = new GetCsvDataCallback(GetCsvData);
                return Convert.ToString(this.Invoke(d, new object[] { line, row }));
            }
            else
            {
                this.CommunicationBar.ItemIndex = line;
                return GetCsvDataFromRow(row);
            }
        }

        /// <summary>
        /// Joins the stored values of the data columns only; for example cells 4, "Milk" and 1.5
        /// give "Milk;1.5", with "." from the culture set in InitializeGrid.
        /// </summary>
        private string GetCsvDataFromRow(DataGridViewRow row)
        {
            string csvRow = "";

            // first column is not counted
            for (int columnIndex = 1; columnIndex < row.Cells.Count; columnIndex++)
            {
                    csvRow += ((row.Cells[columnIndex].Value != null) ?
                                    row.Cells[columnIndex].Value.ToString() : "") + ";";
            }

            // remove last ;
            csvRow = csvRow.Remove(csvRow.Length - 1);

            return csvRow;
        }

        /// <summary>
        /// Runs on the calling thread with no progress bar, and always deletes index 1 of the
        /// delete command.
        /// </summary>
        public void DeleteItems()
        {
            try
            {
                this.SybedorCommunication = new SybedorProvider(deviceID);
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
                return;
            }
            this.SybedorCommunication.Mode = CommunicationMode.DirectID;

            try
            {
                if (!this.SybedorCommunication.DeleteItem(this.deleteCommandID, 1))
                {
                    ErrorMessage.Write("Failed to delete PLU report");
                }
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
            }

            this.SybedorCommunication.Dispose();
        }

        public void ExportItems(string fileName)
        {
            this.fileName = fileName;

            StartCommunicationThread(Localization.Instance.Localize("Exporting"), new CommunicationMethod(ExportingItems));
        }

        private void ExportingItems()
        {
            // Empties or creates the file first, so each row can then be appended.
            File.WriteAllText(fileName, "");

            int line = 0;
            foreach (DataGridViewRow row in this.Rows)
            {
                // cancel thread
                if (this.CancelCommunicationThread)
                    CommunicationThreadCancel(false);

                if (!row.IsNewRow)
                {
                    try
                    {
                        // Convert.ToInt32 returns 0 for a null cell, so a row with no index, or
                        // index 0, ends the export.
                        line = Convert.ToInt32(row.Cells[0].Value);

                        if (line == 0)
                            break;

                        WriteOutputData(new CsvData(line, GetCsvData(line, row)));
                    }
                    catch (ApplicationException ex)
                    {
                        ErrorMessage.Write(ex);
                        break;
                    }
                    catch (NullReferenceException)
                    {
                        break;
                    }
                }
            }

            CommunicationThreadCancel(false);
        }

        private delegate void WriteOutputDataCallback(CsvData data);
        private void WriteOutputData(CsvData data)
        {
            if (this.InvokeRequired)
            {
                WriteOutputDataCallback d = new WriteOutputDataCallback(WriteOutputData);
                this.Invoke(d, new object[] { data });
            }
            else
            {
                this.CommunicationBar.ItemIndex = data.ItemIndex;
                // Each row is appended as a CRLF-terminated line in the device encoding that
                // ImportingItems also reads with.
                File.AppendAllText(fileName, data.CsvRow + "\r\n", Command.SybedorEncoding);
            }
        }

        public void ImportDefaultData(string defaultDataType)
        {
            if (MessageBox.Show(Localization.Instance.Localize("LoadWaringText"), Localization.Instance.Localize("LoadWarningTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // The path is relative to the current directory; for example ecrType "0" and type
                // "PLU" give default_data/0_PLU.csv with the platform's separator.
                string fileName = Path.Combine("default_data", ecrType) + "_" + defaultDataType + ".csv";
                ImportItems(fileName);
            }
        }

        public void ImportItems(string fileName)
        {
            // A missing file is reported and no worker is started.
            if (!File.Exists(fileName))
            {
                ErrorMessage.Write(this.Name + " file: " + fileName + " does not exists.");
                return;
            }
            this.fileName = fileName;

            this.Focus();
            StartCommunicationThread(Localization.Instance.Localize("Importing"), new CommunicationMethod(ImportingItems));
        }

        private void ImportingItems()
        {
            ClearRows();

            // Reads the whole file at once; blank lines are skipped, and other lines, empty data
            // included, become rows.
            foreach (string csvRow in File.ReadAllLines(fileName, Command.SybedorEncoding))
            {
                if (csvRow.Length == 0)
                    continue;

                // cancel thread
                if (this.CancelCommunicationThread)
                    CommunicationThreadCancel(false);

                CsvData csvData = new CsvData();
                try
                {
                    csvData.CsvRow = csvRow;

                    // The first line that fails to convert or add stops the import, leaving the
                    // rows added so far.
                    if (! AddRow(csvData))
                        break;
                }
                catch (ApplicationException ex)
                {
                    ErrorMessage.Write(ex);
                    break;
                }
            }

            CommunicationThreadCancel(false);
        }

        /// <summary>
        /// The grid must sit on a form: FindForm supplies the size and position of the progress
        /// bar, and its title is the localized "TabPage." entry for this grid's Name.
        /// </summary>
        private void StartCommunicationThread(string processText, CommunicationMethod method)
        {
            string title = Localization.Instance.Localize("TabPage." + this.Name) + " - " + processText;
            
            CommunicationBar = new ItemLoadBar(title, this.FindForm().Size, this.FindForm().Location);
            CommunicationBar.Cancel += new EventHandler(CommunicationBar_Cancel);
            CommunicationBar.Show();

            // Reset before the thread starts so an earlier cancel does not stop the new run.
            CancelCommunicationThread = false;

            // the thread invokes this grid, which needs its handle also when it is hidden
            if (!this.IsHandleCreated)
                this.CreateHandle();

            ThreadStart threadStart = new ThreadStart(method);
            CommunicationThread = new Thread(threadStart);
            // A foreground thread keeps the process alive until the worker ends.
            CommunicationThread.IsBackground = false;
            CommunicationThread.Priority = ThreadPriority.Highest;
            CommunicationThread.Start();

        }

        private void CommunicationBar_Cancel(object sender, EventArgs e)
        {
            // Only sets the flag; the worker stops at its next item check.
            CancelCommunicationThread = true;
        }

        private void CommunicationThreadCancel()
        {
            CommunicationThreadCancel(true);
        }

        /// <summary>
        /// Callers pass false when no provider was opened; the bar is closed and the finished event
        /// raised before the abort, because nothing after Abort runs on the worker.
        /// </summary>
        private void CommunicationThreadCancel(bool disposeSybedorCommunication)
        {
            if (disposeSybedorCommunication)
                SybedorCommunication.Dispose();

            CommunicationBarClose();

            CommunicationThread.Abort();
        }

        private delegate void CommunicationBarCloseCallback();
        private void CommunicationBarClose()
        {
            // Tests the bar but invokes on the grid; both belong to the UI thread.
            if (CommunicationBar.InvokeRequired)
            {
                this.Invoke(new CommunicationBarCloseCallback(CommunicationBarClose));
            }
            else
            {
                CommunicationBar.Close();
                CommunicationBar = null;

                // Raised on the UI thread with the cancel flag, so handlers learn whether the user
                // cancelled.
                if(communicationThreadFinished != null)
                    communicationThreadFinished(this.CancelCommunicationThread);
            }
        }

        public delegate void CommunicationThreadHandler(bool cancelled);
        private CommunicationThreadHandler communicationThreadFinished;
        /// <summary>
        /// Explicit accessors keep the handlers in the private delegate that CommunicationBarClose
        /// invokes.
        /// </summary>
        public event CommunicationThreadHandler CommunicationThreadFinished
        {
            add
            {
                communicationThreadFinished = (CommunicationThreadHandler)Delegate.Combine(communicationThreadFinished, value);
            }
            remove
            {
                communicationThreadFinished = (CommunicationThreadHandler)Delegate.Remove(communicationThreadFinished, value);
            }
        }

        /// <summary>
        /// Coordinates come from GetCellBounds and are shifted by this grid's Bounds, so drawing is
        /// placed where the grid sits in its parent; with no rows nothing is drawn.
        /// </summary>
        public void Print(Graphics g)
        {
            int CCols = this.Columns.Count;
            int RCount = this.Rows.Count;
            if (RCount == 0)
                return;
            Rectangle r = this.Bounds;

            Rectangle fr = this.GetCellBounds(0, 1);
            int fHeight = fr.Height;

            Rectangle lastColumnRectangle = this.GetCellBounds(0, CCols - 1);
            // Right edge of the last column and bottom of the last row, in parent coordinates,
            // bound the drawn table.
            int tblWidth = lastColumnRectangle.Right + this.Bounds.X;

            Rectangle lastRowRectangle = this.GetCellBounds(RCount - 1, 1);
            int tblHeight = lastRowRectangle.Bottom + this.Bounds.Y;

            StringFormat strFormat = new StringFormat();
            strFormat.Alignment = StringAlignment.Center;
            for (int j = 0; j < CCols; j++)
            {
                string s = this.Columns[j].HeaderText;
                Color c = Color.LightGray;
                Color f = Color.Black;
                Rectangle rect = this.GetCellBounds(0, j);
                rect.Offset(this.Bounds.X, this.Bounds.Y);
                int rHeight = rect.Top;
                // Stretches the header cell up to the grid's top: with Bounds.Y 10, row 0 at 35
                // and height 20, the rectangle becomes y 10 with height 45, and row 0 is drawn
                // over its lower part afterwards.
                rect.Offset(0, -(rect.Y - this.Bounds.Y));
                rect.Height = rect.Height + (rHeight - this.Bounds.Top);
                using (SolidBrush cellBrush = new SolidBrush(c), textBrush = new SolidBrush(f))
                {
                    g.FillRectangle(cellBrush, rect);
                    g.DrawString(s, this.Font, textBrush, rect, strFormat);
                }
            }
            for (int i = 0; i < RCount; i++)
            {
                for (int j = 0; j < CCols; j++)
                {
                    string s = "";
                    if (Rows[i].Cells[j].Value != null)
                        s = Rows[i].Cells[j].Value.ToString();
                    Color c = Color.White;
                    Color f = this.ForeColor;
                    Rectangle rect = this.GetCellBounds(i, j);
                    rect.Offset(this.Bounds.X, this.Bounds.Y);
                    using (SolidBrush cellBrush = new SolidBrush(c), textBrush = new SolidBrush(f))
                    {
                        g.FillRectangle(cellBrush, rect);
                        g.DrawString(s, this.Font, textBrush, rect, strFormat);
                    }

                }
            }
            for (int i = 0; i < RCount; i++)
            {
                Rectangle rect = this.GetCellBounds(i, 1);
                rect.Offset(this.Bounds.X, this.Bounds.Y);
                // One horizontal line at the top of each row, from the grid's left edge to the
                // table's right edge.
                g.DrawLine(Pens.Black, this.Bounds.X, rect.Top, tblWidth, rect.Top);
                for (int j = 0; j < CCols; j++)
                {
                    Rectangle rect1 = this.GetCellBounds(i, j);
                    rect1.Offset(this.Bounds.X, this.Bounds.Y);
                    if (i == 0)
                        g.DrawLine(Pens.Black, rect1.Left, this.Bounds.Y, rect1.Left, tblHeight);
                    if (j == CCols)
                        g.DrawLine(Pens.Black, rect1.Right, this.Bounds.Y, rect1.Right, tblHeight);

                }
            }
            
            // Shrinks the outline to the table: Bounds X 10 and width 500 with tblWidth 410 give
            // width 400, ending at 410.
            r.Width = r.Width - (this.Bounds.Right - tblWidth);
            r.Height = r.Height - (this.Bounds.Bottom - tblHeight);
            g.DrawRectangle(Pens.Black, r);
            
        }

        /// <summary>
        /// Builds a cell rectangle from the row's display rectangle, placed by summed column
        /// widths; coordinates are relative to the grid.
        /// </summary>
        public Rectangle GetCellBounds(int aRow, int aColumn)
        {
            Rectangle r = GetRowDisplayRectangle(aRow, false);
            int width = this.Columns[aColumn].Width;
            int columnXoffset = GetStartOfColumn(aColumn);
            r.X += columnXoffset; r.Width = width;
            return r;
        }
        /// <summary>
        /// Sums the widths of the columns before aColumn in collection order, so column 0 starts at
        /// 0 and widths 40 and 100 put column 2 at 140.
        /// </summary>
        public int GetStartOfColumn(int aColumn)
        {
            int result = 0;
            for (int i = 0; i < aColumn; i++)
            {
                result += this.Columns[i].Width;
            }
            return result;
        }
        
    }
}

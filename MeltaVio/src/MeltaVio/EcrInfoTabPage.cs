/*
 * Shows device information on demand in a tab page. The constructor reads the active device ID
 * from a config file beside the executable and enables the page only when the command set allows
 * "EcrInfo". Each toolbar click clears the collected list and the panel, then starts a
 * BackgroundWorker. The worker reads four records as semicolon-separated fields and passes
 * name/value pairs to AddInfoField, which moves each call onto the UI thread before appending it
 * to InfoFields. When the worker finishes, every collected pair becomes a row of two labels in the
 * two-column panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class EcrInfoTabPage : TabPage
    {
        /// <summary>
        /// A name/value pair held between the worker's reads and the moment the labels are built.
        /// </summary>
        protected struct InfoField
        {
            private string name;
            private string infoValue;

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }
            public string InfoValue
            {
                get
                {
                    return infoValue;
                }
                set
                {
                    infoValue = value;
                }
            }
        }

        /// <summary>
        /// Has the same signature as AddInfoField, so the method can pass itself to Control.Invoke
        /// when it is called off the UI thread.
        /// </summary>
        private delegate void AddInfoFieldCallback(string name, string infoValue);

        private SybedorCommand Command;
        /// <summary>
        /// Starting value only; LoadConfig replaces it with the configured active device ID.
        /// </summary>
        private string deviceID = "1";
        /// <summary>
        /// Recreated on each load click, filled by AddInfoField on the UI thread, and read by
        /// bw_RunWorkerCompleted.
        /// </summary>
        private List<InfoField> InfoFields;
        /// <summary>
        /// Has two columns, and labels are added as name then value, so each pair fills exactly one
        /// row.
        /// </summary>
        private TableLayoutPanel InfoPanel;

        public EcrInfoTabPage()
        {
            LoadConfig();
            InitializeTabPage();
        }

        /// <summary>
        /// Builds the config path by replacing the module name inside the executable's full path,
        /// so "dir\app.exe" becomes "dir\Communic.cfg"; String.Replace changes every occurrence of
        /// the module name in the path. Runs from the constructor and from ReloadConfig.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                Configuration conf = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
                deviceID = conf.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException ex)
            {
                throw ex;
            }
            // Command is rebuilt from the device ID just read, and it also supplies the field
            // positions used to parse Read13. A reload therefore changes both the enabled state
            // and the parsing layout.
            Command = new SybedorCommand(deviceID);
            Enabled = Command.CommandEnabled("EcrInfo");
        }

        private void InitializeTabPage()
        {
            // Images are taken from MainForm's resources, so the button image depends on the
            // "toolStripButtonLoadSybedor.Image" key there.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            InfoPanel = new TableLayoutPanel();
            InfoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            InfoPanel.ColumnCount = 2;
            // The fill-docked panel is added before the toolbar. WinForms docks controls in
            // reverse z-order, so the toolbar takes its strip first and the panel fills what
            // remains.
            Controls.Add(InfoPanel);

            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadItems = new ToolStripButton();
            // Layout stays suspended while items and properties are set; ResumeLayout(false)
            // followed by PerformLayout applies everything in one pass.
            toolStrip.SuspendLayout();
            Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageEcrInfo";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.EcrInfo");
            this.UseVisualStyleBackColor = true;
            toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadItems });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            // 
            // toolStripButtonLoadSybedor
            // 
            toolStripButtonLoadItems.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadItems.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadItems.Text = Localization.Instance.Localize("Button.LoadEcrInfo");
            toolStripButtonLoadItems.Click += new System.EventHandler(toolStripButtonLoadItems_Click);

            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
        }

        /// <summary>
        /// Creates a fresh list and an empty panel before the worker starts, so a second click
        /// discards earlier results. The worker gets no argument and returns nothing; all results
        /// travel through InfoFields.
        /// </summary>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            InfoFields = new List<InfoField>();
            InfoPanel.Controls.Clear();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            // DoWork runs on a pool thread, and RunWorkerCompleted is raised back on the UI thread
            // because the worker was started from it.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Each read goes through ReadData, which returns an empty array on failure, so a missing
        /// record skips only its own fields. Exceptions other than ApplicationException reach
        /// RunWorkerCompleted as e.Error. The provider is disposed in the finally block whatever
        /// happens.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            SybedorProvider sybedorCommunication = new SybedorProvider(deviceID);
            try
            {
                // The mode is set once, before the first read, and applies to all four reads.
                sybedorCommunication.Mode = CommunicationMode.FMandRAM256KB;
                string[] item13 = ReadData("Read13", sybedorCommunication);
                if (item13.Length > 0)
                {
                    // Letters name the flag slots in order; the table has eight of them.
                    string[] vatChars = new string[] { "A", "B", "C", "D", "E", "F", "G", "H" };
                    string nameVAT = Localization.Instance.Localize("EcrInfo.ValueOfVat");
                    // The position of VatValueA equals the number of flag fields in front of it.
                    // Flags sit at 0..count-1 and values at count..2*count-1. Example with count 3
                    // and "1;0;1;20;;9": A shows 20, B is skipped because its flag is "0", and C
                    // shows 9.
                    int count = Command.GetDataPosition("Read13", "VatValueA");
                    for (int i = 0; i < count; i++)
                    {
                        // Only a flag of exactly "1" produces a row. An empty value field is shown
                        // as "0".
                        if (item13[i] == "1")
                        {
                            string value = "0";
                            if (!String.IsNullOrEmpty(item13[i + count]))
                            {
                                value = item13[i + count];
                            }
                            AddInfoField(nameVAT + vatChars[i], value);
                        }
                    }
                    // Номер на следващия фискален бон
                    AddInfoField(Localization.Instance.Localize("EcrInfo.NumberOfNextReceipt"),
                        item13[Command.GetDataPosition("Read13", "NumberOfNextReceipt")]);
                    // Версия на софтуера във ФУ
                    AddInfoField(Localization.Instance.Localize("EcrInfo.VersionNumber"),
                        item13[Command.GetDataPosition("Read13", "VersionNumber")]);
                    // Максимален брой плюсове във фискалния бон
                    AddInfoField(Localization.Instance.Localize("EcrInfo.MaximalCountOfPlus"),
                        item13[Command.GetDataPosition("Read13", "MaximalCountOfPlus")]);
                }
                // Read17, Read18 and Read19 each contribute only their first field, and only when
                // the record is not empty.
                string[] item17 = ReadData("Read17", sybedorCommunication);
                if (item17.Length > 0) // ИН на ФУ
                {
                    AddInfoField(Localization.Instance.Localize("EcrInfo.ICNumber"), item17[0]);
                }
                string[] item18 = ReadData("Read18", sybedorCommunication);
                if (item18.Length > 0) // ДИН на ФУ
                {
                    AddInfoField(Localization.Instance.Localize("EcrInfo.DICNumber"), item18[0]);
                }
                string[] item19 = ReadData("Read19", sybedorCommunication);
                if (item19.Length > 0) // Номер на ФУ (ДК номер)
                {
                    AddInfoField(Localization.Instance.Localize("EcrInfo.DKNumber"), item19[0]);
                }
            }
            finally
            {
                sybedorCommunication.Dispose();
            }
        }

        /// <summary>
        /// Requests the record with argument 1 and splits the result on ';'. A trailing separator
        /// produces an empty last element, so "a;b;" becomes ["a","b",""]. A null or empty reply
        /// gives an empty array. An ApplicationException is logged and shown through
        /// ErrorMessage.Write and also gives an empty array; callers test Length &gt; 0.
        /// </summary>
        private string[] ReadData(string commandID, SybedorProvider sybedorCommunication)
        {
            string rd;
            string[] item;

            try
            {
                rd = sybedorCommunication.ReadItemData(commandID, 1);
                if (!String.IsNullOrEmpty(rd))
                {
                    item = rd.Split(new char[1] { ';' });
                }
                else
                {
                    item = new string[0];
                }
            }
            catch (ApplicationException ex)
            {
                ErrorMessage.Write(ex);
                item = new string[0];
            }
            return item;
        }

        // in BackgroundWorker context
        private void AddInfoField(string name, string infoValue)
        {
            // On the worker thread, Invoke blocks until the UI thread has rerun this method, which
            // then takes the else branch. This keeps the list touched only on the UI thread and in
            // call order.
            if (this.InvokeRequired)
            {
                AddInfoFieldCallback d = new AddInfoFieldCallback(AddInfoField);
                object[] args = new object[] { name, infoValue };
                this.Invoke(d, args);
            }
            else
            {
                InfoField infoField = new InfoField();
                infoField.Name = name;
                infoField.InfoValue = infoValue;
                InfoFields.Add(infoField);
            }
        }

        /// <summary>
        /// Runs after DoWork returns or throws. Any error is reported first, and the fields
        /// collected up to that point are still displayed. Value labels are not auto-sized, so they
        /// keep the default label width.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ErrorMessage.Write(e.Error);
            }
            foreach (InfoField info in InfoFields)
            {
                Label labelName = new Label();
                labelName.AutoSize = true;
                labelName.Text = info.Name;
                labelName.Dock = DockStyle.Left;
                InfoPanel.Controls.Add(labelName);
                Label labelValue = new Label();
                labelValue.Text = info.InfoValue;
                labelValue.Dock = DockStyle.Left;
                InfoPanel.Controls.Add(labelValue);
            }
        }

        /// <summary>
        /// Reruns LoadConfig, which replaces the device ID, Command and Enabled; rows already shown
        /// stay until the next load.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }

        public void ClearEcrInfo()
        {
        }
    }
}

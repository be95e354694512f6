using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

using MeltaVio.Properties;

namespace MeltaVio
{
    /// <summary>
    /// The tab page for the Operator table
    /// </summary>
    internal class OperatorTabPage : TabPage
    {
        #region public constants

        /// <summary>
        /// Command IDs that the grid uses to read and write operator data. Keep the pair
        /// consistent.
        /// </summary>
        public const string ReadCommand = "Read2"; // read Operator data
        public const string WriteCommand = "Write2"; // write Operator data

        #endregion

        #region private constants

        /// <summary>
        /// Column index of the password cell, which is the third column. It is blanked for secured
        /// operators.
        /// </summary>
        private const int PasswordFieldIndex = 2;

        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        #endregion

        #region private variables

        private SybedorDataGridView dataGridViewSybedor;

        /// <summary>
        /// One-based operator numbers, compared with the row index plus one. For example, operator
        /// 29 is row index 28.
        /// </summary>
        List<int> SecureOperatorIDs = new List<int>(){29,30};

        #endregion

        #region events

        /// <summary>
        /// Handle the communication.
        /// The form disables the controls till it returns with the parameter CommunicationCancelled.
        /// </summary>
        /// <param name="cancelled">is the operation cancelled the communication</param>
        public delegate void CommunicationHandler(bool cancelled);
        // Declare an event
        CommunicationHandler communicationFinished;
        /// <summary>
        /// Explicit accessors keep the delegate private, so subscribers cannot raise or reset it.
        /// </summary>
        public event CommunicationHandler CommunicationFinished
        {
            add { communicationFinished += value; }
            remove { communicationFinished -= value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// class constructor
        /// </summary>
        public OperatorTabPage()
        {
            InitializeTabPage();
        }

        #endregion
        /// <summary>
        /// initialize the tab page
        /// </summary>
        private void InitializeTabPage()
        {
            // The toolbar images come from MainForm's resources, so the keys below must exist
            // there.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            this.dataGridViewSybedor = new SybedorDataGridView();
            //
            // dataGridViewSybedor
            //
            this.dataGridViewSybedor.Name = "Operators";
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = OperatorTabPage.ReadCommand;
            this.dataGridViewSybedor.WriteCommandID = OperatorTabPage.WriteCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // The grid must be initialized first. Its Enabled state is copied to the page only
            // once.
            this.Enabled = this.dataGridViewSybedor.Enabled;
            //
            // toolStrip
            //
            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            ToolStripSeparator toolStripSeparator1 = new ToolStripSeparator(); 
            ToolStripButton toolStripButtonUpdateSybedor = new ToolStripButton();
            ToolStripSeparator toolStripSeparator2 = new ToolStripSeparator();
            ToolStripButton toolStripButtonLoadDefaultData = new ToolStripButton();
            //
            // tabPageOperator
            //
            ((ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageOperator";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.Operators");
            this.UseVisualStyleBackColor = true;
            //
            // toolStrip
            //
            toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor, toolStripSeparator1, toolStripButtonUpdateSybedor, toolStripSeparator2, toolStripButtonLoadDefaultData });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            //
            // toolStripButtonLoadSybedor
            //
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadOperators");
            toolStripButtonLoadSybedor.Click += new EventHandler(this.toolStripButtonLoadItems_Click);
            //
            // toolStripButtonUpdateSybedor
            //
            toolStripButtonUpdateSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdateSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdateSybedor.Text = Localization.Instance.Localize("Button.UpdateOperators");
            toolStripButtonUpdateSybedor.Click += new EventHandler(this.toolStripButtonUpdateItems_Click);
            //
            // toolStripButtonLoadDefaultData
            //
            toolStripButtonLoadDefaultData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadDefaultData.Image")));
            toolStripButtonLoadDefaultData.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadDefaultData.Text = Localization.Instance.Localize("Button.LoadDefaultData");
            toolStripButtonLoadDefaultData.Click += new EventHandler(this.toolStripButtonLoadDefaultData_Click);
            ((ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            // Wired after setup so the page can relay the grid's completion notice.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// raise the communication finished event, if exists
        /// </summary>
        /// <param name="cancelled">is the operation cancelled the communication</param>
        private void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            // Raised only when a handler is attached. The cancelled flag is passed through
            // unchanged.
            if (this.communicationFinished != null)
                this.communicationFinished(cancelled);
        }

        /// <summary>
        /// load the operators
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            LoadItems();
        }

        public void LoadItems()
        {
            // Removing and then re-adding keeps exactly one subscription however often LoadItems
            // runs, since removing a handler that was never added does nothing. Rows added before
            // the first LoadItems call are not handled. After that the handler stays attached for
            // later imports too.
            this.dataGridViewSybedor.RowsAdded -= new DataGridViewRowsAddedEventHandler(dataGridViewSybedor_RowsAdded);
            this.dataGridViewSybedor.RowsAdded += new DataGridViewRowsAddedEventHandler(dataGridViewSybedor_RowsAdded);
            this.dataGridViewSybedor.LoadItems();
        }

        /// <summary>
        /// Maps the new row's index to a one-based operator number. For example, row index 29 is
        /// operator 30, which is secured.
        /// </summary>
        private void dataGridViewSybedor_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            if (this.SecureOperatorIDs.Contains(e.RowIndex + 1))
            {
                // Blanks the password and locks the whole row, so a secured operator's password is
                // neither shown nor edited in the grid.
                this.dataGridViewSybedor.Rows[e.RowIndex].Cells[PasswordFieldIndex].Value = "";
                this.dataGridViewSybedor.Rows[e.RowIndex].ReadOnly = true;
            }
        }

        /// <summary>
        /// update the grid rows on device
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonUpdateItems_Click(object sender, EventArgs e)
        {
            UpdateItems();
        }

        public void UpdateItems()
        {
            this.dataGridViewSybedor.UpdateItems();
        }

        /// <summary>
        /// import the default data
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonLoadDefaultData_Click(object sender, EventArgs e)
        {
            // The key "operator" selects which default data set the grid imports.
            this.dataGridViewSybedor.ImportDefaultData("operator");
        }

        /// <summary>
        /// Export the operators
        /// </summary>
        /// <param name="fileName">the export file name</param>
        public void ExportItems(string fileName)
        {
            this.dataGridViewSybedor.ExportItems(fileName);
        }

        /// <summary>
        /// Import the operators and update on the device
        /// </summary>
        /// <param name="fileName">the file name to import</param>
        public void ImportItems(string fileName)
        {
            // Unlike ExportItems, the import also updates the device, per the summary above.
            this.dataGridViewSybedor.ImportItems(fileName);
        }

        /// <summary>
        /// Reloads the communic.cfg file
        /// </summary>
        public void ReloadConfig()
        {
            this.dataGridViewSybedor.ReloadConfig();
        }

        public void ClearItems()
        {
            // This only empties the local rows and sends nothing to the device.
            this.dataGridViewSybedor.Rows.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

using MeltaVio.Properties;

namespace MeltaVio
{
    /// <summary>
    /// tab page for the Operator Report
    /// </summary>
    internal class OperatorReportTabPage : TabPage
    {
        #region public constants

        /// <summary>
        /// Assigned to the grid's ReadCommandID in InitializeTabPage; public so other code can
        /// refer to the same ID.
        /// </summary>
        public const string ReadCommand = "Read11"; // read operator report

        #endregion

        #region private constants

        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        #endregion

        #region private variables

        private SybedorDataGridView dataGridViewSybedor;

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
        /// The explicit accessors forward to the private delegate, which is invoked only from
        /// dataGridViewSybedor_CommunicationThreadFinished.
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
        public OperatorReportTabPage()
        {
            InitializeTabPage();
        }
        
        #endregion

        /// <summary>
        /// initialize the tab page
        /// </summary>
        private void InitializeTabPage()
        {
            // Resources come from MainForm, not from this class, so the button image key must
            // exist in MainForm's resources.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            this.dataGridViewSybedor = new SybedorDataGridView();
            //
            // dataGridViewSybedor
            //
            this.dataGridViewSybedor.Name = "OperatorReport";
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = OperatorReportTabPage.ReadCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // This copy is taken once, after InitializeGrid; later changes to the grid's Enabled
            // are not mirrored on the page.
            this.Enabled = this.dataGridViewSybedor.Enabled;
            //
            // toolStrip
            //
            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            //
            // tabPageOperatorReport
            //
            ((ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageOperatorReport";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.OperatorReport");
            this.UseVisualStyleBackColor = true;
            //
            // toolStrip
            //
            toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor});
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            //
            // toolStripButtonLoadSybedor
            //
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadOperatorReport");
            toolStripButtonLoadSybedor.Click += new EventHandler(this.toolStripButtonLoadItems_Click);
            ((ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            // The grid's completion is re-raised as this page's CommunicationFinished, with the
            // cancelled flag passed through unchanged.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// raise the communication finished event, if exists
        /// </summary>
        /// <param name="cancelled">is the operation cancelled the communication</param>
        private void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            // With no subscribers the notification is dropped.
            if (this.communicationFinished != null)
                this.communicationFinished(cancelled);
        }

        /// <summary>
        /// Load the programmed Operator Report records
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            this.dataGridViewSybedor.LoadItems();
        }

        /// <summary>
        /// Export the records
        /// </summary>
        /// <param name="fileName">the export file name</param>
        public void ExportItems(string fileName)
        {
            this.dataGridViewSybedor.ExportItems(fileName);
        }

        /// <summary>
        /// Import the records and update on the device
        /// </summary>
        /// <param name="fileName">the file name to import</param>
        public void ImportItems(string fileName)
        {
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
            // Only the grid's rows are cleared here; this method issues no device command.
            this.dataGridViewSybedor.Rows.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

using MeltaVio.Properties;

namespace MeltaVio
{
    /// <summary>
    /// tab page for the PLU Report
    /// </summary>
    internal class PluReportTabPage : TabPage
    {
        #region public constants

        /// <summary>
        /// The ID the grid sends to read the PLU report; it is handed to the grid as its
        /// ReadCommandID.
        /// </summary>
        public const string ReadCommand = "TRead0"; // read PLU report

        #endregion

        #region private variables

        /// <summary>
        /// The only data control of this page; it does all reading, deleting, import and export,
        /// and this page forwards to it.
        /// </summary>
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
        /// Explicit accessors over a private delegate let this page test for subscribers and raise
        /// the event itself when the grid reports the end of an exchange.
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
        public PluReportTabPage()
        {
            InitializeTabPage();
        }
        
        #endregion

        /// <summary>
        /// initialize the tab page
        /// </summary>
        private void InitializeTabPage()
        {
            // The button images come from the resources of MainForm, not of this page, so their
            // keys must exist there.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            this.dataGridViewSybedor = new SybedorDataGridView();
            //
            // dataGridViewSybedor
            //
            this.dataGridViewSybedor.Name = "PLUReport";
            this.dataGridViewSybedor.ReadCommandID = PluReportTabPage.ReadCommand;
            this.dataGridViewSybedor.DeleteCommandID = "Delete1";
            this.dataGridViewSybedor.InitializeGrid(false);
            // Copies the grid's state once, as it is after InitializeGrid; a later change of the
            // grid's Enabled is not followed by the page.
            this.Enabled = this.dataGridViewSybedor.Enabled;
            //
            // toolStrip
            //
            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();
            ToolStripSeparator toolStripSeparator1 = new ToolStripSeparator(); 
            ToolStripButton toolStripButtonDeleteSybedor = new ToolStripButton();
            //
            // tabPagePluReport
            //
            ((ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPagePluReport";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.PLUReport");
            this.UseVisualStyleBackColor = true;
            //
            // toolStrip
            //
            toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor, toolStripSeparator1, toolStripButtonDeleteSybedor });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            //
            // toolStripButtonLoadSybedor
            //
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadPLUReport");
            toolStripButtonLoadSybedor.Click += new EventHandler(this.toolStripButtonLoadItems_Click);
            //
            // toolStripButtonDeleteSybedor
            //
            toolStripButtonDeleteSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonDeleteSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonDeleteSybedor.Text = Localization.Instance.Localize("Button.DeletePLUReport");
            toolStripButtonDeleteSybedor.Click += new EventHandler(this.toolStripButtonDeleteItems_Click);
            ((ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            // Subscribed last, once the grid is set up; the handler passes the grid's notification
            // on to CommunicationFinished.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// raise the communication finished event, if exists
        /// </summary>
        /// <param name="cancelled">is the operation cancelled the communication</param>
        private void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            // Without subscribers the notification is dropped.
            if (this.communicationFinished != null)
                this.communicationFinished(cancelled);
        }

        /// <summary>
        /// Load the programmed PLU Report records
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            this.dataGridViewSybedor.LoadItems();
        }

        /// <summary>
        /// Delete the records
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        private void toolStripButtonDeleteItems_Click(object sender, EventArgs e)
        {
            // The rows are cleared as soon as DeleteItems returns, without reading the report
            // again from the device.
            this.dataGridViewSybedor.DeleteItems();
            this.dataGridViewSybedor.Rows.Clear();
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

        /// <summary>
        /// Empties only the rows shown; no command is given to the grid here.
        /// </summary>
        public void ClearItems()
        {
            this.dataGridViewSybedor.Rows.Clear();
        }
    }
}

/*
 * Hosts one SybedorDataGridView and a three-button tool strip for loading, updating and importing
 * default receipt-format data. The grid is set to ReadAll with InitializeGrid(false) instead of a
 * numbered index range, so loading needs no range check or confirmation. The grid's
 * CommunicationThreadFinished is relayed through this page's CommunicationFinished event. Public
 * methods let the owning form load, update, export, import, reload and clear the grid directly.
 */
using System.Windows.Forms;

namespace MeltaVio
{
    class ReceiptFormatTabPage : TabPage
    {
        #region Constants

        /// <summary>
        /// Public constants; this page hands them to the grid as its ReadCommandID and
        /// WriteCommandID.
        /// </summary>
        public const string ReadCommand = "Read5";
        public const string WriteCommand = "Write5";
        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        #endregion

        #region Fields

        /// <summary>
        /// Backing delegate for the CommunicationFinished event; it stays null until a handler is
        /// added.
        /// </summary>
        private CommunicationHandler m_CommunicationFinished;

        #endregion

        #region Controls

        SybedorDataGridView dataGridViewSybedor;

        #endregion

        #region Constructor

        public ReceiptFormatTabPage() 
        {
            this.InitializeTabPage();
        }

        private void InitializeTabPage()
        {
            // Toolbar images are read from MainForm's resources, so the image keys used below must
            // exist in that resource set.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

            #region Sybedor DataGridView

            this.dataGridViewSybedor = new SybedorDataGridView();
            this.dataGridViewSybedor.Name = "ReceiptFormat";
            // ReadAll is set instead of LowerIndex and UpperIndex, and with the command IDs it is
            // assigned before InitializeGrid(false) runs.
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = ReadCommand;
            this.dataGridViewSybedor.WriteCommandID = WriteCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // The page copies the grid's Enabled value once after initialization and does not
            // follow later changes.
            this.Enabled = this.dataGridViewSybedor.Enabled;

            #endregion

            #region ToolStrip

            System.Windows.Forms.ToolStrip toolStrip = new System.Windows.Forms.ToolStrip();
            System.Windows.Forms.ToolStripButton toolStripButtonLoad = new System.Windows.Forms.ToolStripButton();
            System.Windows.Forms.ToolStripSeparator toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            System.Windows.Forms.ToolStripButton toolStripButtonUpdate = new System.Windows.Forms.ToolStripButton();
            System.Windows.Forms.ToolStripSeparator toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            System.Windows.Forms.ToolStripButton toolStripButtonLoadDefaultData = new System.Windows.Forms.ToolStripButton();

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            // 
            // tabPageReceiptFormat
            // 
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Name = "tabPageReceiptFormat";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.ReceiptFormat");
            this.UseVisualStyleBackColor = true;
            //
            // toolStrip
            //
            toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            toolStripButtonLoad,
            toolStripSeparator1,
            toolStripButtonUpdate,
            toolStripSeparator4,
            toolStripButtonLoadDefaultData
            });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            // 
            // toolStripButtonLoad
            //
            toolStripButtonLoad.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoad.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoad.Text = Localization.Instance.Localize("Button.LoadReceiptFormat");
            toolStripButtonLoad.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            //
            // toolStripButtonUpdate
            //
            toolStripButtonUpdate.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdate.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdate.Text = Localization.Instance.Localize("Button.UpdateReceiptFormat");
            toolStripButtonUpdate.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);
            //
            // toolStripButtonLoadDefaultData
            //
            toolStripButtonLoadDefaultData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadDefaultData.Image")));
            toolStripButtonLoadDefaultData.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadDefaultData.Text = Localization.Instance.Localize("Button.LoadDefaultData");
            toolStripButtonLoadDefaultData.Click += new System.EventHandler(this.toolStripButtonLoadDefaultData_Click);

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
            #endregion

            // Subscribing to the grid is the last setup step; the handler only relays completion.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(this.dataGridViewSybedor_CommunicationThreadFinished);
        }

        #endregion

        #region Events

        /// <summary>
        /// Passes the grid's cancelled flag unchanged to CommunicationFinished subscribers, and
        /// does nothing when none are attached.
        /// </summary>
        void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            if (m_CommunicationFinished != null)
            {
                m_CommunicationFinished(cancelled);
            }
        }

        public delegate void CommunicationHandler(bool cancelled);
        /// <summary>
        /// Explicit add and remove accessors store handlers in m_CommunicationFinished, which the
        /// relay method invokes.
        /// </summary>
        public event CommunicationHandler CommunicationFinished
        {
            add
            {
                m_CommunicationFinished += value;
            }
            remove
            {
                m_CommunicationFinished -= value;
            }
        }

        #endregion

        #region Private Methods

        private void toolStripButtonLoadItems_Click(object sender, System.EventArgs e)
        {
            this.LoadItems();
        }

        /// <summary>
        /// Loads straight through the grid, with no range validation and no confirmation prompt.
        /// </summary>
        public void LoadItems()
        {
            this.dataGridViewSybedor.LoadItems();
        }

        private void toolStripButtonUpdateItems_Click(object sender, System.EventArgs e)
        {
            this.UpdateItems();
        }

        public void UpdateItems()
        {
            this.dataGridViewSybedor.UpdateItems();
        }

        private void toolStripButtonLoadDefaultData_Click(object sender, System.EventArgs e)
        {
            // The key "receiptformat" picks which default data set the grid imports.
            this.dataGridViewSybedor.ImportDefaultData("receiptformat");
        }

        #endregion

        #region Public Methods

        public void ExportItems(string fileName)
        {
            this.dataGridViewSybedor.ExportItems(fileName);
        }

        public void ImportItems(string fileName)
        {
            this.dataGridViewSybedor.ImportItems(fileName);
        }

        public void ReloadConfig()
        {
			// Calls the grid's parameterless ReloadConfig, whereas the PLU page passes true.
			this.dataGridViewSybedor.ReloadConfig();
        }

        public void ClearItems()
        {
            // Only removes the rows; unlike the PLU page, SetDataGridRows is not called
            // afterwards.
            this.dataGridViewSybedor.Rows.Clear();
        }

        #endregion
    }
}

using System.Windows.Forms;

namespace MeltaVio
{
    /// <summary>
    /// A tab page with the items of one ECR table, as ReceiptFormatTabPage is:
    /// load them from the ECR, update them to the ECR, load the default data.
    /// </summary>
    class SybedorGridTabPage : TabPage
    {
        #region Fields

        /// <summary>
        /// Backing store for the CommunicationFinished event. The explicit add and remove accessors
        /// write here so the forwarder below can test it and call it.
        /// </summary>
        private CommunicationHandler m_CommunicationFinished;
        private string DefaultDataType;

        #endregion

        #region Controls

        SybedorDataGridView dataGridViewSybedor;

        #endregion

        #region Constructor

        /// <param name="name">name of the grid; the tab page is tabPage + name, its default data file default_data/EcrType_name.csv</param>
        public SybedorGridTabPage(string name, string readCommand, string writeCommand)
        {
            // Only the default-data type is lowercased. The grid name, tab page name and
            // localization keys keep the casing of name as passed.
            this.DefaultDataType = name.ToLower();
            this.InitializeTabPage(name, readCommand, writeCommand);
        }

        private void InitializeTabPage(string name, string readCommand, string writeCommand)
        {
            // Images come from MainForm's resources, so every page built by this class uses the
            // same keys and icons.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

            #region Sybedor DataGridView

            this.dataGridViewSybedor = new SybedorDataGridView();
            this.dataGridViewSybedor.Name = name;
            // Unlike PluTabPage, no LowerIndex or UpperIndex is set here. ReadAll is set instead.
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = readCommand;
            this.dataGridViewSybedor.WriteCommandID = writeCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // Copied once, after InitializeGrid. Later changes to the grid's Enabled are not
            // reflected in the page.
            this.Enabled = this.dataGridViewSybedor.Enabled;

            #endregion

            #region ToolStrip

            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoad = new ToolStripButton();
            ToolStripButton toolStripButtonUpdate = new ToolStripButton();
            ToolStripButton toolStripButtonLoadDefaultData = new ToolStripButton();

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPage" + name;
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            // Each name needs the keys "TabPage." + name, "Button.Load" + name and "Button.Update"
            // + name in the localization data.
            this.Text = Localization.Instance.Localize("TabPage." + name);
            this.UseVisualStyleBackColor = true;

            toolStrip.Items.AddRange(new ToolStripItem[] {
            toolStripButtonLoad,
            new ToolStripSeparator(),
            toolStripButtonUpdate,
            new ToolStripSeparator(),
            toolStripButtonLoadDefaultData
            });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;

            toolStripButtonLoad.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoad.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoad.Text = Localization.Instance.Localize("Button.Load" + name);
            toolStripButtonLoad.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);

            toolStripButtonUpdate.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdate.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdate.Text = Localization.Instance.Localize("Button.Update" + name);
            toolStripButtonUpdate.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);

            toolStripButtonLoadDefaultData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadDefaultData.Image")));
            toolStripButtonLoadDefaultData.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadDefaultData.Text = Localization.Instance.Localize("Button.LoadDefaultData");
            toolStripButtonLoadDefaultData.Click += new System.EventHandler(this.toolStripButtonLoadDefaultData_Click);

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            #endregion

            // Subscribed last, so only completions after construction reach CommunicationFinished.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(this.dataGridViewSybedor_CommunicationThreadFinished);
        }

        #endregion

        #region Events

        void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            // Without subscribers the delegate is null, and the completion is dropped.
            if (m_CommunicationFinished != null)
            {
                m_CommunicationFinished(cancelled);
            }
        }

        public delegate void CommunicationHandler(bool cancelled);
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

        private void toolStripButtonUpdateItems_Click(object sender, System.EventArgs e)
        {
            this.UpdateItems();
        }

        private void toolStripButtonLoadDefaultData_Click(object sender, System.EventArgs e)
        {
            // Uses the lowercased name from the constructor, not the name as passed.
            this.dataGridViewSybedor.ImportDefaultData(this.DefaultDataType);
        }

        #endregion

        #region Public Methods

        public void LoadItems()
        {
            this.dataGridViewSybedor.LoadItems();
        }

        public void UpdateItems()
        {
            this.dataGridViewSybedor.UpdateItems();
        }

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
            this.dataGridViewSybedor.ReloadConfig();
        }

        public void ClearItems()
        {
            // Only removes rows. PluTabPage also calls SetDataGridRows after clearing.
            this.dataGridViewSybedor.Rows.Clear();
        }

        #endregion
    }
}

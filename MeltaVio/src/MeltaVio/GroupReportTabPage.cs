/*
 * Wraps a SybedorDataGridView in a tab that reads the group report with command Read10 and passes
 * load, export, import, reload and clear calls straight to the grid. The grid is set to ReadAll
 * with no write command before InitializeGrid. The page copies the grid's Enabled state after that
 * call, so the tab is disabled when the grid is. The grid's CommunicationThreadFinished is raised
 * again as CommunicationFinished, so owners can react without subscribing to the grid.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class GroupReportTabPage : TabPage
    {
        public delegate void CommunicationHandler(bool cancelled);
        /// <summary>
        /// Raised with the grid's cancelled flag each time its communication thread finishes;
        /// nothing is called if no handler is attached.
        /// </summary>
        public event CommunicationHandler CommunicationFinished;

        public const String ReadCommand = "Read10";

        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        private SybedorDataGridView dataGridViewSybedor;

        public GroupReportTabPage()
            : base()
        {
            this.InitializeTabPage();
        }
        private void InitializeTabPage()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            this.dataGridViewSybedor = new SybedorDataGridView();
            this.dataGridViewSybedor.Name = "GroupReport";
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = ReadCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // Copied once here, after InitializeGrid; ReloadConfig below refreshes the grid but
            // does not copy this value again.
            this.Enabled = this.dataGridViewSybedor.Enabled;

            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new System.Windows.Forms.ToolStripButton();

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageGroupReport";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.GroupReport");
            this.UseVisualStyleBackColor = true;

            // toolStrip
            toolStrip.AutoSize = true;
            toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripButtonLoadSybedor });
            toolStrip.TabIndex = 5;
            // toolStripButtonLoadSybedor
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadGroupReport");
            toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// Forwards the flag unchanged, synchronously, on the thread that raised the grid's event.
        /// </summary>
        private void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            if (this.CommunicationFinished != null)
            {
                this.CommunicationFinished(cancelled);
            }
        }

        # region ToolStrip Controls

        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            this.LoadItems();
        }
        
        /// <summary>
        /// Public so owners can start the same load as the button.
        /// </summary>
        public void LoadItems()
        {
            this.dataGridViewSybedor.LoadItems();
        }

        public void ExportItems(string fileName)
        {
            this.dataGridViewSybedor.ExportItems(fileName);
        }

        public void ImportItems(string fileName)
        {
            this.dataGridViewSybedor.ImportItems(fileName);
        }

        # endregion

        public void ReloadConfig()
        {
            this.dataGridViewSybedor.ReloadConfig();
        }

        /// <summary>
        /// Clears only the grid's rows; the device is not contacted.
        /// </summary>
        public void ClearItems()
        {
            this.dataGridViewSybedor.Rows.Clear();
        }
    }
}

/*
 * Hosts a SybedorDataGridView set to read all records of command "Read12". The toolbar button and
 * the public methods forward loading, export, import, reload and clearing to the grid. The grid's
 * CommunicationThreadFinished notification is relayed to subscribers of the page's own
 * CommunicationFinished event, whose add and remove accessors use a lock-free compare-and-swap
 * loop.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class EcrReportTabPage : System.Windows.Forms.TabPage
    {
        public delegate void CommunicationHandler(bool cancelled);

        /// <summary>
        /// The command ID given to the grid as its read command; it is public so other code can
        /// refer to it.
        /// </summary>
        public const String ReadCommand = "Read12";
        /// <summary>
        /// Backing field for CommunicationFinished; it is null while no handler is subscribed.
        /// </summary>
        private CommunicationHandler delegateCommunicationFinished;
        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        private SybedorDataGridView dataGridViewSybedor;

        public EcrReportTabPage()
        {
            InitializeTabPage();
        }

        private void InitializeTabPage()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            dataGridViewSybedor = new SybedorDataGridView();
            dataGridViewSybedor.Name = "EcrReport";
            dataGridViewSybedor.ReadAll = true;
            dataGridViewSybedor.ReadCommandID = ReadCommand;
            dataGridViewSybedor.InitializeGrid(false);
            // Copies the grid's enabled state after InitializeGrid, so the page follows whatever
            // the grid decided.
            this.Enabled = dataGridViewSybedor.Enabled;
            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadItems = new ToolStripButton();
            ((System.ComponentModel.ISupportInitialize)dataGridViewSybedor).BeginInit();
            toolStrip.SuspendLayout();
            Controls.Add(dataGridViewSybedor);
            Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageEcrReport";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
	        this.Text = Localization.Instance.Localize("TabPage.EcrReport");
            this.UseVisualStyleBackColor = true;
            toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadItems });
            toolStrip.AutoSize = true;
            toolStrip.TabIndex = 5;
            // 
            // toolStripButtonLoadSybedor
            // 
            toolStripButtonLoadItems.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadItems.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadItems.Text = Localization.Instance.Localize("Button.LoadEcrReport");
            toolStripButtonLoadItems.Click += new System.EventHandler(toolStripButtonLoadItems_Click);

            ((System.ComponentModel.ISupportInitialize)dataGridViewSybedor).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
            dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// Passes the grid's cancelled flag on to the page's subscribers; with no subscriber the
        /// notification is dropped.
        /// </summary>
        void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
        {
            if (delegateCommunicationFinished != null) // call user's handler if any
            {
                delegateCommunicationFinished(cancelled);
            }
        }
        /// <summary>
        /// Event handler, called when thread completed
        /// </summary>
        public event CommunicationHandler CommunicationFinished
        {
            // Takes a snapshot of the field, combines the new handler with it, and publishes the
            // result only if the field still equals the snapshot. Otherwise it retries with the
            // value CompareExchange returned. Example: two threads both see null; the first swap
            // succeeds, the second gets back the first handler, retries, and ends with both
            // handlers.
            add
            {
                CommunicationHandler handler = delegateCommunicationFinished;
                CommunicationHandler comparand;
                do
                {
                    comparand = handler;
                    CommunicationHandler newHandler = (CommunicationHandler)System.Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange<CommunicationHandler>(
                        ref delegateCommunicationFinished, newHandler, comparand);
                }
                while ((object)handler != (object)comparand);
            }
            // Uses the same retry loop as add. Delegate.Remove drops the last matching entry, and
            // removing a handler that is not subscribed leaves the list unchanged.
            remove
            {
                CommunicationHandler handler = delegateCommunicationFinished;
                CommunicationHandler comparand;
                do
                {
                    comparand = handler;
                    CommunicationHandler newHandler = (CommunicationHandler)System.Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange<CommunicationHandler>(
                        ref delegateCommunicationFinished, newHandler, comparand);
                }
                while ((object)handler != (object)comparand);
            }
        }

        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {
            LoadItems();
        }

        /// <summary>
        /// Public so callers other than the toolbar button can start a read.
        /// </summary>
        public void LoadItems()
        {
            dataGridViewSybedor.LoadItems();
        }

        public void ExportItems(string fileName)
        {
            dataGridViewSybedor.ExportItems(fileName);
        }

        public void ImportItems(string fileName)
        {
            dataGridViewSybedor.ImportItems(fileName);
        }

        public void ReloadConfig()
        {
            dataGridViewSybedor.ReloadConfig();
        }

        /// <summary>
        /// Clears only the displayed rows; nothing is read from the device.
        /// </summary>
        public void ClearItems()
        {
            dataGridViewSybedor.Rows.Clear();
        }
    }
}

/*
 * Hosts a SybedorDataGridView in a tab page with a one-button toolbar, and passes load, export,
 * import, config-reload and clear requests straight to that grid. The grid is set to read all
 * items with the Read3 command before it is added to the page. The grid's finish notification is
 * raised again through the page's own CommunicationFinished event, so callers subscribe to the
 * page instead of the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
using System.Drawing;

namespace MeltaVio
{
	internal class StandReportTabPage : TabPage
	{
		public const string ReadCommand = "Read3";

		private const int IndexLowerDefault = 1;
		private const int IndexUpperDefault = 100;

		public delegate void CommunicationHandler(bool cancelled);
		private event CommunicationHandler communicationFinished;

		private SybedorDataGridView dataGridViewSybedor;

		public StandReportTabPage()
		{
			this.InitializeTabPage();
		}

		private void InitializeTabPage()
		{
			// The resources come from MainForm's type, so the button image is read from MainForm's
			// resource set under the key toolStripButtonLoadSybedor.Image.
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

			this.dataGridViewSybedor = new SybedorDataGridView();
			this.dataGridViewSybedor.Name = "StandReport";
			this.dataGridViewSybedor.ReadAll = true;
			this.dataGridViewSybedor.ReadCommandID = StandReportTabPage.ReadCommand;
			this.dataGridViewSybedor.InitializeGrid(false);
			// This runs after InitializeGrid, so the page takes on whatever enabled state the grid
			// has after initialization.
			this.Enabled = this.dataGridViewSybedor.Enabled;

			ToolStrip toolStrip = new ToolStrip();
			ToolStripButton toolStripButtonLoadSybedor = new ToolStripButton();

			((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
			toolStrip.SuspendLayout();

			this.Controls.Add(this.dataGridViewSybedor);
			this.Controls.Add(toolStrip);
			this.Dock = DockStyle.Fill;
			this.Name = "tabPageStandReport";
			this.RightToLeft = RightToLeft.No;
			this.TabIndex = 0;
			this.Text = Localization.Instance.Localize("TabPage.StandReport");
			this.UseVisualStyleBackColor = true;
			toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButtonLoadSybedor });
			toolStrip.AutoSize = true;
			toolStrip.TabIndex = 5;

			toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
			toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
			toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadStandReport");
			toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);

			((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
			toolStrip.ResumeLayout(false);
			toolStrip.PerformLayout();

			// Without this subscription the page's CommunicationFinished event would never fire.
			this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(this.dataGridViewSybedor_CommunicationThreadFinished);
		}

		private void dataGridViewSybedor_CommunicationThreadFinished(bool cancelled)
		{
			// With no subscribers the notification is dropped, and the cancelled flag is passed
			// through unchanged.
			if (this.communicationFinished != null)
			{
				this.communicationFinished(cancelled);
			}
		}
		/// <summary>
		/// The explicit accessors expose only add and remove, so outside code can subscribe but
		/// cannot raise the event.
		/// </summary>
		public event CommunicationHandler CommunicationFinished
		{
			add
			{
				this.communicationFinished += value;
			}
			remove
			{
				this.communicationFinished -= value;
			}
		}

		private void toolStripButtonLoadItems_Click(System.Object sender, System.EventArgs e)
		{
			this.LoadItems();
		}

		public void LoadItems()
		{
			this.dataGridViewSybedor.LoadItems();
		}

		public void ExportItems(String fileName)
		{
			this.dataGridViewSybedor.ExportItems(fileName);
		}

		public void ImportItems(String fileName)
		{
			this.dataGridViewSybedor.ImportItems(fileName);
		}

		public void ReloadConfig()
		{
			this.dataGridViewSybedor.ReloadConfig();
		}

		public void ClearItems()
		{
			// Only the rows are removed. The grid's column layout and settings remain for the next
			// load.
			this.dataGridViewSybedor.Rows.Clear();
		}
	}
}

/*
 * Wraps a SybedorDataGridView in a tab for header records, read with Read6 and written with
 * Write6. Its buttons load from the device, update the device and import default data. The page
 * mirrors the grid's Enabled state after InitializeGrid and raises the grid's
 * CommunicationThreadFinished again as CommunicationFinished. ImportItemsAndConvertData can
 * rewrite a header file in place between a six-line layout and an eleven-line layout, chosen by
 * isOldType, before importing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    class HeaderTabPage : TabPage
    {
        public delegate void CommunicationHandler(bool cancelled);
        public event CommunicationHandler CommunicationFinished;

        public const String ReadCommand = "Read6";
        public const String WriteCommand = "Write6";

        private const int IndexLowerDefault = 1;
        private const int IndexUpperDefault = 100;

        private SybedorDataGridView dataGridViewSybedor;

        public HeaderTabPage()
            : base()
        {
            this.InitializeTabPage();
        }
        private void InitializeTabPage()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));

            this.dataGridViewSybedor = new SybedorDataGridView();
            this.dataGridViewSybedor.Name = "Header";
            this.dataGridViewSybedor.ReadAll = true;
            this.dataGridViewSybedor.ReadCommandID = ReadCommand;
            this.dataGridViewSybedor.WriteCommandID = WriteCommand;
            this.dataGridViewSybedor.InitializeGrid(false);
            // Copied once here, after InitializeGrid; ReloadConfig does not copy this value again.
            this.Enabled = this.dataGridViewSybedor.Enabled;

            ToolStrip toolStrip = new ToolStrip();
            ToolStripButton toolStripButtonLoadSybedor = new System.Windows.Forms.ToolStripButton();
            ToolStripSeparator toolStripSeparatorLoad = new System.Windows.Forms.ToolStripSeparator();
            ToolStripButton toolStripButtonUpdateSybedor = new System.Windows.Forms.ToolStripButton();
            ToolStripSeparator toolStripSeparatorUpdate = new System.Windows.Forms.ToolStripSeparator();
            ToolStripButton toolStripButtonLoadDefault = new System.Windows.Forms.ToolStripButton();

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            this.Dock = DockStyle.Fill;
            this.Name = "tabPageHeader";
            this.RightToLeft = RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.Header");
            this.UseVisualStyleBackColor = true;

            // toolStrip
            toolStrip.AutoSize = true;
            toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripButtonLoadSybedor, toolStripSeparatorLoad, toolStripButtonUpdateSybedor, toolStripSeparatorUpdate, toolStripButtonLoadDefault });
            toolStrip.TabIndex = 5;
            // toolStripButtonLoadSybedor
            toolStripButtonLoadSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadSybedor.Text = Localization.Instance.Localize("Button.LoadHeader");
            toolStripButtonLoadSybedor.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            // toolStripButtonUpdateSybedor
            toolStripButtonUpdateSybedor.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdateSybedor.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdateSybedor.Text = Localization.Instance.Localize("Button.UpdateHeader");
            toolStripButtonUpdateSybedor.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);
            // toolStripButtonLoadDefault
            toolStripButtonLoadDefault.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadDefaultData.Image")));
            toolStripButtonLoadDefault.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadDefault.Text = Localization.Instance.Localize("Button.LoadDefaultData");
            toolStripButtonLoadDefault.Click += new System.EventHandler(this.toolStripButtonLoadDefaultData_Click);
            
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();

            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(dataGridViewSybedor_CommunicationThreadFinished);
        }

        /// <summary>
        /// Forwards the grid's cancelled flag to CommunicationFinished subscribers, if there are
        /// any.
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
        
        public void LoadItems()
        {
            this.dataGridViewSybedor.LoadItems();
        }

        private void toolStripButtonUpdateItems_Click(object sender, EventArgs e)
        {
            this.UpdateItems();
        }

        /// <summary>
        /// Delegates to the grid's UpdateItems; the grid's write command was set to Write6 at
        /// construction.
        /// </summary>
        public void UpdateItems()
        {
            this.dataGridViewSybedor.UpdateItems();
        }

        /// <summary>
        /// Asks the grid to import its default data set named "header".
        /// </summary>
        private void toolStripButtonLoadDefaultData_Click(object sender, EventArgs e)
        {
            this.dataGridViewSybedor.ImportDefaultData("header");
        }

        
        public void ExportItems(string fileName)
        {
            this.dataGridViewSybedor.ExportItems(fileName);
        }

        public void ImportItemsAndConvertData(string fileName, bool isOldType)
        {
            // Uses the grid command's encoding both here and when writing the file back, so the
            // text keeps its characters through the rewrite.
            String[] lines = File.ReadAllLines(fileName, dataGridViewSybedor.Command.SybedorEncoding);

            if (lines.Length > 0)
            {
                if (isOldType)
                {
                    if (lines.Length > 10)
                    {
                        List<String> new_lines = new List<string>();

                        new_lines.Add(lines[0]);
                        new_lines.Add(lines[1]);
                        new_lines.Add(lines[2]);
                        new_lines.Add(lines[3]);
                        new_lines.Add(lines[4]);
                        new_lines.Add("6" + lines[10].Substring(2));

                        // Overwrites the source file, so the converted layout stays on disk after
                        // the import.
                        File.WriteAllLines(fileName, new_lines.ToArray(), dataGridViewSybedor.Command.SybedorEncoding);
                    }
                }
                else
                {
                    if (lines.Length < 11)
                    {
                        List<String> new_lines = new List<string>();

                        new_lines.Add(lines[0]);
                        new_lines.Add(lines[1]);
                        new_lines.Add(lines[2]);
                        new_lines.Add(lines[3]);
                        new_lines.Add(lines[4]);

                        new_lines.Add("6;");
                        new_lines.Add("7;");
                        new_lines.Add("8;");
                        new_lines.Add("9;");
                        new_lines.Add("10;");
                        new_lines.Add("11" + lines[5].Substring(1));

                        File.WriteAllLines(fileName, new_lines.ToArray(), dataGridViewSybedor.Command.SybedorEncoding);
                    }
                }
            }
            // Imports the file as it now stands on disk, whether it was converted or not.
            this.ImportItems(fileName);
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

        public void ClearItems()
        {
            // Clears only the rows; the device is not contacted.
            this.dataGridViewSybedor.Rows.Clear();
        }
    }
}

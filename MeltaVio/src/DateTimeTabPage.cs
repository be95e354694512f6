/*
 * Builds a tab page that reads and writes a date and time through a hidden SybedorDataGridView. A
 * DateTimePicker is the only visible editor, and a tool strip holds three buttons. Loading asks
 * the grid to load its items; once rows arrive, the day, month, year, hour and minute cells of the
 * first row are copied into the picker. Updating goes the other way: the picker's fields are
 * written into the first row before the grid is asked to update its items. Years travel as an
 * offset from 2000 in both directions. The remaining public methods forward export, import, reload
 * and clear to the grid, and reload and clear also reset the picker to the current time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using MeltaVio;
using System.Drawing;

namespace MeltaVio
{
    class DateTimeTabPage : TabPage
    {
        const int IndexLowerDefault = 1;
        const int IndexUpperDefault = 100;
        SybedorDataGridView dataGridViewSybedor;
        DateTimePicker dateTimePickerSybedor;

        public DateTimeTabPage()
        {
            InitializeTabPage();
        }

        private void InitializeTabPage()
        {            
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
                        
            dataGridViewSybedor = new SybedorDataGridView();
            // The grid stays hidden; users see and edit the values through the picker, and the
            // grid only holds the row that load and update exchange.
            dataGridViewSybedor.Visible = false;
            dataGridViewSybedor.Name = "DateTime";
            
            dataGridViewSybedor.ReadAll = true;
            dataGridViewSybedor.ReadCommandID = "Read7";
            dataGridViewSybedor.WriteCommandID = "Write7";
            dataGridViewSybedor.InitializeGrid(false);
                       
            // Copies the grid's Enabled state once at construction; later changes to the grid's
            // Enabled do not reach the page.
            Enabled = dataGridViewSybedor.Enabled;

            ToolStrip toolStripSybedor;


            toolStripSybedor = new ToolStrip();
            ToolStripButton toolStripButtonLoadDateTime = new ToolStripButton();
            ToolStripSeparator toolStripSeparatorSybedor1 = new ToolStripSeparator();
            ToolStripButton toolStripButtonUpdateDateTime = new ToolStripButton();
            ToolStripSeparator toolStripSeparatorSybedor2 = new ToolStripSeparator();
            ToolStripButton toolStripButtonActualDateTime = new ToolStripButton();

            this.dateTimePickerSybedor = new System.Windows.Forms.DateTimePicker();
            // Shows minutes but no seconds, matching the five time fields the grid row carries.
            this.dateTimePickerSybedor.CustomFormat = "dd. MM. yyyy HH:mm";
            this.dateTimePickerSybedor.Format = DateTimePickerFormat.Custom;
            this.dateTimePickerSybedor.Dock = System.Windows.Forms.DockStyle.Left;

            ((ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStripSybedor.SuspendLayout();
            // 
            // tabPageDateTime
            // 
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(this.dateTimePickerSybedor);
            this.Controls.Add(toolStripSybedor);
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Name = "tabPageDateTime";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.DateTime");
            this.UseVisualStyleBackColor = true;


            toolStripSybedor.Items.AddRange(new ToolStripItem[]
				{
					toolStripButtonLoadDateTime,					
					toolStripSeparatorSybedor1,
					toolStripButtonUpdateDateTime,
					toolStripSeparatorSybedor2,
					toolStripButtonActualDateTime
				});


            toolStripSybedor.AutoSize = true;
            toolStripSybedor.TabIndex = 5;

            // 
            // toolStripButtonLoadDateTime
            // 
            toolStripButtonLoadDateTime.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadSybedor.Image")));
            toolStripButtonLoadDateTime.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonLoadDateTime.Text = Localization.Instance.Localize("Button.LoadDateTime");
            toolStripButtonLoadDateTime.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            // 
            // toolStripButtonUpdateDateTime
            // 
            toolStripButtonUpdateDateTime.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdateDateTime.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdateDateTime.Text = Localization.Instance.Localize("Button.UpdateDateTime");
            toolStripButtonUpdateDateTime.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);
            // 
            // toolStripButtonActualDateTime
            // 
            toolStripButtonActualDateTime.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonActualDateTime.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonActualDateTime.Text = Localization.Instance.Localize("Button.ActualDateTime");
            toolStripButtonActualDateTime.Click += new System.EventHandler(this.toolStripButtonActualDateTime_Click);

            

            ((ISupportInitialize)(this.dataGridViewSybedor)).EndInit();
            toolStripSybedor.ResumeLayout(false);
            toolStripSybedor.PerformLayout();
        }

        private void toolStripButtonLoadItems_Click(object sender, EventArgs e)
        {

            // Removing before adding leaves exactly one subscription, so repeated Load clicks do
            // not run the copy handler several times per added batch.
            dataGridViewSybedor.RowsAdded -= new DataGridViewRowsAddedEventHandler(dataGridViewSybedor_RowsAdded);
            dataGridViewSybedor.RowsAdded += new DataGridViewRowsAddedEventHandler(dataGridViewSybedor_RowsAdded);

            dataGridViewSybedor.LoadItems();

        }

        void dataGridViewSybedor_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
           // Each field is shifted by the difference between the cell value and the picker's
           // current value, leaving the other fields alone. Month, year and day are applied only
           // when positive, so a zero or unparsable cell keeps the picker's value. Hour and minute
           // are applied whenever they parse, since zero is a valid hour or minute. Only row 0 is
           // read, whichever rows were added.
           int monthValue = 0;
           int.TryParse(dataGridViewSybedor.Rows[0].Cells["month"].Value.ToString(), out monthValue);
           if (monthValue > 0)
               dateTimePickerSybedor.Value = dateTimePickerSybedor.Value.AddMonths(monthValue - dateTimePickerSybedor.Value.Month);

           int yearValue = 0;
           int.TryParse(dataGridViewSybedor.Rows[0].Cells["year"].Value.ToString(), out yearValue);
           // The cell holds the year minus 2000: with the picker in 2023 and a cell of "24",
           // AddYears(24 - 2023 + 2000) = AddYears(1) gives 2024.
           if (yearValue > 0)
               dateTimePickerSybedor.Value = dateTimePickerSybedor.Value.AddYears(yearValue - dateTimePickerSybedor.Value.Year + 2000); 

           int dayValue = 0;
           int.TryParse(dataGridViewSybedor.Rows[0].Cells["day"].Value.ToString(), out dayValue);
           // Runs after month and year, so the day offset is measured within the target month; for
           // example, picker day 10 and cell 25 add 15 days.
           if (dayValue > 0)
               dateTimePickerSybedor.Value = dateTimePickerSybedor.Value.AddDays(dayValue - dateTimePickerSybedor.Value.Day);

           int hourValue = 0;
           if (int.TryParse(dataGridViewSybedor.Rows[0].Cells["hour"].Value.ToString(), out hourValue))
               dateTimePickerSybedor.Value = dateTimePickerSybedor.Value.AddHours(hourValue - dateTimePickerSybedor.Value.Hour);

           int minuteValue = 0;
           if (int.TryParse(dataGridViewSybedor.Rows[0].Cells["minute"].Value.ToString(), out minuteValue))
               dateTimePickerSybedor.Value = dateTimePickerSybedor.Value.AddMinutes(minuteValue - dateTimePickerSybedor.Value.Minute); 
        }

        private void toolStripButtonUpdateItems_Click(object sender, EventArgs e)
        {            
            // Ensures row 0 exists so the writes below have a target.
            if (dataGridViewSybedor.Rows.Count < 1)
            {
                dataGridViewSybedor.Rows.Add();
            }

            // Row 0 is overwritten in full from the picker; seconds are not carried.
            dataGridViewSybedor.Rows[0].Cells[0].Value = @"1";
            dataGridViewSybedor.Rows[0].Cells["day"].Value = dateTimePickerSybedor.Value.Day.ToString();
            dataGridViewSybedor.Rows[0].Cells["month"].Value = dateTimePickerSybedor.Value.Month.ToString();
            // Stored as an offset from 2000, the inverse of the load handler: 2024 becomes "24".
            dataGridViewSybedor.Rows[0].Cells["year"].Value = (dateTimePickerSybedor.Value.Year - 2000).ToString();
            dataGridViewSybedor.Rows[0].Cells["hour"].Value = dateTimePickerSybedor.Value.Hour.ToString();
            dataGridViewSybedor.Rows[0].Cells["minute"].Value = dateTimePickerSybedor.Value.Minute.ToString();
            
            dataGridViewSybedor.UpdateItems();
        }

        private void toolStripButtonActualDateTime_Click(object sender, EventArgs e)
        {
            // Sets the picker only; nothing reaches the grid until Update is clicked.
            dateTimePickerSybedor.Value = DateTime.Now;   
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
            dateTimePickerSybedor.Value = DateTime.Now;
        }
        public void ClearItems()
        {
            // Empties the grid's rows, so a following Update click adds a fresh row 0.
            dataGridViewSybedor.Rows.Clear();
            dateTimePickerSybedor.Value = DateTime.Now;
        }
    }
}

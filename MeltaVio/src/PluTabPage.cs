/*
 * Hosts one SybedorDataGridView with a tool strip above it, and each toolbar button either calls
 * straight into the grid (load, update, load default data) or edits grid cells in place (price
 * conversion, column overwrite). Loading is gated: the two spin boxes must form a range with lower
 * not above upper, and the user must confirm before that range is copied into the grid and its
 * load starts. Both bulk edits act on the selected rows, or on every row when none is selected.
 * The grid's CommunicationThreadFinished is relayed through this page's own CommunicationFinished
 * event, and public methods let the owning form run load, update, export, import, reload and clear
 * without the toolbar.
 */
using System;

namespace MeltaVio
{
    class PluTabPage : System.Windows.Forms.TabPage
    {
        #region Constants

        /// <summary>
        /// Public constants; this page hands them to the grid as its ReadCommandID and
        /// WriteCommandID.
        /// </summary>
        public const string ReadCommand = "Read0";
        public const string WriteCommand = "Write0";
        /// <summary>
        /// Both spin boxes accept only 1 to 3000, and the lower limit doubles as the spin-box
        /// increment and as the reset value after a bad range.
        /// </summary>
        private const int PluIndexLimitLower = 1;
        private const int PluIndexLimitUpper = 3000;
        /// <summary>
        /// The initial range of 1 to 10 is set on the grid and on the spin boxes, so both agree
        /// before the first load.
        /// </summary>
        private const int PluIndexLowerDefault = 1;
        private const int PluIndexUpperDefault = 10;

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
        System.Windows.Forms.NumericUpDown numericUpDownSybedorLimitLower;
        System.Windows.Forms.NumericUpDown numericUpDownSybedorLimitUpper;

        #endregion

        #region Constructor

        public PluTabPage()
        {
            this.InitializeTabPage();
        }

        #endregion

        #region Methods
        private void InitializeTabPage()
        {
            // Toolbar images are read from MainForm's resources, so the image keys used below must
            // exist in that resource set.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

            #region Sybedor DataGridView

            this.dataGridViewSybedor = new SybedorDataGridView();
            this.dataGridViewSybedor.Name = "PLU";
            this.dataGridViewSybedor.LowerIndex = PluIndexLowerDefault;
            this.dataGridViewSybedor.UpperIndex = PluIndexUpperDefault;
            this.dataGridViewSybedor.ReadCommandID = ReadCommand;
            this.dataGridViewSybedor.WriteCommandID = WriteCommand;
            // Name, index range and command IDs are assigned first, so they are already in place
            // when InitializeGrid runs.
            this.dataGridViewSybedor.InitializeGrid(true);
            // The page copies the grid's Enabled value once, right after initialization; later
            // changes to the grid's Enabled are not mirrored here.
            this.Enabled = this.dataGridViewSybedor.Enabled;

            #endregion

            #region ToolStrip

            System.Windows.Forms.ToolStrip toolStrip = new System.Windows.Forms.ToolStrip();
            System.Windows.Forms.ToolStripButton toolStripButtonLoad = new System.Windows.Forms.ToolStripButton();
            this.numericUpDownSybedorLimitLower = new System.Windows.Forms.NumericUpDown();
            // A NumericUpDown cannot sit on a ToolStrip directly, so each spin box is wrapped in a
            // ToolStripControlHost.
            System.Windows.Forms.ToolStripControlHost toolStripControlHostLimitLower = new System.Windows.Forms.ToolStripControlHost(this.numericUpDownSybedorLimitLower);
            this.numericUpDownSybedorLimitUpper = new System.Windows.Forms.NumericUpDown();
            System.Windows.Forms.ToolStripControlHost toolStripControlHostLimitUpper = new System.Windows.Forms.ToolStripControlHost(this.numericUpDownSybedorLimitUpper);
            System.Windows.Forms.ToolStripSeparator toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            System.Windows.Forms.ToolStripButton toolStripButtonUpdate = new System.Windows.Forms.ToolStripButton();
            System.Windows.Forms.ToolStripSeparator toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            System.Windows.Forms.ToolStripButton toolStripButtonConvertPrice = new System.Windows.Forms.ToolStripButton();
            System.Windows.Forms.ToolStripButton toolStripButtonColumnChange = new System.Windows.Forms.ToolStripButton();
            System.Windows.Forms.ToolStripSeparator toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            System.Windows.Forms.ToolStripButton toolStripButtonLoadDefaultData = new System.Windows.Forms.ToolStripButton();

            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewSybedor)).BeginInit();
            toolStrip.SuspendLayout();
            this.Controls.Add(this.dataGridViewSybedor);
            this.Controls.Add(toolStrip);
            // 
            // tabPagePlu
            // 
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Name = "tabPagePlu";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.TabIndex = 0;
            this.Text = Localization.Instance.Localize("TabPage.PLU");
            this.UseVisualStyleBackColor = true;
            //
            // toolStrip
            //
            toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            toolStripButtonLoad,
            new System.Windows.Forms.ToolStripLabel(Localization.Instance.Localize("PLURangeFrom")),
            toolStripControlHostLimitLower,
            new System.Windows.Forms.ToolStripLabel(Localization.Instance.Localize("PLURangeTo")),
            toolStripControlHostLimitUpper,
            toolStripSeparator1,
            toolStripButtonUpdate,
            toolStripSeparator2,
            toolStripButtonConvertPrice,
            toolStripButtonColumnChange,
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
            toolStripButtonLoad.Text = Localization.Instance.Localize("Button.LoadPLU");
            toolStripButtonLoad.Click += new System.EventHandler(this.toolStripButtonLoadItems_Click);
            // 
            // toolStripControlHostLimitLower
            //
            this.numericUpDownSybedorLimitLower.Minimum = PluIndexLimitLower;
            this.numericUpDownSybedorLimitLower.Maximum = PluIndexLimitUpper;
            this.numericUpDownSybedorLimitLower.DecimalPlaces = 0;
            // Increment 1 with zero decimal places keeps both values whole numbers.
            this.numericUpDownSybedorLimitLower.Increment = PluIndexLimitLower;
            this.numericUpDownSybedorLimitLower.Value = PluIndexLowerDefault;
            //
            // toolStripControlHostLimitUpper
            //
            this.numericUpDownSybedorLimitUpper.Minimum = PluIndexLimitLower;
            this.numericUpDownSybedorLimitUpper.Maximum = PluIndexLimitUpper;
            this.numericUpDownSybedorLimitUpper.DecimalPlaces = 0;
            this.numericUpDownSybedorLimitUpper.Increment = PluIndexLimitLower;
            this.numericUpDownSybedorLimitUpper.Value = PluIndexUpperDefault;
            //
            // toolStripButtonUpdate
            //
            toolStripButtonUpdate.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUpdateSybedor.Image")));
            toolStripButtonUpdate.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonUpdate.Text = Localization.Instance.Localize("Button.UpdatePLU");
            toolStripButtonUpdate.Click += new System.EventHandler(this.toolStripButtonUpdateItems_Click);
            //
            // toolStripButtonConvertPrice
            //
            toolStripButtonConvertPrice.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonConvertPrice.Image")));
            toolStripButtonConvertPrice.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonConvertPrice.Text = Localization.Instance.Localize("Button.ConvertPrice");
            toolStripButtonConvertPrice.Click += new System.EventHandler(this.toolStripButtonConvertPrice_Click);
            //
            // toolStripButtonColumnChange
            //
            toolStripButtonColumnChange.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonColumnChange.Image")));
            toolStripButtonColumnChange.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonColumnChange.Text = Localization.Instance.Localize("Button.ColumnChange");
            toolStripButtonColumnChange.Click += new System.EventHandler(this.toolStripButtonColumnChange_Click);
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

            // Subscribing to the grid is the last setup step; the handler only relays completion
            // to this page's subscribers.
            this.dataGridViewSybedor.CommunicationThreadFinished += new SybedorDataGridView.CommunicationThreadHandler(this.dataGridViewSybedor_CommunicationThreadFinished);
        }
        #endregion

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

        #region Events

        public delegate void CommunicationHandler(bool cancelled);
        /// <summary>
        /// Explicit add and remove accessors store handlers in m_CommunicationFinished, which the
        /// relay method above invokes.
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
        /// Public so the owning form can start a load too. Equal bounds are allowed, for example 5
        /// to 5. With lower 20 and upper 10, an error is shown, the lower box is reset to 1 and
        /// nothing is loaded, so the user must start the load again.
        /// </summary>
        public void LoadItems()
        {
            if (this.numericUpDownSybedorLimitLower.Value > this.numericUpDownSybedorLimitUpper.Value)
            {
                ErrorMessage.Write(Localization.Instance.Localize("PLU.BadRangeError"));
				this.numericUpDownSybedorLimitLower.Value = PluIndexLimitLower;
                return;
            }

            // Only a Yes answer copies the range into the grid and starts loading; No leaves the
            // grid's previous range and rows untouched.
            if (System.Windows.Forms.MessageBox.Show(Localization.Instance.Localize("LoadWaringText"), Localization.Instance.Localize("LoadWarningTitle"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
            {
                // The spin values are whole numbers between 1 and 3000, so converting them to int
                // loses nothing.
                this.dataGridViewSybedor.LowerIndex = System.Convert.ToInt32(this.numericUpDownSybedorLimitLower.Value);
                this.dataGridViewSybedor.UpperIndex = System.Convert.ToInt32(this.numericUpDownSybedorLimitUpper.Value);
                this.dataGridViewSybedor.LoadItems();
			}
		}

        private void toolStripButtonUpdateItems_Click(object sender, System.EventArgs e)
        {
            this.UpdateItems();
        }
        
        /// <summary>
        /// Unlike LoadItems, there is no range check or confirmation; the call goes straight to the
        /// grid.
        /// </summary>
        public void UpdateItems()
        {
            this.dataGridViewSybedor.UpdateItems();
        }

        /// <summary>
        /// Nothing is converted unless the dialog returns OK with a rate above zero, which also
        /// rules out division by zero; the dialog is disposed on every path.
        /// </summary>
        private void toolStripButtonConvertPrice_Click(object sender, System.EventArgs e)
        {
            ExchangeRateInput exchangeRateInput = new ExchangeRateInput();
            if (exchangeRateInput.ShowDialog() == System.Windows.Forms.DialogResult.OK && exchangeRateInput.ExchangeRate > 0)
            {
                // The selected rows are used when any exist, otherwise every grid row, copied into
                // an array before the loop.
                System.Windows.Forms.DataGridViewRow[] rows = null;
                if (this.dataGridViewSybedor.SelectedRows.Count > 0)
                {
                    rows = new System.Windows.Forms.DataGridViewRow[this.dataGridViewSybedor.SelectedRows.Count];
                    this.dataGridViewSybedor.SelectedRows.CopyTo(rows, 0);
                }
                else
                {
                    rows = new System.Windows.Forms.DataGridViewRow[this.dataGridViewSybedor.Rows.Count];
                    this.dataGridViewSybedor.Rows.CopyTo(rows, 0);
                }

                decimal currentValue;
                decimal convertedPrice;
                double roundingFactor;
                foreach (System.Windows.Forms.DataGridViewRow row in rows)
                {
					currentValue = 0;
                    // Column 3 holds the price; a cell whose value does not parse as a decimal is
                    // skipped and keeps its old value.
                    if (Decimal.TryParse(Convert.ToString(row.Cells[3/*price*/].Value), out currentValue))
                    {
						convertedPrice = 0;
                        // Divide picks the direction: a price of 10 with rate 4 becomes 2.5 when
                        // dividing and 40 when multiplying.
                        if (exchangeRateInput.Divide)
                        {
                            convertedPrice = currentValue / exchangeRateInput.ExchangeRate;
                        }
                        else
                        {
                            convertedPrice = currentValue * exchangeRateInput.ExchangeRate;
                        }

                        // Standard rounding sends midpoints away from zero, so 2.345 at two
                        // decimal places becomes 2.35.
                        if (exchangeRateInput.MathematicRounding)
                        {
                            row.Cells[3/*price*/].Value = Decimal.Round(convertedPrice, exchangeRateInput.DecimalPlaces, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            // The other modes scale by 10 to the power of the decimal places, take
                            // the ceiling or floor, then scale back: 2.341 at two places gives
                            // 234.1, which rounds up to 235 (2.35) or down to 234 (2.34). When
                            // neither flag is set, the cell keeps its old value.
                            roundingFactor = Math.Pow(10, exchangeRateInput.DecimalPlaces);
                            if (exchangeRateInput.AlwaysUpRounding)
                            {
                                row.Cells[3/*price*/].Value = Decimal.Ceiling(convertedPrice * (decimal)roundingFactor) / (decimal)roundingFactor;
                            }
                            else if (exchangeRateInput.AlwaysDownRounding)
                            {
                                row.Cells[3/*price*/].Value = Decimal.Floor(convertedPrice * (decimal)roundingFactor) / (decimal)roundingFactor;
                            }
                        }
                    }
                }
            }
            exchangeRateInput.Dispose();
        }

        /// <summary>
        /// Overwrites one chosen column with one value across the selected rows, or all rows when
        /// none is selected; an empty value or a cancelled dialog changes nothing.
        /// </summary>
        private void toolStripButtonColumnChange_Click(object sender, System.EventArgs e)
        {
            PluColumnChangeInput pluColumnChangeInput = new PluColumnChangeInput();
            if (pluColumnChangeInput.ShowDialog() == System.Windows.Forms.DialogResult.OK && !String.IsNullOrEmpty(pluColumnChangeInput.NewValue))
            {
                System.Windows.Forms.DataGridViewRow[] rows = null;
                if (this.dataGridViewSybedor.SelectedRows.Count > 0)
                {
                    rows = new System.Windows.Forms.DataGridViewRow[this.dataGridViewSybedor.SelectedRows.Count];
                    this.dataGridViewSybedor.SelectedRows.CopyTo(rows, 0);
                }
                else
                {
                    rows = new System.Windows.Forms.DataGridViewRow[this.dataGridViewSybedor.Rows.Count];
                    this.dataGridViewSybedor.Rows.CopyTo(rows, 0);
                }

                foreach (System.Windows.Forms.DataGridViewRow row in rows)
                {
                    try
                    {
                        // The column is found by the field's ID, and its index is passed with the
                        // new value to the grid's ValidateRow before anything is written.
                        this.dataGridViewSybedor.ValidateRow(row, row.Cells[pluColumnChangeInput.ColumnDataField.ID].ColumnIndex, pluColumnChangeInput.NewValue);
                    }
                    catch (ApplicationException ex)
                    {
                        // The first row that fails validation shows the error and stops the loop;
                        // rows already written earlier in the loop keep the new value.
                        ErrorMessage.Write(ex);
                        break;
                    }

                    row.Cells[pluColumnChangeInput.ColumnDataField.ID].Value = pluColumnChangeInput.NewValue;
                }
            }
            pluColumnChangeInput.Dispose();
        }

        private void toolStripButtonLoadDefaultData_Click(object sender, System.EventArgs e)
        {
            // The key "plu" picks which default data set the grid imports.
            this.dataGridViewSybedor.ImportDefaultData("plu");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Export and import hand the file name straight to the grid.
        /// </summary>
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
            // This page passes true to ReloadConfig, matching the true passed to InitializeGrid.
            this.dataGridViewSybedor.ReloadConfig(true);
        }

        /// <summary>
        /// After the rows are removed, SetDataGridRows is called on the grid; the receipt-format
        /// page only clears its rows.
        /// </summary>
        public void ClearItems()
        {
            this.dataGridViewSybedor.Rows.Clear();
            this.dataGridViewSybedor.SetDataGridRows();
        }

        #endregion
    }
}

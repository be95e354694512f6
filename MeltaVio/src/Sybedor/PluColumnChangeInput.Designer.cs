namespace MeltaVio
{
    partial class PluColumnChangeInput
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.OKButton = new System.Windows.Forms.Button();
            this.StornoButton = new System.Windows.Forms.Button();
            this.ColumnLabel = new System.Windows.Forms.Label();
            this.NewValueLabel = new System.Windows.Forms.Label();
            this.ColumnComboBox = new System.Windows.Forms.ComboBox();
            this.NewValueTextBox = new System.Windows.Forms.TextBox();
            this.InputFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.flowLayoutPanel2.SuspendLayout();
            this.InputFlowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // flowLayoutPanel2
            //
            this.flowLayoutPanel2.AutoSize = true;
            this.flowLayoutPanel2.Controls.Add(this.OKButton);
            this.flowLayoutPanel2.Controls.Add(this.StornoButton);
            this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel2.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(0, 58);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(200, 29);
            this.flowLayoutPanel2.TabIndex = 1;
            //
            // OKButton
            //
            this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OKButton.Location = new System.Drawing.Point(122, 3);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 23);
            this.OKButton.TabIndex = 0;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            //
            // StornoButton
            //
            this.StornoButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.StornoButton.Location = new System.Drawing.Point(41, 3);
            this.StornoButton.Name = "StornoButton";
            this.StornoButton.Size = new System.Drawing.Size(75, 23);
            this.StornoButton.TabIndex = 1;
            this.StornoButton.Text = "Storno";
            this.StornoButton.UseVisualStyleBackColor = true;
            //
            // ColumnLabel
            //
            this.ColumnLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ColumnLabel.AutoSize = true;
            this.ColumnLabel.Location = new System.Drawing.Point(3, 7);
            this.ColumnLabel.Name = "ColumnLabel";
            this.ColumnLabel.Size = new System.Drawing.Size(42, 13);
            this.ColumnLabel.TabIndex = 0;
            this.ColumnLabel.Text = "Column";
            //
            // NewValueLabel
            //
            this.NewValueLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.NewValueLabel.AutoSize = true;
            this.NewValueLabel.Location = new System.Drawing.Point(3, 33);
            this.NewValueLabel.Name = "NewValueLabel";
            this.NewValueLabel.Size = new System.Drawing.Size(56, 13);
            this.NewValueLabel.TabIndex = 1;
            this.NewValueLabel.Text = "NewValue";
            //
            // ColumnComboBox
            //
            this.ColumnComboBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ColumnComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ColumnComboBox.FormattingEnabled = true;
            this.ColumnComboBox.Location = new System.Drawing.Point(51, 3);
            this.ColumnComboBox.Name = "ColumnComboBox";
            this.ColumnComboBox.Size = new System.Drawing.Size(137, 21);
            this.ColumnComboBox.TabIndex = 2;
            //
            // NewValueTextBox
            //
            this.NewValueTextBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.NewValueTextBox.Location = new System.Drawing.Point(65, 30);
            this.NewValueTextBox.Name = "NewValueTextBox";
            this.NewValueTextBox.Size = new System.Drawing.Size(100, 20);
            this.NewValueTextBox.TabIndex = 3;
            //
            // InputFlowLayoutPanel
            //
            this.InputFlowLayoutPanel.AutoSize = true;
            this.InputFlowLayoutPanel.Controls.Add(this.ColumnLabel);
            this.InputFlowLayoutPanel.Controls.Add(this.ColumnComboBox);
            this.InputFlowLayoutPanel.Controls.Add(this.NewValueLabel);
            this.InputFlowLayoutPanel.Controls.Add(this.NewValueTextBox);
            this.InputFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.InputFlowLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.InputFlowLayoutPanel.Name = "InputFlowLayoutPanel";
            this.InputFlowLayoutPanel.Size = new System.Drawing.Size(200, 53);
            this.InputFlowLayoutPanel.TabIndex = 3;
            //
            // PluColumnChangeInput
            //
            this.AcceptButton = this.OKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.StornoButton;
            this.ClientSize = new System.Drawing.Size(200, 87);
            this.Controls.Add(this.InputFlowLayoutPanel);
            this.Controls.Add(this.flowLayoutPanel2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PluColumnChangeInput";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PluColumnChangeInput";
            this.flowLayoutPanel2.ResumeLayout(false);
            this.InputFlowLayoutPanel.ResumeLayout(false);
            this.InputFlowLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button StornoButton;
        private System.Windows.Forms.Label ColumnLabel;
        private System.Windows.Forms.Label NewValueLabel;
        private System.Windows.Forms.ComboBox ColumnComboBox;
        private System.Windows.Forms.TextBox NewValueTextBox;
        private System.Windows.Forms.FlowLayoutPanel InputFlowLayoutPanel;
    }
}

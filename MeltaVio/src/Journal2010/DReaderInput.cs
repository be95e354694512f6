using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace MeltaVio
{
    /// <summary>
    /// Dialog for reading the D-Reader: the folder of the archive, the serial port of the reader,
    /// and the first statement (its number and date) to read.
    /// </summary>
    public class DReaderInput : Form
    {
        public DReaderInput()
        {
            InitializeComponent();
            this.Text = Localization.Instance.Localize("DReaderInput.Title");
            DirLabel.Text = Localization.Instance.Localize("DReaderInput.Dir");
            SerialPortLabel.Text = Localization.Instance.Localize("DReaderInput.SerialPort");
            StatementNumberLabel.Text = Localization.Instance.Localize("DReaderInput.StatementNumber");
            StatementDateLabel.Text = Localization.Instance.Localize("DReaderInput.StatementDate");
            OKButton.Text = Localization.Instance.Localize("Button.OK");
            StornoButton.Text = Localization.Instance.Localize("Button.Storno");

            DirTextBox.Text = "journal";
            // The port list is read once, when the dialog is built; with no ports nothing is
            // selected and SerialPort returns whatever text was typed.
            SerialPortComboBox.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            if (SerialPortComboBox.Items.Count > 0)
            {
                SerialPortComboBox.SelectedIndex = 0;
            }
        }

        TableLayoutPanel InputTableLayoutPanel;
        FlowLayoutPanel ButtonFlowLayoutPanel;
        Label DirLabel;
        TextBox DirTextBox;
        Label SerialPortLabel;
        ComboBox SerialPortComboBox;
        Label StatementNumberLabel;
        NumericUpDown StatementNumberNumericUpDown;
        Label StatementDateLabel;
        DateTimePicker StatementDateTimePicker;
        Button OKButton;
        Button StornoButton;

        public string Dir
        {
            get { return DirTextBox.Text; }
        }

        public string SerialPort
        {
            get { return SerialPortComboBox.Text; }
        }

        public int StatementNumber
        {
            // The numeric box is limited to 1 to 999999, so the conversion to int always fits.
            get { return Convert.ToInt32(StatementNumberNumericUpDown.Value); }
        }

        public DateTime StatementDate
        {
            // Only the date part is returned; the picker starts on 1 January of the current year.
            get { return StatementDateTimePicker.Value.Date; }
        }

        void DReaderInput_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On OK, a missing folder keeps the dialog open; cancelling closes it without this
            // check.
            if (DialogResult == DialogResult.OK && !Directory.Exists(DirTextBox.Text))
            {
                MessageBox.Show(Localization.Instance.Localize("JournalDirInput.DirectoryDoesNotExists"));
                e.Cancel = true;
            }
        }

        private void InitializeComponent()
        {
            this.InputTableLayoutPanel = new TableLayoutPanel();
            this.ButtonFlowLayoutPanel = new FlowLayoutPanel();
            this.DirLabel = new Label();
            this.DirTextBox = new TextBox();
            this.SerialPortLabel = new Label();
            this.SerialPortComboBox = new ComboBox();
            this.StatementNumberLabel = new Label();
            this.StatementNumberNumericUpDown = new NumericUpDown();
            this.StatementDateLabel = new Label();
            this.StatementDateTimePicker = new DateTimePicker();
            this.OKButton = new Button();
            this.StornoButton = new Button();
            this.InputTableLayoutPanel.SuspendLayout();
            this.ButtonFlowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // InputTableLayoutPanel
            //
            this.InputTableLayoutPanel.AutoSize = true;
            this.InputTableLayoutPanel.ColumnCount = 2;
            this.InputTableLayoutPanel.Dock = DockStyle.Top;
            foreach (Label label in new Label[] { this.DirLabel, this.SerialPortLabel, this.StatementNumberLabel, this.StatementDateLabel })
            {
                label.Anchor = AnchorStyles.Left;
                label.AutoSize = true;
            }
            this.DirTextBox.Width = 150;
            this.DirTextBox.TabIndex = 0;
            this.SerialPortComboBox.Width = 150;
            this.SerialPortComboBox.TabIndex = 1;
            this.StatementNumberNumericUpDown.Minimum = 1;
            this.StatementNumberNumericUpDown.Maximum = 999999;
            this.StatementNumberNumericUpDown.TabIndex = 2;
            this.StatementDateTimePicker.Format = DateTimePickerFormat.Short;
            this.StatementDateTimePicker.Value = new DateTime(DateTime.Today.Year, 1, 1);
            this.StatementDateTimePicker.Width = 150;
            this.StatementDateTimePicker.TabIndex = 3;
            this.InputTableLayoutPanel.Controls.AddRange(new Control[] {
                this.DirLabel, this.DirTextBox,
                this.SerialPortLabel, this.SerialPortComboBox,
                this.StatementNumberLabel, this.StatementNumberNumericUpDown,
                this.StatementDateLabel, this.StatementDateTimePicker });
            //
            // OKButton, StornoButton
            //
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.TabIndex = 4;
            this.StornoButton.CausesValidation = false;
            this.StornoButton.DialogResult = DialogResult.Cancel;
            this.StornoButton.TabIndex = 5;
            this.ButtonFlowLayoutPanel.AutoSize = true;
            this.ButtonFlowLayoutPanel.Dock = DockStyle.Bottom;
            this.ButtonFlowLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
            this.ButtonFlowLayoutPanel.Controls.Add(this.OKButton);
            this.ButtonFlowLayoutPanel.Controls.Add(this.StornoButton);
            //
            // DReaderInput
            //
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.StornoButton;
            this.ClientSize = new System.Drawing.Size(300, 160);
            this.Controls.Add(this.InputTableLayoutPanel);
            this.Controls.Add(this.ButtonFlowLayoutPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DReaderInput";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormClosing += new FormClosingEventHandler(this.DReaderInput_FormClosing);
            this.InputTableLayoutPanel.ResumeLayout(false);
            this.InputTableLayoutPanel.PerformLayout();
            this.ButtonFlowLayoutPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

using System;
using System.Windows.Forms;

namespace MeltaVio
{
    /// <summary>
    /// Dialog for the conversion of the PLU prices: the exchange rate, multiply or divide, and the rounding.
    /// </summary>
    public class ExchangeRateInput : Form
    {
        /// <summary>
        /// The texts are localized after InitializeComponent, because the controls do not exist
        /// before it runs.
        /// </summary>
        public ExchangeRateInput()
        {
            InitializeComponent();
            this.Text = Localization.Instance.Localize("ExchangeRateInput.Title");
            ExchangeRateLabel.Text = Localization.Instance.Localize("ExchangeRateInput.ExchangeRate");
            DivideCheckBox.Text = Localization.Instance.Localize("ExchangeRateInput.Divide");
            MathematicRoundingRadioButton.Text = Localization.Instance.Localize("ExchangeRateInput.MathematicRounding");
            AlwaysUpRoundingRadioButton.Text = Localization.Instance.Localize("ExchangeRateInput.AlwaysUpRounding");
            AlwaysDownRoundingRadioButton.Text = Localization.Instance.Localize("ExchangeRateInput.AlwaysDownRounding");
            DecimalPlacesLabel.Text = Localization.Instance.Localize("ExchangeRateInput.DecimalPlaces");
            OKButton.Text = Localization.Instance.Localize("Button.OK");
            StornoButton.Text = Localization.Instance.Localize("Button.Storno");
        }

        FlowLayoutPanel InputFlowLayoutPanel;
        FlowLayoutPanel ButtonFlowLayoutPanel;
        Label ExchangeRateLabel;
        NumericUpDown ExchangeRateNumericUpDown;
        CheckBox DivideCheckBox;
        RadioButton MathematicRoundingRadioButton;
        RadioButton AlwaysUpRoundingRadioButton;
        RadioButton AlwaysDownRoundingRadioButton;
        Label DecimalPlacesLabel;
        NumericUpDown DecimalPlacesNumericUpDown;
        Button OKButton;
        Button StornoButton;

        /// <summary>
        /// Range is 0 to 100000 with four decimal places, and the default is 1. Zero can be
        /// entered.
        /// </summary>
        public decimal ExchangeRate
        {
            get { return ExchangeRateNumericUpDown.Value; }
        }

        public bool Divide
        {
            get { return DivideCheckBox.Checked; }
        }

        /// <summary>
        /// All three rounding buttons sit in the same panel, so exactly one is checked, and
        /// mathematic rounding is the default.
        /// </summary>
        public bool MathematicRounding
        {
            get { return MathematicRoundingRadioButton.Checked; }
        }

        public bool AlwaysUpRounding
        {
            get { return AlwaysUpRoundingRadioButton.Checked; }
        }

        public bool AlwaysDownRounding
        {
            get { return AlwaysDownRoundingRadioButton.Checked; }
        }

        /// <summary>
        /// Range is 0 to 4 and the default is 2. The spinner only holds whole numbers, so the
        /// conversion never rounds.
        /// </summary>
        public int DecimalPlaces
        {
            get { return Convert.ToInt32(DecimalPlacesNumericUpDown.Value); }
        }

        private void InitializeComponent()
        {
            this.InputFlowLayoutPanel = new FlowLayoutPanel();
            this.ButtonFlowLayoutPanel = new FlowLayoutPanel();
            this.ExchangeRateLabel = new Label();
            this.ExchangeRateNumericUpDown = new NumericUpDown();
            this.DivideCheckBox = new CheckBox();
            this.MathematicRoundingRadioButton = new RadioButton();
            this.AlwaysUpRoundingRadioButton = new RadioButton();
            this.AlwaysDownRoundingRadioButton = new RadioButton();
            this.DecimalPlacesLabel = new Label();
            this.DecimalPlacesNumericUpDown = new NumericUpDown();
            this.OKButton = new Button();
            this.StornoButton = new Button();
            this.InputFlowLayoutPanel.SuspendLayout();
            this.ButtonFlowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // ExchangeRateLabel, ExchangeRateNumericUpDown
            //
            this.ExchangeRateLabel.Anchor = AnchorStyles.Left;
            this.ExchangeRateLabel.AutoSize = true;
            this.ExchangeRateNumericUpDown.DecimalPlaces = 4;
            this.ExchangeRateNumericUpDown.Maximum = 100000;
            this.ExchangeRateNumericUpDown.Value = 1;
            this.ExchangeRateNumericUpDown.TabIndex = 0;
            //
            // DivideCheckBox, rounding
            //
            this.DivideCheckBox.AutoSize = true;
            this.DivideCheckBox.TabIndex = 1;
            this.MathematicRoundingRadioButton.AutoSize = true;
            this.MathematicRoundingRadioButton.Checked = true;
            this.MathematicRoundingRadioButton.TabIndex = 2;
            this.AlwaysUpRoundingRadioButton.AutoSize = true;
            this.AlwaysUpRoundingRadioButton.TabIndex = 3;
            this.AlwaysDownRoundingRadioButton.AutoSize = true;
            this.AlwaysDownRoundingRadioButton.TabIndex = 4;
            //
            // DecimalPlacesLabel, DecimalPlacesNumericUpDown
            //
            this.DecimalPlacesLabel.Anchor = AnchorStyles.Left;
            this.DecimalPlacesLabel.AutoSize = true;
            this.DecimalPlacesNumericUpDown.Maximum = 4;
            this.DecimalPlacesNumericUpDown.Value = 2;
            this.DecimalPlacesNumericUpDown.TabIndex = 5;
            //
            // InputFlowLayoutPanel
            //
            this.InputFlowLayoutPanel.AutoSize = true;
            this.InputFlowLayoutPanel.Dock = DockStyle.Top;
            this.InputFlowLayoutPanel.Controls.AddRange(new Control[] {
                this.ExchangeRateLabel, this.ExchangeRateNumericUpDown, this.DivideCheckBox,
                this.MathematicRoundingRadioButton, this.AlwaysUpRoundingRadioButton, this.AlwaysDownRoundingRadioButton,
                this.DecimalPlacesLabel, this.DecimalPlacesNumericUpDown });
            this.InputFlowLayoutPanel.SetFlowBreak(this.ExchangeRateNumericUpDown, true);
            this.InputFlowLayoutPanel.SetFlowBreak(this.DivideCheckBox, true);
            this.InputFlowLayoutPanel.SetFlowBreak(this.MathematicRoundingRadioButton, true);
            this.InputFlowLayoutPanel.SetFlowBreak(this.AlwaysUpRoundingRadioButton, true);
            this.InputFlowLayoutPanel.SetFlowBreak(this.AlwaysDownRoundingRadioButton, true);
            //
            // OKButton, StornoButton
            //
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.TabIndex = 6;
            this.StornoButton.DialogResult = DialogResult.Cancel;
            this.StornoButton.TabIndex = 7;
            this.ButtonFlowLayoutPanel.AutoSize = true;
            this.ButtonFlowLayoutPanel.Dock = DockStyle.Bottom;
            this.ButtonFlowLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
            this.ButtonFlowLayoutPanel.Controls.Add(this.OKButton);
            this.ButtonFlowLayoutPanel.Controls.Add(this.StornoButton);
            //
            // ExchangeRateInput
            //
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.StornoButton;
            this.ClientSize = new System.Drawing.Size(260, 210);
            this.Controls.Add(this.InputFlowLayoutPanel);
            this.Controls.Add(this.ButtonFlowLayoutPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExchangeRateInput";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.InputFlowLayoutPanel.ResumeLayout(false);
            this.InputFlowLayoutPanel.PerformLayout();
            this.ButtonFlowLayoutPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

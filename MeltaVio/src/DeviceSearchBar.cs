/*
 * Shows a small fixed dialog that reports the progress of a device search. It displays the serial
 * port, baud rate and EcrNumber currently being tried, and how many devices have been found so
 * far. The caller constructs it while a form is active, then calls UpdateBar for each attempt.
 * Each call refreshes the labels and repaints at once through Update, so progress stays visible
 * while the caller is busy. The dialog never closes itself: its Cancel button only raises the
 * Cancel event, and stopping the search and closing the form are left to subscribers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeltaVio
{
    class DeviceSearchBar : Form
    {
        public DeviceSearchBar(string text)
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            // Form.ActiveForm must be non-null when the dialog is constructed; it becomes the
            // owner here and the reference for centering below.
            this.Owner = Form.ActiveForm;

            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.StartPosition = FormStartPosition.Manual;

            // Centers the dialog over the active form using the dialog's size at this point,
            // before auto-sizing has laid out its contents. For example, an active form 800 wide
            // and a dialog 300 wide give a horizontal offset of 400 - 150 = 250.
            Size halfOfSize = new Size();
            halfOfSize.Width = Form.ActiveForm.Size.Width / 2 - this.Width / 2;
            halfOfSize.Height = Form.ActiveForm.Size.Height / 2 - this.Height / 2;

            this.Location = Form.ActiveForm.Location + halfOfSize;
            this.Text = text;            
                        
            
            FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel();
            flowLayoutPanel.Parent = this;
            flowLayoutPanel.AutoSize = true;
            flowLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel.FlowDirection = FlowDirection.TopDown;

            TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
            tableLayoutPanel.Parent = flowLayoutPanel;
            tableLayoutPanel.AutoSize = true;
            tableLayoutPanel.ColumnCount = 2;
            // Margins and label sizes are derived from the font height, so the layout scales with
            // the font.
            tableLayoutPanel.Margin = new Padding(this.Font.Height);
            
            Label portTitle = new Label();
            portTitle.Parent = tableLayoutPanel;
            portTitle.AutoSize = true;
            portTitle.Anchor = AnchorStyles.Right;
            portTitle.Margin = new Padding(this.Font.Height / 2);
            portTitle.Text = Localization.Instance.Localize("Settings.DeviceSearch.Port");
            PortNameLabel = new Label();
            PortNameLabel.Parent = tableLayoutPanel;
            PortNameLabel.Anchor = AnchorStyles.None;
            // Integer arithmetic: with a font height of 13 this is 91 / 2 = 45 pixels, about three
            // and a half font heights; the other value labels get three font heights.
            PortNameLabel.Width = (7 * this.Font.Height) / 2;
            PortNameLabel.Height = this.Font.Height;            
            PortNameLabel.Margin = new Padding(this.Font.Height / 2);            
            PortNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            Label baudrateTitle = new Label();
            baudrateTitle.Parent = tableLayoutPanel;
            baudrateTitle.AutoSize = true;
            baudrateTitle.Anchor = AnchorStyles.Right;
            baudrateTitle.Margin = new Padding(this.Font.Height / 2);            
            baudrateTitle.Text = Localization.Instance.Localize("Settings.DeviceSearch.BaudRate");
            BaudRateLabel = new Label();
            BaudRateLabel.Parent = tableLayoutPanel;
            BaudRateLabel.Anchor = AnchorStyles.None;
            BaudRateLabel.Width = (6 * this.Font.Height) / 2;
            BaudRateLabel.Height = this.Font.Height;
            BaudRateLabel.Margin = new Padding(this.Font.Height / 2);            
            BaudRateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;            
            
            Label ecrNumberTitle = new Label();
            ecrNumberTitle.Parent = tableLayoutPanel;
            ecrNumberTitle.AutoSize = true;
            ecrNumberTitle.Anchor = AnchorStyles.Right;
            ecrNumberTitle.Margin = new Padding(this.Font.Height / 2);            
            ecrNumberTitle.Text = Localization.Instance.Localize("Settings.DeviceSearch.EcrNumber");
            EcrNumberLabel = new Label();
            EcrNumberLabel.Parent = tableLayoutPanel;
            EcrNumberLabel.Anchor = AnchorStyles.None;
            EcrNumberLabel.Width = (6 * this.Font.Height) / 2;
            EcrNumberLabel.Height = this.Font.Height;
            EcrNumberLabel.Margin = new Padding(this.Font.Height / 2);
            EcrNumberLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;            
            
            Label foundCountTitle = new Label();
            foundCountTitle.Parent = tableLayoutPanel;
            foundCountTitle.AutoSize = true;
            foundCountTitle.Anchor = AnchorStyles.Right;
            foundCountTitle.Margin = new Padding(this.Font.Height / 2);            
            foundCountTitle.Text = Localization.Instance.Localize("Settings.DeviceSearch.FoundDevices");
            FoundCountLabel = new Label();
            FoundCountLabel.Parent = tableLayoutPanel;
            FoundCountLabel.Anchor = AnchorStyles.None;
            FoundCountLabel.Width = (6 * this.Font.Height) / 2;
            FoundCountLabel.Height = this.Font.Height;            
            FoundCountLabel.Margin = new Padding(this.Font.Height / 2);            
            FoundCountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;            

            // The button goes into the flow panel below the table rather than into the table, so
            // it sits under both columns.
            Button cancelButton = new Button();
            cancelButton.Parent = flowLayoutPanel;
            cancelButton.AutoSize = true;
            cancelButton.Anchor = AnchorStyles.None;            
            cancelButton.Margin = new Padding(this.Font.Height);
            cancelButton.Text = Localization.Instance.Localize("Settings.DeviceSearch.Cancel");
            cancelButton.Click += new EventHandler(CancelButton_Click);
        }

        void CancelButton_Click(object sender, EventArgs e)
        {
            // Raises Cancel only when someone has subscribed; with no subscriber the click does
            // nothing.
            if (Cancel != null)
                Cancel(this, new EventArgs());
        }
        
        protected override void OnActivated(EventArgs e)
        {
            // Forces an immediate repaint on activation, so the dialog is drawn even if the
            // calling code does not return to the message loop.
            this.Update();
            base.OnActivated(e);
        }

        public event EventHandler Cancel;

        /// <summary>
        /// Reports one search attempt: the three values replace the previous ones, while FoundCount
        /// accumulates.
        /// </summary>
        public void UpdateBar(string portName, int baudRate, int ecrNumber, bool found)
        {
           PortNameLabel.Text = portName;
           BaudRateLabel.Text = baudRate.ToString();
           EcrNumberLabel.Text = ecrNumber.ToString();
           
           // FoundCount starts at zero and is never reset, so it totals every found result over
           // the dialog's life.
           if (found)
              FoundCount++;
           FoundCountLabel.Text = FoundCount.ToString();
           // Paints the new values immediately instead of waiting for the message loop.
           this.Update();
        }

        private Label PortNameLabel;
        private Label BaudRateLabel;
        private Label EcrNumberLabel;
        private Label FoundCountLabel;
        private int FoundCount;
    }
}

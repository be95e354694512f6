using System.Drawing;
using System.Windows.Forms;

namespace MeltaVio
{
    /// <summary>
    /// The dialog in which ErrorMessage shows an error.
    /// </summary>
    public class ErrorMessageBox : Form
    {
        /// <summary>
        /// Text set through ErrorMessage is shown read-only and scrolls vertically.
        /// </summary>
        private TextBox MessageTextBox;
        private Button OKButton;

        public ErrorMessageBox()
        {
            InitializeComponent();
            this.Text = Localization.Instance.Localize("ErrorMessageBox.Title");
            OKButton.Text = Localization.Instance.Localize("Button.OK");
        }

        public string ErrorMessage
        {
            get { return MessageTextBox.Text; }
            set { MessageTextBox.Text = value; }
        }

        /// <summary>
        /// OKButton is both the accept and the cancel button, so Enter and Esc both close the
        /// dialog with DialogResult.OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.MessageTextBox = new TextBox();
            this.OKButton = new Button();
            this.SuspendLayout();
            //
            // MessageTextBox
            //
            this.MessageTextBox.Dock = DockStyle.Fill;
            this.MessageTextBox.Multiline = true;
            this.MessageTextBox.ReadOnly = true;
            this.MessageTextBox.ScrollBars = ScrollBars.Vertical;
            this.MessageTextBox.TabStop = false;
            //
            // OKButton
            //
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.Dock = DockStyle.Bottom;
            this.OKButton.Size = new Size(75, 23);
            this.OKButton.TabIndex = 0;
            //
            // ErrorMessageBox
            //
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.OKButton;
            this.ClientSize = new Size(360, 140);
            this.Controls.Add(this.MessageTextBox);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ErrorMessageBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace MeltaVio
{
    /// <summary>
    /// The About dialog: the program and its version.
    /// </summary>
    public class About : Form
    {
        private Label AboutLabel;
        private Button OKButton;

        public About()
        {
            // Creates the controls whose texts are set below, so it must run first.
            InitializeComponent();
            this.Text = Localization.Instance.Localize("MainMenu.About");
            AboutLabel.Text = Application.ProductName + " " + Application.ProductVersion + "\r\n\r\n" + Localization.Instance.Localize("About.Text");
            OKButton.Text = Localization.Instance.Localize("Button.OK");
        }

        /// <summary>
        /// OKButton is both accept and cancel button, so Enter and Esc both close with OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.AboutLabel = new Label();
            this.OKButton = new Button();
            this.SuspendLayout();
            //
            // AboutLabel
            //
            this.AboutLabel.Dock = DockStyle.Fill;
            this.AboutLabel.Padding = new Padding(10);
            this.AboutLabel.TextAlign = ContentAlignment.MiddleCenter;
            //
            // OKButton
            //
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.Dock = DockStyle.Bottom;
            this.OKButton.Size = new Size(75, 23);
            this.OKButton.TabIndex = 0;
            //
            // About
            //
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.OKButton;
            this.ClientSize = new Size(300, 140);
            this.Controls.Add(this.AboutLabel);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}

/*
 * A small top-most dialog that shows loading progress as an item count, a byte count or a
 * percentage, with a button that raises Cancel. Callers create it around a center point, choose
 * the display mode through BarType or PercentageMode, and then push values through ItemIndex.
 * ItemIndex may be set from any thread, because it moves itself onto the form's thread. The mode
 * stored by BarType decides how later ItemIndex values are formatted, so set the mode before the
 * first value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MeltaVio
{
    public class ItemLoadBar : Form
    {

        /// <summary>
        /// Raised by the Cancel button; the form does not close or stop anything itself, so
        /// subscribers must do that.
        /// </summary>
        public event EventHandler Cancel;

        private Label IndexLabel;
        private Label DescriptionLabel;
        private Label PercentageLabel;
        private Button CancelLoadButton;

        /// <summary>
        /// Last mode set through BarType; ItemIndex reads it to decide whether to format the value
        /// as bytes.
        /// </summary>
        private LoadBarType barType;


        /// <summary>
        /// Turns the owner's location and size into its center point; an 800 by 600 form at (100,
        /// 50) gives (500, 350).
        /// </summary>
        public ItemLoadBar(string text, Size topFormSize, Point topFormLocation)
            : this(text, topFormLocation + new Size(topFormSize.Width / 2, topFormSize.Height / 2))
        {
        }

        private string LabelItems = "";
        private string LabelBytes = "";

        public ItemLoadBar(string text, Point location)
        {
            // Localization is loaded from the file named in the configuration beside the
            // executable before any label text is looked up below.
            Belrovik.Sybedor.Communication.Configuration config = new Belrovik.Sybedor.Communication.Configuration(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Replace(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            Localization.Instance.LoadLocalization(config.GetSetting("Localizations/@ActualFile"));

            // Raises the whole process's priority class to RealTime when the bar is built.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            Owner = ParentForm;

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.Manual;
            // Centers on the given point using the form's size at this moment, before the
            // auto-sized controls are added.
            Location = location - new Size(Width / 2, Height / 2);
            Text = text;

            #region Main Controls
            FlowLayoutPanel BaseFlowPanel = new FlowLayoutPanel();
            BaseFlowPanel.Parent = this;
            BaseFlowPanel.AutoSize = true;
            BaseFlowPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BaseFlowPanel.FlowDirection = FlowDirection.TopDown;

            FlowLayoutPanel LabelFlowPanel = new FlowLayoutPanel();
            LabelFlowPanel.Parent = BaseFlowPanel;
            LabelFlowPanel.AutoSize = true;
            LabelFlowPanel.FlowDirection = FlowDirection.LeftToRight;

            DescriptionLabel = new Label();
            DescriptionLabel.Parent = LabelFlowPanel;
            DescriptionLabel.AutoSize = true;
            DescriptionLabel.Anchor = AnchorStyles.None;
            DescriptionLabel.Margin = new Padding(Font.Height, Font.Height, 0, Font.Height);

            DescriptionLabel.Text = Localization.Instance.Localize("ProgressBarLabel.Items") + " ";
            // Both captions are stored so BarType can switch the description without looking them
            // up again.
            LabelItems = Localization.Instance.Localize("ProgressBarLabel.Items") + " ";
            LabelBytes = Localization.Instance.Localize("ProgressBarLabel.Bytes") + " ";

            IndexLabel = new Label();
            IndexLabel.Parent = LabelFlowPanel;
            IndexLabel.Anchor = AnchorStyles.None;
            IndexLabel.Margin = new Padding(0, Font.Height, Font.Height, Font.Height);
            // Fixed width of six font heights, for example 78 pixels for a 13-pixel font, so
            // changing numbers do not resize the auto-sized dialog.
            IndexLabel.Width = 12 * Font.Height / 2;
            IndexLabel.Height = Font.Height;
            IndexLabel.TextAlign = ContentAlignment.MiddleRight;
            

            PercentageLabel = new Label();
            PercentageLabel.Parent = LabelFlowPanel;
            PercentageLabel.AutoSize = true;
            PercentageLabel.Anchor = AnchorStyles.None;
            PercentageLabel.Margin = new Padding(0, Font.Height, Font.Height, Font.Height);
            PercentageLabel.Text = " %";
            // Hidden until percentage mode; the number itself stays in IndexLabel, to the left of
            // this label.
            PercentageLabel.Visible = false;
            PercentageLabel.TextAlign = ContentAlignment.MiddleRight;


            CancelLoadButton = new Button();
            CancelLoadButton.Parent = BaseFlowPanel;
            CancelLoadButton.AutoSize = true;
            CancelLoadButton.Anchor = AnchorStyles.None;
            CancelLoadButton.Margin = new Padding(Font.Height);
            CancelLoadButton.Text = "Cancel";
            CancelLoadButton.Click += new EventHandler(CancelButton_Click);
            #endregion
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (Cancel != null)
            {
                Cancel(this, new EventArgs());
            }
        }

        /// <summary>
        /// Repaints at once on activation, so the dialog's contents appear even if the message loop
        /// is then kept busy.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            this.Update();
            base.OnActivated(e);
        }

        /// <summary>
        /// When set from another thread, the setter runs again on the form's thread through a
        /// blocking Invoke. In Bytes mode the value goes through Common.FormatBytesForProgressBar;
        /// in the other modes it is shown as a plain number, followed by the " %" label in
        /// percentage mode. Update repaints right away instead of waiting for the next paint
        /// message.
        /// </summary>
        public int ItemIndex
        {
            set
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate { ItemIndex = value; }));
                    return;
                }
                if (barType == LoadBarType.Bytes)
                {
                    IndexLabel.Text = MeltaVio.Common.FormatBytesForProgressBar(value);
                }
                else
                {
                    IndexLabel.Text = value.ToString();
                }

                this.Update();
            }
        }

        public Boolean HideCancelButton
        {
            // True hides the button; false shows it.
            set { CancelLoadButton.Visible = (value == true ? false : true); }
        }

        public Boolean PercentageMode
        {
            set
            {
                // False selects Items, never Bytes.
                if (value == true) BarType = LoadBarType.Percentage;
                else BarType = LoadBarType.Items;
            }
        }

        /// <summary>
        /// Stores the mode for ItemIndex and shows the matching labels: Percentage hides the
        /// description, and the other two modes swap its caption. Any other value only updates the
        /// stored mode.
        /// </summary>
        public LoadBarType BarType
        {
            set
            {
                barType = value;

                switch (value)
                {
                    case LoadBarType.Items:
                        DescriptionLabel.Visible = true;
                        DescriptionLabel.Text = LabelItems;
                        PercentageLabel.Visible = false;

                        break;

                    case LoadBarType.Percentage:
                        DescriptionLabel.Visible = false;
                        PercentageLabel.Visible = true;

                        break;

                    case LoadBarType.Bytes:
                        DescriptionLabel.Visible = true;
                        DescriptionLabel.Text = LabelBytes;
                        PercentageLabel.Visible = false;

                        break;

                    default:
                        break;
                }

                this.Update();
            }
        }
    }
}

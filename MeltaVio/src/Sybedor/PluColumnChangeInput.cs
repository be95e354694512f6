/*
 * Lets the user choose one writable field of the active device's "Read0" command and enter a new
 * value for it. The constructor localizes the texts, reads the active device ID from Communic.cfg,
 * and fills the combo box with a prompt entry followed by every field not marked read-only. OK
 * stays disabled until a real field is chosen. After the dialog closes with OK, the caller reads
 * ColumnDataField and NewValue.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Belrovik.Sybedor.Communication;
using System.Collections.Generic;

namespace MeltaVio
{
    /// <summary>
    /// dialog to choose a PLU column and enter a new value for it
    /// </summary>
    public partial class PluColumnChangeInput : Form
    {
        /// <summary>
        /// Class constructor, sets the text on the dialog
        /// </summary>
        public PluColumnChangeInput()
        {
            InitializeComponent();

            // The flow break puts the value label and text box on a second row, below the column
            // choice.
            InputFlowLayoutPanel.SetFlowBreak(this.ColumnComboBox, true);

            this.Text = Localization.Instance.Localize("PluColumnChangeInput.Title");
            this.ColumnLabel.Text = Localization.Instance.Localize("PluColumnChangeInput.Column");
            this.NewValueLabel.Text = Localization.Instance.Localize("PluColumnChangeInput.NewValue");
            this.OKButton.Text = Localization.Instance.Localize("Button.OK");
            this.StornoButton.Text = Localization.Instance.Localize("Button.Storno");

            // load the combobox
            string deviceID = "1";
            Configuration conf;
            try
            {
                // The path is built by replacing the module name in the executable's full path
                // with Communic.cfg.
                string configFileName = Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg");
                conf = new Configuration(configFileName);
                deviceID = conf.GetSetting("Devices/@ActiveDeviceID");
            }
            catch (ApplicationException ex)
            {
                throw ex;
            }

            SybedorCommand command = new SybedorCommand(deviceID);
            List<DataField> cols = command.GetDataFields("Read0");
            // The prompt takes index 0, so field entries start at index 1.
            ColumnComboBox.Items.Add(Localization.Instance.Localize("PluColumnChangeInput.ChooseColumn"));
            ColumnComboBox.SelectedIndex = 0;
            for (int count = 0; count < cols.Count; count++)
                if (!cols[count].ReadOnly)
                    ColumnComboBox.Items.Add(cols[count]);
            OKButton.Enabled = false;
            ColumnComboBox.SelectedIndexChanged += new EventHandler(ColumnComboBox_SelectedIndexChanged);
        }

        void ColumnComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the prompt, so OK is enabled only when an actual field is selected.
            OKButton.Enabled = ColumnComboBox.SelectedIndex > 0;
        }

        /// <summary>
        /// returns the selected datafield from the combobox
        /// </summary>
        public DataField ColumnDataField
        {
            // Read this only after OK. While the prompt is selected, the item is a string and the
            // cast throws.
            get { return (DataField)this.ColumnComboBox.SelectedItem; }
        }
        /// <summary>
        /// the new value entered in the text box
        /// </summary>
        public string NewValue
        {
            get { return this.NewValueTextBox.Text; }
        }
    }
}

/*
 * Builds a two-column editor panel whose inputs are bound, by property name, to the current item
 * of a BindingSource holding objects with ConfigDevice's properties. DeviceTypes must be assigned
 * before Load, because Load hands that list to the type combo box as its data source. Each text
 * and combo binding writes back on every property change, and each combo also writes explicitly
 * when the user commits a selection. Clicking the active check box so that it becomes checked
 * raises ActiveDeviceChanged with the current item's ID, taken from the name box's Tag binding.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;

namespace MeltaVio
{
    class DeviceSetting : TableLayoutPanel
    {
        public List<DeviceType> DeviceTypes
        {
            get { return deviceTypes; }
            set { deviceTypes = value; }
        }

        public DeviceSetting()            
        {
        }

        /// <summary>
        /// Each call adds another full set of bound controls, so calling it twice on one panel
        /// duplicates the editor.
        /// </summary>
        public void Load(BindingSource deviceSource)
        {
            this.AutoSize = true;
            this.Dock = DockStyle.Fill;
            this.ColumnCount = 2;

            Label deviceNameTitle = new Label();
            deviceNameTitle.Text = Localization.Instance.Localize("Settings.Devices.DeviceName");
            NameTextBox = new TextBox();
            // Widths are multiples of half the font height, with the integer division done first:
            // a font height of 13 gives 6 * 28 = 168 pixels.
            NameTextBox.Width = (this.Font.Height / 2) * 28; 
            NameTextBox.DataBindings.Add("Text", deviceSource, "Name");
            // DataBindings[0] is the Text binding added just above; the Tag binding added next
            // keeps the default update mode.
            NameTextBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            // Binding the ID to Tag lets the check box handler report which device is current
            // without holding the BindingSource.
            NameTextBox.DataBindings.Add("Tag", deviceSource, "ID");

            Label ecrNumberTitle = new Label();
            ecrNumberTitle.Text = Localization.Instance.Localize("Settings.Devices.EcrNumber");
            TextBox ecrNumberTextBox = new TextBox();
            ecrNumberTextBox.Width = (this.Font.Height / 2) * 10; 
            ecrNumberTextBox.DataBindings.Add("Text", deviceSource, "EcrNumber");
            ecrNumberTextBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            Label ecrTypeTitle = new Label();
            ecrTypeTitle.Text = Localization.Instance.Localize("Settings.Devices.EcrType");
            ComboBox ecrTypeComboBox = new ComboBox();
            ecrTypeComboBox.Width = (this.Font.Height / 2) * 28;
            ecrTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The list is read at this point, so a list assigned to DeviceTypes after Load does
            // not reach the combo box.
            ecrTypeComboBox.DataSource = deviceTypes;            
            // The SelectedItem binding matches the device's EcrType against the list items; each
            // item shows its Name because DeviceType.ToString returns it.
            ecrTypeComboBox.DataBindings.Add("SelectedItem", deviceSource, "EcrType");
            ecrTypeComboBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            ecrTypeComboBox.SelectionChangeCommitted += new EventHandler(ComboBox_SelectionChangeCommitted);

            Label serialPortTitle = new Label();
            serialPortTitle.Text = Localization.Instance.Localize("Settings.Devices.SerialPort");
            TextBox serialPortTextBox = new TextBox();
            serialPortTextBox.Width = (this.Font.Height / 2) * 10; 
            serialPortTextBox.DataBindings.Add("Text", deviceSource, "SerialPort");
            serialPortTextBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            Label baudRateTitle = new Label();
            baudRateTitle.Text = Localization.Instance.Localize("Settings.Devices.BaudRate");
            TextBox baudRateTextBox = new TextBox();
            baudRateTextBox.Width = (this.Font.Height / 2) * 10; 
            baudRateTextBox.DataBindings.Add("Text", deviceSource, "BaudRate");
            baudRateTextBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            Label portParityTitle = new Label();
            portParityTitle.Text = Localization.Instance.Localize("Settings.Devices.PortParity");
            ComboBox portParityComboBox = new ComboBox();
            portParityComboBox.Width = (this.Font.Height / 2) * 10; 
            portParityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Offers every Parity enum value; the bound SelectedItem is the enum value itself.
            portParityComboBox.DataSource = Enum.GetValues(typeof(Parity));
            portParityComboBox.DataBindings.Add("SelectedItem", deviceSource, "PortParity");
            portParityComboBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            portParityComboBox.SelectionChangeCommitted += new EventHandler(ComboBox_SelectionChangeCommitted);

            Label dataBitsTitle = new Label();
            dataBitsTitle.Text = Localization.Instance.Localize("Settings.Devices.DataBits");
            TextBox dataBitsTextBox = new TextBox();
            dataBitsTextBox.Width = (this.Font.Height / 2) * 10; 
            dataBitsTextBox.DataBindings.Add("Text", deviceSource, "DataBits");
            dataBitsTextBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            Label stopBitsTitle = new Label();
            stopBitsTitle.Text = Localization.Instance.Localize("Settings.Devices.StopBits");
            ComboBox stopBitsComboBox = new ComboBox();
            stopBitsComboBox.Width = (this.Font.Height / 2) * 15;
            // Offers every StopBits enum value, including None.
            stopBitsComboBox.DataSource = Enum.GetValues(typeof(StopBits));
            stopBitsComboBox.DataBindings.Add("SelectedItem", deviceSource, "PortStopBits");
            stopBitsComboBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            stopBitsComboBox.SelectionChangeCommitted += new EventHandler(ComboBox_SelectionChangeCommitted);

            CheckBox isActiveCheckBox = new CheckBox();
            isActiveCheckBox.Text = Localization.Instance.Localize("Settings.Devices.IsActive");
            isActiveCheckBox.DataBindings.Add("Checked", deviceSource, "IsActive");
            isActiveCheckBox.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            isActiveCheckBox.Click += new EventHandler(ActiveCheckBox_Click);

            // The table has two columns, so controls fill it in pairs, title then input, one pair
            // per row in this order, which puts the EcrNumber row first; the blank label fills the
            // first column so the check box lands in the second.
            foreach (Control control in new Control[]
            {
                ecrNumberTitle,
                ecrNumberTextBox,
                ecrTypeTitle,
                ecrTypeComboBox,
                deviceNameTitle,
                NameTextBox,
                serialPortTitle,
                serialPortTextBox,
                baudRateTitle,
                baudRateTextBox,
                portParityTitle,
                portParityComboBox,
                dataBitsTitle,
                dataBitsTextBox,
                stopBitsTitle,
                stopBitsComboBox,
                new Label(),
                isActiveCheckBox
            })
            {
                // Anchoring only to the left keeps each control at its own width at the left edge
                // of its cell rather than stretched across it.
                control.Anchor = AnchorStyles.Left;
                this.Controls.Add(control);
            }
            // Mono binds controls added to a panel that has its handle already only when the binding context changes
            this.OnBindingContextChanged(EventArgs.Empty);
        }

        // Mono passes a selected item to the data source only when asked to
        void ComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            ((ComboBox)sender).DataBindings[0].WriteValue();
        }

        public delegate void ActiveDeviceEventHandler(object sender, string deviceID); 
        public event ActiveDeviceEventHandler ActiveDeviceChanged;

        /// <summary>
        /// Only a click that leaves the box checked raises the event; unchecking raises nothing,
        /// and with no subscriber nothing happens.
        /// </summary>
        void ActiveCheckBox_Click(object sender, EventArgs e)
        {
            CheckBox togBox = (CheckBox)sender;
            if (togBox.Checked)
                if (ActiveDeviceChanged != null)               
                    ActiveDeviceChanged(this, NameTextBox.Tag.ToString());
        }

        List<DeviceType> deviceTypes;        
        TextBox NameTextBox;        
    }
}

/*
 * Builds a modal settings dialog in code with six tabs: devices, device search, communication,
 * server, logging and language. It reads all values from a Communic.cfg configuration beside the
 * executable and writes them back. The constructor creates the controls, then LoadSettings fills
 * them and puts the device list into DeviceSource, which DeviceSetting edits and the navigator
 * pages through. A device search runs SearchingDevices on a separate thread that probes every
 * serial port, baud rate and ECR number; AddRow sends each result back to the UI thread, and
 * CommunicationBarClose closes the progress window. Store copies the checked rows into the device
 * list, and OK writes everything back to the configuration and the Run registry key before saving.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    public class SettingsForm : Form
    {
        #region Vars

        /// <summary>
        /// Configuration loaded by LoadSettings during construction. DeviceSearchButton_Click reads
        /// baud rates from it and OkButton_Click writes every tab back into it.
        /// </summary>
        Configuration Config;
        BindingNavigator DevicesNavigator;
        /// <summary>
        /// Holds the List&lt;ConfigDevice&gt; shared by DeviceConfig, the navigator and the OK,
        /// Store and active-device handlers. Those handlers cast DataSource back to
        /// List&lt;ConfigDevice&gt;, so DataSource must always be set to that type.
        /// </summary>
        BindingSource DeviceSource=new BindingSource();
        /// <summary>
        /// Editor for the current device. Its ActiveDeviceChanged event lets the other devices be
        /// deactivated, and FindDeviceType searches its DeviceTypes list.
        /// </summary>
        DeviceSetting DeviceConfig;
        TextBox EcrRangeFromTextBox;
        TextBox EcrRangeToTextBox;
        DataGridView DevicesDataGridView;
        RadioButton ReplaceRadioButton;
        RadioButton AddRadioButton;
        Button StoreDevicesButton;
        TextBox ReadTimeoutTextBox;
        TextBox PrintReadTimeoutTextBox;
        TextBox InteractiveReadTimeoutTextBox;
        TextBox LongResponseReadTimeoutTextBox;
        TextBox MaxRetryCountOfflineTextBox;
        TextBox MaxRetryCountOnlineTextBox;
        TextBox RetryWaitTimeTextBox;
        CheckBox ServerRunOnStartupCheckBox;
        Label DirectoryLabel;
        TextBox FilterTextBox;
        CheckBox LoggingEnabledCheckBox;
        CheckBox FileNameDateExtendedCheckBox;
        ComboBox LanguageComboBox;

        /// <summary>
        /// Search range copied from the text boxes by DeviceSearchButton_Click and read by
        /// SearchingDevices on the worker thread. It is checked to be 1..99 with From &lt;= To
        /// before the thread starts.
        /// </summary>
        int EcrRangeFrom;
        int EcrRangeTo;
        int[] BaudRates;

        /// <summary>
        /// Same signature as AddRow, so the worker thread can re-run AddRow on the UI thread
        /// through Control.Invoke.
        /// </summary>
        private delegate bool AddRowCallback(string portName, int baudRate, int ecrnumber, DeviceType ecrType, bool found, string serialNumber);
        /// <summary>
        /// Worker running the current search. CommunicationThreadCancel aborts it, and that method
        /// is called from the worker itself.
        /// </summary>
        Thread CommunicationThread;
        private delegate void CommunicationBarCloseCallback();
        /// <summary>
        /// Set by the progress bar's Cancel event on the UI thread and read by SearchingDevices
        /// before each probe. StartCommunicationThread resets it to false.
        /// </summary>
        bool CancelCommunicationThread;
        private delegate void CommunicationMethod();
        /// <summary>
        /// Provider for the probe in progress. A new one is created for each port, baud rate and
        /// ECR combination and disposed after it; cancelling the search also disposes it.
        /// </summary>
        Belrovik.Sybedor.Communication.SybedorProvider SybedorCommunication;
        /// <summary>
        /// Progress window for the running search. AddRow updates it and CommunicationBarClose
        /// disposes it.
        /// </summary>
        DeviceSearchBar CommunicationBar;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the whole dialog in code. LoadSettings runs at the end because it writes into the
        /// controls created here. DeviceConfig.Load runs after that, so it binds to the device list
        /// LoadSettings put into DeviceSource.
        /// </summary>
        public SettingsForm()
        {
            this.Text = Localization.Instance.Localize("Settings.WindowTitle");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;

            this.ShowInTaskbar = false;

            // With a manual start position the code places the dialog itself. It is centred when
            // no form of the application is active. Otherwise it is offset from the active form by
            // one caption-button size plus the frame border, so it sits just below and to the
            // right of the owner's corner.
            this.StartPosition = FormStartPosition.Manual;
            if (ActiveForm == null)
            {
                this.CenterToScreen();
            }
            else
            {
                this.Location = ActiveForm.Location + SystemInformation.CaptionButtonSize + SystemInformation.FrameBorderSize;
            }

            // Size is scaled from the font height, e.g. a 13-pixel font gives a dialog 325 pixels
            // wide and 364 high.
            this.Height = Font.Height * 28;
            this.Width = Font.Height * 25;

            TabControl tcMain = new TabControl();
            tcMain.Dock = DockStyle.Fill;
            tcMain.Multiline = true;

            #region DevicesTabPage

            TabPage DevicesTabPage = new TabPage();
            DevicesTabPage.Text = Localization.Instance.Localize("Settings.TabPage.Devices");

            // A one-item placeholder list gives the source and navigator data before LoadSettings
            // replaces it with the configured devices.
            List<ConfigDevice> DeviceSourceList = new List<ConfigDevice>();
            DeviceSourceList.Add(new ConfigDevice());
            DeviceSource.DataSource = DeviceSourceList;

            // Lets the navigator's Add New button append ConfigDevice entries, built with its
            // parameterless constructor.
            DeviceSource.AllowNew = true;

            DeviceConfig = new DeviceSetting();
            DeviceConfig.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            DeviceConfig.ActiveDeviceChanged += new DeviceSetting.ActiveDeviceEventHandler(DeviceConfig_ActiveDeviceChanged);

            DevicesNavigator = new BindingNavigator(true);
            DevicesNavigator.BindingSource = DeviceSource;
            DevicesNavigator.Dock = DockStyle.Bottom;
            // The navigator refreshes after each change, and the handler then re-evaluates the
            // delete button so the list cannot be emptied.
            DevicesNavigator.RefreshItems += new EventHandler(DevicesNavigator_RefreshItems);

            DevicesNavigator.MoveFirstItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.MoveFirst");
            DevicesNavigator.MovePreviousItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.MovePrevious");
            DevicesNavigator.PositionItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.CurrentPosition");
            // The navigator fills {0} with the item count, so the localized "of" text is followed
            // by the total, e.g. "of 3".
            DevicesNavigator.CountItemFormat =
                Localization.Instance.Localize("Settings.DeviceNavigator.OfLabel")+" {0}";
            DevicesNavigator.CountItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.TotalNumberOfItems");
            DevicesNavigator.MoveNextItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.MoveNext");
            DevicesNavigator.MoveLastItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.MoveLast");
            DevicesNavigator.AddNewItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.AddNew");
            DevicesNavigator.DeleteItem.ToolTipText =
                Localization.Instance.Localize("Settings.DeviceNavigator.Delete");

            DevicesTabPage.Controls.Add(DeviceConfig);
            DevicesTabPage.Controls.Add(DevicesNavigator);

            #endregion

            #region DeviceSearchTabPage

            TabPage DeviceSearchTabPage = new TabPage();
            DeviceSearchTabPage.Text = Localization.Instance.Localize("Settings.TabPage.DeviceSearch");

            FlowLayoutPanel DeviceSearchFlowLayoutPanel = new FlowLayoutPanel();
            DeviceSearchFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;
            DeviceSearchFlowLayoutPanel.AutoSize = true;

            Label EcrRangeLabel = new Label();
            EcrRangeLabel.Text = Localization.Instance.Localize("Settings.DeviceSearch.EcrRange");
            EcrRangeFromTextBox = new TextBox();
            // Two characters allow ECR numbers up to 99, matching the 1..99 check in
            // DeviceSearchButton_Click. The width uses integer division: a 13-pixel font gives
            // 13/2*4 = 24 pixels.
            EcrRangeFromTextBox.MaxLength = 2;
            EcrRangeFromTextBox.Width = Font.Height / 2 * 4;
            // IntTextBox_Validating blocks leaving the box until its text parses as an int.
            EcrRangeFromTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);

            Label EcrRangeDashLabel = new Label();
            EcrRangeDashLabel.Text = " - ";

            EcrRangeToTextBox = new TextBox();
            EcrRangeToTextBox.MaxLength = 2;
            EcrRangeToTextBox.Width = Font.Height / 2 * 4;
            EcrRangeToTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);

            Button DevicesSearchButton = new Button();
            DevicesSearchButton.Text = Localization.Instance.Localize("Settings.DeviceSearch.Search");
            DevicesSearchButton.Anchor = AnchorStyles.Right;
            DevicesSearchButton.Click += new EventHandler(DeviceSearchButton_Click);

            DevicesDataGridView = new DataGridView();
            DevicesDataGridView.AllowUserToResizeColumns = true;
            DevicesDataGridView.AllowUserToResizeRows = false;
            // Rows come only from AddRow, so the user cannot add blank ones.
            DevicesDataGridView.AllowUserToAddRows = false;
            DevicesDataGridView.RowHeadersVisible = false;
            DevicesDataGridView.Dock = DockStyle.Top;
            DevicesDataGridView.AutoSize = true;
            DevicesDataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            DevicesDataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;

            // Column 0 is an unnamed checkbox column that marks which found devices
            // StoreDevicesButton_Click takes. It is addressed by index; the other columns are
            // addressed by the names given below.
            DataGridViewCheckBoxColumn AddDeviceCheckBoxColumn = new DataGridViewCheckBoxColumn();
            AddDeviceCheckBoxColumn.HeaderText = " ";
            DevicesDataGridView.Columns.Add(AddDeviceCheckBoxColumn);
            DevicesDataGridView.Columns.Add("EcrNumber", Localization.Instance.Localize("Settings.DeviceSearch.Ecr"));
            DevicesDataGridView.Columns.Add("EcrType", Localization.Instance.Localize("Settings.DeviceSearch.EcrType"));
            DevicesDataGridView.Columns.Add("PortName", Localization.Instance.Localize("Settings.DeviceSearch.Port"));
            DevicesDataGridView.Columns.Add("BaudRate", Localization.Instance.Localize("Settings.DeviceSearch.BaudRate"));
            DevicesDataGridView.Columns.Add("SerialNumber", Localization.Instance.Localize("Settings.DeviceSearch.SerialNumber"));

            // Starts at 1 so the checkbox column stays editable. Every other column is sized to
            // its header text and made read-only.
            for (int ColumnIterator = 1; ColumnIterator < DevicesDataGridView.Columns.Count; ColumnIterator++)
            {
                DataGridViewColumn Column = DevicesDataGridView.Columns[ColumnIterator];
                Column.Width = DevicesDataGridView.Columns[ColumnIterator].HeaderCell.PreferredSize.Width;
                DevicesDataGridView.Columns[ColumnIterator].ReadOnly = true;
            }

            FlowLayoutPanel StoreFlowLayoutPanel = new FlowLayoutPanel();
            StoreFlowLayoutPanel.FlowDirection = FlowDirection.TopDown;
            StoreFlowLayoutPanel.AutoSize = true;

            // Replace is the default mode. Replace, Add and Save stay disabled until AddRow adds
            // the first found device.
            ReplaceRadioButton = new RadioButton();
            ReplaceRadioButton.Checked = true;
            ReplaceRadioButton.Text = Localization.Instance.Localize("Settings.DeviceSearch.Replace");
            ReplaceRadioButton.AutoSize = true;
            ReplaceRadioButton.Enabled = false;

            AddRadioButton = new RadioButton();
            AddRadioButton.Checked = false;
            AddRadioButton.Text = Localization.Instance.Localize("Settings.DeviceSearch.Add");
            AddRadioButton.AutoSize = true;
            AddRadioButton.Enabled = false;

            StoreFlowLayoutPanel.Controls.Add(ReplaceRadioButton);
            StoreFlowLayoutPanel.Controls.Add(AddRadioButton);

            StoreDevicesButton = new Button();
            StoreDevicesButton.Text = Localization.Instance.Localize("Settings.DeviceSearch.Save");
            StoreDevicesButton.Click += new EventHandler(StoreDevicesButton_Click);
            StoreDevicesButton.Enabled = false;

            // All search controls go into one left-to-right flow panel. Text boxes keep the fixed
            // width set above, and every other control auto-sizes.
            Control[] DeviceSearchControlArray = new Control[] {
                EcrRangeLabel,
                this.EcrRangeFromTextBox,
                EcrRangeDashLabel,
                this.EcrRangeToTextBox,
                DevicesSearchButton,
                this.DevicesDataGridView,
                StoreFlowLayoutPanel,
                StoreDevicesButton};
            foreach (Control C in DeviceSearchControlArray)
            {
                C.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                // Compares exact types, so only plain TextBox instances keep their set widths.
                if (!typeof(TextBox).Equals(C.GetType()))
                {
                    C.AutoSize = true;
                    }
                DeviceSearchFlowLayoutPanel.Controls.Add(C);
            }

            // The two flow breaks split the layout into three lines: the range line, the grid, and
            // the store controls.
            DeviceSearchFlowLayoutPanel.SetFlowBreak(DevicesSearchButton, true);

            DeviceSearchFlowLayoutPanel.SetFlowBreak(DevicesDataGridView, true);

            DeviceSearchTabPage.Controls.Add(DeviceSearchFlowLayoutPanel);
            
            #endregion

            #region CommunicationTabPage

            TabPage CommunicationTabPage = new TabPage();
            CommunicationTabPage.Text = Localization.Instance.Localize("Settings.TabPage.Communication");

            TableLayoutPanel CommunicationTableLayoutPanel = new TableLayoutPanel();
            CommunicationTableLayoutPanel.AutoSize = true;
            // With three columns, each group of three controls in the array below fills one row.
            CommunicationTableLayoutPanel.ColumnCount = 3;

            Label ReadTimeoutLabel = new Label();
            ReadTimeoutLabel.Text = Localization.Instance.Localize("Settings.Communication.ReadTimeout");
            ReadTimeoutTextBox = new TextBox();
            ReadTimeoutTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);
            Label ReadTimeoutMsLabel = new Label();
            ReadTimeoutMsLabel.Text = "ms";

            Label PrintReadTimeoutLabel = new Label();
            PrintReadTimeoutLabel.Text = Localization.Instance.Localize("Settings.Communication.PrintReadTimeout");
            PrintReadTimeoutTextBox = new TextBox();
            PrintReadTimeoutTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);
            Label PrintReadTimeoutMsLabel = new Label();
            PrintReadTimeoutMsLabel.Text = "ms";

            Label InteractiveReadTimeoutLabel = new Label();
            InteractiveReadTimeoutLabel.Text = Localization.Instance.Localize("Settings.Communication.InteractiveReadTimeout");
            InteractiveReadTimeoutTextBox = new TextBox();
            InteractiveReadTimeoutTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);
            Label InteractiveReadTimeoutMsLabel = new Label();
            InteractiveReadTimeoutMsLabel.Text = "ms";

            Label LongResponseReadTimeoutLabel = new Label();
            LongResponseReadTimeoutLabel.Text = Localization.Instance.Localize("Settings.Communication.LongResponseReadTimeout");
            LongResponseReadTimeoutTextBox = new TextBox();
            LongResponseReadTimeoutTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);
            Label LongResponseReadTimeoutMsLabel = new Label();
            LongResponseReadTimeoutMsLabel.Text = "ms";

            Label MaxRetryCountOfflineLabel = new Label();
            MaxRetryCountOfflineLabel.Text = Localization.Instance.Localize("Settings.Communication.MaxRetryCountOffline");
            MaxRetryCountOfflineTextBox = new TextBox();
            MaxRetryCountOfflineTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);

            Label MaxRetryCountOnlineLabel = new Label();
            MaxRetryCountOnlineLabel.Text = Localization.Instance.Localize("Settings.Communication.MaxRetryCountOnline");
            MaxRetryCountOnlineTextBox = new TextBox();
            MaxRetryCountOnlineTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);

            Label RetryWaitTimeLabel = new Label();
            RetryWaitTimeLabel.Text = Localization.Instance.Localize("Settings.Communication.RetryWaitTime");
            RetryWaitTimeTextBox = new TextBox();
            RetryWaitTimeTextBox.Validating += new CancelEventHandler(IntTextBox_Validating);
            Label RetryWaitTimeMsLabel = new Label();
            RetryWaitTimeMsLabel.Text = "ms";

            // Each row is label, text box and unit label. The two retry counts have no unit, so an
            // empty Label fills their third cell and keeps later rows aligned.
            Control[] CommunicationControlArray = new Control[] {
                ReadTimeoutLabel,ReadTimeoutTextBox,
                ReadTimeoutMsLabel,
                MaxRetryCountOfflineLabel,
                MaxRetryCountOfflineTextBox,
                new Label(),
                PrintReadTimeoutLabel,
                PrintReadTimeoutTextBox,
                PrintReadTimeoutMsLabel,
                MaxRetryCountOnlineLabel,
                MaxRetryCountOnlineTextBox,
                new Label(),
                InteractiveReadTimeoutLabel,
                InteractiveReadTimeoutTextBox,
                InteractiveReadTimeoutMsLabel,
                LongResponseReadTimeoutLabel,
                LongResponseReadTimeoutTextBox,
                LongResponseReadTimeoutMsLabel,
                RetryWaitTimeLabel,
                RetryWaitTimeTextBox,
                RetryWaitTimeMsLabel};
            foreach (Control C in CommunicationControlArray)
            {
                C.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                if (typeof(TextBox).Equals(C.GetType()))
                {
                    // Text boxes get a fixed width of eight half font heights, e.g. 6*8 = 48
                    // pixels for a 13-pixel font.
                    C.Width = Font.Height / 2 * 8;
                }
                else
                {
                    C.AutoSize = true;
                }
                CommunicationTableLayoutPanel.Controls.Add(C);
            }

            CommunicationTabPage.Controls.Add(CommunicationTableLayoutPanel);

            #endregion

            #region ServerTabPage

            TabPage ServerTabPage = new TabPage();
            ServerTabPage.Text = Localization.Instance.Localize("Settings.TabPage.Server");
            
            FlowLayoutPanel ServerFlowLayoutPanel = new FlowLayoutPanel();
            ServerFlowLayoutPanel.Dock = DockStyle.Fill;
            ServerFlowLayoutPanel.FlowDirection = FlowDirection.LeftToRight;

            ServerRunOnStartupCheckBox = new CheckBox();
            ServerRunOnStartupCheckBox.Text = Localization.Instance.Localize("Settings.Server.RunOnStartup");
            ServerRunOnStartupCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
            ServerRunOnStartupCheckBox.AutoSize = true;
            ServerFlowLayoutPanel.Controls.Add(ServerRunOnStartupCheckBox);
            // The flow breaks stack the checkbox, the directory heading, the directory and the
            // button on separate lines. The filter label and its box share the last line.
            ServerFlowLayoutPanel.SetFlowBreak(ServerRunOnStartupCheckBox, true);

            Label DirectoryTextLabel = new Label();
            DirectoryTextLabel.Text = Localization.Instance.Localize("Settings.Server.Directory");
            ServerFlowLayoutPanel.Controls.Add(DirectoryTextLabel);
            ServerFlowLayoutPanel.SetFlowBreak(DirectoryTextLabel, true);
            // The directory is shown in a label, so only ChangeDirectoryButton_Click changes it.
            // OK stores it as the trigger directory and builds the startup executable path from
            // it.
            DirectoryLabel = new Label();
            DirectoryLabel.AutoSize = true;
            ServerFlowLayoutPanel.Controls.Add(DirectoryLabel);
            ServerFlowLayoutPanel.SetFlowBreak(DirectoryLabel, true);
            Button ChangeDirectoryButton = new Button();
            ChangeDirectoryButton.Text = Localization.Instance.Localize("Settings.Server.ChangeDirectory");
            ChangeDirectoryButton.Margin=new Padding(0,5,0,20);
            ChangeDirectoryButton.Click += new EventHandler(ChangeDirectoryButton_Click);
            ServerFlowLayoutPanel.Controls.Add(ChangeDirectoryButton);
            ServerFlowLayoutPanel.SetFlowBreak(ChangeDirectoryButton, true);

            Label FilterTextLabel = new Label();
            FilterTextLabel.Text = Localization.Instance.Localize("Settings.Server.Filter");
            FilterTextLabel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            ServerFlowLayoutPanel.Controls.Add(FilterTextLabel);
            FilterTextBox = new TextBox();
            FilterTextBox.Width = Font.Height / 2 * 8;
            FilterTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            ServerFlowLayoutPanel.Controls.Add(FilterTextBox);

            ServerTabPage.Controls.Add(ServerFlowLayoutPanel);

            #endregion

            #region LoggingTabPage

            TabPage LoggingTabPage = new TabPage();
            LoggingTabPage.Text = Localization.Instance.Localize("Settings.TabPage.Logging");

            FlowLayoutPanel LoggingFlowLayoutPanel = new FlowLayoutPanel();
            LoggingFlowLayoutPanel.FlowDirection = FlowDirection.TopDown;

            LoggingEnabledCheckBox = new CheckBox();
            LoggingEnabledCheckBox.Text = Localization.Instance.Localize("Settings.Logging.Enabled");
            LoggingFlowLayoutPanel.Controls.Add(LoggingEnabledCheckBox);

            FileNameDateExtendedCheckBox = new CheckBox();
            FileNameDateExtendedCheckBox.Text = Localization.Instance.Localize("Settings.Logging.FileNameExtended");
            FileNameDateExtendedCheckBox.AutoSize = true;
            LoggingFlowLayoutPanel.Controls.Add(FileNameDateExtendedCheckBox);

            LoggingTabPage.Controls.Add(LoggingFlowLayoutPanel);

            #endregion

            #region LanguageTabPage

            TabPage LanguageTabPage = new TabPage();
            LanguageTabPage.Text = Localization.Instance.Localize("Settings.TabPage.Language");

            LanguageComboBox = new ComboBox();
            // DropDownList blocks typed text, so SelectedItem is either one of the Language items
            // or null.
            LanguageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            LanguageTabPage.Controls.Add(LanguageComboBox);

            #endregion

            tcMain.TabPages.Add(DevicesTabPage);
            tcMain.TabPages.Add(DeviceSearchTabPage);
            tcMain.TabPages.Add(CommunicationTabPage);
            tcMain.TabPages.Add(ServerTabPage);
            tcMain.TabPages.Add(LoggingTabPage);
            tcMain.TabPages.Add(LanguageTabPage);

            this.Controls.Add(tcMain);

            FlowLayoutPanel FlowLayoutPanel1 = new FlowLayoutPanel();

            FlowLayoutPanel1.FlowDirection = FlowDirection.LeftToRight;
            FlowLayoutPanel1.Dock = DockStyle.Bottom;
            FlowLayoutPanel1.AutoSize = true;

            Button OkButton = new Button();
            OkButton.Text = Localization.Instance.Localize("Settings.OK");
            // OkButton_Click saves first, then the OK result closes the dialog; AcceptButton makes
            // Enter do the same.
            OkButton.DialogResult = DialogResult.OK;
            this.AcceptButton = OkButton;
            OkButton.Click+=new EventHandler(OkButton_Click);

            Button CancelButton = new Button();
            CancelButton.Text = Localization.Instance.Localize("Settings.Cancel");
            // Cancel closes the dialog without calling SaveConfiguration, so the configuration
            // file is not written.
            CancelButton.DialogResult = DialogResult.Cancel;
            this.CancelButton = CancelButton;

            FlowLayoutPanel1.Controls.Add(OkButton);
            FlowLayoutPanel1.Controls.Add(CancelButton);

            this.Controls.Add(FlowLayoutPanel1);

            // DeviceConfig.Load binds the editor to the device list that LoadSettings just put
            // into DeviceSource.
            LoadSettings();
            DeviceConfig.Load(DeviceSource);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads the configuration and fills every tab. The path swaps the module name in the
        /// executable's full path for Communic.cfg, e.g. C:\Tools\App.exe becomes
        /// C:\Tools\Communic.cfg. An ApplicationException from Configuration goes on to the
        /// constructor's caller.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                Config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            }
            catch (ApplicationException e)
            {
                throw e;
            }

            #region DeviceTypes (DeviceConfig)
            // Device types are read first because each device's EcrType is resolved against this
            // list. The paths use 1-based positional predicates, so i runs from 1 to GetCount
            // inclusive.
            List<DeviceType> DeviceTypesSourceList = new List<DeviceType>();

            for (int i = 1; i <= Config.GetCount("Settings/DeviceTypes/DeviceType"); i++)
            {
                DeviceType DeviceTypeTemp = new DeviceType();
                DeviceTypeTemp.ID = Config.GetSetting("DeviceTypes/DeviceType[" + i.ToString() + "]/@ID");
                DeviceTypeTemp.Name = Config.GetSetting("DeviceTypes/DeviceType[" + i.ToString() + "]/@Name");
                // FindDeviceType later matches reply fields against this Version text with
                // Contains.
                DeviceTypeTemp.Version = Config.GetSetting("DeviceTypes/DeviceType[" + i.ToString() + "]/@Version",true);

                DeviceTypesSourceList.Add(DeviceTypeTemp);
            }

            DeviceConfig.DeviceTypes = DeviceTypesSourceList;

            #endregion

            List<ConfigDevice> DeviceSourceList = new List<ConfigDevice>();

            for (int i = 1; i <= Config.GetCount("Settings/Devices/Device"); i++)
            {
                ConfigDevice DeviceTemp = new ConfigDevice();

                DeviceTemp.ID = Config.GetSetting("Devices/Device[" + i.ToString() + "]/@ID");
                DeviceTemp.Name = Config.GetSetting("Devices/Device[" + i.ToString() + "]/@Name");
                DeviceTemp.EcrNumber = Config.GetSetting("Devices/Device[" + i.ToString() + "]/@EcrNumber");
                // The device's EcrType attribute is compared with every type ID. If nothing
                // matches, EcrType keeps its ConfigDevice default; if IDs repeat, the last match
                // wins because the loop does not break.
                foreach (DeviceType dt in DeviceTypesSourceList)
                {
                    if (dt.ID == Config.GetSetting("Devices/Device[" + i.ToString() + "]/@EcrType"))
                    {
                        DeviceTemp.EcrType = dt;
                    }
                }
                DeviceTemp.SerialPort = Config.GetSetting("Devices/Device[" + i.ToString() + "]/SerialPort/@Name");
                DeviceTemp.BaudRate = Config.GetSetting("Devices/Device[" + i.ToString() + "]/SerialPort/@BaudRate");
                // Parity and stop bits are stored as enum names and parsed case-insensitively,
                // e.g. "none" gives Parity.None. Enum.Parse throws on a name it does not know.
                DeviceTemp.PortParity = (Parity)Enum.Parse(typeof(Parity), Config.GetSetting("Devices/Device[" + i.ToString() + "]/SerialPort/@PortParity"), true);
                DeviceTemp.DataBits = Config.GetSetting("Devices/Device[" + i.ToString() + "]/SerialPort/@DataBits");
                DeviceTemp.PortStopBits = (StopBits)Enum.Parse(typeof(StopBits), Config.GetSetting("Devices/Device[" + i.ToString() + "]/SerialPort/@PortStopBits"), true);

                // A device is active when its ID equals Devices/@ActiveDeviceID, so with unique
                // IDs at most one device is active.
                DeviceTemp.IsActive = DeviceTemp.ID == Config.GetSetting("Devices/@ActiveDeviceID");
                DeviceSourceList.Add(DeviceTemp);
            }
            // Replaces the one-item placeholder list set in the constructor.
            DeviceSource.DataSource = DeviceSourceList;

            EcrRangeFromTextBox.Text = Config.GetSetting("DeviceSearch/@EcrNumberFrom");
            EcrRangeToTextBox.Text = Config.GetSetting("DeviceSearch/@EcrNumberTo");

            ReadTimeoutTextBox.Text = Config.GetSetting("Communication/@ReadTimeout");
            PrintReadTimeoutTextBox.Text = Config.GetSetting("Communication/@PrintReadTimeout");
            InteractiveReadTimeoutTextBox.Text = Config.GetSetting("Communication/@InteractiveReadTimeout");
            LongResponseReadTimeoutTextBox.Text = Config.GetSetting("Communication/@LongResponseReadTimeout");
            MaxRetryCountOfflineTextBox.Text = Config.GetSetting("Communication/@MaxRetryCountOffline");
            MaxRetryCountOnlineTextBox.Text = Config.GetSetting("Communication/@MaxRetryCountOnline");
            RetryWaitTimeTextBox.Text = Config.GetSetting("Communication/@RetryWaitTime");

            // Opens the current user's Run key for writing. The checkbox is ticked only when a
            // value exists under the name SybedorServer plus Server/@ID; the data is not checked.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (rk.GetValue("SybedorServer" + Config.GetSetting("Server/@ID", true)) != null)
            {
                ServerRunOnStartupCheckBox.Checked = true;
            }
            else
            {
                ServerRunOnStartupCheckBox.Checked = false;
            }
            rk.Close();
            DirectoryLabel.Text = Config.GetSetting("Server/@TriggerDirectory");
            FilterTextBox.Text = Config.GetSetting("Server/@TriggerFilter");

            // Convert.ToBoolean accepts "True" or "False" in any case, which is the form
            // OkButton_Click writes with bool.ToString().
            LoggingEnabledCheckBox.Checked = Convert.ToBoolean(Config.GetSetting("Logging/@Enabled"));
            FileNameDateExtendedCheckBox.Checked = Convert.ToBoolean(Config.GetSetting("Logging/@FileNameDateExtended"));

            // Each configured localization becomes a Language item shown by its Name. The item
            // whose File equals Localizations/@ActualFile is selected; if none matches, nothing is
            // selected.
            string ActualLanguageFile = Config.GetSetting("Localizations/@ActualFile");
            LanguageComboBox.DisplayMember = "Name";
            for (int i = 1; i <= Config.GetCount("Settings/Localizations/Localization"); i++)
            {
                Language LanguageTemp = new Language();
                LanguageTemp.Name = Config.GetSetting("Localizations/Localization[" + i.ToString() + "]/@Name");
                LanguageTemp.File = Config.GetSetting("Localizations/Localization[" + i.ToString() + "]/@File");
                LanguageComboBox.Items.Add(LanguageTemp);
                if (LanguageTemp.File == ActualLanguageFile)
                {
                    LanguageComboBox.SelectedItem = LanguageComboBox.Items[LanguageComboBox.Items.Count - 1];
                }
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Writes every tab back into Config and saves it. Devices are synchronised in three steps:
        /// remove configured devices missing from the list, add nodes for new devices from a
        /// template, then overwrite each device's attributes.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            List<ConfigDevice> DeviceSourceList = (List<ConfigDevice>)DeviceSource.DataSource;

            List<String> DeviceIDs = new List<string>();
            foreach (ConfigDevice CurrentDevice in DeviceSourceList)
            {
                DeviceIDs.Add(CurrentDevice.ID);
            }

            // Device[1] is copied under the ID Template before anything is removed. New devices
            // can then be cloned even if every old device is deleted. The template is removed
            // after the device loop.
            Config.CloneConfigNode("Settings/Devices/Device[1]", "Template");

            // IDs to delete are collected first and removed afterwards; removing inside the index
            // loop would shift the 1-based positions and skip nodes. Template is excluded so it
            // survives.
            List<string> OldIDs = new List<string>();
            for (int i = 1; i <= Config.GetCount("Settings/Devices/Device"); i++)
            {
                string OldID=Config.GetSetting("Devices/Device[" + i.ToString() + "]/@ID");
                if (OldID != "Template" && !DeviceIDs.Contains(OldID))
                {
                    OldIDs.Add(OldID);
                }
            }

            foreach (string OldID in OldIDs)
            {
                Config.RemoveConfigNode("Settings/Devices/Device[@ID=\"" + OldID + "\"]");
            }

            foreach (ConfigDevice device in DeviceSourceList)
            {
                // A device needs a new node when no node has its ID (empty result) or its ID is
                // "new". It then gets the smallest unused numeric ID: with 1, 2 and 4 in use it
                // gets 3. That ID is added to DeviceIDs so the next new device skips it.
                if (Config.GetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/@ID",true).Length==0
                    ||Config.GetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/@ID",true)=="new")
                {
                    int NewID = 1;
                    while (DeviceIDs.Contains(NewID.ToString()))
                    {
                        NewID++;
                    }
                    DeviceIDs.Add(NewID.ToString());
                    device.ID = NewID.ToString();
                    // The SetSetting paths below find the node by this ID, so the clone must exist
                    // before they run.
                    Config.CloneConfigNode("Settings/Devices/Device[@ID=\"Template\"]", device.ID);
                }
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/@Name", device.Name);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/@EcrNumber", device.EcrNumber);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/@EcrType", device.EcrType.ID);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/SerialPort/@Name", device.SerialPort);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/SerialPort/@BaudRate", device.BaudRate);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/SerialPort/@PortParity", device.PortParity.ToString());
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/SerialPort/@DataBits", device.DataBits);
                Config.SetSetting("Devices/Device[@ID=\"" + device.ID + "\"]/SerialPort/@PortStopBits", device.PortStopBits.ToString());

                // Devices/@ActiveDeviceID is written only for an active device, so with none
                // active the old value stays. With several active, the last one in the list wins.
                if (device.IsActive)
                {
                    Config.SetSetting("Devices/@ActiveDeviceID",device.ID);
                }
            }
            Config.RemoveConfigNode("Settings/Devices/Device[@ID=\"Template\"]");

            Config.SetSetting("Communication/@ReadTimeout", ReadTimeoutTextBox.Text);
            Config.SetSetting("Communication/@PrintReadTimeout", PrintReadTimeoutTextBox.Text);
            Config.SetSetting("Communication/@InteractiveReadTimeout",InteractiveReadTimeoutTextBox.Text);
            Config.SetSetting("Communication/@LongResponseReadTimeout", LongResponseReadTimeoutTextBox.Text);
            Config.SetSetting("Communication/@MaxRetryCountOffline", MaxRetryCountOfflineTextBox.Text);
            Config.SetSetting("Communication/@MaxRetryCountOnline", MaxRetryCountOnlineTextBox.Text);
            Config.SetSetting("Communication/@RetryWaitTime", RetryWaitTimeTextBox.Text);

            // The Run value name is SybedorServer plus Server/@ID, the same name LoadSettings
            // checks. The value is the server executable inside the chosen directory. DeleteValue
            // with false does not throw when the value is missing.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (ServerRunOnStartupCheckBox.Checked)
            {
                rk.SetValue("SybedorServer" + Config.GetSetting("Server/@ID", true), DirectoryLabel.Text + "\\SybedorServer.exe");
            }
            else
            {
                rk.DeleteValue("SybedorServer" + Config.GetSetting("Server/@ID", true), false);
            }

            rk.Close();
            Config.SetSetting("Server/@TriggerDirectory", DirectoryLabel.Text);
            Config.SetSetting("Server/@TriggerFilter", FilterTextBox.Text);

            Config.SetSetting("Logging/@Enabled", LoggingEnabledCheckBox.Checked.ToString());
            Config.SetSetting("Logging/@FileNameDateExtended", FileNameDateExtendedCheckBox.Checked.ToString());

            // The language changes only when a different file is selected and that file exists.
            // The localization is reloaded at once and the new file is recorded.
            if (LanguageComboBox.SelectedItem != null && ((Language)LanguageComboBox.SelectedItem).File != Config.GetSetting("Localizations/@ActualFile"))
            {
                if (File.Exists(((Language)LanguageComboBox.SelectedItem).File))
                {
                    Config.SetSetting("Localizations/@ActualFile",((Language)LanguageComboBox.SelectedItem).File);
                    Localization.Instance.LoadLocalization(((Language)LanguageComboBox.SelectedItem).File);
                }
            }

            // Nothing reaches the file before this call.
            Config.SaveConfiguration();
        }

        /// <summary>
        /// Keeps one active device: when DeviceConfig reports a new active ID, every other device
        /// in the list is set inactive. The named device itself is left as it is.
        /// </summary>
        void DeviceConfig_ActiveDeviceChanged(object sender, string activeDeviceID)
        {
            List<ConfigDevice> DeviceSourceList = (List<ConfigDevice>)DeviceSource.DataSource;
            foreach (ConfigDevice device in DeviceSourceList)
            {
                if (device.ID != activeDeviceID)
                {
                    device.IsActive = false;
                }
            }
        }

        /// <summary>
        /// Delete is enabled only when there is more than one device, so at least one device always
        /// stays in the list.
        /// </summary>
        void DevicesNavigator_RefreshItems(object sender, EventArgs e)
        {
            DevicesNavigator.DeleteItem.Enabled = DeviceSource.Count > 1;
        }


        /// <summary>
        /// Shared by every numeric text box. Text that does not parse as an int, empty text
        /// included, shows an error and cancels validation, which keeps focus in the box.
        /// </summary>
        void IntTextBox_Validating(object sender, CancelEventArgs e)
        {
            int check=0;
            if (!int.TryParse(((TextBox)sender).Text, out check))
            {
                ErrorMessage.Write(Localization.Instance.Localize("Settings.IntValueError"));
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Opens the folder browser at the current directory if it still exists. Only OK changes
        /// the label, and the dialog is disposed because a new one is made on each click.
        /// </summary>
        void ChangeDirectoryButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog FolderBrowserDialog1 = new FolderBrowserDialog();
            FolderBrowserDialog1.ShowNewFolderButton = false;
            if (Directory.Exists(DirectoryLabel.Text))
            {
                FolderBrowserDialog1.SelectedPath = DirectoryLabel.Text;
            }
            if (FolderBrowserDialog1.ShowDialog()==DialogResult.OK)
            {
                DirectoryLabel.Text = FolderBrowserDialog1.SelectedPath;
            }
            FolderBrowserDialog1.Dispose();
        }

        /// <summary>
        /// Checks the inputs on the UI thread before any probing. Both ends must be 1..99 and From
        /// must not exceed To, so 5-3 is rejected. A baud rate entry that fails to parse cancels
        /// the search.
        /// </summary>
        void DeviceSearchButton_Click(object sender, EventArgs e)
        {
            EcrRangeFrom = int.Parse(EcrRangeFromTextBox.Text);
            EcrRangeTo = int.Parse(EcrRangeToTextBox.Text);

            if (EcrRangeFrom < 1 || EcrRangeFrom > 99)
            {
                ErrorMessage.Write(Localization.Instance.Localize("Settings.DeviceSearch.EcrRangeNumberNotValid"));
                return;
            }

            if (EcrRangeTo < 1 || EcrRangeTo > 99)
            {
                ErrorMessage.Write(Localization.Instance.Localize("Settings.DeviceSearch.EcrRangeNumberNotValid"));
                return;
            }

            if (EcrRangeFrom > EcrRangeTo)
            {
                ErrorMessage.Write(Localization.Instance.Localize("Settings.DeviceSearch.EcrRangeNotValid"));
                return;
            }

            // Splits the setting on commas, so "9600,19200" parses, but the empty entry after a
            // trailing comma fails int.Parse and is reported.
            string[] StringBaudRates = Config.GetSetting("DeviceSearch/@BaudRates").Split(char.Parse(","));
            BaudRates = new int[StringBaudRates.Length];

            try
            {
                for (int i = 0; i < StringBaudRates.Length; i++)
                {
                    BaudRates[i] = int.Parse(StringBaudRates[i]);
                }
            }
            catch (Exception)
            {
                ErrorMessage.Write(Localization.Instance.Localize("Settings.DeviceSearch.BaudRateRangeNotValid"));
                return;
            }

            // Old results are cleared before the thread starts, so the grid shows only this
            // search.
            DevicesDataGridView.Rows.Clear();

            StartCommunicationThread(Localization.Instance.Localize("Settings.DeviceSearch.SearchProgressBarTitle"), SearchingDevices);
        }

        /// <summary>
        /// Runs on the worker thread and tries every combination of serial port, baud rate and ECR
        /// number. Two ports, two rates and ECR 1-10 give 40 probes. Each probe calls AddRow
        /// whether a device was found or not, so the progress bar moves on every step.
        /// </summary>
        private void SearchingDevices()
        {
            bool Found = false;
            string[] PortNames = SerialPort.GetPortNames();

            foreach (string PortName in PortNames)
            {
                foreach (int BaudRate in BaudRates)
                {
                    for (int EcrNumber = EcrRangeFrom; EcrNumber <= EcrRangeTo; EcrNumber++)
                    {
                        // Cancel is checked once per probe. CommunicationThreadCancel disposes the
                        // provider, closes the bar and aborts this thread, so nothing after the
                        // call runs.
                        if (CancelCommunicationThread)
                        {
                            CommunicationThreadCancel();
                        }

                        Found = false;
                        DeviceType ecrType = new DeviceType();

                        try
                        {
                            // Each probe creates a new provider in online mode for this ECR
                            // number, port and rate; the result of TestDevice decides whether a
                            // device was found.
                            SybedorCommunication = new Belrovik.Sybedor.Communication.SybedorProvider(EcrNumber.ToString(), "0", PortName, BaudRate);
                            SybedorCommunication.Mode = CommunicationMode.Online;
                            Found = SybedorCommunication.TestDevice();

                            // On the last ECR number of each port and rate pass, the dispose
                            // command is sent twice before the provider is disposed.
                            if (EcrNumber == EcrRangeTo)
                            {
                                SybedorCommunication.WriteDisposeCommand();
                                SybedorCommunication.WriteDisposeCommand();
                            }

                            if (Found)
                            {
                                ecrType = FindDeviceType(SybedorCommunication);
                            }
                        }
                        catch (ApplicationException)
                        {
                            Found = false;
                        }
                        catch(Exception)
                        {
                            Found = false;
                        }

                        // The serial number is read only for found devices and before the provider
                        // is disposed.
                        string serialNumber = "";
                        if (Found)
                        {
                            serialNumber = SybedorCommunication.DeviceSerialNumber;
                        }

                        // Exceptions from Dispose are ignored so the loop continues with the next
                        // combination.
                        try
                        {
                            SybedorCommunication.Dispose();
                        }
                        catch (ApplicationException)
                        {
                        }
                        catch (Exception)
                        {
                        }

                        AddRow(PortName, BaudRate, EcrNumber, ecrType, Found, serialNumber);
                    }
                }
            }

            // Normal end: the loop has already disposed each provider, so false skips a second
            // dispose before the bar closes and the thread ends.
            CommunicationThreadCancel(false);
        }

        /// <summary>
        /// Called from the worker thread. Off the UI thread it calls itself again through Invoke,
        /// which blocks the worker until the UI thread has run the else branch and returned its
        /// bool. Every call advances the bar; found devices also get a checked grid row and enable
        /// the store controls.
        /// </summary>
        private bool AddRow(string portName, int baudRate, int ecrnumber, DeviceType ecrType, bool found, string serialNumber)
        {
            bool Result;

            if (this.InvokeRequired)
            {
                AddRowCallback d = new AddRowCallback(AddRow);
                return (bool)this.Invoke(d, new object[] { portName, baudRate, ecrnumber, ecrType, found, serialNumber });
            }
            else
            {
                try
                {
                    CommunicationBar.UpdateBar(portName, baudRate, ecrnumber, found);
                    if (found)
                    {
                        // Values follow column order: checkbox set to true, ECR number, the
                        // DeviceType object, port, rate, serial number. StoreDevicesButton_Click
                        // reads the EcrType cell back as a DeviceType.
                        DevicesDataGridView.Rows.Add(true, ecrnumber, ecrType, portName, baudRate, serialNumber);
                        ReplaceRadioButton.Enabled = true;
                        AddRadioButton.Enabled = true;
                        StoreDevicesButton.Enabled = true;
                    }
                    Result = true;
                }
                catch (ApplicationException e)
                {
                    // An ApplicationException from the UI update is shown to the user and returned
                    // as false; SearchingDevices ignores the return value.
                    ErrorMessage.Write(this, e);
                    Result = false;
                }
            }

            return Result;
        }

        /// <summary>
        /// Reads the "Read13" item from a found device, splits it on ';' and compares one field
        /// with each configured type's Version. Replies with 25 or more fields use index 24, and
        /// replies with 22 to 24 fields use index 18, so a 23-field reply checks field 18. The
        /// first type whose Version contains that field is returned.
        /// </summary>
        private DeviceType FindDeviceType(Belrovik.Sybedor.Communication.SybedorProvider sybedorCommunication)
        {
            bool Unknown = true;

            DeviceType Result=new DeviceType();

            try
            {
                String versions = sybedorCommunication.ReadItemData("Read13", 1);
                if (!string.IsNullOrEmpty(versions))
                {
                    String[] version = versions.Split(';');
                    if (version.Length >= 25)
                    {
                        foreach (DeviceType t in DeviceConfig.DeviceTypes)
                        {
                            if (t.Version.Contains(version[24]))
                            {
                                Result = t;
                                Unknown = false;
                                break;
                            }
                        }
                    }
                    else if (version.Length >= 22)
                    {
                        foreach (DeviceType t in DeviceConfig.DeviceTypes)
                        {
                            if (t.Version.Contains(version[18]))
                            {
                                Result = t;
                                Unknown = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.ApplicationException)
            {
            }
            catch(Exception)
            {
            }

            // When no type matched, or reading failed, the type with ID "0" is used. If there is
            // no such type, the empty DeviceType created above is returned.
            if (Unknown)
            {
                foreach (DeviceType ecrType in DeviceConfig.DeviceTypes)
                {
                    if (ecrType.ID == "0")
                    {
                        Result = ecrType;
                        break;
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Turns the checked search rows into ConfigDevice entries. Nothing happens unless at least
        /// one row is checked, so Replace never leaves the list empty.
        /// </summary>
        private void StoreDevicesButton_Click(object sender, EventArgs e)
        {
            bool Selected = false;
            foreach (DataGridViewRow Row in DevicesDataGridView.Rows)
            {
                if (Convert.ToBoolean(Row.Cells[0].Value))
                {
                    Selected = true;
                }
            }
            
            if (Selected)
            {
                List<ConfigDevice> DeviceSourceList = (List<ConfigDevice>)DeviceSource.DataSource;

                // IDs are collected before Replace clears the list, so new devices never reuse the
                // IDs of removed ones. OkButton_Click later deletes the removed devices from the
                // configuration because their IDs are no longer in the list.
                List<String> DeviceIDs = new List<string>();
                foreach (ConfigDevice CurrentDevice in DeviceSourceList)
                {
                    DeviceIDs.Add(CurrentDevice.ID);
                }

                if (ReplaceRadioButton.Checked)
                {
                    DeviceSourceList.Clear();
                }

                // NewID carries over from row to row and is raised after each use. With IDs 1 and
                // 3 taken, two rows get 2 and 4.
                int NewID = 1;
                foreach (DataGridViewRow Row in DevicesDataGridView.Rows)
                {
                    if (Convert.ToBoolean(Row.Cells[0].Value))
                    {
                        ConfigDevice DeviceTemp = new ConfigDevice();

                        while (DeviceIDs.Contains(NewID.ToString()))
                        {
                            NewID++;
                        }
                        DeviceIDs.Add(NewID.ToString());
                        DeviceTemp.ID = NewID.ToString();
                        NewID++;
                        // " on " and the port are appended to the ConfigDevice default name.
                        // Serial settings other than port and baud rate keep their ConfigDevice
                        // defaults.
                        DeviceTemp.Name=DeviceTemp.Name+" on "+Row.Cells["PortName"].Value.ToString();
                        DeviceTemp.EcrNumber = Row.Cells["EcrNumber"].Value.ToString();
                        DeviceTemp.EcrType = (DeviceType)Row.Cells["EcrType"].Value;
                        DeviceTemp.SerialPort = Row.Cells["PortName"].Value.ToString();
                        DeviceTemp.BaudRate = Row.Cells["BaudRate"].Value.ToString();

                        DeviceSourceList.Add(DeviceTemp);
                    }
                }

                // In Replace mode the list holds only new devices, so the first one is made
                // active. In Add mode the active flags are not touched here.
                if (ReplaceRadioButton.Checked)
                {
                    DeviceSourceList[0].IsActive = true;
                }

                // The list was changed in place, so ResetBindings makes the navigator and
                // DeviceConfig read it again.
                DeviceSource.DataSource = DeviceSourceList;
                DeviceSource.ResetBindings(false);
            }
        }

        /// <summary>
        /// Shows the progress bar without blocking, clears the cancel flag, then runs the method on
        /// a new thread. IsBackground is false, so the process does not exit while this thread
        /// runs.
        /// </summary>
        void StartCommunicationThread(string barText, CommunicationMethod method)
        {
            CommunicationBar = new DeviceSearchBar(barText);
            CommunicationBar.Cancel += new EventHandler(CommunicationBar_Cancel);
            CommunicationBar.Show();

            CancelCommunicationThread = false;
            ThreadStart threadDelegate = new ThreadStart(method);
            CommunicationThread = new Thread(threadDelegate);
            CommunicationThread.IsBackground = false;
            CommunicationThread.Start();
        }

        /// <summary>
        /// Only sets the flag. The worker checks it before its next probe, so the current probe
        /// finishes first.
        /// </summary>
        void CommunicationBar_Cancel(object sender, EventArgs e)
        {
            CancelCommunicationThread = true;
        }

        private void CommunicationThreadCancel()
        {
            CommunicationThreadCancel(true);
        }

        /// <summary>
        /// Called on the worker thread. It can dispose the current provider, then closes the bar
        /// through the UI thread and aborts the calling thread, so nothing after this call runs.
        /// </summary>
        private void CommunicationThreadCancel(bool disposeSybedorCommunication)
        {
            if (disposeSybedorCommunication)
            {
                SybedorCommunication.Dispose();
            }
            CommunicationBarClose();
            CommunicationThread.Abort();
        }

        /// <summary>
        /// The UI-thread check is made on the bar, but Invoke is called on the form. The call
        /// blocks the worker until the UI thread has disposed the bar.
        /// </summary>
        void CommunicationBarClose()
        {
            if (CommunicationBar.InvokeRequired)
            {
                this.Invoke(new CommunicationBarCloseCallback(this.CommunicationBarClose));
            }
            else
            {
                // Mono does not close a form while the modal dialog that owns it runs
                CommunicationBar.Dispose();
            }
        }
        #endregion
    }
}
